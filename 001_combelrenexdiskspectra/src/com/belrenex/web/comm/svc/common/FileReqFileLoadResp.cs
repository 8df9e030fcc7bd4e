/*
 * Carries the reply to one chunk of a batched load: how many sequences and how much size remain,
 * plus a numeric load result, as serializable state with no logic of its own.
 */
using System;
using System.ServiceModel;
using com.belrenex.web.comm.svc.common;
using System.Runtime.Serialization.Json;

namespace com.belrenex.web.comm.svc.common
{
    /// <summary>
    /// FileReqFileLoadResp reports the result of loading one chunk of a batched file load.
    /// </summary>
    [Serializable]
    public class FileReqFileLoadResp : FileReqResp
    {
        /// <summary>
        /// As a [Serializable] class, formatter-based serialization writes these private fields by
        /// name. The parameterless constructor leaves all three at 0.
        /// </summary>
        private int m_SequenceRemainingCount;
        private int m_SizeRemaining;
        private long m_LoadResult;
        public FileReqFileLoadResp() { }
        /// <summary>
        /// Arguments are stored as given, in the order count, size, result, and nothing checks that
        /// they are non-negative.
        /// </summary>
        public FileReqFileLoadResp(int SequenceRemainingCount, int SizeRemaining, long LoadResult)
        {
            this.m_SequenceRemainingCount = SequenceRemainingCount;
            this.m_SizeRemaining = SizeRemaining;
            this.m_LoadResult = LoadResult;
        }
        public long LoadResult
        {
            get
            {
                return m_LoadResult;
            }
            set
            {
                m_LoadResult = value;
            }
        }
        public int SequenceRemainingCount
        {
            get
            {
                return m_SequenceRemainingCount;
            }
            set
            {
                m_SequenceRemainingCount = value;
            }
        }
        public int SizeRemaining
        {
            get
            {
                return m_SizeRemaining;
            }
            set
            {
                m_SizeRemaining = value;
            }
        }
    }
}
