/*
 * Holds the identifiers and size of one chunk in a batched load as plain serializable state with
 * no logic of its own. A caller fills it either through the six-argument constructor or through
 * the parameterless one followed by the property setters.
 */
using System;
using System.ServiceModel;
using com.belrenex.web.comm.svc.common;

namespace com.belrenex.web.comm.svc.common
{
    /// <summary>
    /// FileReqFileLoad describes one chunk of data within a batched file load.
    /// </summary>
    [Serializable]
    public class FileReqFileLoad : FileReq
    {
        /// <summary>
        /// Because the class is [Serializable], formatter-based serialization writes these private
        /// fields by name, so renaming them changes the serialized form. BatchID starts as
        /// Guid.Empty, and the other fields start at 0 or false, so an object built with the
        /// parameterless constructor carries those values until a setter runs.
        /// </summary>
        private Guid m_BatchID = Guid.Empty;
        private long m_BatchInstID;
        private long m_LoadID;
        private int m_SequenceID;
        private int m_DataSize;
        private Boolean m_LastData;

        public FileReqFileLoad() { }
        /// <summary>
        /// Takes BatchInstID before BatchID, which differs from the field order, so positional
        /// callers must follow this order. Every argument is stored as given, with no range or
        /// consistency check.
        /// </summary>
        public FileReqFileLoad(long BatchInstID, Guid BatchID, long LoadID, int SequenceID,int DataSize,Boolean LastData) 
        {
            this.m_BatchInstID = BatchInstID;
            this.m_BatchID = BatchID;
            this.m_LoadID = LoadID;
            this.m_SequenceID = SequenceID;
            this.m_DataSize = DataSize;
            this.m_LastData = LastData;
        }
        /// <summary>
        /// This setter and those below store any value unchanged, so a negative DataSize or
        /// SequenceID is accepted.
        /// </summary>
        public Boolean LastData
        {
            get
            {
                return m_LastData;
            }
            set
            {
                m_LastData = value;
            }
        }
        public int DataSize
        {
            get
            {
                return m_DataSize;
            }
            set
            {
                m_DataSize = value;
            }
        }
        public int SequenceID
        {
            get
            {
                return m_SequenceID;
            }
            set
            {
                m_SequenceID = value;
            }
        }
        public Guid BatchID
        {
            get
            {
                return m_BatchID;
            }
            set
            {
                m_BatchID = value;
            }
        }
        public long LoadID
        {
            get
            {
                return m_LoadID;
            }
            set
            {
                m_LoadID = value;
            }
        }
        public long BatchInstID
        {
            get
            {
                return m_BatchInstID;
            }
            set
            {
                m_BatchInstID= value;
            }
        }
    }
}
