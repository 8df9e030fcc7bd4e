using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Media;
using System.Globalization;
using Microsoft.Win32;
using System.Text;
using System.Diagnostics;
using FLink = com.belrenex.diskspectra.link.FileSLink;
using VFileSvc = com.belrenex.web.service.client.FilesSvc;
using VFileSvcCommon = com.belrenex.web.comm.svc.common.FileSvcXferType;
using System.Net.NetworkInformation;
using static com.belrenex.diskspectra.FSUtil.WpfStatics;

namespace com.belrenex.diskspectra
{
	internal class FSUtil
	{
		public delegate void ProcessingErrorNotify(object sender, EventArgs e, string ErrMsg);

		private class SendFileInfo
		{
			public SendFileInfo(RegistryKey ErrFileKey, Dictionary<string, List<FileInfo>> SendFiles)
			{
				ErrListKey = ErrFileKey;
				SendFileList = SendFiles;
			}

			public RegistryKey ErrListKey { get; private set; }
			
			public Dictionary<string, List<FileInfo>> SendFileList { get; private set; }
		}
		#region Constants and Class Variables
		private const string LargeNumberFormatString = "{0:N0} bytes";

		private static Thread s_SendFileThread = null;
		private static Mutex s_FileSendMutex = null;
		
		// The WPF-typed statics stand apart, so that the console, which has no WPF, can load FSUtil.
		internal static class WpfStatics
		{
			internal static Dictionary<Cursor, int> s_CursorOverrides = new Dictionary<Cursor, int>();
			internal static Dictionary<long, Cursor> s_CursorOverrideIDs = new Dictionary<long, Cursor>();
			internal static Dictionary<int, BitmapImage> s_DriveTypeBitmapList = new Dictionary<int,BitmapImage>();
			internal static Dictionary<ItemImageInstanceType, BitmapImage> s_ItemTypeBitmapList = new Dictionary<ItemImageInstanceType,BitmapImage>();
			internal static Dictionary<MsgIconType, BitmapImage> s_MsgIconBitmapList = new Dictionary<MsgIconType, BitmapImage>();
		}

		private static long s_NextCursorOverrideID = 0;
		private static volatile bool m_ShutdownStarted = false;
		private static object s_ClassLock = new object();
		private static volatile List<string> s_SpecialFolderList = null;
		private static List<ulong> s_BaseBreakSizes = null;
		private static List<string> s_BreakNames = null;

		private static Dictionary<string, forms.FontGlyphSet> s_FontGlyphSets = new Dictionary<string, forms.FontGlyphSet>();
		private static ulong s_ValidFileAttrFlags = 0;

		private static ulong s_PhysicalMemory = 0;

		private static Thread s_DisposerThread = null;
		private static List<IDisposable> s_DisposerList = null;
		private static int s_SinglePrecisionNumberFormatPadLength = 0;
		private static int s_DoublePrecisionNumberFormatPadLength = 0;

		/// <summary>
		/// Builds the unit tables and the widest "G" string lengths for float and double.
		/// BreakSizes and BreakNames must stay the same length and in ascending order, because
		/// GetLargeByteString indexes both with the same WrkIndex.
		/// </summary>
		static FSUtil()
		{
			s_BaseBreakSizes = new List<ulong>();
			s_BreakNames = new List<string>();

			s_PhysicalMemory = FLink.PhysicalMemory;

			// Set the base break sizes in order to get a format string
			BreakSizes.Add(1024ul);
			BreakSizes.Add(1024ul * 1024ul);
			BreakSizes.Add(1024ul * 1024ul * 1024ul);
			BreakSizes.Add(1024ul * 1024ul * 1024ul * 1024ul);
			BreakSizes.Add(1024ul * 1024ul * 1024ul * 1024ul * 1024ul);
			BreakSizes.Add(1024ul * 1024ul * 1024ul * 1024ul * 1024ul * 1024ul);

			BreakNames.Add("KB");
			BreakNames.Add("MB");
			BreakNames.Add("GB");
			BreakNames.Add("TB");
			BreakNames.Add("PB");
			BreakNames.Add("EB");

            // Calculate the largest single precision number format length.
            string NumVal = String.Empty;
            Single DoubleVal = Single.MaxValue;
            NumVal = DoubleVal.ToString("G");
            s_SinglePrecisionNumberFormatPadLength = Math.Max(s_SinglePrecisionNumberFormatPadLength, NumVal.Length);
            DoubleVal = Single.MinValue;
            NumVal = DoubleVal.ToString("G");
            s_SinglePrecisionNumberFormatPadLength = Math.Max(s_SinglePrecisionNumberFormatPadLength, NumVal.Length);
            // The loop keeps adding a tenth of the last step to -1 until the sum stops changing.
            // That gives a negative value carrying the most digits the type can show, and its "G"
            // text is compared with MaxValue and MinValue to find the widest string. Note that
            // DoubleVal here is a Single and SingleVal below is a double.
            Single MinSpan;
            Single OldMinValue;
            DoubleVal = MinSpan = -1;
            do
            {
	            OldMinValue = DoubleVal;
	            MinSpan /= 10;
	            DoubleVal += MinSpan;
            } while (DoubleVal != OldMinValue);
            NumVal = DoubleVal.ToString("G");
            s_SinglePrecisionNumberFormatPadLength = Math.Max(s_SinglePrecisionNumberFormatPadLength, NumVal.Length);

            // Calculate the largest double precision number format length.
            NumVal = String.Empty;
            double SingleVal = double.MaxValue;
            NumVal = SingleVal.ToString("G");
            s_DoublePrecisionNumberFormatPadLength = Math.Max(s_DoublePrecisionNumberFormatPadLength, NumVal.Length);
            SingleVal = double.MinValue;
            NumVal = SingleVal.ToString("G");
            s_DoublePrecisionNumberFormatPadLength = Math.Max(s_DoublePrecisionNumberFormatPadLength, NumVal.Length);
            double MinDoubleSpan;
            double OldMinDoubleValue;
            SingleVal = MinDoubleSpan = -1;
            do
            {
	            OldMinDoubleValue = SingleVal;
	            MinDoubleSpan /= 10;
	            SingleVal += MinDoubleSpan;
            } while (SingleVal != OldMinDoubleValue);
            NumVal = SingleVal.ToString("G");
            s_DoublePrecisionNumberFormatPadLength = Math.Max(s_DoublePrecisionNumberFormatPadLength, NumVal.Length);

			// Builds a mask of every defined FileAttributes bit, exposed as
			// ValidFileAttributesFlags.
			foreach(var FileAttr in Enum.GetValues(typeof(FileAttributes)))
			{
				s_ValidFileAttrFlags |= Convert.ToUInt64((FileAttributes)FileAttr);
			}

			// Keys are upper-cased so that lookups in GetFontGlyphInfo ignore case. This entry is
			// built ahead of time so the first request for it finds it in the cache.
			s_FontGlyphSets.Add("Lucida Console".ToUpper(), new forms.FontGlyphSet("Lucida Console"));
		}
		#endregion Constants and Class Variables
		#region Properties
		/// <summary>
		/// Created lazily under ClassLock. The name "__DS_SendErrFileMux" is shared by every
		/// process that opens it, so uploads run one at a time across instances.
		/// </summary>
		private static Mutex ErrFileSendMux
		{
			get
			{
				lock (ClassLock)
				{
					if (null == s_FileSendMutex)
					{
						s_FileSendMutex = new Mutex(false, "__DS_SendErrFileMux");
					}
					return s_FileSendMutex;
				}
			}
		}

		public static event ProcessingErrorNotify FileSendErrNotify;

		/// <summary>
		/// A new map is built on every call. Its keys are lower-case extensions without the dot,
		/// and RunErrFileSend looks files up by those keys.
		/// </summary>
		internal static Dictionary<string, VFileSvcCommon> KnownErrFileTypes
		{
			get
			{
				return new Dictionary<string, VFileSvcCommon>()
				{
					{ "dmp", VFileSvcCommon.FileXferAppDump },
					{ "manifest", VFileSvcCommon.FileXferAppErrList },
					{ "excerr", VFileSvcCommon.FileXferAppException }
				};
			}
		}

		/// <summary>
		/// Null means the system default proxy is used. An address is built only when the default
		/// is turned off and a server is named, as "server:port".
		/// </summary>
		internal static Uri ProxyServerAddress
		{
			get
			{
				return ((!Properties.Settings.Default.DefaultProxy) 
						&& (!string.IsNullOrEmpty(Properties.Settings.Default.ProxyServer)))
					? new Uri(string.Format("{0}:{1}", Properties.Settings.Default.ProxyServer, Properties.Settings.Default.ProxyPort))
					: null;
			}
		}

		internal static bool BypassProxyOnLocal
		{
			get{ return Properties.Settings.Default.ProxyBypassOnLocal; }
			set{ Properties.Settings.Default.ProxyBypassOnLocal = value; }
		}

		internal static Uri LicSvcAddress
		{
			get
			{
				return new Uri(Properties.Settings.Default.LicSvcAddress);
			}
		}

		internal static Uri FilesSvcAddress
		{
			get
			{
				return new Uri(Properties.Settings.Default.FilesSvcAddress);
			}
		}

		/// <summary>
		/// Locking object to make static class thread safe.
		/// </summary>
		private static object ClassLock
		{
			get{ return s_ClassLock; }
		}

		private static List<ulong> BreakSizes
		{
			get{ return s_BaseBreakSizes; }
		}

		private static List<string> BreakNames
		{
			get{ return s_BreakNames; }
		}
		#endregion Properties
		#region Functions
		/// <summary>
		/// True only when every bit of PromptFlag is set. A settings value that cannot be read is
		/// reset to 0, and the method then reports false.
		/// </summary>
		internal static bool HelperOptionSet(NoHelperMsgPrompts PromptFlag)
		{
			NoHelperMsgPrompts CurrentVal = NoHelperMsgPrompts.NullPrompt;
			try
			{
				CurrentVal = (NoHelperMsgPrompts)Properties.Settings.Default.Notifies;
			}
			catch
			{
				try { Properties.Settings.Default.Notifies = 0; }
				catch { }
			}

			return ((CurrentVal & PromptFlag) == PromptFlag);
		}

		/// <summary>
		/// Sets or clears the flag bits and saves the settings at once. Any failure is swallowed,
		/// so the setting may stay unchanged.
		/// </summary>
		internal static void SetHelperOption(NoHelperMsgPrompts PromptFlag, bool SetOn)
		{
			NoHelperMsgPrompts CurrentVal = NoHelperMsgPrompts.NullPrompt;
			try
			{
				CurrentVal = (NoHelperMsgPrompts)Properties.Settings.Default.Notifies;
			}
			catch { }
			try
			{
				if (SetOn)
				{
					// Adding option
					CurrentVal |= PromptFlag;
				}
				else
				{
					// Removing option
					CurrentVal = (NoHelperMsgPrompts)(((ulong)CurrentVal) & (~((ulong)PromptFlag)));
				}

				Properties.Settings.Default.Notifies = (ulong)CurrentVal;
				Properties.Settings.Default.Save();
			}
			catch { }
		}

		/// <summary>
		/// Background body of SendErrFiles. It uploads every listed file in one service call,
		/// deletes each local file the service reports as transferred, and removes the registry
		/// value for each type whose list has emptied. Anything that fails stays listed, so it can
		/// be offered again on a later run.
		/// </summary>
		private static void RunErrFileSend(object WrkData)
		{
			string ErrMsg = null;
			bool HasMutex = false;

			try
			{
				var CurSendInfo = WrkData as SendFileInfo;
				if (null == CurSendInfo)
				{
					return;
				}

				// The mutex is named, so the one-second wait also guards against other processes
				// running the same upload. On timeout this thread just returns, and the finally
				// block still clears s_SendFileThread.
				if (!ErrFileSendMux.WaitOne(1000))
				{
					// Assume that someone else will eventually process the error files
					return;
				}
				HasMutex = true;

				var Files = new List<FileInfo>();
				var Types = new List<VFileSvcCommon>();
				VFileSvc.FileXFerResults SvcResults = null;

				var ExtTypeMap = KnownErrFileTypes;
				foreach (var ErrType in CurSendInfo.SendFileList.Keys)
				{
					var TypeFileList = CurSendInfo.SendFileList[ErrType];
					foreach (var CurFile in TypeFileList)
					{
						Files.Add(CurFile);
						// The extension is lower-cased and its dot stripped before the lookup. A
						// file whose extension is not a key of KnownErrFileTypes raises
						// KeyNotFoundException here, before anything is sent.
						Types.Add(ExtTypeMap[CurFile.Extension.ToLower().Trim(new char[] {'.'})]);
					}
				}

				try
				{
					SvcResults = VFileSvc.SendFiles(Files, Types, FilesSvcAddress, ProxyServerAddress, BypassProxyOnLocal);
				}
				catch
				{
					ErrMsg = "There was a general error while communicating with the remote file server.  You may be prompted to send the error files again the next time you run your application.";
					// This return still runs the finally block, which raises FileSendErrNotify
					// with the message set just above.
					return;
				}
				if (string.IsNullOrEmpty(ErrMsg))
				{
					// Fewer result entries than files sent means some files got no answer at all.
					// This is checked before the per-result success count.
					if (SvcResults.Transfers.Count < Files.Count)
					{
						ErrMsg = "Some of the files failed to transfer to the file server.  You may be prompted to send these error files again the next time you run your application.";
					}
					else if (SvcResults.SuccessCount != SvcResults.Transfers.Count)
					{
						if (0 == SvcResults.SuccessCount)
						{
							ErrMsg = "The selected files failed to transfer to the file server.  You may be prompted to send the error files again the next time you run your application.";
						}
						else
						{
							ErrMsg = "Some of the files failed to transfer to the file server.  You may be prompted to send these error files again the next time you run your application.";
						}
					}
				}

				foreach(var CurResult in SvcResults.Transfers)
				{
					// A transfer counts as done only when ResultCode is 0 and XFerEnd has been set
					// to something other than DateTime.MaxValue.
					if ((0 == CurResult.ResultCode) && (DateTime.MaxValue != CurResult.XFerEnd))
					{
						// Successful transfer
						foreach (var FileType in CurSendInfo.SendFileList.Keys)
						{
							var TypeFileList = CurSendInfo.SendFileList[FileType];
							var IsDone = false;
							foreach (var CurFileInfo in TypeFileList)
							{
								if (CurFileInfo.FullName == CurResult.FileName)
								{
									// The list is changed while it is being enumerated. The break
									// that follows must stay directly after Remove, or the next
									// MoveNext throws InvalidOperationException.
									TypeFileList.Remove(CurFileInfo);
									// Delete the file to clean it up off the local machine
									try{ File.Delete(CurFileInfo.FullName); } catch { }
									IsDone = true;
									break;
								}
							}
							if (IsDone)
							{
								break;
							}
						}
					}
				}
				
				// If there were no files left for a type then delete that registry entry
				{
					var ClearTypeList = new List<string>();
					foreach (var CurType in CurSendInfo.SendFileList.Keys)
					{
						// Only types with no files left lose their registry value. Types that
						// still hold failed files stay recorded.
						if (0 == CurSendInfo.SendFileList[CurType].Count)
						{
							ClearTypeList.Add(CurType);
						}
					}

					foreach (var CurType in ClearTypeList)
					{
						try { CurSendInfo.ErrListKey.DeleteValue(CurType); } catch { }
					}
				}
			}
			finally
			{
				// The mutex is released only if this thread acquired it, because releasing an
				// unowned mutex throws. The field is nulled, so ErrFileSendMux creates a fresh
				// handle on the next send.
				lock (ClassLock)
				{
					if (null != s_FileSendMutex)
					{
						if (HasMutex)
						{
							s_FileSendMutex.ReleaseMutex();
						}
						s_FileSendMutex = null;
					}
					s_SendFileThread = null;
				}
				if (!string.IsNullOrEmpty(ErrMsg))
				{
					// The handler is copied to a local so that an unsubscribe between the null
					// test and the call cannot cause a NullReferenceException. It is called
					// outside ClassLock.
					var ErrHandler = FileSendErrNotify;
					if (null != ErrHandler)
					{
						ErrHandler(null, new EventArgs(), ErrMsg);
					}
				}
			}
		}

		/// <summary>
		/// Starts the upload on a new thread and returns false if one is already running. The
		/// thread is not a background thread, so the process waits for the upload to finish before
		/// it exits. SendFiles lists are changed by the worker thread while it runs.
		/// </summary>
		internal static bool SendErrFiles(RegistryKey ErrFileKey, Dictionary<string, List<FileInfo>> SendFiles)
		{
			lock (ClassLock)
			{
				if (null != s_SendFileThread)
				{
					return false;
				}

				try
				{
					s_SendFileThread = new Thread(RunErrFileSend);
					s_SendFileThread.Name = "File Send";
					s_SendFileThread.IsBackground = false;
					s_SendFileThread.Start(new SendFileInfo(ErrFileKey, SendFiles));
				}
				catch
				{
					lock (ClassLock)
					{
						if (null != s_FileSendMutex)
						{
							s_SendFileThread = null;
						}
					}

					throw;
				}
			}

			return true;
		}

		/// <summary>
		/// Drops every outstanding ticket. Later DecMouseOverride calls with old IDs find nothing
		/// and return early. This method expects Application.Current to be non-null.
		/// </summary>
		internal static void ClearMouseOverride()
		{
			lock (ClassLock)
			{
				s_CursorOverrides = new Dictionary<Cursor, int>();
				s_CursorOverrideIDs = new Dictionary<long, Cursor>();
			}

			if (Application.Current.Dispatcher.CheckAccess())
			{
				CallbackSetMouseOverride(null);
				return;
			}

			Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(delegate { CallbackSetMouseOverride(null); return; }));
		}
		
		private static void CallbackSetMouseOverride(Cursor OverrideCursor)
		{
			Mouse.OverrideCursor = OverrideCursor;
		}

		/// <summary>
		/// Parses decimal text with thousands separators and surrounding white space, or hex after
		/// a "0x"/"0X" prefix. Null or empty text returns 0. Invalid text or a value over
		/// ulong.MaxValue throws. The prefix is stripped only when something follows it, so "0x"
		/// alone throws.
		/// </summary>
		internal static ulong TextULongNumber(string NumberText)
		{
			if (string.IsNullOrEmpty(NumberText))
			{
				return 0;
			}

			NumberStyles UseStyle = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
									| NumberStyles.AllowThousands;

			// Parse the unsigned 64-bit (magnitude) value
			if ((NumberText.Length > 2) && NumberText.StartsWith("0x", true, CultureInfo.CurrentUICulture))
			{
				NumberText = NumberText.Substring(2);
				UseStyle = NumberStyles.HexNumber;
			}
			return ulong.Parse(NumberText, UseStyle);
		}

		/// <summary>
		/// Uses the same rules as TextULongNumber but returns false instead of throwing. The hex
		/// prefix is honoured only when AllowHex is set.
		/// </summary>
		internal static bool IsTextValidULong(string CheckText, bool AllowHex)
		{
			if (string.IsNullOrEmpty(CheckText))
			{
				return false;
			}

			try
			{
				NumberStyles UseStyle = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
										| NumberStyles.AllowThousands;

				// Parse the unsigned 64-bit (magnitude) value
				if (AllowHex && (CheckText.Length > 2) && CheckText.StartsWith("0x", true, CultureInfo.CurrentUICulture))
				{
					CheckText = CheckText.Substring(2);
					UseStyle = NumberStyles.HexNumber;
				}
				ulong.Parse(CheckText, UseStyle);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Pushes a busy cursor and returns a ticket ID that must be handed to DecMouseOverride
		/// exactly once. IDs start at 1 and never repeat within a run. The counts are kept per
		/// cursor, so nested pushes of the same cursor need matching pops. The cursor shown is the
		/// first key of s_CursorOverrides.
		/// </summary>
		internal static long IncMouseOverride(Cursor OverrideCursor)
		{
			long RetVal = 0;
			Cursor SetOverrideCursor = null;

			lock (ClassLock)
			{
				RetVal = ++s_NextCursorOverrideID;
				s_CursorOverrideIDs.Add(RetVal, OverrideCursor);
				if (s_CursorOverrides.ContainsKey(OverrideCursor))
				{
					s_CursorOverrides[OverrideCursor]++;
				}
				else
				{
					s_CursorOverrides.Add(OverrideCursor, 1);
				}
				SetOverrideCursor = s_CursorOverrides.Keys.First();
			}

			if (null != Application.Current)
			{
				if (Application.Current.Dispatcher.CheckAccess())
				{
					CallbackSetMouseOverride(SetOverrideCursor);
				}
				else
				{
					// Invoke at Send priority runs synchronously on the UI thread, so the cursor
					// has changed by the time this method returns.
					Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(delegate { CallbackSetMouseOverride(SetOverrideCursor); return; }));
				}
			}

			return RetVal;
		}

		/// <summary>
		/// An unknown or already used ID is ignored, so a duplicate call does nothing. When the
		/// last count goes, both maps are replaced and SetOverrideCursor stays null, which clears
		/// Mouse.OverrideCursor.
		/// </summary>
		internal static void DecMouseOverride(long OverrideCursorID)
		{
			Cursor SetOverrideCursor = null;
			Cursor OverrideCursor;

			lock (ClassLock)
			{
				if (!s_CursorOverrideIDs.ContainsKey(OverrideCursorID))
				{
					return;
				}

				OverrideCursor = s_CursorOverrideIDs[OverrideCursorID];
				s_CursorOverrideIDs.Remove(OverrideCursorID);
				if (!s_CursorOverrides.ContainsKey(OverrideCursor))
				{
					return;
				}

				if ((--s_CursorOverrides[OverrideCursor]) == 0)
				{
					s_CursorOverrides.Remove(OverrideCursor);
					if (0 == s_CursorOverrides.Count)
					{
						s_CursorOverrides = new Dictionary<Cursor, int>();
						s_CursorOverrideIDs = new Dictionary<long, Cursor>();
					}
					else
					{
						SetOverrideCursor = s_CursorOverrides.Keys.First();
					}
				}
			}

			if (null != Application.Current)
			{
				if (Application.Current.Dispatcher.CheckAccess())
				{
					CallbackSetMouseOverride(SetOverrideCursor);
					return;
				}
				Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new ThreadStart(delegate { CallbackSetMouseOverride(SetOverrideCursor); return; }));
			}
		}

		private static void AddDisposeItem(IDisposable Item)
		{
			lock (ClassLock)
			{
				if (null == s_DisposerList)
				{
					s_DisposerList = new List<IDisposable>();
				}
				s_DisposerList.Add(Item);

				if (null == s_DisposerThread)
				{
					s_DisposerThread = new Thread(RunDisposer);
					s_DisposerThread.IsBackground = true;
					s_DisposerThread.Name = "Disposer";
					s_DisposerThread.Start();
				}
			}
		}

		/// <summary>
		/// PreDispose always runs first. An item is disposed inline only once ShutdownStarted is
		/// set and it reports CanDispose. Otherwise it goes to the disposer thread, which waits
		/// until CanDispose is true.
		/// </summary>
		public static void DisposeItem(IDisposable Item)
		{
			if (null == Item)
			{
				return;
			}

			link.IPreDisposable PreDispCheck = Item as link.IPreDisposable;
			if (null != PreDispCheck)
			{
				PreDispCheck.PreDispose();
			}

			if (ShutdownStarted)
			{
				if ((null == PreDispCheck) || ((null != PreDispCheck) && PreDispCheck.CanDispose))
				{
					// Shutting down - Just dispose and move on
					Item.Dispose();
					return;
				}
			}

			// Its not yet time to dispose yet - maybe we have to wait for threads to finish
			AddDisposeItem(Item);
		}

		/// <summary>
		/// The disposer polls about every 100 ms while idle. It exits after 3 empty polls in a row
		/// and nulls s_DisposerThread under the lock, so the next AddDisposeItem starts a new
		/// thread. Any batch of work resets the idle counter.
		/// </summary>
		private static void RunDisposer()
		{
			const int DispExitThreshold = 3;
			int DispRepCount = 0;
			
			Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
			while (true)
			{
				List<IDisposable> RunList = null;

				lock (ClassLock)
				{
					if (null == s_DisposerList)
					{
						if (++DispRepCount >= DispExitThreshold)
						{
							s_DisposerThread = null;
							break;
						}
					}
					else
					{
						// The whole list is taken and the field nulled under the lock, so Dispose
						// calls run outside ClassLock. New items queued meanwhile go into a fresh
						// list.
						RunList = s_DisposerList;
						s_DisposerList = null;
					}
				}

				if (null == RunList)
				{
					// Normal run loop Sleep
					Thread.Sleep(100);
					continue;
				}
				// We do have some work to do, reset the run-loop counter
				DispRepCount = 0;

				foreach (var DispItem in RunList)
				{
					var CheckDispItem = DispItem as link.IPreDisposable;
					bool DisposeNow = true;
					if (null != CheckDispItem)
					{
						if (!CheckDispItem.CanDispose)
						{
							DisposeNow = false;
						}
						// We have to wait, put it back on the list for another run
					}
					if (DisposeNow)
					{
						DispItem.Dispose();
					}
					else
					{
						// An item that is not ready is queued again for the next pass rather than
						// retried at once. That pass comes after the 200 ms sleep.
						AddDisposeItem(DispItem);
					}
				}
				RunList = null;

				Thread.Sleep(200);
			}
		}

		/// <summary>
		/// Produces "[path] Volume..." when a mount path is known, and otherwise just the trimmed
		/// volume segment. UnFormatVolumeDisplay reverses it.
		/// </summary>
		internal static string FormatVolumeDisplay(string VolumeName)
		{
			if (string.IsNullOrEmpty(VolumeName))
			{
				return string.Empty;
			}

			string DispName = GetTrimmedDeviceVolumeName(VolumeName);
			var VolInfo = GetVolumeNameInfo(VolumeName);
			if ((null != VolInfo) && (!string.IsNullOrEmpty(VolInfo.Path)))
			{
				DispName = string.Format("[{0}] {1}", VolInfo.Path, DispName);
			}

			return DispName;
		}

		/// <summary>
		/// Drops everything up to and including ']'. If the rest does not start with a backslash,
		/// "\\?\" is put in front. Example: "[C:\] Volume{x}" gives "\\?\Volume{x}".
		/// </summary>
		internal static string UnFormatVolumeDisplay(string DisplayVolumeName)
		{
			if (string.IsNullOrEmpty(DisplayVolumeName))
			{
				return string.Empty;
			}

			string VolumeName = DisplayVolumeName;
			int TestPos = DisplayVolumeName.IndexOf(']');
			if (TestPos >= 0)
			{
				VolumeName = VolumeName.Substring(TestPos + 1);
			}
			VolumeName = VolumeName.Trim();

			if ((VolumeName.Length > 0) && (VolumeName[0] != '\\'))
			{
				VolumeName = @"\\?\" + VolumeName;
			}

			return VolumeName;
		}

		/// <summary>
		/// Matching ignores case and accepts the full volume name, the mount path or the trimmed
		/// "Volume..." segment.
		/// </summary>
		internal static link.VolumeInfo GetVolumeNameInfo(string VolumeName)
		{
			if (string.IsNullOrEmpty(VolumeName))
			{
				return null;
			}

			List<link.VolumeInfo> VolList = FLink.Volumes;
			string UpperVolumeName = VolumeName.ToUpper();
			foreach (var CurVol in VolList)
			{
				if (CurVol.Name.ToUpper() == UpperVolumeName)
				{
					return CurVol;
				}

				if (CurVol.Path.ToUpper() == UpperVolumeName)
				{
					return CurVol;
				}

				if (GetTrimmedDeviceVolumeName(CurVol.Name).ToUpper() == UpperVolumeName)
				{
					return CurVol;
				}

				if (GetTrimmedDeviceVolumeName(CurVol.Name).ToUpper() == GetTrimmedDeviceVolumeName(UpperVolumeName))
				{
					return CurVol;					
				}
			}

			return null;
		}

		/// <summary>
		/// Returns the first backslash-separated segment that contains "VOLUME" in any case.
		/// Example: "\\?\Volume{x}\" gives "Volume{x}". If no segment matches, the input is
		/// returned unchanged.
		/// </summary>
		internal static string GetTrimmedDeviceVolumeName(string DeviceVolumeName)
		{
			string[] PathStrings;

			if (string.IsNullOrEmpty(DeviceVolumeName))
			{
				return string.Empty;
			}
			PathStrings = DeviceVolumeName.Split(new char[] { '\\' });
			foreach (string Tmp in PathStrings)
			{
				if (Tmp.ToUpper().IndexOf("VOLUME") >= 0)
				{
					return Tmp;
				}
			}

			return DeviceVolumeName;
		}

		/// <summary>
		/// Maps fragment index 0..100 to a colour: cyan at 0, green at 15, yellow at 50, red at
		/// 100. Example: 32.5 gives red round(255*17.5/35)=128, which is (128,255,0). A value below
		/// 0 or above 100 makes a channel fall outside 0..255, and Convert.ToByte throws
		/// OverflowException.
		/// </summary>
		internal static Color GetClusterFragmentIndexColor(double FragmentIndex)
		{
			// Don't do the calculation if we don't have the proper license
			if (!FLink.AppFeatureSupported(link.AppFeature.ClusterFragmentIndex))
			{
				return Colors.Black;
			}

			if (FragmentIndex > 50)
			{
				// Red goes down to 0 after 100 at 50, green amps intensity between 50 and 100
				return Color.FromRgb(255, Convert.ToByte(Math.Round(255 - (255 * ((FragmentIndex - 50) / 50)))), 0);
			}
			if (FragmentIndex > 15)
			{
				// Green comes up from 0 at 15, Red comes up from 0 and ambers to 255
				return Color.FromRgb(Convert.ToByte(Math.Round(255 * ((FragmentIndex - 15) / 35))), 255, 0);
			}
			// Blue comes up first to 255 at 0 and recedes by 15, Green comes up to 255 at 15 from 0
			return Color.FromRgb(0, 255, Convert.ToByte(Math.Round(255 - (255 * (FragmentIndex / 15)))));
		}

		internal static SolidColorBrush GetClusterFragmentIndexBrush(double FragmentIndex)
		{
			// Don't do the calculation if we don't have the proper license
			if (!FLink.AppFeatureSupported(link.AppFeature.ClusterFragmentIndex))
			{
				return null;
			}

			return new SolidColorBrush(GetClusterFragmentIndexColor(FragmentIndex));
		}

		internal static SolidColorBrush GetClusterFragmentIndexBackgroundBrush(double FragmentIndex)
		{
			// Don't do the calculation if we don't have the proper license
			if (!FLink.AppFeatureSupported(link.AppFeature.ClusterFragmentIndex))
			{
				return Brushes.Transparent;
			}

			Color RetColor = GetClusterFragmentIndexColor(FragmentIndex);
			// Alpha 200 lets the row behind show through the background brush. The same value is
			// used by every background brush here.
			RetColor.A = 200;

			return new SolidColorBrush(RetColor);
		}

		/// <summary>
		/// Above a ratio of 2 the colour stays red and grows greener as the file nears a limit of
		/// clusters. That limit depends on the ratio band and on IsDir: up to 10 it is 4 clusters
		/// for a directory or 6 for a file, up to 20 it is 2 or 3, and beyond that 1 or 2. Example:
		/// a 4096-byte cluster, ratio 5, an 8192-byte file: 8192/4096 = 2 of 6 blocks, so green is
		/// round(255*4/6)=170.
		/// </summary>
		internal static Color GetSizeRatioColor(double SizeRatio, ulong FileSize, bool IsDir)
		{
			// Don't do the calculation if we don't have the proper license
			if (!FLink.AppFeatureSupported(link.AppFeature.FileSizeOnDisk))
			{
				return Colors.Black;
			}

			if (SizeRatio> 2)
			{
				FileVolumeData VolData = FileVolumeData.ActiveVolumeData;
				if (null == VolData)
				{
					return Color.FromRgb(255, 0, 0);
				}

				var ClusterSize = VolData.ClusterSize;
				// At ClusterSize + IsDir(1, 0), fade until Cluster size + (IsDir(2, 1)X2) for dirs vs twice the file size
				var ClusterBlockPerCluster = SizeRatio <= 10 ? IsDir ? 4u : 6u : SizeRatio <= 20 ? IsDir ? 2u : 3u : IsDir ? 1u : 2u;
				if (FileSize >= (ClusterSize * ClusterBlockPerCluster))
				{
					// It is mostly at the cluster size limit now so just leave in red
					return Color.FromRgb(255, 0, 0);
				}

				double WrkSizeRatio = FileSize;
				WrkSizeRatio /= ClusterSize;

				// Red goes down to 0 up to Cluster size, green amps intensity between 0 and Cluster size
				return Color.FromRgb(255, 
							Convert.ToByte(Math.Round(255 * ((ClusterBlockPerCluster - WrkSizeRatio) / ClusterBlockPerCluster))),
							0);
			}
			// Between 1 and 2, red rises from 0 to 255 with green held full. Example: 1.5 gives
			// (128,255,0). At 0.5 or below the colour is cyan, and between 0.5 and 1 blue fades
			// out: 0.75 gives blue 128.
			if (SizeRatio > 1)
			{
				// Green comes up from 1, Red comes up from 0 and ambers to 255
				return Color.FromRgb(Convert.ToByte(Math.Round(255 * (SizeRatio - 1))), 255, 0);
			}
			if (SizeRatio <= 0.5)
			{
				return Color.FromRgb(0, 255, 255);
			}
			return Color.FromRgb(0, 255, Convert.ToByte(Math.Round(255 - (255 * ((SizeRatio - 0.5) / 0.5)))));
		}

		internal static SolidColorBrush GetSizeRatioBrush(double SizeRatio, ulong FileSize, bool IsDir)
		{
			// Don't do the calculation if we don't have the proper license
			if (!FLink.AppFeatureSupported(link.AppFeature.FileSizeOnDisk))
			{
				return null;
			}

			return new SolidColorBrush(GetSizeRatioColor(SizeRatio, FileSize, IsDir));
		}

		internal static SolidColorBrush GetSizeRatioBackgroundBrush(double SizeRatio, ulong FileSize, bool IsDir)
		{
			// Don't do the calculation if we don't have the proper license
			if (!FLink.AppFeatureSupported(link.AppFeature.FileSizeOnDisk))
			{
				return System.Windows.Media.Brushes.Transparent;
			}

			Color RetColor = GetSizeRatioColor(SizeRatio, FileSize, IsDir);
			RetColor.A = 200;

			return new SolidColorBrush(RetColor);
		}

		/// <summary>
		/// Below a ratio of 1 the colour runs from red at 0 to yellow at 1, for example 0.5 gives
		/// (255,128,0). From 5 up it is always red. In between, the cluster bands work as in
		/// GetSizeRatioColor, with band edges at 2 and 4. A negative ratio makes Convert.ToByte
		/// throw.
		/// </summary>
		internal static Color GetQuotaRatioColor(double QuotaRatio, ulong FileSize, bool IsDir)
		{
			// Don't do the calculation if we don't have the proper license
			if (!FLink.AppFeatureSupported(link.AppFeature.QuotaOnDisk))
			{
				return Colors.Black;
			}

			if (QuotaRatio < 1)
			{
				// Red up from 0 at 0.0, does not decrease until 1.0, 
				// Green amps intensity between 0.0 and 1.0 and remains at 255 until 1
				return Color.FromRgb(255, Convert.ToByte(Math.Round(255 * QuotaRatio)), 0);
			}

			if (QuotaRatio >= 5)
			{
				return Color.FromRgb(255, 0, 0);
			}

			FileVolumeData VolData = FileVolumeData.ActiveVolumeData;
			if (null == VolData)
			{
				return Color.FromRgb(255, 0, 0);
			}

			var ClusterSize = VolData.ClusterSize;
			// At ClusterSize + IsDir(1, 0), fade until Cluster size + (IsDir(2, 1)X2) for dirs vs twice the file size
			var ClusterBlockPerCluster = QuotaRatio <= 2 ? IsDir ? 4u : 6u : QuotaRatio <= 4 ? IsDir ? 2u : 3u : IsDir ? 1u : 2u;
			if (FileSize >= (ClusterSize * ClusterBlockPerCluster))
			{
				// A file already at its cluster limit fades from yellow to red between ratios 1.0
				// and 1.1. Example: 1.05 gives green 128. Past 1.1 it stays red.
				if (QuotaRatio > 1.1)
				{
					// It is mostly at the cluster size limit now so just leave in red
					return Color.FromRgb(255, 0, 0);
				}
				// Eventually at this point green will transition from 255 down to 0 as red stays at 255
				return Color.FromRgb(255, Convert.ToByte(Math.Round(255 * (1 - ((QuotaRatio - 1) / 0.1)))), 0);
			}

			double WrkSizeRatio = FileSize;
			WrkSizeRatio /= ClusterSize;

			// Red goes down to 0 up to Cluster size, green amps intensity between 0 and Cluster size
			return Color.FromRgb(255, 
						Convert.ToByte(Math.Round(255 * ((ClusterBlockPerCluster - WrkSizeRatio) / ClusterBlockPerCluster))),
						0);
		}

		internal static SolidColorBrush GetQuotaRatioBackgroundBrush(double QuotaRatio, ulong FileSize, bool IsDir)
		{
			// Don't do the calculation if we don't have the proper license
			if (!FLink.AppFeatureSupported(link.AppFeature.QuotaOnDisk))
			{
				return System.Windows.Media.Brushes.Transparent;
			}

            Color RetColor = GetQuotaRatioColor(QuotaRatio, FileSize, IsDir); 
			RetColor.A = 200;

			return new SolidColorBrush(RetColor);
		}

		internal static FontWeight GetClusterFragmentIndexWeight(double FragmentIndex)
		{
			if (FragmentIndex >= 90)
			{
				return FontWeights.ExtraBlack;
			}
			if (FragmentIndex >= 80)
			{
				return FontWeights.Black;
			}
			if (FragmentIndex >= 60)
			{
				return FontWeights.ExtraBold;
			}
			if (FragmentIndex >= 40)
			{
				return FontWeights.Bold;
			}
			if (FragmentIndex >= 20)
			{
				return FontWeights.DemiBold;
			}
			if (FragmentIndex >= 10)
			{
				return FontWeights.Medium;
			}
			return FontWeights.Normal;
		}

		internal static SolidColorBrush GetClusterTypeDrawBrush(link.ClusterType GetType)
		{
			switch (GetType)
			{
				case link.ClusterType.System:
					return Brushes.Firebrick;
				case link.ClusterType.Free:
					return Brushes.LightGray;
				case link.ClusterType.FileData:
					return Brushes.MediumSeaGreen;
				case link.ClusterType.FolderData:
					return Brushes.Orange;
			}
			return Brushes.Transparent;
		}

		internal static int SinglePrecisionPadLen
		{
			get{ return s_SinglePrecisionNumberFormatPadLength; }
		}

		internal static bool ShutdownStarted
		{
			get{ return m_ShutdownStarted; }
			// One-way latch: assigning false has no effect once shutdown has started.
			set{ if (value) { m_ShutdownStarted = true; } }
		}

		internal static long VirtMemSize
		{
			get
			{
				Process CurrentProcess = Process.GetCurrentProcess();
				return CurrentProcess.VirtualMemorySize64;
			}
		}

		internal static long PrivateMemSize
		{
			get
			{
				Process CurrentProcess = Process.GetCurrentProcess();
				return CurrentProcess.PrivateMemorySize64;
			}
		}

		internal static ulong PhysicalMemSize
		{
			get { return s_PhysicalMemory; }
		}

		internal static bool HighMemUse
		{
			get
			{
				bool SigMemUse = false;

				// Memory counts as high when private bytes pass a fixed limit, or when virtual
				// size passes a limit taken from physical memory. On 64-bit, 8 GB physical gives a
				// 4 GB limit and 2 GB physical gives 2 GB. On 32-bit, 4 GB physical gives 0.7 of
				// it, about 2.8 GB.
				if (FLink.SysInfo.Is64Bit)
				{
					SigMemUse = (PrivateMemSize > 805306368) || 
						((ulong)VirtMemSize > (PhysicalMemSize > (1024ul * 1024 * 1024 * 3)
										? PhysicalMemSize / 2
										: PhysicalMemSize > ((ulong)(1024ul * 1024 * 1024 * 2.5))
										? ((ulong)(PhysicalMemSize * 0.8))
										: PhysicalMemSize <= ((ulong)(1024ul * 1024 * 1024 * 1.5))
										? ((ulong)(1024ul * 1024 * 1024 * 1.5))
										: PhysicalMemSize));
				}
				else
				{
					SigMemUse = (PrivateMemSize > 536870912) || 
						((ulong)VirtMemSize > (PhysicalMemSize > ((ulong)(1024ul * 1024 * 1024 * 1.5))
										? ((ulong)(PhysicalMemSize * 0.7))
										: ((ulong)(PhysicalMemSize * 0.9))));
				}

				return SigMemUse;
			}
		}

		internal static int DoublePrecisionPadLen
		{
			get{ return s_DoublePrecisionNumberFormatPadLength; }
		}

		/// <summary>
		/// Free and trial levels count as demo. Any other level, including unknown ones, does not.
		/// </summary>
		internal static bool LicenseIsDemo
		{
			get
			{
				switch (FLink.LicenseLevel)
				{
					case link.AppLicenseLevel.DemoFree:
					case link.AppLicenseLevel.DemoPremium:
					case link.AppLicenseLevel.DemoPro:
					case link.AppLicenseLevel.DemoUltimate:
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Built once with double-checked locking. The volatile field makes the finished list
		/// visible to other threads. Paths are upper-cased for case-free comparison, and folders
		/// whose lookup throws are left out.
		/// </summary>
		internal static List<string> SpecialFolders
		{
			get
			{
				if (null == s_SpecialFolderList)
				{
					lock(ClassLock)
					{
						if (null == s_SpecialFolderList)
						{
							List<string> BuildList = new List<string>();
							foreach(Environment.SpecialFolder SpecFolder in Enum.GetValues(typeof(Environment.SpecialFolder)))
							{
								try
								{
									BuildList.Add(Environment.GetFolderPath(SpecFolder).ToUpper());
								}
								catch { }
							}
							s_SpecialFolderList = BuildList;
						}
					}
				}
				return s_SpecialFolderList;
			}
		}

		internal static Color GetClusterTypeDrawColor(link.ClusterType GetType)
		{
			switch (GetType)
			{
				case link.ClusterType.System:
					return Colors.Firebrick;
				case link.ClusterType.Free:
					return Colors.LightGray;
				case link.ClusterType.FileData:
					return Colors.MediumSeaGreen;
				case link.ClusterType.FolderData:
					return Colors.Orange;
			}
			return Colors.Transparent;
		}

		internal static string GetClusterTypeDisplayName(link.ClusterType GetType)
		{
			switch (GetType)
			{
				case link.ClusterType.System:
					return "System";
				case link.ClusterType.Free:
					return "Free";
				case link.ClusterType.FileData:
					return "File Data";
				case link.ClusterType.FolderData:
					return "Folder Data";
			}
			return "Unknown";
		}

		internal static string GetLicenseDisplayString()
		{
			switch (FLink.LicenseLevel)
			{
				case link.AppLicenseLevel.FreeEdition:
					return "Basic";
				case link.AppLicenseLevel.DemoFree:
					return "Basic (Free) (** Trial **)";
				case link.AppLicenseLevel.UltimateEdition:
					return "Ultimate";
				case link.AppLicenseLevel.DemoUltimate:
					return "Ultimate (** Trial **)";
				case link.AppLicenseLevel.PremiumEdition:
					return "Premium";
				case link.AppLicenseLevel.DemoPremium:
					return "Premium (** Trial **)";
				case link.AppLicenseLevel.ProEdition:
					return "Pro";
				case link.AppLicenseLevel.DemoPro:
					return "Pro (** Trial **)";
			}
			return "Unlicensed";
		}

		/// <summary>
		/// Lists the link kinds that can be offered for FileObj, in display order. A null FileObj
		/// gives an empty list. OnVolume is dereferenced for existing directories and files, so it
		/// must be non-null for them. Version major 6 and up is the test used for link kinds that
		/// need Vista or later.
		/// </summary>
		internal static List<link.LinkType> GetItemSupportedLinks(FileVolumeData OnVolume, FileSystemInfo FileObj, bool ForAddingOnly)
		{
			List<link.LinkType> Result = new List<link.LinkType>();
			if (null == FileObj)
			{
				// Must provide the target of the link
				return Result;
			}

			var RunOSVersion = System.Environment.OSVersion;
			if (FileObj is DirectoryInfo)
			{
				DirectoryInfo DirObj = (DirectoryInfo)FileObj;
				// Junctions require the volume to support reparse points but can be
				// created for directories that don't exist...we don't support this
				// at this time mainly because the original deleted object location 
				// being unknown could be a delete/undelete problem.
				if (DirObj.Exists)
				{
					Result.Add(link.LinkType.FolderSoftTo);
				}
				if (OnVolume.FileSystemFlagSet(link.FileSystemFlags.FILE_SUPPORTS_REPARSE_POINTS))
				{
					if (!DirObj.Exists)
					{
						Result.Add(link.LinkType.FolderSoftFrom);
					}
					else
					{
						// Check for links on links and exclude the option if this
						// is a reparse point with a known target
						bool ShowOnLinks = true;
						// A directory that is already a reparse point with a readable target gets
						// no junction, volume or hard-link choices, so links are not offered on
						// top of links.
						if ((DirObj.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
						{
							string OrigPath, TheirPath;
							OrigPath = TheirPath = string.Empty;
							FLink.GetReparseNames(DirObj.FullName, out OrigPath, out TheirPath);
							if ((!string.IsNullOrEmpty(OrigPath)) || (!string.IsNullOrEmpty(TheirPath)))
							{
								ShowOnLinks = false;
							}
						}

						if (ShowOnLinks)
						{
							Result.Add(link.LinkType.FolderSoft);
							// Windows Vista or above?
							if ((RunOSVersion.Platform == PlatformID.Win32NT)
								&& (RunOSVersion.Version.Major >= 6)
								&& OnVolume.FileSystemFlagSet(link.FileSystemFlags.FILE_SUPPORTS_REPARSE_POINTS))
							{
								Result.Add(link.LinkType.FolderMount);
							}

							if ((!ForAddingOnly)
								|| ((FileObj.Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint))
							{
								if (!FLink.FolderHasAnyChildObj(DirObj.FullName))
								{
									Result.Add(link.LinkType.HardLinkFolder);

									// Root volume directory cannot be an install folder
									if (DirObj.Root.FullName != DirObj.FullName)
									{
										Result.Add(link.LinkType.FolderSoftFrom);
									}
								}
								else
								{
									Result.Add(link.LinkType.HardLinkFolder);
								}
							}
						}
					}
				}
			}
			else if (FileObj is FileInfo)
			{
				FileInfo FileObjInfo = (FileInfo)FileObj;

				// Symbolic links to a non-existent file
				if (!FileObjInfo.Exists)
				{
					// Windows Vista or above?
					if ((RunOSVersion.Platform == PlatformID.Win32NT)
						&& (RunOSVersion.Version.Major >= 6)
						&& OnVolume.FileSystemFlagSet(link.FileSystemFlags.FILE_SUPPORTS_REPARSE_POINTS)
						&& ((!ForAddingOnly)
							|| ((FileObj.Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint)))
					{
						Result.Add(link.LinkType.FileSoft);
					}
				}
				else
				{
					if (OnVolume.FileSystemFlagSet(link.FileSystemFlags.FILE_SUPPORTS_HARD_LINKS))
					{
						Result.Add(link.LinkType.FileHard);
					}

					// Windows Vista or above?
					if ((RunOSVersion.Platform == PlatformID.Win32NT)
						&& (RunOSVersion.Version.Major >= 6))
					{
						Result.Add(link.LinkType.FileSoftTo);
					}
				}
			}

			return Result;
		}

		/// <summary>
		/// Only the trial levels and Basic have short forms. Every other level falls back to the
		/// full display string.
		/// </summary>
		internal static string GetLicenseDisplayString(bool ShortenedName)
		{
			if (!ShortenedName)
			{
				return GetLicenseDisplayString();
			}

			switch (FLink.LicenseLevel)
			{
				case link.AppLicenseLevel.FreeEdition:
					return "Basic";
				case link.AppLicenseLevel.DemoFree:
					return "Basic (Trial)";
				case link.AppLicenseLevel.DemoUltimate:
					return "Ultimate (Trial)";
				case link.AppLicenseLevel.DemoPremium:
					return "Premium (Trial)";
				case link.AppLicenseLevel.DemoPro:
					return "Pro (Trial)";
			}

			return GetLicenseDisplayString();
		}

		/// <summary>
		/// Returns one cached glyph set per font name, ignoring case, and creates it under the lock
		/// on first use. A null FontName throws at ToUpper.
		/// </summary>
		public static forms.FontGlyphSet GetFontGlyphInfo(string FontName)
		{
			string SearchCode = FontName.ToUpper();

			forms.FontGlyphSet RetList;
			lock(ClassLock)
			{
				RetList = s_FontGlyphSets.ContainsKey(SearchCode) ? s_FontGlyphSets[SearchCode] : null;
				if (null == RetList)
				{
					RetList = new forms.FontGlyphSet(FontName);
					s_FontGlyphSets.Add(SearchCode, RetList);
				}
			}
			return RetList;
		}

		/// <summary>
		/// Turns cluster counts for each type into pixel heights. Every type present gets at least
		/// 1 pixel, and the type with the most clusters gets whatever height is left, so the
		/// heights add up to exactly DrawAreaHeight. Example: height 100 with 1000 clusters per
		/// group and counts Free 700, FileData 295, System 5 gives FileData 30 and System 1 (raised
		/// from 0.5), so Free gets 69.
		/// </summary>
		public static Dictionary<link.ClusterType, int> GetClusterGroupDrawLengths(Dictionary<link.ClusterType, ulong> GroupData, int DrawAreaHeight, ulong UseClustersPerGroup)
		{
			// The search starts from default(ClusterType) with its own count, so another type
			// replaces it only with a strictly larger count. A tie keeps the earlier holder.
			link.ClusterType MaxCluster = default(link.ClusterType);
			ulong TmpVal = GroupData.ContainsKey(MaxCluster) ? GroupData[MaxCluster] : 0ul;
			Dictionary<link.ClusterType, int> RetVal = new Dictionary<link.ClusterType, int>();
			foreach(var ClusterType in GroupData.Keys)
			{
				var RatioData = GroupData[ClusterType];
				var TypeDrawLen = (((double)RatioData) * Convert.ToUInt32(DrawAreaHeight)) / UseClustersPerGroup;
				if (TypeDrawLen < 1)
				{
					TypeDrawLen = 1;
				}

				if (RatioData > TmpVal)
				{
					TmpVal = RatioData;
					MaxCluster = ClusterType;
				}
				RetVal.Add(ClusterType, Convert.ToInt32(Math.Round(TypeDrawLen)));
			}

			int ShortLenSet = DrawAreaHeight;
			foreach(var DataType in RetVal.Keys)
			{
				if (DataType == MaxCluster)
				{
					continue;
				}

				ShortLenSet -= RetVal[DataType];
			}
			// This assignment takes up any rounding error. It also adds a default(ClusterType)
			// entry if GroupData was empty.
			RetVal[MaxCluster] = ShortLenSet;

			return RetVal;
		}

		/// <summary>
		/// Returns VolumeUsed divided by the item's size, rounded to 3 places. Example: 4096 used
		/// for a 1000-byte file gives 4.096. If VolumeUsed equals the size the result is 0, not 1.
		/// A zero-length file returns VolumeUsed times 2. Any exception returns 1.
		/// </summary>
		internal static double ComputeSizeRatio(FileSystemInfo FileSysInfo, ulong DirEntriesUsedSize, ulong VolumeUsed, ulong UseFileSize)
		{
			try
			{
				double RetRatio = VolumeUsed;
				if (FileSysInfo is FileInfo)
				{
					FileInfo FSItem = (FileInfo)FileSysInfo;
					// A UseFileSize of 0 means the caller has no size, and FileInfo.Length is read
					// instead. Length throws for a missing file, which ends up in the catch that
					// returns 1.
					if (UseFileSize == 0)
					{
						UseFileSize = Convert.ToUInt64(FSItem.Length);
					}
					if (UseFileSize == 0)
					{
						RetRatio *= 2;
					}
					else
					{
						if (VolumeUsed == UseFileSize)
						{
							RetRatio = 0d;
						}
						else
						{
							RetRatio /= UseFileSize;
						}
					}
				}
				else if (FileSysInfo is DirectoryInfo)
				{
					FileVolumeData VolData = FileVolumeData.ActiveVolumeData;
					if (null == VolData)
					{
						// All we can do is compare with zero
						return 1;
					}
					
					// For now we make the assumption that a directory is beneficial as it's directory
					// entry size...other wise we must find all sub-items that have a default directory
					// entry and make default entries and then heterogeneous entries based on last
					// use, and intensity of assumed use (sub-item location, type and naming)
					uint ItemRecordSize = 0;
					// The size of a directory is taken from the first of these that is non-zero:
					// DirEntriesUsedSize, then UseFileSize, then one directory entry per child
					// plus one record.
					ulong ItemSize = DirEntriesUsedSize;
					if ((ItemSize == 0)
						&& (UseFileSize > 0))
					{
						ItemSize = UseFileSize;
					}
					if (ItemSize == 0)
					{
						DirectoryInfo DirItem = (DirectoryInfo)FileSysInfo;

						// Assume the file system directory entry size for entries
						ItemSize = VolData.FileSystemDirEntrySize;
						// Assume one record for the ItemRecord
						ItemRecordSize = VolData.FileSystemRecordSize;
						try
						{
							ItemSize *= (uint)(DirItem.GetDirectories().Length + DirItem.GetFiles().Length);
						}
						catch
						{
							// If denied then we can't enumerate and it must be larger than the cluster
							ItemSize = VolData.ClusterSize;
						}
					}
					var TotalObjClusterUse = ItemSize + ItemRecordSize;
					if (VolumeUsed == TotalObjClusterUse)
					{
						RetRatio = 0d;
					}
					else
					{
						RetRatio /= TotalObjClusterUse;
					}
				}
				return Math.Round(RetRatio, 3);
			}
			catch
			{
				return 1d;
			}
		}

		private static void UpdateTimeAgoBuildString(StringBuilder UpdateString)
		{
			if (UpdateString.Length > 0)
			{
				UpdateString.Append(", ");
			}
		}

		private static void SwapTimes(ref DateTime Time1, ref DateTime Time2)
		{
			DateTime SwapSpot = Time1;
			Time1 = Time2;
			Time2 = SwapSpot;
		}

		private static TimeSpan GetTimeInYear(DateTime Time)
		{
			DateTime SpecialNewYearDay = new DateTime(Time.Year, 1, 1);
			return (Time - SpecialNewYearDay);
		}

		private static TimeSpan GetTimeInMonth(DateTime Time)
		{
			DateTime SpecialNewMonthDay = new DateTime(Time.Year, Time.Month, 1);
			return (Time - SpecialNewMonthDay);
		}

		/// <summary>
		/// Calculates the amount of time consumed between times both specified as parameters
		/// </summary>
		/// <param name="BaseTime">The baseline time to start the difference range</param>
		/// <param name="PassTime">The end time of the difference range</param>
		/// <param name="PastTimeString">The string to display when the time has passed and not full into a past period</param>
		/// <param name="FutureTimeString">The string to display when the time has not yet come and must be put into a future range</param>
		/// <param name="DisplayGranularity">The smallest amount of time that should be displayed during updates if a timer is used to update the output string</param>
		/// <returns>The string of the time differential between BaseTime and PassTime parameter values using English grammer rules and the format: "1 yr, 10 mons, 5 days, 12 hrs, 45 mins, 15 secs:  PastTimeString"</returns>
		/// <remarks>This function is meant to provide software developers with a simple way of formatting a time range, while being able
		/// to dynamically update a status bar or similar type of control that must communicate a current date timestamp (a file date, etc.)
		/// that inherently changes overtime due to the current time continuously passing and the user sitting at the screen.  To achieve this,
		/// the formatting function provides an output "granularity" in the DisplayGranularity parameter (esp. for times less than a week is
		/// out of the equation) upon which the calling routine can create timer that can wake up at the passage of this time differential 
		/// range and update the calculation more accurately.
		/// 
		/// There are built-in levels of times that must be passed before a range of days pulls the timer into a slower update range but 
		/// regardless of these levels of sensitivity the lowest format should always be a one minute resolution for times that are less 
		/// than a week with calculations that do not use a year value.  This is because the number of clock ticks used to compute the 
		/// difference would only be rounded int he most sensitive range.  The next least sensitive impact would be on a time difference
		/// that is more than a month and less than three months.  At this point the outlying seconds and minutes from the clock have some
		/// mass reasons to be discounted as of little value.  Notice that the weeks are not discussed ad are incorporated into the day
		/// formulas as between six and a 31 day period there should be enough passage of time to warrant a day-to-day update.
		/// 
		/// The smallest update on this function is one day...aside from the UI it is somewhat of a waste of resources to track the 
		/// passage of time at less than a day when dealing with more than 60 days range, so this means that when updating the ranged
		/// display data at too granular, the system may need to sleep for an inordinately amount of time (the same amount to pass by 
		/// until another day boundary is achieved) and "miss" a changing boundary issue.  To remedy this malady in a way that does not
		/// use every available resource to free the computer from other duties, the client routine can call this routine at the begining
		/// of its sleep state with the time remaining until sleep period ends.  If this returned time differential passes the time
		/// of the end of sleep then the time of the end of sleep should be used as the sleep time to keep updates within a reasonable
		/// expectation.  For example a one hour resolution on a time range of 365 + days start with 47 minutes remaining would set the
		/// sleep duration spot at one hour from the start, however if the format function states that at the end of the 47 minutes then
		/// a day will have passed then the sleep duration needs to changed to 47 minutes so that the next day passes and the output
		/// string formatting can remain accurate.
		/// 
		/// NOTE:  Arguably the absolute worst number resolutions should be the 29 day month and the 53 week year.  However, finerer details
		/// have been omitted as the display name of a "no-longer memorized" date should not be continuously updated anyway (or updated 
		/// often).  As a result, months are computed as 30 day values and years are computed as 367 day values as both are most likely to
		/// occur in practice.  This also means that if the year is 367 then there is an inaccuracy of the month value count (33 days) that
		/// will have never occurred in real life and will have to accommodate as such.
		///
		/// Additional Note:  The highly registered end user that might dispute the serious inaccuracy of some of the years and months
		/// consumed by this routine should be aware that they will likely not be looking at a timer that is ticking over the next time the
		/// month is longer than 31 days or the year is over 365.  Also, the first person to write a constantly updated program will greatly
		/// appreciate a simplistic solution and easy to understand timing computations to which they can add.  This is a very real problem area
		/// in a ranged formatting scenario and the weight of a greatly improved solution is outweighted by this obvious need for a solution that
		/// will suit a reasonable number of programmers and patient end users so that a solution to this annoying communication problem
		/// can be solved once and needs not be repeated elsewhere.
		/// </remarks>
		internal static string TimeAgoString(DateTime BaseTime, DateTime PassTime, 
									string PastTimeString, string FutureTimeString, 
									out TimeSpan DisplayGranularity)
		{
			StringBuilder TAString = new StringBuilder();
			DateTime WrkBase = BaseTime.ToUniversalTime();
			DateTime WrkPass = PassTime.ToUniversalTime();
			TimeSpan TimeInfo = new TimeSpan();
			string TA_Tense = PastTimeString;
			int Years = 0;
			int Months = 0;
			int Days = 0;
			int Hours = 0;
			int Minutes = 0;
			int Seconds = 0;

			if (WrkPass < WrkBase)
			{
				// Reverse the dates for the remainder of the computation
				SwapTimes(ref WrkPass, ref WrkBase);
				TA_Tense = FutureTimeString;
			}

			// Find the ticks (resolution is 100 nanoseconds) between the two times
			TimeInfo = WrkPass - WrkBase;
			if (TimeInfo.TotalSeconds < 1)
			{
				// Unless they are basically equal then sub-second resolution is not allowed
				DisplayGranularity = new TimeSpan(0, 0, 1);
				return "0 sec " + TA_Tense;
			}

			// Start with years
			if (WrkPass.Year - WrkBase.Year > 1)
			{
				// More than one year apart
				int EndDayOfYear = WrkPass.DayOfYear;
				int BaseDayOfYear = WrkBase.DayOfYear;

				// If the days of the year are equal
				if (BaseDayOfYear == EndDayOfYear)
				{
					// They are excatly equal years and the hours must be discounted from the years
					Years = WrkPass.Year - WrkBase.Year;
					// So esssentialy just compare the clock times...nothing rolls over
					TimeInfo = WrkPass.TimeOfDay - WrkBase.TimeOfDay;
					// Now nothing more to do with Months, Days, and (Clock Time Noted) Years to complete the formulation
				}
				else if (BaseDayOfYear < EndDayOfYear)
				{
					// We are going foward with passing the year boundary
					TimeSpan BaseDayTime = GetTimeInMonth(WrkBase);
					TimeSpan PassDayTime = GetTimeInMonth(WrkPass);

					Years = WrkPass.Year - WrkBase.Year;
					// Advance it by years so that we can compute the following months (include Leap Year)
					WrkBase = WrkBase.AddYears(Years);
					// More than one month apart?
					if ((WrkPass.Month - WrkBase.Month) > 1)
					{
						// Check from the stand point of the start month for the "equal" condition
						if (BaseDayTime == PassDayTime)
						{
							Months = WrkPass.Month - WrkBase.Month;
							TimeInfo = new TimeSpan(0);
						}
						else if (BaseDayTime < PassDayTime)
						{
							// Go forward...no month rollback is required
							TimeSpan DeltaDayTime = PassDayTime - BaseDayTime;
							Months = WrkPass.Month - WrkBase.Month;
							Days = DeltaDayTime.Days;
							TimeInfo = (DeltaDayTime - new TimeSpan(DeltaDayTime.Days, 0, 0, 0));
							// No Days is allowed...
						}
						else
						{
							// Pass is in the next month, but base will have to roll over
							TimeSpan DeltaDayTime = (BaseDayTime - PassDayTime);
							Months = WrkPass.Month - WrkBase.Month - 1;
							// Take the pass day of the month and add on the number of remaining days in the original month
							Days = WrkPass.Day - 1 + (DateTime.DaysInMonth(WrkBase.Year, WrkBase.Month) - WrkBase.Day);
							// If you are later int he day (clock wise) then we have achieved another partial day
							if (WrkBase.TimeOfDay > WrkPass.TimeOfDay)
							{
								TimeInfo = (new TimeSpan(1, 0, 0, 0) - (WrkBase.TimeOfDay - WrkPass.TimeOfDay));
							}
							else
							{
								++Days;
								TimeInfo = (WrkPass.TimeOfDay - WrkBase.TimeOfDay);
							}
						}
					}
					else if ((WrkPass.Month - WrkBase.Month) == 1)
					{
						if (BaseDayTime <= PassDayTime)
						{
							Months = 1;
							if (BaseDayTime == PassDayTime)
							{
								TimeInfo = new TimeSpan(0);
							}
							else
							{
								TimeSpan DeltaDayTime = PassDayTime - BaseDayTime;
								Days = DeltaDayTime.Days;
								TimeInfo = DeltaDayTime - new TimeSpan(DeltaDayTime.Days, 0, 0, 0);
							}
						}
						else
						{
							// Another month does not even pass...the actual year is... 12 (the year) - 1 (the month) - difference 
							TimeSpan BaseDayTimeOfYear = GetTimeInYear(WrkBase);
							TimeSpan PassDayTimeOfYear = GetTimeInYear(WrkPass);
							TimeInfo = (PassDayTimeOfYear - BaseDayTimeOfYear);
							Days = TimeInfo.Days;
							TimeInfo -= new TimeSpan(Days, 0, 0, 0);
						}
					}
					else
					{
						// One month is all there is
						TimeSpan BaseDayTimeOfYear = GetTimeInYear(WrkBase);
						TimeSpan PassDayTimeOfYear = GetTimeInYear(WrkPass);
						TimeInfo = (PassDayTimeOfYear - BaseDayTimeOfYear);
						Days = TimeInfo.Days;
						TimeInfo -= new TimeSpan(Days, 0, 0, 0);
					}
				}
				else
				{
					// We are going backward with passing the year boundary
					Years = WrkPass.Year - WrkBase.Year - 1;
					WrkBase = WrkBase.AddYears(Years);
					// Months are counted by stepping WrkBase one month at a time with AddMonths,
					// so the lengths of real months are used.
					while (WrkBase.AddMonths(1) <= WrkPass)
					{
						WrkBase = WrkBase.AddMonths(1);
						++Months;
					}
					if (WrkPass.Year == WrkBase.Year)
					{
						// This puts the base age at it's correct place
						TimeInfo = WrkPass - WrkBase;
					}
					else
					{
						// The rest of the base year (365 or 366 days less its time in the year) plus the time
						// into the passing year
						TimeInfo = GetTimeInYear(WrkPass) + ((new TimeSpan((DateTime.IsLeapYear(WrkBase.Year) ? 366 : 365), 0, 0, 0))
														- GetTimeInYear(WrkBase));
					}
					Days = TimeInfo.Days;
					TimeInfo -= new TimeSpan(Days, 0, 0, 0);
				}
			}
			else if (TimeInfo.Days > 60)
			{
				// More than 60 days apart
				// So month length must be counted (also help for any remaining arbitrary dates that mask the 12 month problem of excess days)
				while (WrkBase.AddMonths(1) <= WrkPass)
				{
					WrkBase = WrkBase.AddMonths(1);
					++Months;
				}
				TimeInfo = WrkPass - WrkBase;
				Days = TimeInfo.Days;
				TimeInfo -= new TimeSpan(Days, 0, 0, 0);
			}
			else if (TimeInfo.Days >= 1)
			{
				// more days apart
				Days = TimeInfo.Days;
				TimeInfo -= new TimeSpan(Days, 0, 0, 0);
			}

			Hours = TimeInfo.Hours;
			Minutes = TimeInfo.Minutes;
			Seconds = TimeInfo.Seconds;

            // Now here we may have a problem with the actual months value if the number of months (for some reason) is greater than 12, 
			// (and we have not started to use the Years value yet, which might be 367 or something else wierd) - so we attempt to rollover 
			// and add years with the extra months so that we can get back to our regular format
			for (; Months >= 12; Months -= 12)
			{
				++Years;
			}

			// Years
			if (Years > 0)
			{
				UpdateTimeAgoBuildString(TAString);
				TAString.Append(string.Format("{0} yr{1}", Years, (Years == 1) ? string.Empty : "s"));
			}

			// Detail shrinks as the span grows. From 10 years only years are shown. From 5 years
			// months are added. Below 5 years days are shown as well. Hours appear only under a
			// year and 4 months. Minutes appear only with no months and under 10 days. Seconds
			// appear only under one day.
			if (Years < 10)
			{
				// Months - No fractional days with months
				if (Months > 0)
				{
					UpdateTimeAgoBuildString(TAString);
					TAString.Append(string.Format("{0} mon{1}", Months, (Months == 1) ? string.Empty : "s"));
				}

				if (Years < 5)
				{
					// Days - No Hours with fractional days
					if (Days > 0)
					{
						UpdateTimeAgoBuildString(TAString);
						TAString.Append(string.Format("{0} day{1}", Days, (Days == 1) ? string.Empty : "s"));
					}

					if ((Years == 0) && (Months < 4))
					{
						// Hours - No minutes with fractional hours
						if (Hours > 0)
						{
							UpdateTimeAgoBuildString(TAString);
							TAString.Append(string.Format("{0} hr{1}", Hours, (Hours == 1) ? string.Empty : "s"));
						}

						// Minutes - No seconds with fractional mintues
						if ((Months == 0) && (Days < 10))
						{
							if (Minutes > 0)
							{
								UpdateTimeAgoBuildString(TAString);
								TAString.Append(string.Format("{0} min{1}", Minutes, (Minutes == 1) ? string.Empty : "s"));
							}

							if (Days == 0)
							{
								// Seconds - Last time item
								if (Seconds > 0)
								{
									UpdateTimeAgoBuildString(TAString);
									TAString.Append(string.Format("{0} sec{1}", Seconds, (Seconds == 1) ? string.Empty : "s"));
								}

								// Granularity is one second only when seconds are still shown and
								// no larger unit is present. Otherwise it is one minute.
								DisplayGranularity = ((Years | Months | Days | Hours) > 0)
									|| ((Minutes > 1) && (Seconds == 0))
									? new TimeSpan(0, 0, 1, 0)
									: new TimeSpan(0, 0, 0, 1);
							}
							else
							{
								DisplayGranularity = new TimeSpan(0, 0, 1, 0);
							}
						}
						else
						{
							DisplayGranularity = new TimeSpan(0, 1, 0, 0);
						}
					}
					else
					{
						DisplayGranularity = new TimeSpan(1, 0, 0, 0);
					}
				}
				else
				{
					DisplayGranularity = new TimeSpan(32, 0, 0, 0);
				}
			}
			else
			{
				// Whole years only
				DisplayGranularity = new TimeSpan(366, 0, 0, 0);
			}

			// Caller's wish (past or future), applied last
			TAString.Append(" ");
			TAString.Append(TA_Tense);

			return TAString.ToString();
		}
		
		/// <summary>
		/// Returns a boxed double, long or ulong, tried in that order. Text that none of them
		/// accept returns null. Empty text, null text or a lone "-" returns int 0, so callers must
		/// accept any of these boxed types.
		/// </summary>
		public static object GetTextNumber(string CheckText)
		{
			if (CheckText == "-")
			{
				CheckText = string.Empty;
			}

			if (!string.IsNullOrEmpty(CheckText))
			{
				try
				{
					// Get a double/decimal number
					double RetValD;
					RetValD = Double.Parse(CheckText);
					return RetValD;
				}
				catch
				{
					// Allow for negative numbers as requested from the field
					try
					{
						// Get a signed integer
						long RetVal;
						RetVal = long.Parse(CheckText);
						return RetVal;
					}
					catch
					{
						// Get an unsigned long integer
						try
						{
							ulong RetVal;
							RetVal = ulong.Parse(CheckText);
							return RetVal;
						}
						catch
						{
							return null;
						}
					}
				}
			}
			// Default to a zero value for an empty string
			return 0;
		}

		/// <summary>
		/// Recursive worker behind both public byte formatters. WrkIndex starts at BreakSizes.Count
		/// and drops by one on each call, so units are tried from EB down to KB. A unit is used
		/// only once ByteSize divided by it gives at least 1. At index 0 nothing but the base
		/// string is left, and it is formatted with argument 0, the raw byte count. Example: 500
		/// bytes falls through every unit and returns "500 bytes".
		/// </summary>
		private static string GetLargeByteString(ulong ByteSize, List<ulong> Sizes, List<string> Names, ref int WrkIndex, string FormatString, bool ShowBaseFmtString, bool UseNonDecimalForm)
		{
			// This string may be null, empty, or valid in the range argument test
			if (0 == WrkIndex)
			{
				// Base string arguments 0 (Bytes) and 1 (ByteSize Formatted)
				// Allow for domain editing of the format expression
				if (!string.IsNullOrEmpty(FormatString))
				{
					// Format not required for integer value argument, but this supports extra digits for addl. precision
					return string.Format(FormatString, ByteSize);
				}

				// If the string is non-existant, zero, or a negative value the return value is empty
				return string.Empty;
			}

			// Sub-Calculate the next largest byte size, but do not change the index which always points to a break point
			--WrkIndex;
			ulong UseVal = Sizes[WrkIndex];
			string UseName = Names[WrkIndex];
			// Cast on an int because we are testing the full value (something larger than this will already fail)
			ulong WholeNum = ByteSize/UseVal;
			string WrkStr = string.IsNullOrEmpty(FormatString)
							? LargeNumberFormatString
							: FormatString;
			// If the value at this orientation is still not a whole number and we have more than zero left to look at
			if (WholeNum < 1)
			{
				// WrkStr is passed down instead of FormatString so that an empty caller format
				// becomes LargeNumberFormatString. Without this, a value under 1024 would reach
				// index 0 with an empty format and return an empty string.
				return GetLargeByteString(ByteSize, Sizes, Names, ref WrkIndex, WrkStr, ShowBaseFmtString, UseNonDecimalForm);
			}

			// Worth testing for fractions
			double FractionalBytes = ByteSize;
			string TmpFormatString = string.Empty;
			string BaseFormatString = string.Empty;
			int RollbackPlaces = 0;

			FractionalBytes /= UseVal;
			// These tests check the digits of the scaled value to choose how many decimals to
			// show. Example: 1536 bytes is 1.5 KB. The thousandths test fails, but 150 - 15*10 is
			// 0, so "{1:N1}" gives "1.5 KB". 2048 bytes is exactly 2.0 and gives "2 KB".
			if ((FractionalBytes*1000) - (Math.Floor(FractionalBytes)*1000) == 0)
			{
				// Fractionals data available, and matches zero in the thousandth place
				TmpFormatString = "{1:N0} {2}";
			}
			else if (((FractionalBytes*100) - (Math.Floor(FractionalBytes*10))*10.0) == 0)
			{
				// Hundredths match zero, display tenths
				if (UseNonDecimalForm)
				{
					TmpFormatString = "{1:N0} {2}";
					RollbackPlaces = 1;
				}
				else
				{
					TmpFormatString = "{1:N1} {2}";
				}
			}
			else if (((FractionalBytes*10) - Math.Floor(FractionalBytes)*10) == 0)
			{
				// Tenths match zero, display hundredths
				// Actual precision per format...is most appropriate
				if (UseNonDecimalForm)
				{
					TmpFormatString = "{1:N0} {2}";
					RollbackPlaces = 1;
				}
				else
				{
					TmpFormatString = "{1:N2} {2}";
				}
			}
			else if (WholeNum >= 500)
			{
				// Show three or more digits before the decimal place. At least three non-significant digits to show, display whole values only
				TmpFormatString = "{1:N0} {2}";
			}
			else if (WholeNum >= 100)
			{
				// Two figures before the decimal place, 2 non-significant digits before the decimal place...display tenths
				if (UseNonDecimalForm)
				{
					TmpFormatString = "{1:N0} {2}";
					RollbackPlaces = 1;
				}
				else
				{
					TmpFormatString = "{1:N1} {2}";
				}
			}
			else if (WholeNum >= 10)
			{
				// 1 significant digit after the decimal place
				// Hide the the hundredths, and measure on the tenths digit
				if (UseNonDecimalForm)
				{
					TmpFormatString = "{1:N0} {2}";
					RollbackPlaces = 1;
				}
				else
				{
					TmpFormatString = "{1:N2} {2}";
				}
			}
			else
			{
				if (UseNonDecimalForm)
				{
					TmpFormatString = "{1:N0} {2}";
					RollbackPlaces = 1;
				}
				else
				{
					TmpFormatString = "{1:N3} {2}";
				}
			}

			// In the non-decimal form, instead of showing decimals the value is re-expressed in
			// the next smaller unit. Example: 1.5 MB becomes "1,536 KB". At KB, Math.Min keeps the
			// index at 0, so 1536 bytes shows as N0 of 1.5, which is "2 KB".
			if (RollbackPlaces > 0)
			{
				UseVal = Sizes[WrkIndex-Math.Min(RollbackPlaces, WrkIndex)];
				UseName = Names[WrkIndex-Math.Min(RollbackPlaces, WrkIndex)];
				FractionalBytes = ByteSize;
				FractionalBytes /= UseVal;
			}

			// With ShowBaseFmtString the exact count comes first and the scaled value follows in
			// parentheses. Example: "1,536 bytes  (1.5 KB)". A caller-supplied FormatString takes
			// the place of the "{0:N0} bytes" part.
			if (ShowBaseFmtString)
			{
				BaseFormatString = WrkStr + "  (" + TmpFormatString + ")";
			}
			else
			{
				BaseFormatString = TmpFormatString;
			}

			// Format not required for integer value argument, but this supports extra digits for addl. precision
			return string.Format(BaseFormatString, ByteSize, FractionalBytes, UseName);
		}

		public static string GetLargeByteString(ulong ByteSize, string FormatString, bool ShowBaseFmtString)
		{
			int WrkIndex = BreakSizes.Count;
			return GetLargeByteString(ByteSize, BreakSizes, BreakNames, ref WrkIndex, FormatString, ShowBaseFmtString, false);
		}

		public static string GetLargeByteNonDecimalString(ulong ByteSize, string FormatString, bool ShowBaseFmtString)
		{
			int WrkIndex = BreakSizes.Count;
			return GetLargeByteString(ByteSize, BreakSizes, BreakNames, ref WrkIndex, FormatString, ShowBaseFmtString, true);
		}

		public static BitmapImage GetItemTypeImageInstance(ItemImageInstanceType ImageType)
		{
			// Default to a Small image...
			return GetItemTypeImageInstance(ImageType, ItemImageScale.Small);
		}

		/// <summary>
		/// The cache key is ImageType alone, so the scale of the first request sticks for every
		/// later caller of that type. A type with no case gets an empty UriSource.
		/// </summary>
		public static BitmapImage GetItemTypeImageInstance(ItemImageInstanceType ImageType, ItemImageScale ImageScale)
		{
			BitmapImage RetVal;
			lock (ClassLock)
			{
				RetVal = s_ItemTypeBitmapList.ContainsKey(ImageType) ? s_ItemTypeBitmapList[ImageType] : null;
				if (null == RetVal)
				{
					RetVal = new BitmapImage();
					RetVal.BeginInit();

					switch(ImageType)
					{
						// Drives
						case ItemImageInstanceType.DiskDrive:
							RetVal.UriSource = new Uri(@"/Images/Drive.png", UriKind.Relative);
							break;

						// Files and Folders
						case ItemImageInstanceType.File:
							RetVal.UriSource = new Uri(@"/Images/File.png", UriKind.Relative);
							break;
						case ItemImageInstanceType.Folder:
							RetVal.UriSource = new Uri(@"/Images/Folder.png", UriKind.Relative);
							break;
						case ItemImageInstanceType.OpenFolder:
							RetVal.UriSource = new Uri(@"/Images/OpenFolder.png", UriKind.Relative);
							break;
						case ItemImageInstanceType.MountFolder:
							RetVal.UriSource = new Uri(@"/Images/VolumeMountFolder.png", UriKind.Relative);
							break;
						case ItemImageInstanceType.JunctionFolder:
							RetVal.UriSource = new Uri(@"/Images/VolumeJunctionFolder.png", UriKind.Relative);
							break;
						case ItemImageInstanceType.JunctionFile:
							RetVal.UriSource = new Uri(@"/Images/FileJunction.png", UriKind.Relative);
							break;
						case ItemImageInstanceType.FillSizeFolder:
							RetVal.UriSource = new Uri(@"/Images/FillFolderSize.png", UriKind.Relative);
							break;
						case ItemImageInstanceType.DoneFillSizeFolder:
							RetVal.UriSource = new Uri(@"/Images/DoneFillFolderSize.png", UriKind.Relative);
							break;
						case ItemImageInstanceType.UpdatedFillSizeFolder:
							RetVal.UriSource = new Uri(@"/Images/UpdateFillFolderSize.png", UriKind.Relative);
							break;
						case ItemImageInstanceType.NewFile:
							RetVal.UriSource = new Uri(@"/Images/NewFile.png", UriKind.Relative);
							break;
						case ItemImageInstanceType.NewFolder:
							RetVal.UriSource = new Uri(@"/Images/NewFolder.png", UriKind.Relative);
							break;
						case ItemImageInstanceType.CompressFile:
							RetVal.UriSource = new Uri(@"/Images/CompressedFile.png", UriKind.Relative);
							break;
						case ItemImageInstanceType.CompressFolder:
							RetVal.UriSource = new Uri(@"/Images/CompressedFolder.png", UriKind.Relative);
							break;
						case ItemImageInstanceType.CompressOpenFolder:
							RetVal.UriSource = new Uri(@"/Images/CompressedOpenFolder.png", UriKind.Relative);
							break;
						case ItemImageInstanceType.EncryptFile:
							RetVal.UriSource = new Uri(@"/Images/EncryptedFile.png", UriKind.Relative);
							break;
						case ItemImageInstanceType.EncryptFolder:
							RetVal.UriSource = new Uri(@"/Images/EncryptedFolder.png", UriKind.Relative);
							break;
						case ItemImageInstanceType.EncryptOpenFolder:
							RetVal.UriSource = new Uri(@"/Images/EncryptedOpenFolder.png", UriKind.Relative);
							break;
					}

					switch (ImageScale)
					{
						case ItemImageScale.Small:
							RetVal.DecodePixelWidth = 16;
							break;
						case ItemImageScale.MidSmall:
							RetVal.DecodePixelWidth = 20;
							break;
						case ItemImageScale.Larger:
							RetVal.DecodePixelWidth = 24;
							break;
					}
					RetVal.EndInit();
					s_ItemTypeBitmapList.Add(ImageType, RetVal);
				}
			}
			return RetVal;
		}

		/// <summary>
		/// Get a message icon in case we are running in a silent operation and can't popup
		/// a message and this is a lighter weight message box that will container more text.
		/// </summary>
		/// <param name="ImageType">The type of message image to return</param>
		/// <returns></returns>
		public static BitmapImage GetMsgImageInstance(MsgIconType ImageType)
		{
			if (ImageType == MsgIconType.None)
			{
				return null;
			}

			BitmapImage RetVal;
			lock (ClassLock)
			{
				RetVal = s_MsgIconBitmapList.ContainsKey(ImageType) ? s_MsgIconBitmapList[ImageType] : null;
				if (null == RetVal)
				{
					RetVal = new BitmapImage();
					RetVal.BeginInit();

					switch(ImageType)
					{
						case MsgIconType.BlueCheck:
							RetVal.UriSource = new Uri(@"/Images/Msg_BlueCheck.png", UriKind.Relative);
							break;
						case MsgIconType.BlueFlag:
							RetVal.UriSource = new Uri(@"/Images/Msg_BlueFlag.png", UriKind.Relative);
							break;
						case MsgIconType.Error:
							RetVal.UriSource = new Uri(@"/Images/Msg_Error.png", UriKind.Relative);
							break;
						case MsgIconType.GreenCheck:
							RetVal.UriSource = new Uri(@"/Images/Msg_GreenCheck.png", UriKind.Relative);
							break;
						case MsgIconType.GreenFlag:
							RetVal.UriSource = new Uri(@"/Images/Msg_GreenFlag.png", UriKind.Relative);
							break;
						case MsgIconType.Info:
							RetVal.UriSource = new Uri(@"/Images/Msg_Info.png", UriKind.Relative);
							break;
						case MsgIconType.Pending:
							RetVal.UriSource = new Uri(@"/Images/Msg_Pending.png", UriKind.Relative);
							break;
						case MsgIconType.PurpleFlag:
							RetVal.UriSource = new Uri(@"/Images/Msg_PurpleFlag.png", UriKind.Relative);
							break;
						case MsgIconType.Question:
							RetVal.UriSource = new Uri(@"/Images/Msg_Question.png", UriKind.Relative);
							break;
						case MsgIconType.RedFlag:
							RetVal.UriSource = new Uri(@"/Images/Msg_RedFlag.png", UriKind.Relative);
							break;
						case MsgIconType.Undo:
							RetVal.UriSource = new Uri(@"/Images/Msg_Undo.png", UriKind.Relative);
							break;
						case MsgIconType.Warning:
							RetVal.UriSource = new Uri(@"/Images/Msg_Warning.png", UriKind.Relative);
							break;
						case MsgIconType.YellowFlag:
							RetVal.UriSource = new Uri(@"/Images/Msg_YellowFlag.png", UriKind.Relative);
							break;
					}

					RetVal.DecodePixelWidth = 32;
					RetVal.EndInit();
					s_MsgIconBitmapList.Add(ImageType, RetVal);
				}
			}
			return RetVal;
		}

		/// <summary>
		/// DriveInfo and its Name must be non-empty. Name[0] is read for removable drives.
		/// </summary>
		public static BitmapImage GetDriveTypeImageInstance(DispDriveInfo DriveInfo)
		{
			int DriveImageType = (int)DriveInfo.DriveType;
			// A removable drive lettered below 'C' is cached under key 100 so that it gets the
			// floppy image and does not share an entry with other removable drives.
			if ((DriveInfo.DriveType == System.IO.DriveType.Removable) && (DriveInfo.Name[0] < 'C'))
			{
				DriveImageType = 100;
			}
			BitmapImage RetVal;
			lock (ClassLock)
			{
				RetVal = s_DriveTypeBitmapList.ContainsKey(DriveImageType) ? s_DriveTypeBitmapList[DriveImageType] : null;
				if (null == RetVal)
				{
					RetVal = new BitmapImage();
					RetVal.BeginInit();

					switch(DriveInfo.DriveType)
					{
						case DriveType.CDRom:
							RetVal.UriSource = new Uri(@"/Images/CD_Drive.png", UriKind.Relative);
							break;
						case DriveType.Fixed:
							RetVal.UriSource = new Uri(@"/Images/Hard_Drive.png", UriKind.Relative);
							break;
						case DriveType.Network:
							RetVal.UriSource = new Uri(@"/Images/Network_Drive.png", UriKind.Relative);
							break;
						case DriveType.Ram:
							RetVal.UriSource = new Uri(@"/Images/Ram.png", UriKind.Relative);
							break;
						case DriveType.Removable:
							RetVal.UriSource = new Uri(DriveImageType == 100 ? @"/Images/FloppyDisk.png" : @"/Images/SmartMedia.png", UriKind.Relative);
							break;
						// System or other drive types
						default:
							RetVal.UriSource = new Uri(@"/Images/UnknownDrive.png", UriKind.Relative);
							break;
					}

					RetVal.DecodePixelWidth = 24;
					RetVal.EndInit();
					s_DriveTypeBitmapList.Add(DriveImageType, RetVal);
				}
			}
			return RetVal;
		}

		public static ulong ValidFileAttributesFlags
		{
			get{ return s_ValidFileAttrFlags; }
		}

		/// <summary>
		/// Normal on its own prints "Normal". Other flags are listed in a fixed order, joined with
		/// a space in shorthand and with ", " otherwise. Flags not tested here are left out, so the
		/// result can be empty.
		/// </summary>
		public static string GetFSAttrs(FileAttributes Attrs, bool Shorthand)
		{
			string RetAttrs = string.Empty;
			try
			{
				if (Attrs == FileAttributes.Normal)
				{
					RetAttrs = "Normal";
				}
				else
				{
					List<string> AttrItems = new List<string>();

					if ((((int)FileAttributes.Directory) & ((int)Attrs)) == ((int)FileAttributes.Directory))
					{
						AttrItems.Add(Shorthand ? "Dir" : "Directory");
					}
					if ((((int)FileAttributes.Offline) & ((int)Attrs)) == ((int)FileAttributes.Offline))
					{
						AttrItems.Add(Shorthand ? "OL" : "Offline");
					}
					if ((((int)FileAttributes.ReadOnly) & ((int)Attrs)) == ((int)FileAttributes.ReadOnly))
					{
						AttrItems.Add(Shorthand ? "RO" : "Read Only");
					}
					if ((((int)FileAttributes.System) & ((int)Attrs)) == ((int)FileAttributes.System))
					{
						AttrItems.Add(Shorthand ? "Sys" : "System");
					}
					if ((((int)FileAttributes.Hidden) & ((int)Attrs)) == ((int)FileAttributes.Hidden))
					{
						AttrItems.Add(Shorthand ? "Hid" : "Hidden");
					}
					if ((((int)FileAttributes.Archive) & ((int)Attrs)) == ((int)FileAttributes.Archive))
					{
						AttrItems.Add(Shorthand ? "Arc" : "Archive");
					}
					if ((((int)FileAttributes.Compressed) & ((int)Attrs)) == ((int)FileAttributes.Compressed))
					{
						AttrItems.Add(Shorthand ? "Cmp" : "Compressed");
					}
					if ((((int)FileAttributes.Encrypted) & ((int)Attrs)) == ((int)FileAttributes.Encrypted))
					{
						AttrItems.Add(Shorthand ? "Enc" : "Encrypted");
					}
					if ((((int)FileAttributes.Temporary) & ((int)Attrs)) == ((int)FileAttributes.Temporary))
					{
						AttrItems.Add(Shorthand ? "Tmp" : "Temporary");
					}
					if ((((int)FileAttributes.SparseFile) & ((int)Attrs)) == ((int)FileAttributes.SparseFile))
					{
						AttrItems.Add(Shorthand ? "Spr" : "Sparse File");
					}
					if ((((int)FileAttributes.ReparsePoint) & ((int)Attrs)) == ((int)FileAttributes.ReparsePoint))
					{
						AttrItems.Add(Shorthand ? "RP" : "Reparse Point");
					}
					if ((((int)FileAttributes.NotContentIndexed) & ((int)Attrs)) == ((int)FileAttributes.NotContentIndexed))
					{
						AttrItems.Add(Shorthand ? "NI" : "Not Indexed");
					}

					for (int Cnt = 0; Cnt < AttrItems.Count; ++Cnt)
					{
						if (Cnt > 0)
						{
							RetAttrs += Shorthand ? " " : ", ";
						}
						RetAttrs += AttrItems[Cnt];
					}
				}
			}
			catch (Exception theErr)
			{
				RetAttrs = string.Format("{0} ({1})", "???", theErr.Message);
			}

			return RetAttrs;
		}

		/// <summary>
		/// Reading Attributes can throw for an item that is missing or cannot be accessed. Access
		/// denied gets its own message.
		/// </summary>
		public static string GetFSAttrs(FileSystemInfo FSObjInfo, bool Shorthand)
		{
			try
			{
				return GetFSAttrs(FSObjInfo.Attributes, Shorthand);
			}
			catch (UnauthorizedAccessException)
			{
				return "{Attributes not available - access denied}";
			}
			catch
			{
				return "{Attributes Unknown}";
			}
		}

		/// <summary>
		/// Named levels print as words. A value between two levels is shown relative to the nearer
		/// named level, as a plus or minus hex offset. Example: 0x2010 gives "&lt;Medium +
		/// 0x10&gt;" and 0x2FF0 gives "&lt;High - 0x10&gt;".
		/// </summary>
		internal static string GetIntegrityString(uint IntegrityValue, uint PolicyMask)
		{
			string RetVal = string.Empty;
			switch (IntegrityValue)
			{
				case 0:
					RetVal = "Untrusted";
					break;
				case 0x1000:
					RetVal = "Low";
					break;
				case 0x2000:
					RetVal = "Medium";
					break;
				case 0x2100:
					RetVal = "Medium-High";
					break;
				case 0x3000:
					RetVal = "High";
					break;
				case 0x4000:
					RetVal = "System";
					break;
				case 0x5000:
					RetVal = "Protected Process";
					break;
			}

			if (string.IsNullOrEmpty(RetVal))
			{
				if (IntegrityValue > 0x5000)
				{
					RetVal = string.Format("<Protected Process + 0x{0:x}>", (IntegrityValue - 0x5000));
				}
				else if (IntegrityValue > 0x4000)
				{
					if (IntegrityValue >= 0x4800)
					{
						RetVal = string.Format("<Protected Process - 0x{0:x}>", ((0x5000) - IntegrityValue));
					}
					else
					{
						RetVal = string.Format("<System +  0x{0:x}>", (IntegrityValue - 0x4000));
					}
				}
				else if (IntegrityValue > 0x3000)
				{
					if (IntegrityValue >= 0x3800)
					{
						RetVal = string.Format("<System - 0x{0:x}>", ((0x4000) - IntegrityValue));
					}
					else
					{
						RetVal = string.Format("<High +  0x{0:x}>", (IntegrityValue - 0x3000));
					}
				}
				else if (IntegrityValue > 0x2100)
				{
					if (IntegrityValue >= 0x2880)
					{
						RetVal = string.Format("<High - 0x{0:x}>", ((0x3000) - IntegrityValue));
					}
					else
					{
						RetVal = string.Format("<Medium-Plus +  0x{0:x}>", (IntegrityValue - 0x2100));
					}
				}
				else if (IntegrityValue > 0x2000)
				{
					if (IntegrityValue >= 0x2080)
					{
						RetVal = string.Format("<Medium-Plus - 0x{0:x}>", ((0x2100) - IntegrityValue));
					}
					else
					{
						RetVal = string.Format("<Medium +  0x{0:x}>", (IntegrityValue - 0x2000));
					}
				}
				else if (IntegrityValue > 0x1000)
				{
					if (IntegrityValue >= 0x1800)
					{
						RetVal = string.Format("<Medium - 0x{0:x}>", ((0x2000) - IntegrityValue));
					}
					else
					{
						RetVal = string.Format("<Low +  0x{0:x}>", (IntegrityValue - 0x1000));
					}
				}
			}

			if (string.IsNullOrEmpty(RetVal))
			{
				if (IntegrityValue >= 0x800)
				{
					RetVal = string.Format("<Low - 0x{0:x}>", ((0x1000) - IntegrityValue));
				}
				else
				{
					RetVal = string.Format("<Untrusted + 0x{0:x}>", IntegrityValue);
				}
			}

			if (!string.IsNullOrEmpty(RetVal))
			{
				string MaxAccessLevel = string.Empty;
				// The policy bits are shown as R for 2, W for 1 and X for 4, followed by "
				// {Inherit Only}" for 64. Example: 0x3000 with a mask of 3 gives "High (RW)".
				if ((PolicyMask & 2) == 2)
				{
					MaxAccessLevel += 'R';
				}
				if ((PolicyMask & 1) == 1)
				{
					MaxAccessLevel += 'W';
				}
				if ((PolicyMask & 4) == 4)
				{
					MaxAccessLevel += 'X';
				}
				if (!string.IsNullOrEmpty(MaxAccessLevel))
				{
					RetVal += string.Format(" ({0})", MaxAccessLevel);
				}
				if ((PolicyMask & 64) == 64)
				{
					RetVal += " {Inherit Only}";
				}
			}

			return RetVal;
		}
		#endregion Functions
	}
}
