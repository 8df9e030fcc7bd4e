using System.Windows;
using System;
using System.Windows.Interop;
using System.Windows.Threading;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra {
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application {
		public App() {
			// create HWND-based invisible window
			HwndSource hwnd = new HwndSource(0, 0, 0, 0, 0, string.Empty, IntPtr.Zero);
		}

		private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
			try {
				// Marking it handled keeps WPF from ending the process before the dialog runs.
				e.Handled = true;
				// Unsubscribing first means an exception thrown while the error dialog is open, or
				// while recording, is not routed back into this handler, so the handler cannot
				// re-enter itself.
				DispatcherUnhandledException -= new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
				// 2 possible ways to exit within try
				// 1) technical support requested
				// 2) no technical support requested
				string szErrorId = null;
				try {
					FileSLink.RecordAppException(e.Exception, out szErrorId);
				} catch {
					// A failed record still lets the dialog show; the empty id is then passed on
					// to the operation or clear call.
					szErrorId = string.Empty;
				}
				ErrRecord errWnd = new ErrRecord();
				bool? bSupport = errWnd.ShowDialog();
				if (bSupport == true) {
					// exit with errors recorded for support tech
					FileSLink.RecordAppExcOperation(errWnd.OperationText, ref szErrorId);
				} else {
					// exit by cancel with errors intentionally cleared
					FileSLink.ClearAppExceptionErrors(szErrorId);
				}
				// exit after dialog
				MainWindow.Close();
			} catch {
				// Reached when any step above throws, including the dialog or closing the main
				// window.
				try {
					// try polite shutdown
					Shutdown();
				} catch {
					// process will have to die hard now...
				}
			}
		}

		private void App_Startup(object sender, StartupEventArgs e) {
			// app level crash cart handler
			DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
		}
	}
}
