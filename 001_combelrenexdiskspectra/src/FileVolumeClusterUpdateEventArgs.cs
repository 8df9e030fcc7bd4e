/*
 * Carries a batch of ClusterExtentInfo entries to handlers, together with a tick count and two
 * record numbers. Every value is fixed by the internal constructor and exposed read-only, with no
 * Cancelled flag.
 */
using System;
using System.Collections.Generic;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    public class FileVolumeClusterUpdateEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the caller's list itself, not a copy, so any change a handler makes is seen by
        /// every other holder of that list.
        /// </summary>
        private List<ClusterExtentInfo> m_UpdateList;
        private ulong m_MaxRecordNumber;
        private ulong m_LastRecordNumber;
        private long m_ActiveTickCount;

        /// <summary>
        /// The parameter order (tick count, last record, max record) differs from the field order,
        /// so check the argument positions when calling.
        /// </summary>
        internal FileVolumeClusterUpdateEventArgs(List<ClusterExtentInfo> UpdateList, long ActiveTickCount, ulong LastRecordNumber, ulong MaxRecordNumber)
        {
            m_UpdateList = UpdateList;
            m_MaxRecordNumber = MaxRecordNumber;
            m_LastRecordNumber = LastRecordNumber;
            m_ActiveTickCount = ActiveTickCount;
        }

        public List<ClusterExtentInfo> UpdateList
        {
            get
            {
                return m_UpdateList;
            }
        }

        public long VolumeActiveTickCount
        {
            get
            {
                return m_ActiveTickCount;
            }
        }

        public ulong MaxRecordNumber
        {
            get
            {
                return m_MaxRecordNumber;
            }
        }

        public ulong LastRecordNumber
        {
            get
            {
                return m_LastRecordNumber;
            }
        }
    }
}
