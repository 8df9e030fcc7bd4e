using System.IO;
using System.Threading;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// The item a defragment works on, and the event that asks a running defragment of it to
    /// stop.
    /// </summary>
    public class DefragItemHandle
    {
        private FileSystemInfo m_DefragItem;
        private ManualResetEvent m_StopEvent = new ManualResetEvent(false);

        public DefragItemHandle(FileSystemInfo DefragItem)
        {
            m_DefragItem = DefragItem;
        }

        public FileSystemInfo DefragItem { get { return m_DefragItem; } }

        public void SetStopEvent()
        {
            m_StopEvent.Set();
        }

        internal bool StopRequested { get { return m_StopEvent.WaitOne(0); } }
    }
}
