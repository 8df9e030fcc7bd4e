/*
 * Gives handlers the cluster number a search has reached. The number is fixed by the internal
 * constructor, and Cancelled starts false until a handler sets it to ask the search to stop.
 */
using System;

namespace com.belrenex.diskspectra
{
    public class ClusterSearchUpdateEventArgs : EventArgs
    {
        private ulong m_CurrentClusterNumber;
        private bool m_Cancelled;

        internal ClusterSearchUpdateEventArgs(ulong CurrentUpdateClusterNum)
        {
            m_CurrentClusterNumber = CurrentUpdateClusterNum;
        }

        /// <summary>
        /// Read-only; returns the value passed in as CurrentUpdateClusterNum.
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
