/*
 * Gathers static helpers for a WPF disk-analysis UI. They produce display text for byte sizes,
 * elapsed times, file attributes, integrity levels and license levels, and colour, brush and
 * font-weight scales for fragmentation, size-ratio and quota values. They also provide cached
 * bitmap and font-glyph lookups, a reference-counted mouse cursor override, and a background
 * thread that disposes objects once they allow it. Shared mutable state (cursor maps, image and
 * glyph caches, the dispose queue and the special-folder list) is guarded by the one object
 * returned by ClassLock, and the static constructor fills the unit tables, pad lengths and
 * attribute mask before any member runs. Cursor changes are marshalled synchronously onto the
 * application dispatcher, and several colour helpers read FileVolumeData.ActiveVolumeData for the
 * cluster size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Input;
using System.Windows;
using com.belrenex.diskspectra.link;
using com.belrenex.diskspectra.forms;
using System.Text;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Security;
using System.Linq;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Globalization;
using System.Security.Cryptography;

using System.Windows.Threading;

namespace com.belrenex.diskspectra
{
  class FSUtil
  {
    /// <summary>
    /// Handler signature that carries an error message text next to the usual sender and event
    /// arguments.
    /// </summary>
    public delegate void ProcessingErrorNotify(object sender, System.EventArgs e, string ErrMsg);

    /// <summary>
    /// Static event, so each subscribed handler stays referenced until it unsubscribes.
    /// </summary>
    public static event ProcessingErrorNotify FileSendErrNotify;

    /// <summary>
    /// Each read builds a new Uri for the license service endpoint; the address is fixed in code.
    /// </summary>
    internal static System.Uri LicSvcAddress
    {
      get
      {
        return new Uri("https://www.diskutility.example/service/license/v1.0/LicService.svc/LicenseService");
      }
    }

    /// <summary>
    /// Same pattern as LicSvcAddress, for the files service endpoint.
    /// </summary>
    internal static System.Uri FilesSvcAddress
    {
      get
      {
        return new Uri("https://www.diskutility.example/service/files/v1.0/FilesService.svc/FilesService");
      }
    }

    /// <summary>
    /// Composite format used when the caller passes none: argument 0 is the raw byte count, shown
    /// with group separators and no decimals.
    /// </summary>
    const string LargeNumberFormatString = "{0:N0} bytes";
    /// <summary>
    /// Counts how many live override handles currently request each cursor; an entry is removed
    /// when its count reaches zero.
    /// </summary>
    private static Dictionary<System.Windows.Input.Cursor, int> s_CursorOverrides = new Dictionary<System.Windows.Input.Cursor, int>();
    /// <summary>
    /// Maps each handle returned by IncMouseOverride to the cursor it asked for, so
    /// DecMouseOverride can find which count to lower.
    /// </summary>
    private static Dictionary<long, System.Windows.Input.Cursor> s_CursorOverrideIDs = new Dictionary<long, System.Windows.Input.Cursor>();
    /// <summary>
    /// Pre-incremented under the lock, so the first handle issued is 1 and handles keep rising,
    /// even across ClearMouseOverride.
    /// </summary>
    private static long s_NextCursorOverrideID = 0;

    /// <summary>
    /// Volatile so a value written on one thread is seen by DisposeItem on others without taking
    /// the lock.
    /// </summary>
    private static volatile bool m_ShutdownStarted = false;
    /// <summary>
    /// Single lock object guarding the cursor maps, image caches, glyph cache, dispose queue,
    /// disposer thread reference and special-folder build.
    /// </summary>
    private static readonly object s_ClassLock = new object();

    /// <summary>
    /// Filled once on first read of SpecialFolders; volatile so the unlocked null check sees the
    /// fully built list.
    /// </summary>
    private static volatile List<string> s_SpecialFolderList = null;

    /// <summary>
    /// C# runs all static field initializers, including those declared further down such as
    /// s_BaseBreakSizes = null and the pad lengths = 0, before this body, so the values set here
    /// are not overwritten.
    /// </summary>
    static FSUtil()
    {
      s_BaseBreakSizes = new List<ulong>();
      s_BreakNames = new List<string>();

      // Read once here and cached for PhysicalMemSize and HighMemUse; later changes are not seen.
      s_PhysicalMemory = FileSLink.PhysicalMemory;

      // Each size pairs by index with the name added below, and the list must stay ascending:
      // GetLargeByteString walks it downward from the last entry and uses index minus one for the
      // next smaller unit. Example: index 1 holds 1048576 with "MB".
      s_BaseBreakSizes.Add(1024);
      s_BaseBreakSizes.Add(1048576);
      s_BaseBreakSizes.Add(1073741824);
      s_BaseBreakSizes.Add(1099511627776);
      s_BaseBreakSizes.Add(1125899906842624);
      s_BaseBreakSizes.Add(1152921504606846976);

      s_BreakNames.Add("KB");
      s_BreakNames.Add("MB");
      s_BreakNames.Add("GB");
      s_BreakNames.Add("TB");
      s_BreakNames.Add("PB");
      s_BreakNames.Add("EB");

      // Widest text of a single precision value
      float SingleCheck = float.MaxValue;

      // Seeds the pad length with the "G" text length of the largest float, then compares it with
      // the smallest; the longer wins.
      s_SinglePrecisionNumberFormatPadLength = Math.Max(s_SinglePrecisionNumberFormatPadLength, SingleCheck.ToString("G").Length);

      SingleCheck = float.MinValue;

      s_SinglePrecisionNumberFormatPadLength = Math.Max(s_SinglePrecisionNumberFormatPadLength, SingleCheck.ToString("G").Length);

      // The loop adds -0.1, -0.01, -0.001 and so on to -1 until the float sum stops changing,
      // giving a negative value with as many significant digits as a float holds; its "G" text is
      // a third width candidate.
      float SingleStep = -1f;
      float SinglePrevious;

      SingleCheck = SingleStep;

      do
      {
        SinglePrevious = SingleCheck;
        SingleStep /= 10f;
        SingleCheck += SingleStep;
      }
      while (SingleCheck != SinglePrevious);

      // The pad length is the maximum of the three candidates, so float text padded to it lines up
      // in columns.
      s_SinglePrecisionNumberFormatPadLength = Math.Max(s_SinglePrecisionNumberFormatPadLength, SingleCheck.ToString("G").Length);

      // Widest text of a double precision value
      double DoubleCheck = double.MaxValue;

      // Same three-candidate search for double: maximum, minimum and the repeated-digit negative
      // value.
      s_DoublePrecisionNumberFormatPadLength = Math.Max(s_DoublePrecisionNumberFormatPadLength, DoubleCheck.ToString("G").Length);

      DoubleCheck = double.MinValue;

      s_DoublePrecisionNumberFormatPadLength = Math.Max(s_DoublePrecisionNumberFormatPadLength, DoubleCheck.ToString("G").Length);

      double DoubleStep = -1d;
      double DoublePrevious;

      DoubleCheck = DoubleStep;

      // Terminates because the step shrinks until adding it no longer changes the double.
      do
      {
        DoublePrevious = DoubleCheck;
        DoubleStep /= 10d;
        DoubleCheck += DoubleStep;
      }
      while (DoubleCheck != DoublePrevious);

      s_DoublePrecisionNumberFormatPadLength = Math.Max(s_DoublePrecisionNumberFormatPadLength, DoubleCheck.ToString("G").Length);

      // ORs every defined FileAttributes value into one mask exposed through
      // ValidFileAttributesFlags, so any bit outside it is not a named attribute.
      foreach (System.IO.FileAttributes CheckAttr in Enum.GetValues(typeof(System.IO.FileAttributes)))
      {
        s_ValidFileAttrFlags |= Convert.ToUInt64(CheckAttr);
      }

      // Pre-seeds the glyph cache under the upper-cased key that GetFontGlyphInfo looks up, so
      // this font is built eagerly rather than on first request.
      s_FontGlyphSets.Add("Lucida Console".ToUpper(), new FontGlyphSet("Lucida Console"));
    }

    private static object ClassLock
    {
      get
      {
        return s_ClassLock;
      }
    }

    /// <summary>
    /// Returns the live list, not a copy; indexes must stay aligned with BreakNames.
    /// </summary>
    private static List<ulong> BreakSizes
    {
      get
      {
        return s_BaseBreakSizes;
      }
    }

    private static List<string> BreakNames
    {
      get
      {
        return s_BreakNames;
      }
    }

    /// <summary>
    /// Drops every outstanding override handle, so later DecMouseOverride calls with those handles
    /// find nothing and return, then clears Mouse.OverrideCursor on the UI thread.
    /// </summary>
    internal static void ClearMouseOverride()
    {
      // Both maps are swapped together under the lock so no other method sees one cleared and the
      // other not.
      lock (ClassLock)
      {
        s_CursorOverrides = new Dictionary<System.Windows.Input.Cursor, int>();
        s_CursorOverrideIDs = new Dictionary<long, System.Windows.Input.Cursor>();
      }

      // Mouse.OverrideCursor must be set on the dispatcher thread; Invoke with Send priority runs
      // the change synchronously before this method returns.
      if (System.Windows.Application.Current.Dispatcher.CheckAccess())
      {
        CallbackSetMouseOverride(null);
      }
      else
      {
        System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, (System.Threading.ThreadStart)(delegate
        {
          CallbackSetMouseOverride(null);
        }));
      }
    }

    /// <summary>
    /// Dispatcher-thread target for all three cursor methods; null restores normal cursor
    /// resolution.
    /// </summary>
    private static void CallbackSetMouseOverride(Cursor OverrideCursor)
    {
      System.Windows.Input.Mouse.OverrideCursor = OverrideCursor;
    }

    /// <summary>
    /// Parses decimal text with optional surrounding white space and current-culture group
    /// separators, or hexadecimal after a case-insensitive "0x" prefix. Example: "0x1F" gives 31,
    /// and " 1,024 " gives 1024 under a culture using commas. Null or empty gives 0; other bad text
    /// makes ulong.Parse throw, so IsTextValidULong should be checked first.
    /// </summary>
    internal static ulong TextULongNumber(string NumberText)
    {
      if (string.IsNullOrEmpty(NumberText))
      {
        return ((ulong)0);
      }

      System.Globalization.NumberStyles UseStyle = System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowThousands;

      // Length over 2 requires at least one digit after the prefix, so "0x" alone goes to the
      // decimal parse; the prefix test ignores case, so "0X" also matches.
      if ((NumberText.Length > 2) && NumberText.StartsWith("0x", true, System.Globalization.CultureInfo.CurrentUICulture))
      {
        NumberText = NumberText.Substring(2);

        // HexNumber replaces the decimal style, so group separators are rejected in hex text.
        UseStyle = System.Globalization.NumberStyles.HexNumber;
      }

      return ulong.Parse(NumberText, UseStyle);
    }

    /// <summary>
    /// Mirrors TextULongNumber's parsing but reports success instead of the value; hex is accepted
    /// only when AllowHex is set, so "0x10" fails without it. Any parse exception, including
    /// overflow above ulong.MaxValue, gives false.
    /// </summary>
    internal static bool IsTextValidULong(string CheckText, bool AllowHex)
    {
      if (string.IsNullOrEmpty(CheckText))
      {
        return false;
      }

      try
      {
        System.Globalization.NumberStyles UseStyle = System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowThousands;

        if (AllowHex && (CheckText.Length > 2) && CheckText.StartsWith("0x", true, System.Globalization.CultureInfo.CurrentUICulture))
        {
          CheckText = CheckText.Substring(2);

          UseStyle = System.Globalization.NumberStyles.HexNumber;
        }

        ulong.Parse(CheckText, UseStyle);

        return true;
      }
      catch
      {
      }

      return false;
    }

    /// <summary>
    /// Registers a request for a cursor and returns a handle to pass to DecMouseOverride later.
    /// Example: two calls with the same cursor give handles 1 and 2 and a count of 2 for it; the
    /// cursor applied is the first key the count dictionary enumerates.
    /// </summary>
    internal static long IncMouseOverride(System.Windows.Input.Cursor OverrideCursor)
    {
      long IDReturn = 0;
      Cursor SetOverrideCursor = null;

      lock (ClassLock)
      {
        IDReturn = ++s_NextCursorOverrideID;

        s_CursorOverrideIDs.Add(IDReturn, OverrideCursor);

        // Reference count per cursor: a repeated request raises the count instead of adding a
        // second key.
        if (s_CursorOverrides.ContainsKey(OverrideCursor))
        {
          s_CursorOverrides[OverrideCursor] = s_CursorOverrides[OverrideCursor] + 1;
        }
        else
        {
          s_CursorOverrides.Add(OverrideCursor, 1);
        }

        // The cursor is chosen inside the lock but applied after it, so the dispatcher call never
        // runs while ClassLock is held.
        SetOverrideCursor = s_CursorOverrides.Keys.First();
      }

      // With no current Application the counts are still updated but no cursor is applied.
      if (!object.ReferenceEquals(null, System.Windows.Application.Current))
      {
        if (System.Windows.Application.Current.Dispatcher.CheckAccess())
        {
          CallbackSetMouseOverride(SetOverrideCursor);
        }
        else
        {
          System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, (System.Threading.ThreadStart)(delegate
          {
            CallbackSetMouseOverride(SetOverrideCursor);
          }));
        }
      }

      return IDReturn;
    }

    /// <summary>
    /// Releases one handle from IncMouseOverride; unknown or already released handles, including
    /// those dropped by ClearMouseOverride, return at once without touching the cursor.
    /// </summary>
    internal static void DecMouseOverride(long OverrideCursorID)
    {
      Cursor SetOverrideCursor = null;

      lock (ClassLock)
      {
        if (!s_CursorOverrideIDs.ContainsKey(OverrideCursorID))
        {
          return;
        }

        System.Windows.Input.Cursor CheckOverrideCursor = s_CursorOverrideIDs[OverrideCursorID];

        // The handle is removed before the count is touched, so releasing it twice has no further
        // effect.
        s_CursorOverrideIDs.Remove(OverrideCursorID);

        if (!s_CursorOverrides.ContainsKey(CheckOverrideCursor))
        {
          return;
        }

        // The assignment inside the comparison lowers the count and tests the new value in one
        // step; the cursor's entry goes only when no handle still requests it.
        if ((s_CursorOverrides[CheckOverrideCursor] = s_CursorOverrides[CheckOverrideCursor] - 1) == 0)
        {
          s_CursorOverrides.Remove(CheckOverrideCursor);

          // When the last cursor goes, both maps are replaced together, leaving the same state
          // ClearMouseOverride does.
          if (s_CursorOverrides.Count == 0)
          {
            s_CursorOverrides = new Dictionary<System.Windows.Input.Cursor, int>();
            s_CursorOverrideIDs = new Dictionary<long, System.Windows.Input.Cursor>();
          }
          else
          {
            // Another cursor still has handles, so it becomes the one applied.
            SetOverrideCursor = s_CursorOverrides.Keys.First();
          }
        }
      }

      // Applied outside the lock on the dispatcher thread, as in IncMouseOverride.
      if (!object.ReferenceEquals(null, System.Windows.Application.Current))
      {
        if (System.Windows.Application.Current.Dispatcher.CheckAccess())
        {
          CallbackSetMouseOverride(SetOverrideCursor);
        }
        else
        {
          System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, (System.Threading.ThreadStart)(delegate
          {
            CallbackSetMouseOverride(SetOverrideCursor);
          }));
        }
      }
    }

    /// <summary>
    /// Non-null while a disposer thread runs; that thread clears it under the lock as it exits,
    /// which lets AddDisposeItem start a fresh one.
    /// </summary>
    private static Thread s_DisposerThread = null;
    /// <summary>
    /// Pending items; RunDisposer takes the whole list and sets this to null, so null here means
    /// nothing is queued.
    /// </summary>
    private static List<IDisposable> s_DisposerList = null;

    /// <summary>
    /// Queues an item and starts the background disposer if none is running; both steps share the
    /// lock with the exit check in RunDisposer, so an exiting thread cannot leave a newly queued
    /// item without a runner.
    /// </summary>
    private static void AddDisposeItem(IDisposable Item)
    {
      lock (ClassLock)
      {
        if (object.ReferenceEquals(null, s_DisposerList))
        {
          s_DisposerList = new List<IDisposable>();
        }

        s_DisposerList.Add(Item);

        if (object.ReferenceEquals(null, s_DisposerThread))
        {
          s_DisposerThread = new Thread(new ThreadStart(RunDisposer));

          // A background thread does not keep the process alive, so a pending queue cannot block
          // exit.
          s_DisposerThread.IsBackground = true;
          s_DisposerThread.Name = "Disposer";

          s_DisposerThread.Start();
        }
      }
    }

    /// <summary>
    /// Entry point for deferred disposal. Null is ignored, and PreDispose runs at once on the
    /// caller's thread for items implementing IPreDisposable.
    /// </summary>
    public static void DisposeItem(IDisposable Item)
    {
      if (object.ReferenceEquals(null, Item))
      {
        return;
      }

      IPreDisposable CastPreDisp = Item as IPreDisposable;

      if (!object.ReferenceEquals(null, CastPreDisp))
      {
        CastPreDisp.PreDispose();
      }

      // Once shutdown has begun, items that need no wait (not IPreDisposable, or reporting
      // CanDispose) are disposed synchronously here; every other item, and every item before
      // shutdown, goes to the background queue.
      if (ShutdownStarted)
      {
        if ((CastPreDisp == null) || ((CastPreDisp != null) && CastPreDisp.CanDispose))
        {
          Item.Dispose();

          return;
        }
      }

      AddDisposeItem(Item);
    }

    /// <summary>
    /// Polls the queue: takes the current batch under the lock and disposes it outside, so Dispose
    /// calls never hold ClassLock. After three empty polls in a row, about 100 ms apart, the thread
    /// clears its own reference and exits.
    /// </summary>
    private static void RunDisposer()
    {
      List<IDisposable> GetDisposeList = null;
      int WaitCount = 0;

      System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;

      while (true)
      {
        lock (ClassLock)
        {
          if (object.ReferenceEquals(null, s_DisposerList))
          {
            // WaitCount resets after every non-empty batch, so only consecutive empty polls count
            // toward exit.
            if (++WaitCount >= 3)
            {
              s_DisposerThread = null;

              break;
            }
          }
          else
          {
            GetDisposeList = s_DisposerList;

            s_DisposerList = null;
          }
        }

        if (object.ReferenceEquals(null, GetDisposeList))
        {
          System.Threading.Thread.Sleep(100);
        }
        else
        {
          WaitCount = 0;

          foreach (IDisposable CheckItem in GetDisposeList)
          {
            IPreDisposable CheckPre = CheckItem as IPreDisposable;

            bool CanDispose = true;

            if (!object.ReferenceEquals(null, CheckPre))
            {
              if (!CheckPre.CanDispose)
              {
                CanDispose = false;
              }
            }

            if (CanDispose)
            {
              CheckItem.Dispose();
            }
            else
            {
              // Items that still refuse disposal are requeued for the next pass; while any item
              // keeps refusing, the queue is never empty and the thread keeps running, retrying it
              // each pass.
              AddDisposeItem(CheckItem);
            }
          }

          GetDisposeList = null;

          // Pause between batches before requeued items get their next CanDispose check.
          System.Threading.Thread.Sleep(200);
        }
      }
    }

    /// <summary>
    /// Builds display text for a volume: its volume component, prefixed by the bracketed mount path
    /// when a matching volume has one. Example: a device name whose volume component is
    /// "Volume{a}", mounted at "C:\", shows as "[C:\] Volume{a}". UnFormatVolumeDisplay reverses
    /// this.
    /// </summary>
    internal static string FormatVolumeDisplay(string VolumeName)
    {
      if (string.IsNullOrEmpty(VolumeName))
      {
        return string.Empty;
      }

      string RetText = GetTrimmedDeviceVolumeName(VolumeName);

      VolumeInfo GetInfo = GetVolumeNameInfo(VolumeName);

      if (!object.ReferenceEquals(null, GetInfo))
      {
        if (!string.IsNullOrEmpty(GetInfo.Path))
        {
          RetText = string.Format("[{0}] {1}", GetInfo.Path, RetText);
        }
      }

      return RetText;
    }

    /// <summary>
    /// Reverses FormatVolumeDisplay: drops everything up to the first ']', trims, and prefixes
    /// "\\?\" to text not already starting with a backslash. Example: "[C:\] Volume{a}" becomes
    /// "\\?\Volume{a}"; a trailing backslash from the device name is not restored.
    /// </summary>
    internal static string UnFormatVolumeDisplay(string DisplayVolumeName)
    {
      if (string.IsNullOrEmpty(DisplayVolumeName))
      {
        return string.Empty;
      }

      string RetText = DisplayVolumeName;
      int BracketIndex = DisplayVolumeName.IndexOf(']');

      if (BracketIndex >= 0)
      {
        RetText = RetText.Substring(BracketIndex + 1);
      }

      RetText = RetText.Trim();

      if ((RetText.Length > 0) && (RetText[0] != '\\'))
      {
        RetText = @"\\?\" + RetText;
      }

      return RetText;
    }

    /// <summary>
    /// Linear search of FileSLink.Volumes on upper-cased text; the first volume matching by full
    /// name, by path or by trimmed volume component wins. Null or empty input, or no match, returns
    /// null, so callers such as FormatVolumeDisplay must check.
    /// </summary>
    internal static VolumeInfo GetVolumeNameInfo(string VolumeName)
    {
      if (string.IsNullOrEmpty(VolumeName))
      {
        return null;
      }

      List<VolumeInfo> GetList = FileSLink.Volumes;

      string RetText = VolumeName.ToUpper();

      foreach (VolumeInfo CheckInfo in GetList)
      {
        if (CheckInfo.Name.ToUpper() == RetText)
        {
          return CheckInfo;
        }

        if (CheckInfo.Path.ToUpper() == RetText)
        {
          return CheckInfo;
        }

        if (GetTrimmedDeviceVolumeName(CheckInfo.Name).ToUpper() == RetText)
        {
          return CheckInfo;
        }

        // Also accepts a full device name as input by trimming both sides to their volume
        // component before comparing.
        if (GetTrimmedDeviceVolumeName(CheckInfo.Name).ToUpper() == GetTrimmedDeviceVolumeName(RetText))
        {
          return CheckInfo;
        }
      }

      return null;
    }

    /// <summary>
    /// Splits on backslashes and returns the first component containing "VOLUME" in any case, or
    /// the whole input when none does. Example: "\\?\Volume{a}\" yields "Volume{a}".
    /// </summary>
    internal static string GetTrimmedDeviceVolumeName(string DeviceVolumeName)
    {
      if (string.IsNullOrEmpty(DeviceVolumeName))
      {
        return string.Empty;
      }

      string[] DisectComps = DeviceVolumeName.Split(new char[] { '\\' });

      foreach (string CheckComp in DisectComps)
      {
        if (CheckComp.ToUpper().IndexOf("VOLUME") >= 0)
        {
          return CheckComp;
        }
      }

      return DeviceVolumeName;
    }

    /// <summary>
    /// Maps a fragment index onto a ramp: cyan at 0, green at 15, yellow at 50, red at 100. Inputs
    /// are expected in 0 to 100; outside it a computed component leaves 0..255 and Convert.ToByte
    /// throws OverflowException. Black when the feature is not enabled.
    /// </summary>
    internal static Color GetClusterFragmentIndexColor(double FragmentIndex)
    {
      if (!FileSLink.AppFeatureSupported(AppFeature.ColoredFragmentedIndexFolder))
      {
        return System.Windows.Media.Colors.Black;
      }

      if (FragmentIndex > 50)
      {
        // Green falls linearly from 50 to 100. Example: 75 gives 255 - 25/50*255 = 127.5, which
        // Math.Round takes to the even 128.
        return System.Windows.Media.Color.FromRgb(255, Convert.ToByte(Math.Round(255 - (FragmentIndex - 50) / 50 * 255)), 0);
      }
      else if (FragmentIndex > 15)
      {
        // Red rises from 0 at 15 to 255 at 50 while green stays full. Example: 32.5 gives
        // 17.5/35*255 = 127.5, rounded to 128.
        return System.Windows.Media.Color.FromRgb(Convert.ToByte(Math.Round((FragmentIndex - 15) / 35 * 255)), 255, 0);
      }
      else
      {
        // Blue falls from 255 at 0 to 0 at 15. Example: 5 gives 255 - 85 = 170.
        return System.Windows.Media.Color.FromRgb(0, 255, Convert.ToByte(Math.Round(255 - FragmentIndex / 15 * 255)));
      }
    }

    /// <summary>
    /// Null rather than a brush when the feature is off, unlike the background variant.
    /// </summary>
    internal static SolidColorBrush GetClusterFragmentIndexBrush(double FragmentIndex)
    {
      if (!FileSLink.AppFeatureSupported(AppFeature.ColoredFragmentedIndexFolder))
      {
        return null;
      }

      return new SolidColorBrush(GetClusterFragmentIndexColor(FragmentIndex));
    }

    /// <summary>
    /// Same colour with alpha 200 of 255, so it is partly transparent; Transparent when the feature
    /// is off.
    /// </summary>
    internal static SolidColorBrush GetClusterFragmentIndexBackgroundBrush(double FragmentIndex)
    {
      if (!FileSLink.AppFeatureSupported(AppFeature.ColoredFragmentedIndexFolder))
      {
        return System.Windows.Media.Brushes.Transparent;
      }

      System.Windows.Media.Color UseColor = GetClusterFragmentIndexColor(FragmentIndex);

      UseColor.A = 200;

      return new SolidColorBrush(UseColor);
    }

    /// <summary>
    /// Maps a size ratio, as from ComputeSizeRatio, to a colour: cyan at or below 0.5, green at 1,
    /// yellow at 2, and above 2 towards red depending on how many clusters the item fills. Black
    /// when the feature is off.
    /// </summary>
    internal static Color GetSizeRatioColor(double SizeRatio, ulong FileSize, bool IsDir)
    {
      if (!FileSLink.AppFeatureSupported(AppFeature.ColoredSizeRatioFileFolder))
      {
        return System.Windows.Media.Colors.Black;
      }

      // Above 2 the colour depends on item size in clusters; without active volume data the
      // cluster size is unknown and pure red is returned.
      if (SizeRatio > 2)
      {
        FileVolumeData GetVolData = FileVolumeData.ActiveVolumeData;

        if (object.ReferenceEquals(null, GetVolData))
        {
          return System.Windows.Media.Color.FromRgb(255, 0, 0);
        }

        uint ClusterSize = GetVolData.ClusterSize;

        // The cluster-count cutoff falls as the ratio grows: above 20 it is 1 for a folder and 2
        // for a file, above 10 it is 2 and 3, otherwise 4 and 6.
        uint FileSizeCount = System.Convert.ToUInt32(SizeRatio > 10 ? (SizeRatio > 20 ? (IsDir ? 1 : 2) : (IsDir ? 2 : 3)) : (IsDir ? 4 : 6));

        // Items filling at least the cutoff are pure red; smaller ones keep green in proportion to
        // the clusters left below it. Example: ratio 5, a file of 8192 bytes, 4096-byte clusters:
        // cutoff 6, 2 clusters used, green 255*4/6 = 170.
        if (FileSize >= ClusterSize * FileSizeCount)
        {
          return System.Windows.Media.Color.FromRgb(255, 0, 0);
        }
        else
        {
          double Calc = FileSize;

          Calc /= ClusterSize;

          return System.Windows.Media.Color.FromRgb(255, Convert.ToByte(Math.Round(255 * ((FileSizeCount - Calc) / FileSizeCount))), 0);
        }
      }
      else if (SizeRatio > 1)
      {
        // Between 1 and 2 red rises with the ratio: 1.5 gives 127.5, rounded to 128.
        return System.Windows.Media.Color.FromRgb(Convert.ToByte(Math.Round(255 * (SizeRatio - 1))), 255, 0);
      }
      else if (SizeRatio <= 0.5)
      {
        return System.Windows.Media.Color.FromRgb(0, 255, 255);
      }
      else
      {
        // Between 0.5 and 1 blue falls from 255 to 0: 0.75 gives 127.5, rounded to 128.
        return System.Windows.Media.Color.FromRgb(0, 255, Convert.ToByte(Math.Round(255 - 255 * ((SizeRatio - 0.50) / 0.50))));
      }
    }

    internal static SolidColorBrush GetSizeRatioBrush(double SizeRatio, ulong FileSize, bool IsDir)
    {
      if (!FileSLink.AppFeatureSupported(AppFeature.ColoredSizeRatioFileFolder))
      {
        return null;
      }

      return new SolidColorBrush(GetSizeRatioColor(SizeRatio, FileSize, IsDir));
    }

    internal static SolidColorBrush GetSizeRatioBackgroundBrush(double SizeRatio, ulong FileSize, bool IsDir)
    {
      if (!FileSLink.AppFeatureSupported(AppFeature.ColoredSizeRatioFileFolder))
      {
        return System.Windows.Media.Brushes.Transparent;
      }

      System.Windows.Media.Color UseColor = GetSizeRatioColor(SizeRatio, FileSize, IsDir);

      UseColor.A = 200;

      return new SolidColorBrush(UseColor);
    }

    /// <summary>
    /// Colour for a quota ratio: below 1 it is red with green rising towards 255 as the ratio nears
    /// 1, so 0.5 gives 128; at or above 5 it is pure red. In between it depends on active volume
    /// data and the item's size in clusters, as in GetSizeRatioColor. Black when the feature is
    /// off.
    /// </summary>
    internal static Color GetQuotaRatioColor(double QuotaRatio, ulong FileSize, bool IsDir)
    {
      if (!FileSLink.AppFeatureSupported(AppFeature.ColoredQuotaUsageFolder))
      {
        return System.Windows.Media.Colors.Black;
      }

      if (QuotaRatio < 1)
      {
        return Color.FromRgb(255, Convert.ToByte(Math.Round((255 * QuotaRatio))), 0);
      }
      else if (QuotaRatio >= 5)
      {
        return Color.FromRgb(255, 0, 0);
      }

      FileVolumeData GetVolData = FileVolumeData.ActiveVolumeData;

      if (object.ReferenceEquals(null, GetVolData))
      {
        return Color.FromRgb(255, 0, 0);
      }

      uint ClusterSize = GetVolData.ClusterSize;

      // Cutoffs by ratio: above 4 gives 1 for a folder and 2 for a file, above 2 gives 2 and 3,
      // otherwise 4 and 6.
      uint FileSizeCount = System.Convert.ToUInt32(QuotaRatio > 2 ? (QuotaRatio > 4 ? (IsDir ? 1 : 2) : (IsDir ? 2 : 3)) : (IsDir ? 4 : 6));

      // Items at or above the cutoff go from yellow at ratio 1 to red at 1.1 and stay red beyond;
      // 1.02 gives green of about 204.
      if (FileSize >= ClusterSize * FileSizeCount)
      {
        if (QuotaRatio > 1.1)
        {
          return Color.FromRgb(255, 0, 0);
        }

        return Color.FromRgb(255, Convert.ToByte(Math.Round(255 * (1 - ((QuotaRatio - 1)/0.1)))), 0);
      }
      else
      {
        // Smaller items get green in proportion to the clusters left below the cutoff, as in
        // GetSizeRatioColor.
        double Calc = FileSize;

        Calc /= ClusterSize;

        return Color.FromRgb(255, Convert.ToByte(Math.Round(255 * ((FileSizeCount - Calc) / FileSizeCount))), 0);
      }
    }

    /// <summary>
    /// Quota colour at alpha 200; Transparent when the feature is off.
    /// </summary>
    internal static SolidColorBrush GetQuotaRatioBackgroundBrush(double QuotaRatio, ulong FileSize, bool IsDir)
    {
      if (!FileSLink.AppFeatureSupported(AppFeature.ColoredQuotaUsageFolder))
      {
        return System.Windows.Media.Brushes.Transparent;
      }

      System.Windows.Media.Color UseColor = GetQuotaRatioColor(QuotaRatio, FileSize, IsDir);

      UseColor.A = 200;

      return new SolidColorBrush(UseColor);
    }

    /// <summary>
    /// Steps a fragment index to a font weight that grows heavier with fragmentation, from Normal
    /// below 10 to ExtraBlack from 90; each threshold is inclusive.
    /// </summary>
    internal static System.Windows.FontWeight GetClusterFragmentIndexWeight(double FragmentIndex)
    {
      if (FragmentIndex >= 90)
      {
        return System.Windows.FontWeights.ExtraBlack;
      }
      else if (FragmentIndex >= 80)
      {
        return System.Windows.FontWeights.Black;
      }
      else if (FragmentIndex >= 60)
      {
        return System.Windows.FontWeights.ExtraBold;
      }
      else if (FragmentIndex >= 40)
      {
        return System.Windows.FontWeights.Bold;
      }
      else if (FragmentIndex >= 20)
      {
        return System.Windows.FontWeights.DemiBold;
      }
      else if (FragmentIndex >= 10)
      {
        return System.Windows.FontWeights.Medium;
      }
      else
      {
        return System.Windows.FontWeights.Normal;
      }
    }

    /// <summary>
    /// Fill brush per cluster type; must stay in step with GetClusterTypeDrawColor, which returns
    /// the matching Colors values. Any other type, including Unknown, draws Transparent.
    /// </summary>
    internal static SolidColorBrush GetClusterTypeDrawBrush(ClusterType GetType)
    {
      switch (GetType)
      {
        case ClusterType.System:
          {
            return System.Windows.Media.Brushes.Firebrick;
          }

        case ClusterType.Free:
          {
            return System.Windows.Media.Brushes.LightGray;
          }

        case ClusterType.FileData:
          {
            return System.Windows.Media.Brushes.MediumSeaGreen;
          }

        case ClusterType.FolderData:
          {
            return System.Windows.Media.Brushes.Orange;
          }
      }

      return System.Windows.Media.Brushes.Transparent;
    }

    /// <summary>
    /// Bitmap caches keyed by drive slot, item type and icon type; entries are created lazily under
    /// ClassLock and never removed.
    /// </summary>
    private static System.Collections.Generic.Dictionary<int, System.Windows.Media.Imaging.BitmapImage> s_DriveTypeBitmapList = new Dictionary<int, BitmapImage>();
    private static System.Collections.Generic.Dictionary<ItemImageInstanceType, System.Windows.Media.Imaging.BitmapImage> s_ItemTypeBitmapList = new Dictionary<ItemImageInstanceType, BitmapImage>();
    private static System.Collections.Generic.Dictionary<MsgIconType, System.Windows.Media.Imaging.BitmapImage> s_MsgIconBitmapList = new Dictionary<MsgIconType, BitmapImage>();

    /// <summary>
    /// Glyph sets keyed by upper-cased font name, so lookups ignore case.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, FontGlyphSet> s_FontGlyphSets = new Dictionary<string, FontGlyphSet>();

    internal static int SinglePrecisionPadLen
    {
      get
      {
        return s_SinglePrecisionNumberFormatPadLength;
      }
    }

    /// <summary>
    /// One-way latch: setting true turns on the shutdown path in DisposeItem, and setting false is
    /// ignored.
    /// </summary>
    internal static bool ShutdownStarted
    {
      get
      {
        return m_ShutdownStarted;
      }

      set
      {
        if (value)
        {
          m_ShutdownStarted = true;
        }
      }
    }

    /// <summary>
    /// Each read queries the current process afresh.
    /// </summary>
    internal static long VirtMemSize
    {
      get
      {
        return System.Diagnostics.Process.GetCurrentProcess().VirtualMemorySize64;
      }
    }

    internal static long PrivateMemSize
    {
      get
      {
        return System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64;
      }
    }

    /// <summary>
    /// This initializer runs before the static constructor, which then stores
    /// FileSLink.PhysicalMemory here.
    /// </summary>
    private static ulong s_PhysicalMemory = 0;

    internal static ulong PhysicalMemSize
    {
      get
      {
        return s_PhysicalMemory;
      }
    }

    /// <summary>
    /// Either private bytes or virtual size above its limit counts as high; both are read anew on
    /// every access, so the answer can change between calls.
    /// </summary>
    internal static bool HighMemUse
    {
      get
      {
        bool RetVal = false;

        if (FileSLink.SysInfo.Is64Bit)
        {
          RetVal = (PrivateMemSize > 805306368) ||          // Is exceeding 768 MB
                   (((ulong)VirtMemSize) > ((PhysicalMemSize > 3221225472) ? (PhysicalMemSize >> 1) : (PhysicalMemSize > 2684354560) ? ((ulong)(PhysicalMemSize * 0.80)) : ((PhysicalMemSize <= 1610612736) ? ((ulong)1610612736) : PhysicalMemSize))); // Is exceeding 50% physical above 3 GB, 80% physical for 2.5 GB->3 GB, otherwise 1.5 GB or available physical (whichever is higher)
        }
        else
        {
          RetVal = (PrivateMemSize > 536870912) ||          // Is exceeding 512 MB
                   (((ulong)VirtMemSize) > ((PhysicalMemSize > 1610612736) ? ((ulong)(PhysicalMemSize * 0.70)) : ((ulong)(PhysicalMemSize * 0.90)))); // Is exceeding 70% physical for physical > 1.5 GB or 90% physical for <= 1.5 GB
        }

        return RetVal;
      }
    }

    internal static int DoublePrecisionPadLen
    {
      get
      {
        return s_DoublePrecisionNumberFormatPadLength;
      }
    }

    /// <summary>
    /// True only for the four trial levels; every other level, including unknown values, counts as
    /// not demo.
    /// </summary>
    internal static bool LicenseIsDemo
    {
      get
      {
        AppLicenseLevel GetLevel = FileSLink.LicenseLevel;

        switch (GetLevel)
        {
          case AppLicenseLevel.BasicTrial:
          case AppLicenseLevel.ProTrial:
          case AppLicenseLevel.PremiumTrial:
          case AppLicenseLevel.UltimateTrial:

            {
              return true;
            }

          default:
            {
              return false;
            }
        }
      }
    }

    /// <summary>
    /// Built once under double-checked locking, with each path upper-cased for comparison against
    /// upper-cased paths; folder kinds whose lookup throws are skipped. The same list instance is
    /// returned every time, so callers must not change it.
    /// </summary>
    internal static List<string> SpecialFolders
    {
      get
      {
        if (object.ReferenceEquals(null, s_SpecialFolderList))
        {
          lock (ClassLock)
          {
            if (object.ReferenceEquals(null, s_SpecialFolderList))
            {
              List<string> BuildList = new List<string>();

              foreach (Environment.SpecialFolder CheckItem in Enum.GetValues(typeof(Environment.SpecialFolder)))
              {
                try
                {
                  BuildList.Add(System.Environment.GetFolderPath(CheckItem).ToUpper());
                }
                catch
                {
                }
              }

              s_SpecialFolderList = BuildList;
            }
          }
        }

        return s_SpecialFolderList;
      }
    }

    /// <summary>
    /// Colour twin of GetClusterTypeDrawBrush; keep both mappings aligned.
    /// </summary>
    internal static System.Windows.Media.Color GetClusterTypeDrawColor(ClusterType GetType)
    {
      switch (GetType)
      {
        case ClusterType.System:
          {
            return System.Windows.Media.Colors.Firebrick;
          }

        case ClusterType.Free:
          {
            return System.Windows.Media.Colors.LightGray;
          }

        case ClusterType.FileData:
          {
            return System.Windows.Media.Colors.MediumSeaGreen;
          }

        case ClusterType.FolderData:
          {
            return System.Windows.Media.Colors.Orange;
          }
      }

      return System.Windows.Media.Colors.Transparent;
    }

    /// <summary>
    /// Display text per cluster type; any other value reads "Unknown".
    /// </summary>
    internal static string GetClusterTypeDisplayName(ClusterType GetType)
    {
      switch (GetType)
      {
        case ClusterType.System:
          {
            return "System";
          }

        case ClusterType.Free:
          {
            return "Free";
          }

        case ClusterType.FileData:
          {
            return "File Data";
          }

        case ClusterType.FolderData:
          {
            return "Folder Data";
          }
      }

      return "Unknown";
    }

    /// <summary>
    /// Full label for the current license level with trials marked; any level not listed gives
    /// "Unlicensed".
    /// </summary>
    internal static string GetLicenseDisplayString()
    {
      switch (FileSLink.LicenseLevel)
      {
        case AppLicenseLevel.Basic:
          {
            return "Basic";
          }

        case AppLicenseLevel.BasicTrial:
          {
            return "Basic (Free) (** Trial **)";
          }

        case AppLicenseLevel.Ultimate:
          {
            return "Ultimate";
          }

        case AppLicenseLevel.UltimateTrial:
          {
            return "Ultimate (** Trial **)";
          }

        case AppLicenseLevel.Premium:
          {
            return "Premium";
          }

        case AppLicenseLevel.PremiumTrial:
          {
            return "Premium (** Trial **)";
          }

        case AppLicenseLevel.Pro:
          {
            return "Pro";
          }

        case AppLicenseLevel.ProTrial:
          {
            return "Pro (** Trial **)";
          }
      }

      return "Unlicensed";
    }

    /// <summary>
    /// Lists the link kinds that can be made at or to FileObj on OnVolume. An existing directory
    /// offers a mount point; with reparse support an absent folder offers a symbolic link, while an
    /// existing one that is not already a named reparse point offers a folder symlink, a junction
    /// on NT 6 or later, a plain directory, and, when empty and not a root, a symbolic link. Files
    /// offer a symbolic file link when absent, or a hard link and link target when present. Null
    /// FileObj gives an empty list.
    /// </summary>
    internal static List<LinkType> GetItemSupportedLinks(FileVolumeData OnVolume, FileSystemInfo FileObj, bool ForAddingOnly)
    {
      List<LinkType> RetList = new List<LinkType>();

      if (object.ReferenceEquals(null, FileObj))
      {
        return RetList;
      }

      // Major version 6 or later of the NT platform is the test used for symbolic and junction
      // support.
      OperatingSystem OSVer = Environment.OSVersion;

      if (FileObj is DirectoryInfo)
      {
        DirectoryInfo CreateDir = ((DirectoryInfo)FileObj);

        if (CreateDir.Exists)
        {
          RetList.Add(LinkType.VolumeMountPoint);
        }

        if (OnVolume.FileSystemFlagSet(FileSystemFlags.FILE_SUPPORTS_REPARSE_POINTS))
        {
          if (!CreateDir.Exists)
          {
            RetList.Add(LinkType.SymbolicLink);
          }
          else
          {
            bool CanSymLink = true;

            // A folder already carrying a reparse point with a print or substitute name is taken
            // as an existing link, so no further link kinds are offered for it.
            if ((CreateDir.Attributes & System.IO.FileAttributes.ReparsePoint) == System.IO.FileAttributes.ReparsePoint)
            {
              string PrintName = string.Empty;
              string SubstituteName = string.Empty;

              FileSLink.GetReparseNames(CreateDir.FullName, out PrintName, out SubstituteName);

              if (!string.IsNullOrEmpty(PrintName) || !string.IsNullOrEmpty(SubstituteName))
              {
                CanSymLink = false;
              }
            }

            if (CanSymLink)
            {
              RetList.Add(LinkType.SymbolicFolderLink);

              // NTFS special check
              if ((OSVer.Platform == PlatformID.Win32NT) && (OSVer.Version.Major >= 6))
              {
                if (OnVolume.FileSystemFlagSet(FileSystemFlags.FILE_SUPPORTS_REPARSE_POINTS))
                {
                  RetList.Add(LinkType.DirectoryJunction);
                }
              }

              // ForAddingOnly withholds Directory for a folder that is itself a reparse point.
              if ((!ForAddingOnly) || ((FileObj.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint))
              {
                if (!FileSLink.FolderHasAnyChildObj(CreateDir.FullName))
                {
                  RetList.Add(LinkType.Directory);

                  // The volume root is excluded from the symbolic link option.
                  if (CreateDir.Root.FullName != CreateDir.FullName)
                  {
                    RetList.Add(LinkType.SymbolicLink);
                  }
                }
                else
                {
                  if ((!ForAddingOnly) || ((FileObj.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint))
                  {
                    RetList.Add(LinkType.Directory);
                  }
                }
              }
              else
              {
                if ((!ForAddingOnly) || ((FileObj.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint))
                {
                  RetList.Add(LinkType.Directory);
                }
              }
            }
          }
        }
      }
      else if (FileObj is FileInfo)
      {
        FileInfo CreateFile = ((FileInfo)FileObj);

        // An absent file can become a symbolic file link; an existing one can be the target of
        // links.
        if (!CreateFile.Exists)
        {
          // NTFS special check
          if ((OSVer.Platform == PlatformID.Win32NT) && (OSVer.Version.Major >= 6))
          {
            if (OnVolume.FileSystemFlagSet(FileSystemFlags.FILE_SUPPORTS_REPARSE_POINTS))
            {
              if ((!ForAddingOnly) || ((FileObj.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint))
              {
                RetList.Add(LinkType.SymbolicFileLink);
              }
            }
          }
        }
        else
        {
          // Hard links depend only on the volume flag, not on the OS version.
          if (OnVolume.FileSystemFlagSet(FileSystemFlags.FILE_SUPPORTS_HARD_LINKS))
          {
            RetList.Add(LinkType.HardLink);
          }

          // NTFS special check
          if ((OSVer.Platform == PlatformID.Win32NT) && (OSVer.Version.Major >= 6))
          {
            RetList.Add(LinkType.SymbolicFileLinkTarget);
          }
        }
      }

      return RetList;
    }

    /// <summary>
    /// Short labels differ only for trial levels; paid levels and unknown values fall through to
    /// the full label.
    /// </summary>
    internal static string GetLicenseDisplayString(bool ShortenedName)
    {
      if (ShortenedName)
      {
        switch (FileSLink.LicenseLevel)
        {
          case AppLicenseLevel.Basic:
            {
              return "Basic";
            }

          case AppLicenseLevel.BasicTrial:
            {
              return "Basic (Trial)";
            }

          case AppLicenseLevel.UltimateTrial:
            {
              return "Ultimate (Trial)";
            }

          case AppLicenseLevel.PremiumTrial:
            {
              return "Premium (Trial)";
            }

          case AppLicenseLevel.ProTrial:
            {
              return "Pro (Trial)";
            }
        }
      }

      return GetLicenseDisplayString();
    }

    /// <summary>
    /// Returns the cached glyph set for a font, creating and caching it on first request. Names
    /// differing only in case share one entry, built from the spelling of the first request. A null
    /// FontName throws.
    /// </summary>
    public static FontGlyphSet GetFontGlyphInfo(string FontName)
    {
      string SearchFontName = FontName.ToUpper();
      FontGlyphSet GetGlyph = null;

      // Creation happens inside the lock, so two threads asking for a new font get the same
      // instance.
      lock (ClassLock)
      {
        GetGlyph = s_FontGlyphSets.ContainsKey(SearchFontName) ? s_FontGlyphSets[SearchFontName] : null;

        if (object.ReferenceEquals(null, GetGlyph))
        {
          GetGlyph = new FontGlyphSet(FontName);

          s_FontGlyphSets.Add(SearchFontName, GetGlyph);
        }
      }

      return GetGlyph;
    }

    /// <summary>
    /// Splits DrawAreaHeight pixels among cluster types in proportion to their counts, each at
    /// least 1, with the largest group taking whatever remains so the lengths sum to
    /// DrawAreaHeight. Example: System 1, Free 50, FileData 49, height 10, 100 clusters per group:
    /// raw 0.1→1, 5, 4.9→5; Free is largest and gets 10 - 1 - 5 = 4.
    /// </summary>
    public static Dictionary<ClusterType, int> GetClusterGroupDrawLengths(Dictionary<ClusterType, ulong> GroupData, int DrawAreaHeight, ulong UseClustersPerGroup)
    {
      ClusterType MaxGroup = ClusterType.Unknown;
      // Starts from the Unknown count when that key is present; another group replaces it only
      // with a strictly larger count, so ties keep the earlier winner.
      ulong MaxAmt = ((ulong)((GroupData.ContainsKey(MaxGroup) ? (long)(GroupData[MaxGroup]) : 0)));
      Dictionary<ClusterType, int> RetVal = new Dictionary<ClusterType, int>();

      foreach (ClusterType CheckType in GroupData.Keys)
      {
        ulong GroupCount = GroupData[CheckType];
        // Scaled by the height first, then divided as a double by clusters per group.
        double ComputedILen = ((double)(GroupCount * Convert.ToUInt32(DrawAreaHeight)));

        ComputedILen /= UseClustersPerGroup;

        if (ComputedILen < 1)
        {
          ComputedILen = 1;
        }

        if (GroupCount > MaxAmt)
        {
          MaxAmt = GroupCount;
          MaxGroup = CheckType;
        }

        RetVal.Add(CheckType, Convert.ToInt32(Math.Round(ComputedILen)));
      }

      int CheckLenLeft = DrawAreaHeight;

      foreach (ClusterType CheckType in RetVal.Keys)
      {
        if (CheckType != MaxGroup)
        {
          CheckLenLeft -= RetVal[CheckType];
        }
      }

      // The largest group absorbs rounding differences and the 1-pixel minimums of the others.
      RetVal[MaxGroup] = CheckLenLeft;

      return RetVal;
    }

    /// <summary>
    /// Ratio of space used on the volume to the item's own size, rounded to 3 decimals; 0 when the
    /// two match exactly, and 1 on any exception or when a folder has no active volume data.
    /// Example: a 1000-byte file using 4096 bytes gives 4.096.
    /// </summary>
    internal static double ComputeSizeRatio(FileSystemInfo FileSysInfo, ulong DirEntriesUsedSize, ulong VolumeUsed, ulong UseFileSize)
    {
      double SizeRatio = 0;

      try
      {
        SizeRatio = VolumeUsed;

        if (FileSysInfo is FileInfo)
        {
          FileInfo CheckFile = ((FileInfo)FileSysInfo);

          // A zero UseFileSize means the length is read from the file itself.
          if (UseFileSize == 0)
          {
            UseFileSize = Convert.ToUInt64(CheckFile.Length);
          }

          // An empty file has no size to divide by, so the ratio becomes twice the used space
          // instead.
          if (UseFileSize == 0)
          {
            SizeRatio *= 2;
          }
          else if (VolumeUsed == UseFileSize)
          {
            SizeRatio = 0;
          }
          else
          {
            SizeRatio /= UseFileSize;
          }
        }
        else if (FileSysInfo is DirectoryInfo)
        {
          FileVolumeData GetVolData = FileVolumeData.ActiveVolumeData;

          if (object.ReferenceEquals(null, GetVolData))
          {
            return 1;
          }

          uint RecSize = 0;

          // Folder size comes from DirEntriesUsedSize, then UseFileSize, then an estimate; only
          // the estimate adds the record size.
          ulong DirSize = DirEntriesUsedSize;

          if ((DirSize == 0) && (UseFileSize > 0))
          {
            DirSize = UseFileSize;
          }

          if (DirSize == 0)
          {
            DirectoryInfo CheckDir = ((DirectoryInfo)FileSysInfo);

            // NTFS special check:
            DirSize = GetVolData.FileSystemDirEntrySize;
            RecSize = GetVolData.FileSystemRecordSize;

            try
            {
              // The estimate is entry size times the count of child folders and files. Example:
              // entry size 100, three children, record size 1024, used 4096: 4096 / 1324 gives
              // 3.094. If listing fails, the cluster size replaces the product and the record size
              // is still added.
              DirSize *= Convert.ToUInt32(CheckDir.GetDirectories().Length + CheckDir.GetFiles().Length);
            }
            catch
            {
              DirSize = GetVolData.ClusterSize;
            }
          }

          ulong FolderSize = DirSize + RecSize;

          if (VolumeUsed == FolderSize)
          {
            SizeRatio = 0;
          }
          else
          {
            SizeRatio /= FolderSize;
          }
        }

        SizeRatio = Math.Round(SizeRatio, 3);
      }
      catch
      {
        return 1;
      }

      return SizeRatio;
    }

    /// <summary>
    /// Puts ", " before each part except the first.
    /// </summary>
    private static void UpdateTimeAgoBuildString(StringBuilder UpdateString)
    {
      if (UpdateString.Length > 0)
      {
        UpdateString.Append(", ");
      }
    }

    /// <summary>
    /// Lets TimeAgoString always measure forward from the earlier time.
    /// </summary>
    private static void SwapTimes(ref DateTime Time1, ref DateTime Time2)
    {
      DateTime SwapTime = Time1;

      Time1 = Time2;
      Time2 = SwapTime;
    }

    /// <summary>
    /// Time since the start of the year of Time, time of day included.
    /// </summary>
    private static TimeSpan GetTimeInYear(DateTime Time)
    {
      DateTime StartOfYear = new DateTime(Time.Year, 1, 1);

      return Time - StartOfYear;
    }

    /// <summary>
    /// Time since the start of the month of Time, time of day included.
    /// </summary>
    private static TimeSpan GetTimeInMonth(DateTime Time)
    {
      DateTime StartOfMonth = new DateTime(Time.Year, Time.Month, 1);

      return Time - StartOfMonth;
    }

    /// <summary>
    /// Turns text into a number: "-" and empty give int 0, otherwise the first of double, long and
    /// ulong that parses, else null. Since double.Parse accepts integer text, whole numbers also
    /// come back as double.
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
          double RetNum = double.Parse(CheckText);

          return RetNum;
        }
        catch
        {
          try
          {
            long RetLong = long.Parse(CheckText);

            return RetLong;
          }
          catch
          {
            try
            {
              ulong RetULong = ulong.Parse(CheckText);

              return RetULong;
            }
            catch
            {
            }
          }
        }
      }
      else
      {
        return ((int)0);
      }

      return null;
    }

    /// <summary>
    /// Builds an approximate "time ago" phrase between two moments and reports through
    /// DisplayGranularity the smallest unit the phrase shows. Both are compared in UTC and ordered
    /// so the span is positive; FutureTimeString replaces PastTimeString when PassTime is earlier
    /// than BaseTime. Example: BaseTime 10:00:00 and PassTime 12:30:15 on the same day with "ago"
    /// give "2 hrs, 30 mins, 15 secs ago" and a one-minute granularity.
    /// </summary>
    internal static string TimeAgoString(DateTime BaseTime, DateTime PassTime, string PastTimeString, string FutureTimeString, out TimeSpan DisplayGranularity)
    {
      StringBuilder BuildString = new StringBuilder();
      DateTime TimeBase = BaseTime.ToUniversalTime();
      DateTime TimeCompare = PassTime.ToUniversalTime();
      TimeSpan DeltaTime = new TimeSpan(0);
      string UsePastPresentString = PastTimeString;
      int Year = 0;
      int Month = 0;
      int Day = 0;
      int Hour = 0;
      int Min = 0;
      int Secs = 0;

      if (TimeCompare < TimeBase)
      {
        SwapTimes(ref TimeCompare, ref TimeBase);

        UsePastPresentString = FutureTimeString;
      }

      DeltaTime = TimeCompare - TimeBase;

      // Under one second reads "0 sec" plus the wording, with a one-second granularity.
      if (DeltaTime.TotalSeconds < 1)
      {
        DisplayGranularity = new TimeSpan(0, 0, 1);

        return "0 sec" + " " + UsePastPresentString;
      }

      // Two or more calendar years apart: whole years are counted by comparing day of year and
      // position in month, and the rest is split into months, days and a time-of-day remainder.
      if ((TimeCompare.Year - TimeBase.Year) > 1)
      {
        // Compute via day of year fractional part...

        int DoyCompare = TimeCompare.DayOfYear;
        int DoyBase = TimeBase.DayOfYear;

        // Same day of the year: the span is whole years plus the time-of-day difference.
        if (DoyBase == DoyCompare)
        {
          Year = TimeCompare.Year - TimeBase.Year;
          DeltaTime = TimeCompare.TimeOfDay - TimeBase.TimeOfDay;
        }
        else if (DoyBase < DoyCompare)
        {
          // The later point is further into its year, so the full year difference is counted and
          // the base moved forward by it before months are compared.
          TimeSpan MonthBase = GetTimeInMonth(TimeBase);
          TimeSpan MonthCompare = GetTimeInMonth(TimeCompare);

          Year = TimeCompare.Year - TimeBase.Year;
          TimeBase = TimeBase.AddYears(Year);

          // More than one month apart: MonthBase and MonthCompare are offsets into their months
          // and decide whether the months count whole, with extra days, or one month fewer.
          if ((TimeCompare.Month - TimeBase.Month) > 1)
          {
            if (MonthBase == MonthCompare)
            {
              Day = 0;
              Month = TimeCompare.Month - TimeBase.Month;
              DeltaTime = new TimeSpan(0);
            }
            else if (MonthBase < MonthCompare)
            {
              TimeSpan DeltaMon = MonthCompare - MonthBase;
              Month = TimeCompare.Month - TimeBase.Month;

              Day = DeltaMon.Days;

              DeltaTime = DeltaMon - new TimeSpan(DeltaMon.Days, 0, 0, 0);
            }
            else
            {
              // The base is further into its month, so one month fewer is counted and the days are
              // those left in the base month plus those into the later month.
              Month = TimeCompare.Month - TimeBase.Month - 1;

              Day = TimeCompare.Day - 1 +
                (System.DateTime.DaysInMonth(TimeBase.Year, TimeBase.Month) - TimeBase.Day);

              // If the base time of day is later, the partial day is a day less that gap;
              // otherwise one more whole day is counted and the plain time difference kept.
              if (TimeBase.TimeOfDay > TimeCompare.TimeOfDay)
              {
                DeltaTime = new TimeSpan(1, 0, 0, 0) - (TimeBase.TimeOfDay - TimeCompare.TimeOfDay);
              }
              else
              {
                Day++;

                DeltaTime = TimeCompare.TimeOfDay - TimeBase.TimeOfDay;
              }
            }
          }
          else if (((TimeCompare.Month - TimeBase.Month) == 1) && (MonthBase <= MonthCompare))
          {
            // Exactly one month apart with the later point at least as far into its month: one
            // month plus any days and time between the offsets.
            Day = 0;
            Month = 1;

            if (MonthBase == MonthCompare)
            {
              DeltaTime = new TimeSpan(0);
            }
            else
            {
              TimeSpan DeltaMon = MonthCompare - MonthBase;

              Day = DeltaMon.Days;

              DeltaTime = DeltaMon - new TimeSpan(DeltaMon.Days, 0, 0, 0);
            }
          }
          else
          {
            // Otherwise the remainder is the difference of the two offsets into the year, as days
            // and time.
            TimeSpan BaseYear = GetTimeInYear(TimeBase);
            TimeSpan CompareYear = GetTimeInYear(TimeCompare);

            DeltaTime = CompareYear - BaseYear;

            Day = DeltaTime.Days;
            DeltaTime = DeltaTime - new TimeSpan(Day, 0, 0, 0);
          }
        }
        else
        {
          // The later point is earlier in its year, so one fewer whole year is counted and whole
          // months are then stepped with AddMonths.
          Year = TimeCompare.Year - TimeBase.Year - 1;
          TimeBase = TimeBase.AddYears(Year);

          while (TimeBase.AddMonths(1) <= TimeCompare)
          {
            TimeBase = TimeBase.AddMonths(1);
            Month++;
          }

          // If month stepping leaves the base in the previous calendar year, the remainder is the
          // time to that year's end plus the time into the later year.
          if (TimeBase.Year < TimeCompare.Year)
          {
            DeltaTime = GetTimeInYear(TimeCompare) + (new TimeSpan((DateTime.IsLeapYear(TimeBase.Year) ? 366 : 365), 0, 0, 0) - GetTimeInYear(TimeBase));
          }
          else
          {
            DeltaTime = TimeCompare - TimeBase;
          }

          Day = DeltaTime.Days;
          DeltaTime = DeltaTime - new TimeSpan(Day, 0, 0, 0);
        }
      }
      else if (DeltaTime.Days > 60)
      {
        // Over 60 days but under two calendar years apart: whole months are counted by stepping
        // AddMonths from the base, leaving days and time.
        while (TimeBase.AddMonths(1) <= TimeCompare)
        {
          TimeBase = TimeBase.AddMonths(1);
          Month++;
        }

        DeltaTime = TimeCompare - TimeBase;

        Day = DeltaTime.Days;
        DeltaTime = DeltaTime - new TimeSpan(Day, 0, 0, 0);
      }
      else if (DeltaTime.Days >= 1)
      {
        // Up to 60 days is shown as days plus time, never as months.
        Day = DeltaTime.Days;
        DeltaTime = DeltaTime - new TimeSpan(Day, 0, 0, 0);
      }

      Hour = DeltaTime.Hours;
      Min = DeltaTime.Minutes;
      Secs = DeltaTime.Seconds;

      // Folds each 12 months into a year, so 14 stepped months read as 1 yr, 2 mons.
      while (Month >= 12)
      {
        Year++;
        Month -= 12;
      }

      if (Year > 0)
      {
        UpdateTimeAgoBuildString(BuildString);

        BuildString.Append(string.Format("{0} yr{1}", Year, (Year == 1) ? string.Empty : "s"));
      }

      // Precision drops as the span grows: months only under 10 years, days only under 5 years,
      // hours only with no years and under 4 months, minutes only with no months and under 10
      // days, seconds only with no days.
      if (Year < 10)
      {
        if (Month > 0)
        {
          UpdateTimeAgoBuildString(BuildString);

          BuildString.Append(string.Format("{0} mon{1}", Month, (Month == 1) ? string.Empty : "s"));
        }

        if (Year < 5)
        {
          if (Day > 0)
          {
            UpdateTimeAgoBuildString(BuildString);

            BuildString.Append(string.Format("{0} day{1}", Day, (Day == 1) ? string.Empty : "s"));
          }

          if ((Year == 0) && (Month < 4))
          {
            if (Hour > 0)
            {
              UpdateTimeAgoBuildString(BuildString);

              BuildString.Append(string.Format("{0} hr{1}", Hour, (Hour == 1) ? string.Empty : "s"));
            }

            if ((Month == 0) && (Day < 10))
            {
              if (Min > 0)
              {
                UpdateTimeAgoBuildString(BuildString);

                BuildString.Append(string.Format("{0} min{1}", Min, (Min == 1) ? string.Empty : "s"));
              }

              if (Day == 0)
              {
                if (Secs > 0)
                {
                  UpdateTimeAgoBuildString(BuildString);

                  BuildString.Append(string.Format("{0} sec{1}", Secs, (Secs == 1) ? string.Empty : "s"));
                }

                // When hours show, or more than one minute with zero seconds, granularity is a
                // minute; otherwise a second.
                DisplayGranularity = ((Year | Month | Day | Hour) > 0) ? new TimeSpan(0, 0, 1, 0) :
                  (((Min > 1) && (Secs == 0)) ? new TimeSpan(0, 0, 1, 0) : new TimeSpan(0, 0, 0, 1));
              }
              else
              {
                // Days are shown, so minutes are the smallest unit.
                DisplayGranularity = new TimeSpan(0, 0, 1, 0);
              }
            }
            else
            {
              // Months, or 10 or more days, are shown, so hours are the smallest unit.
              DisplayGranularity = new TimeSpan(0, 1, 0, 0);
            }
          }
          else
          {
            // A year or 4 or more months: days are the smallest unit.
            DisplayGranularity = new TimeSpan(1, 0, 0, 0);
          }
        }
        else
        {
          // 5 to 9 years: months are the smallest unit, with a 32-day granularity.
          DisplayGranularity = new TimeSpan(32, 0, 0, 0);
        }
      }
      else
      {
        // 10 years or more shows years only, with a 366-day granularity.
        DisplayGranularity = new TimeSpan(366, 0, 0, 0);
      }

      BuildString.Append(" ");
      BuildString.Append(UsePastPresentString);

      return BuildString.ToString();
    }

    /// <summary>
    /// Recursive core of the byte formatters. WrkIndex starts at the table count and is decremented
    /// on each call, so units are tried from largest down until ByteSize holds at least one; below
    /// the smallest unit the byte format is used. Example: 1536 with no format reaches KB and gives
    /// "1.5 KB", while 512 falls through to "512 bytes".
    /// </summary>
    private static string GetLargeByteString(ulong ByteSize,
                                            List<ulong> Sizes,
                                            List<string> Names,
                                            ref int WrkIndex,
                                            string FormatString,
                                            bool ShowBaseFmtString,
                                            bool UseNonDecimalForm)
    {
      // Reached once no unit fits; calls through the public overloads always pass a non-empty
      // format here, so the empty-string result arises only on a direct call.
      if (WrkIndex == 0)
      {
        if (!string.IsNullOrEmpty(FormatString))
        {
          return string.Format(FormatString, ByteSize);
        }
        else
        {
          return string.Empty;
        }
      }

      --WrkIndex;

      ulong BaseUSize = Sizes[WrkIndex];
      string BaseUName = Names[WrkIndex];
      ulong SlotSize = ByteSize / BaseUSize;
      // The default byte format is also what the recursion passes down, which is why the
      // below-1-KB case always has a format.
      string UseFmtString = string.IsNullOrEmpty(FormatString) ? LargeNumberFormatString : FormatString;

      if (SlotSize < 1)
      {
        return GetLargeByteString(ByteSize, Sizes, Names, ref WrkIndex, UseFmtString, ShowBaseFmtString, UseNonDecimalForm);
      }
      else
      {
        double DoubleSlotSize = ByteSize;
        string NumberForm = string.Empty;
        string UseFormString = string.Empty;
        int StepSizeDecrease = 0;

        DoubleSlotSize /= BaseUSize;

        // The fractional part in this unit picks the decimals: a whole value gets none and a
        // single decimal digit gets one; otherwise the integer part decides, with 0 from 500, 1
        // from 100, 2 from 10 and 3 below.
        if ((DoubleSlotSize * 1000) - (Math.Floor(DoubleSlotSize) * 1000) == 0)
        {
          NumberForm = "{1:N0} {2}";
        }
        else if ((DoubleSlotSize * 100) - (Math.Floor(DoubleSlotSize * 10) * 10) == 0)
        {
          // The non-decimal form drops decimals and moves one unit down instead, never below the
          // smallest, so 1572864 bytes reads "1,536 KB" rather than "1.5 MB".
          if (UseNonDecimalForm)
          {
            NumberForm = "{1:N0} {2}";
            StepSizeDecrease = 1;
          }
          else
          {
            NumberForm = "{1:N1} {2}";
          }
        }
        else if ((DoubleSlotSize * 10) - (Math.Floor(DoubleSlotSize) * 10) == 0)
        {
          if (UseNonDecimalForm)
          {
            NumberForm = "{1:N0} {2}";
            StepSizeDecrease = 1;
          }
          else
          {
            NumberForm = "{1:N2} {2}";
          }
        }
        else if (SlotSize >= 500)
        {
          NumberForm = "{1:N0} {2}";
        }
        else if (SlotSize >= 100)
        {
          if (UseNonDecimalForm)
          {
            NumberForm = "{1:N0} {2}";
            StepSizeDecrease = 1;
          }
          else
          {
            NumberForm = "{1:N1} {2}";
          }
        }
        else if (SlotSize >= 10)
        {
          if (UseNonDecimalForm)
          {
            NumberForm = "{1:N0} {2}";
            StepSizeDecrease = 1;
          }
          else
          {
            NumberForm = "{1:N2} {2}";
          }
        }
        else
        {
          if (UseNonDecimalForm)
          {
            NumberForm = "{1:N0} {2}";
            StepSizeDecrease = 1;
          }
          else
          {
            NumberForm = "{1:N3} {2}";
          }
        }

        if (StepSizeDecrease > 0)
        {
          BaseUSize = Sizes[WrkIndex - Math.Min(StepSizeDecrease, WrkIndex)];
          BaseUName = Names[WrkIndex - Math.Min(StepSizeDecrease, WrkIndex)];

          DoubleSlotSize = ByteSize;
          DoubleSlotSize /= BaseUSize;
        }

        // With ShowBaseFmtString the exact count comes first and the scaled value follows in
        // brackets, e.g. "1,536 bytes  (1.5 KB)".
        if (ShowBaseFmtString)
        {
          UseFormString = UseFmtString + "  (" + NumberForm + ")";
        }
        else
        {
          UseFormString = NumberForm;
        }

        // Argument 0 is the raw count, 1 the scaled value and 2 the unit name, matching the
        // placeholders built above and any caller-supplied FormatString.
        return string.Format(UseFormString, ByteSize, DoubleSlotSize, BaseUName);
      }
    }

    /// <summary>
    /// Decimal byte formatter; starting the index at the table count lets the recursion try every
    /// unit from the largest.
    /// </summary>
    public static string GetLargeByteString(ulong ByteSize, string FormatString, bool ShowBaseFmtString)
    {
      int UseIdx = BreakSizes.Count;

      return GetLargeByteString(ByteSize, BreakSizes, BreakNames, ref UseIdx, FormatString, ShowBaseFmtString, false);
    }

    /// <summary>
    /// Same as GetLargeByteString but whole numbers only, switching to the next smaller unit rather
    /// than showing decimals.
    /// </summary>
    public static string GetLargeByteNonDecimalString(ulong ByteSize, string FormatString, bool ShowBaseFmtString)
    {
      int UseIdx = BreakSizes.Count;

      return GetLargeByteString(ByteSize, BreakSizes, BreakNames, ref UseIdx, FormatString, ShowBaseFmtString, true);
    }

    public static BitmapImage GetItemTypeImageInstance(ItemImageInstanceType ImageType)
    {
      return GetItemTypeImageInstance(ImageType, ItemImageScale.Small);
    }

    /// <summary>
    /// Lazily loads and caches the packaged image for an item type. The cache key is the type
    /// alone, so the scale given on the first request for a type sets the decode width every later
    /// caller receives; a scale not listed leaves the image's own width.
    /// </summary>
    public static BitmapImage GetItemTypeImageInstance(ItemImageInstanceType ImageType, ItemImageScale ImageScale)
    {
      BitmapImage RetImage = null;

      lock (ClassLock)
      {
        RetImage = s_ItemTypeBitmapList.ContainsKey(ImageType) ? s_ItemTypeBitmapList[ImageType] : null;

        if (object.ReferenceEquals(null, RetImage))
        {
          RetImage = new BitmapImage();

          // UriSource and DecodePixelWidth may only be set between BeginInit and EndInit; decoding
          // at the target width keeps the cached bitmap at that size.
          RetImage.BeginInit();

          switch (ImageType)
          {
            case ItemImageInstanceType.DiskDrive:
              {
                RetImage.UriSource = new Uri("/Images/Drive.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.File:
              {
                RetImage.UriSource = new Uri("/Images/File.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.Folder:
              {
                RetImage.UriSource = new Uri("/Images/Folder.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.OpenFolder:
              {
                RetImage.UriSource = new Uri("/Images/OpenFolder.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.MountFolder:
              {
                RetImage.UriSource = new Uri("/Images/VolumeMountFolder.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.JunctionFolder:
              {
                RetImage.UriSource = new Uri("/Images/VolumeJunctionFolder.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.JunctionFile:
              {
                RetImage.UriSource = new Uri("/Images/FileJunction.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.FillSizeFolder:
              {
                RetImage.UriSource = new Uri("/Images/FillFolderSize.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.DoneFillSizeFolder:
              {
                RetImage.UriSource = new Uri("/Images/DoneFillFolderSize.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.UpdatedFillSizeFolder:
              {
                RetImage.UriSource = new Uri("/Images/UpdateFillFolderSize.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.NewFile:
              {
                RetImage.UriSource = new Uri("/Images/NewFile.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.NewFolder:
              {
                RetImage.UriSource = new Uri("/Images/NewFolder.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.CompressFile:
              {
                RetImage.UriSource = new Uri("/Images/CompressedFile.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.CompressFolder:
              {
                RetImage.UriSource = new Uri("/Images/CompressedFolder.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.CompressOpenFolder:
              {
                RetImage.UriSource = new Uri("/Images/CompressedOpenFolder.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.EncryptFile:
              {
                RetImage.UriSource = new Uri("/Images/EncryptedFile.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.EncryptFolder:
              {
                RetImage.UriSource = new Uri("/Images/EncryptedFolder.png", UriKind.Relative);
                break;
              }

            case ItemImageInstanceType.EncryptOpenFolder:
              {
                RetImage.UriSource = new Uri("/Images/EncryptedOpenFolder.png", UriKind.Relative);
                break;
              }
          }

          switch (ImageScale)
          {
            case ItemImageScale.Small:
              {
                RetImage.DecodePixelWidth = 16;
                break;
              }

            case ItemImageScale.MidSmall:
              {
                RetImage.DecodePixelWidth = 20;
                break;
              }

            case ItemImageScale.Larger:
              {
                RetImage.DecodePixelWidth = 24;
                break;
              }
          }

          RetImage.EndInit();

          s_ItemTypeBitmapList.Add(ImageType, RetImage);
        }
      }

      return RetImage;
    }

    /// <summary>
    /// Same caching for message icons, each decoded 32 pixels wide; None returns null without
    /// touching the cache.
    /// </summary>
    public static BitmapImage GetMsgImageInstance(MsgIconType ImageType)
    {
      if (ImageType == MsgIconType.None)
      {
        return null;
      }
      BitmapImage RetImage = null;

      lock (ClassLock)
      {
        RetImage = s_MsgIconBitmapList.ContainsKey(ImageType) ? s_MsgIconBitmapList[ImageType] : null;

        if (object.ReferenceEquals(null, RetImage))
        {
          RetImage = new BitmapImage();

          RetImage.BeginInit();

          switch (ImageType)
          {
            case MsgIconType.BlueCheck:
              {
                RetImage.UriSource = new Uri("/Images/Msg_BlueCheck.png", UriKind.Relative);
                break;
              }

            case MsgIconType.BlueFlag:
              {
                RetImage.UriSource = new Uri("/Images/Msg_BlueFlag.png", UriKind.Relative);
                break;
              }

            case MsgIconType.Error:
              {
                RetImage.UriSource = new Uri("/Images/Msg_Error.png", UriKind.Relative);
                break;
              }

            case MsgIconType.GreenCheck:
              {
                RetImage.UriSource = new Uri("/Images/Msg_GreenCheck.png", UriKind.Relative);
                break;
              }

            case MsgIconType.GreenFlag:
              {
                RetImage.UriSource = new Uri("/Images/Msg_GreenFlag.png", UriKind.Relative);
                break;
              }

            case MsgIconType.Info:
              {
                RetImage.UriSource = new Uri("/Images/Msg_Info.png", UriKind.Relative);
                break;
              }

            case MsgIconType.Pending:
              {
                RetImage.UriSource = new Uri("/Images/Msg_Pending.png", UriKind.Relative);
                break;
              }

            case MsgIconType.PurpleFlag:
              {
                RetImage.UriSource = new Uri("/Images/Msg_PurpleFlag.png", UriKind.Relative);
                break;
              }

            case MsgIconType.Question:
              {
                RetImage.UriSource = new Uri("/Images/Msg_Question.png", UriKind.Relative);
                break;
              }

            case MsgIconType.RedFlag:
              {
                RetImage.UriSource = new Uri("/Images/Msg_RedFlag.png", UriKind.Relative);
                break;
              }

            case MsgIconType.Undo:
              {
                RetImage.UriSource = new Uri("/Images/Msg_Undo.png", UriKind.Relative);
                break;
              }

            case MsgIconType.Warning:
              {
                RetImage.UriSource = new Uri("/Images/Msg_Warning.png", UriKind.Relative);
                break;
              }

            case MsgIconType.YellowFlag:
              {
                RetImage.UriSource = new Uri("/Images/Msg_YellowFlag.png", UriKind.Relative);
                break;
              }
          }

          RetImage.DecodePixelWidth = 32;

          RetImage.EndInit();

          s_MsgIconBitmapList.Add(ImageType, RetImage);
        }
      }

      return RetImage;
    }

    /// <summary>
    /// Drive icons are cached per drive type, except that removable drives lettered before C get
    /// their own slot 100 and the floppy image. Example: removable "A:\" uses slot 100 and
    /// FloppyDisk, removable "E:\" the removable slot and SmartMedia. Every drive icon decodes 24
    /// pixels wide.
    /// </summary>
    public static BitmapImage GetDriveTypeImageInstance(DispDriveInfo DriveInfo)
    {
      int SlotIdx = (int)(DriveInfo.DriveType);

      if ((DriveInfo.DriveType == DriveType.Removable) && (DriveInfo.Name[0] < 'C'))
      {
        SlotIdx = 100;
      }

      BitmapImage RetImage = null;

      lock (ClassLock)
      {
        RetImage = s_DriveTypeBitmapList.ContainsKey(SlotIdx) ? s_DriveTypeBitmapList[SlotIdx] : null;

        if (object.ReferenceEquals(null, RetImage))
        {
          RetImage = new BitmapImage();

          RetImage.BeginInit();

          switch (DriveInfo.DriveType)
          {
            case DriveType.CDRom:
              {
                RetImage.UriSource = new Uri("/Images/CD_Drive.png", UriKind.Relative);
                break;
              }

            case DriveType.Fixed:
              {
                RetImage.UriSource = new Uri("/Images/Hard_Drive.png", UriKind.Relative);
                break;
              }

            case DriveType.Network:
              {
                RetImage.UriSource = new Uri("/Images/Network_Drive.png", UriKind.Relative);
                break;
              }

            case DriveType.Ram:
              {
                RetImage.UriSource = new Uri("/Images/Ram.png", UriKind.Relative);
                break;
              }

            case DriveType.Removable:
              {
                RetImage.UriSource = new Uri((SlotIdx == 100) ? "/Images/FloppyDisk.png" : "/Images/SmartMedia.png", UriKind.Relative);
                break;
              }

            default:
              {
                RetImage.UriSource = new Uri("/Images/UnknownDrive.png", UriKind.Relative);
                break;
              }
          }

          RetImage.DecodePixelWidth = 24;

          RetImage.EndInit();

          s_DriveTypeBitmapList.Add(SlotIdx, RetImage);
        }
      }

      return RetImage;
    }

    /// <summary>
    /// These initializers run before the static constructor body, which then sets the final values.
    /// </summary>
    private static int s_SinglePrecisionNumberFormatPadLength = 0;
    private static int s_DoublePrecisionNumberFormatPadLength = 0;
    private static List<ulong> s_BaseBreakSizes = null;

    /// <summary>
    /// Mask built in the static constructor from every FileAttributes value.
    /// </summary>
    public static ulong ValidFileAttributesFlags
    {
      get
      {
        return s_ValidFileAttrFlags;
      }
    }

    private static ulong s_ValidFileAttrFlags = (ulong)0;
    private static List<string> s_BreakNames = null;

    /// <summary>
    /// Names the set attribute flags in a fixed order, joined by ", " or, in shorthand, by a space.
    /// Exactly Normal reads "Normal", and a value with none of the listed flags gives an empty
    /// string. Example: ReadOnly, Hidden and Archive in shorthand give "RO Hid Arc".
    /// </summary>
    public static string GetFSAttrs(System.IO.FileAttributes Attrs, bool Shorthand)
    {
      string RetText = string.Empty;

      try
      {
        if (Attrs == FileAttributes.Normal)
        {
          RetText = "Normal";
        }
        else
        {
          List<string> AttrList = new List<string>();
          int ConvAttrs = (int)Attrs;

          if ((ConvAttrs & ((int)FileAttributes.Directory)) == ((int)FileAttributes.Directory))
          {
            AttrList.Add(Shorthand ? "Dir" : "Directory");
          }

          if ((ConvAttrs & ((int)FileAttributes.Offline)) == ((int)FileAttributes.Offline))
          {
            AttrList.Add(Shorthand ? "OL" : "Offline");
          }

          if ((ConvAttrs & ((int)FileAttributes.ReadOnly)) == ((int)FileAttributes.ReadOnly))
          {
            AttrList.Add(Shorthand ? "RO" : "Read Only");
          }

          if ((ConvAttrs & ((int)FileAttributes.System)) == ((int)FileAttributes.System))
          {
            AttrList.Add(Shorthand ? "Sys" : "System");
          }

          if ((ConvAttrs & ((int)FileAttributes.Hidden)) == ((int)FileAttributes.Hidden))
          {
            AttrList.Add(Shorthand ? "Hid" : "Hidden");
          }

          if ((ConvAttrs & ((int)FileAttributes.Archive)) == ((int)FileAttributes.Archive))
          {
            AttrList.Add(Shorthand ? "Arc" : "Archive");
          }

          if ((ConvAttrs & ((int)FileAttributes.Compressed)) == ((int)FileAttributes.Compressed))
          {
            AttrList.Add(Shorthand ? "Cmp" : "Compressed");
          }

          if ((ConvAttrs & ((int)FileAttributes.Encrypted)) == ((int)FileAttributes.Encrypted))
          {
            AttrList.Add(Shorthand ? "Enc" : "Encrypted");
          }

          if ((ConvAttrs & ((int)FileAttributes.Temporary)) == ((int)FileAttributes.Temporary))
          {
            AttrList.Add(Shorthand ? "Tmp" : "Temporary");
          }

          if ((ConvAttrs & ((int)FileAttributes.SparseFile)) == ((int)FileAttributes.SparseFile))
          {
            AttrList.Add(Shorthand ? "Spr" : "Sparse File");
          }

          if ((ConvAttrs & ((int)FileAttributes.ReparsePoint)) == ((int)FileAttributes.ReparsePoint))
          {
            AttrList.Add(Shorthand ? "RP" : "Reparse Point");
          }

          if ((ConvAttrs & ((int)FileAttributes.NotContentIndexed)) == ((int)FileAttributes.NotContentIndexed))
          {
            AttrList.Add(Shorthand ? "NI" : "Not Indexed");
          }

          for (int Idx = 0; Idx < AttrList.Count; Idx++)
          {
            if (Idx > 0)
            {
              RetText = RetText + (Shorthand ? " " : ", ");
            }

            RetText = RetText + AttrList[Idx];
          }
        }
      }
      catch (Exception ExpObj)
      {
        // Any failure is reported in the returned text rather than thrown.
        RetText = string.Format("??? ({0})", ExpObj.Message);
      }

      return RetText;
    }

    /// <summary>
    /// Reading Attributes can fail on the file system; access denial and any other failure each
    /// give fixed text instead of an exception.
    /// </summary>
    public static string GetFSAttrs(System.IO.FileSystemInfo FSObjInfo, bool Shorthand)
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
      }

      return "{Attributes Unknown}";
    }

    /// <summary>
    /// Names an integrity level value and appends its policy flags. Exact matches get the level
    /// name; values between two named levels show as an offset from one neighbour, chosen by a
    /// cutoff above the lower level, so a value 0x10 above High reads "&lt;High +  0x10&gt;".
    /// Policy bits 0x2, 0x1 and 0x4 become R, W and X, and 0x40 adds " {Inherit Only}".
    /// </summary>
    internal static string GetIntegrityString(uint IntegrityValue, uint PolicyMask)
    {
      string RetVal = string.Empty;
      string PolicyFlags = string.Empty;
      uint TestLevel = IntegrityValue;

      switch (TestLevel)
      {
        case ((uint)IntegrityLevelValues.SECURITY_MANDATORY_UNTRUSTED_RID):
          {
            RetVal = "Untrusted";
            break;
          }

        case ((uint)IntegrityLevelValues.SECURITY_MANDATORY_LOW_RID):
          {
            RetVal = "Low";
            break;
          }

        case ((uint)IntegrityLevelValues.SECURITY_MANDATORY_MEDIUM_RID):
          {
            RetVal = "Medium";
            break;
          }

        case ((uint)IntegrityLevelValues.SECURITY_MANDATORY_MEDIUM_PLUS_RID):
          {
            RetVal = "Medium-High";
            break;
          }

        case ((uint)IntegrityLevelValues.SECURITY_MANDATORY_HIGH_RID):
          {
            RetVal = "High";
            break;
          }

        case ((uint)IntegrityLevelValues.SECURITY_MANDATORY_SYSTEM_RID):
          {
            RetVal = "System";
            break;
          }

        case ((uint)IntegrityLevelValues.SECURITY_MANDATORY_PROTECTED_PROCESS_RID):
          {
            RetVal = "Protected Process";
            break;
          }
      }

      if (string.IsNullOrEmpty(RetVal))
      {
        // Above Protected Process the offset from it is shown.
        if (IntegrityValue > (uint)IntegrityLevelValues.SECURITY_MANDATORY_PROTECTED_PROCESS_RID)
        {
          // Up beyond Protected Process
          RetVal = string.Format("<Protected Process + 0x{0:x}>", (IntegrityValue - (uint)IntegrityLevelValues.SECURITY_MANDATORY_PROTECTED_PROCESS_RID));
        }
        else if (IntegrityValue > (uint)IntegrityLevelValues.SECURITY_MANDATORY_SYSTEM_RID)
        {
          // Between System and Protected Process
          if (IntegrityValue >= (uint)IntegrityLevelValues.SECURITY_MANDATORY_SYSTEM_RID + 0x800)
          {
            RetVal = string.Format("<Protected Process - 0x{0:x}>", ((uint)IntegrityLevelValues.SECURITY_MANDATORY_PROTECTED_PROCESS_RID - IntegrityValue));
          }
          else
          {
            RetVal = string.Format("<System +  0x{0:x}>", (IntegrityValue - (uint)IntegrityLevelValues.SECURITY_MANDATORY_SYSTEM_RID));
          }
        }
        else if (IntegrityValue > (uint)IntegrityLevelValues.SECURITY_MANDATORY_HIGH_RID)
        {
          // Between High and System
          if (IntegrityValue >= (uint)IntegrityLevelValues.SECURITY_MANDATORY_HIGH_RID + 0x800)
          {
            RetVal = string.Format("<System - 0x{0:x}>", ((uint)IntegrityLevelValues.SECURITY_MANDATORY_SYSTEM_RID - IntegrityValue));
          }
          else
          {
            RetVal = string.Format("<High +  0x{0:x}>", (IntegrityValue - (uint)IntegrityLevelValues.SECURITY_MANDATORY_HIGH_RID));
          }
        }
        else if (IntegrityValue > (uint)IntegrityLevelValues.SECURITY_MANDATORY_MEDIUM_PLUS_RID)
        {
          // Between Medium Plus and High
          if (IntegrityValue >= (uint)IntegrityLevelValues.SECURITY_MANDATORY_MEDIUM_PLUS_RID + 0x780)
          {
            RetVal = string.Format("<High - 0x{0:x}>", ((uint)IntegrityLevelValues.SECURITY_MANDATORY_HIGH_RID - IntegrityValue));
          }
          else
          {
            RetVal = string.Format("<Medium-Plus +  0x{0:x}>", (IntegrityValue - (uint)IntegrityLevelValues.SECURITY_MANDATORY_MEDIUM_PLUS_RID));
          }
        }
        else if (IntegrityValue > (uint)IntegrityLevelValues.SECURITY_MANDATORY_MEDIUM_RID)
        {
          // Between Medium and Medium Plus
          if (IntegrityValue >= (uint)IntegrityLevelValues.SECURITY_MANDATORY_MEDIUM_RID + 0x80)
          {
            RetVal = string.Format("<Medium-Plus - 0x{0:x}>", ((uint)IntegrityLevelValues.SECURITY_MANDATORY_MEDIUM_PLUS_RID - IntegrityValue));
          }
          else
          {
            RetVal = string.Format("<Medium +  0x{0:x}>", (IntegrityValue - (uint)IntegrityLevelValues.SECURITY_MANDATORY_MEDIUM_RID));
          }
        }
        else if (IntegrityValue > (uint)IntegrityLevelValues.SECURITY_MANDATORY_LOW_RID)
        {
          // Between Low and Medium
          if (IntegrityValue >= (uint)IntegrityLevelValues.SECURITY_MANDATORY_LOW_RID + 0x800)
          {
            RetVal = string.Format("<Medium - 0x{0:x}>", ((uint)IntegrityLevelValues.SECURITY_MANDATORY_MEDIUM_RID - IntegrityValue));
          }
          else
          {
            RetVal = string.Format("<Low +  0x{0:x}>", (IntegrityValue - (uint)IntegrityLevelValues.SECURITY_MANDATORY_LOW_RID));
          }
        }
      }

      // Values at or below Low that matched nothing: from 0x800 up they show as an offset below
      // Low, under that as the raw value above Untrusted.
      if (string.IsNullOrEmpty(RetVal))
      {
        if (IntegrityValue >= 0x800)
        {
          RetVal = string.Format("<Low - 0x{0:x}>", ((uint)IntegrityLevelValues.SECURITY_MANDATORY_LOW_RID - IntegrityValue));
        }
        else
        {
          RetVal = string.Format("<Untrusted + 0x{0:x}>", IntegrityValue);
        }
      }

      if (!string.IsNullOrEmpty(RetVal))
      {
        PolicyFlags = string.Empty;

        // Letters come in R, W, X order regardless of bit order, and brackets appear only when at
        // least one is set. Example: mask 0x3 gives " (RW)".
        if ((PolicyMask & 0x2) == 0x2)
        {
          PolicyFlags += 'R';
        }

        if ((PolicyMask & 0x1) == 0x1)
        {
          PolicyFlags += 'W';
        }

        if ((PolicyMask & 0x4) == 0x4)
        {
          PolicyFlags += 'X';
        }

        if (!string.IsNullOrEmpty(PolicyFlags))
        {
          RetVal += string.Format(" ({0})", PolicyFlags);
        }

        if ((PolicyMask & 0x40) == 0x40)
        {
          RetVal += " {Inherit Only}";
        }
      }

      return RetVal;
    }
  }
}
