/*
 * Throttles message pumping during long work on the WPF UI thread, calling WinForms DoEvents at
 * most once per interval.
 */
using System.Diagnostics;

using System.Windows;
using System.Windows.Forms;

namespace com.belrenex.diskspectra {
	internal class EventsMonitor {
		private long      m_CheckTime;
		private Stopwatch m_CheckTimer  = Stopwatch.StartNew();

		/// <summary>
		/// Returns null off the dispatcher thread. A negative interval becomes 500 ms.
		/// </summary>
		public static EventsMonitor GetGUIMonitor(long UpdateTime) {
			if(System.Windows.Application.Current.Dispatcher.CheckAccess()) {
				return new EventsMonitor(UpdateTime < 0 ? 500 : UpdateTime);
			}
			return null;
		}

		public EventsMonitor(long CheckTime) {
			m_CheckTime = CheckTime;
		}

		public void CheckEvents() {
			if(m_CheckTimer.ElapsedMilliseconds >= m_CheckTime) {
				if(System.Windows.Application.Current.Dispatcher.CheckAccess()) {
					System.Windows.Forms.Application.DoEvents();
					// Reset then Start measures the next interval from this pump.
					m_CheckTimer.Reset();
					m_CheckTimer.Start();
				}
			}
		}
	}
}
