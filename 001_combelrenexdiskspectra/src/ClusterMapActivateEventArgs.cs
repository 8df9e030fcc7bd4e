/*
 * Passes a single tick count, set once at construction, to handlers; it has no Cancelled flag, so
 * handlers can't stop the raiser.
 */
using System;

namespace com.belrenex.diskspectra
{
    public class ClusterMapActivateEventArgs : EventArgs
    {
        private long m_ActiveTickCount;

        internal ClusterMapActivateEventArgs(long ActiveTickCount)
        {
            m_ActiveTickCount = ActiveTickCount;
        }

        public long VolumeActiveTickCount
        {
            get
            {
                return m_ActiveTickCount;
            }
        }
    }
}
