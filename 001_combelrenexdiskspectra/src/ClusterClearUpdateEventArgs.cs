/*
 * Reports one cluster number to handlers as progress. The number is set once by the internal
 * constructor, and a handler can set the writable Cancelled flag to ask the raiser to stop.
 */
using System;

namespace com.belrenex.diskspectra
{
    public class ClusterClearUpdateEventArgs : EventArgs
    {
        private ulong m_CurrentClusterNumber;
        private bool m_Cancelled;

        internal ClusterClearUpdateEventArgs(ulong CurrentClearClusterNum)
        {
            m_CurrentClusterNumber = CurrentClearClusterNum;
        }

        /// <summary>
        /// Read-only; returns the value passed to the constructor as CurrentClearClusterNum.
        /// </summary>
        public ulong UpdateClusterNumber
        {
            get
            {
                return m_CurrentClusterNumber;
            }
        }

        public bool Cancelled
        {
            get
            {
                return m_Cancelled;
            }
            set
            {
                m_Cancelled = value;
            }
        }
    }
}
