/*
 * Hands an ApplyEditSecResults object, fixed at construction, to event handlers. The Cancelled
 * flag starts false, and a handler can set it to ask whoever raised the event to stop.
 */
using System;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    public class ApplySecUpdateUpdateEventArgs : EventArgs
    {
        private ApplyEditSecResults m_EditSecResults;
        /// <summary>
        /// False until a handler sets it; the raiser reads it back after the event returns.
        /// </summary>
        private bool m_Cancelled;

        internal ApplySecUpdateUpdateEventArgs(ApplyEditSecResults EditSecResults)
        {
            m_EditSecResults = EditSecResults;
        }

        public ApplyEditSecResults EditSecResults
        {
            get
            {
                return m_EditSecResults;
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
