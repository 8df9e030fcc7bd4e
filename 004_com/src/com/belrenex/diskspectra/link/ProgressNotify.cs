using System;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// Progress shown on a window's taskbar button: a state, and a value out of a total while the
    /// state is Normal.
    /// </summary>
    public class ProgressNotify : IDisposable
    {
        public enum ProgressState
        {
            NoProgress = 0,
            Indeterminate = 1,
            Normal = 2,
            Error = 4
        }

        private IntPtr m_WindowHandle;
        private ProgressState m_State;
        private ulong m_Total;
        private ulong m_Completed;

        public ProgressNotify(IntPtr WindowHandle)
        {
            m_WindowHandle = WindowHandle;
            m_State = ProgressState.NoProgress;
        }

        public ProgressState State
        {
            get { return m_State; }
            set { m_State = value; }
        }

        public void SetProgressValue(ulong Total, ulong Completed)
        {
            m_Total = Total;
            m_Completed = Math.Min(Completed, Total);
        }

        public void Dispose()
        {
            m_State = ProgressState.NoProgress;
            m_WindowHandle = IntPtr.Zero;
        }
    }
}
