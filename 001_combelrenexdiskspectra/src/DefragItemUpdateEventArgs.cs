/*
 * Passes DefragResults and two timing values to handlers and carries two values back. Cancelled
 * asks the raiser to stop. NewUpdateTime starts as the raiser's base value, and a handler may
 * overwrite it.
 */
using System;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    public class DefragItemUpdateEventArgs : EventArgs
    {
        private DefragResults m_ProgressResults;
        private bool m_Cancelled;

        /// <summary>
        /// The setter is private, so handlers can read this value but not change it.
        /// </summary>
        public uint DefragCallProcessTime { get; private set; }

        /// <summary>
        /// The setter is public, unlike DefragCallProcessTime's, so the raiser can read back
        /// whatever a handler stored here.
        /// </summary>
        public uint NewUpdateTime { get; set; }

        internal DefragItemUpdateEventArgs(DefragResults ProgressResults, uint CallProcessTime, uint BaseNewUpdateTime)
        {
            m_ProgressResults = ProgressResults;
            DefragCallProcessTime = CallProcessTime;
            NewUpdateTime = BaseNewUpdateTime;
        }

        public DefragResults ProgressResults
        {
            get
            {
                return m_ProgressResults;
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
