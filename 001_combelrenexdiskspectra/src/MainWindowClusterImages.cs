/*
 * Draws the whole-volume cluster map and the per-stream cluster layout of a selected item as raw
 * Bgra32 pixel buffers, and swaps timed storyboards for static images. Scan updates enter through
 * UpdateClusterMapData, which hands them to UpdateClusterGroupDisplay. That method works in
 * batches under ObjLock then ClusterDataLock and finally calls SetCanvasUpdateTimer.
 * UpdateClusterMapCanvas, reached from DoCanvasUpdate, rebuilds the map with
 * CreateClusterMapImage, feeds the detail and chart windows and refreshes scan progress. For a
 * selected item, CreateClusterLayoutImages calls SetupClusterLayoutImages to build one buffer per
 * stream, then adds a title row and a canvas row per stream to ItemDetailContentsLayoutGrid;
 * storyboards are tracked by name in m_RunningStoryboards and m_ImageReplacedStoryboards.
 */
namespace com.belrenex.diskspectra
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    using com.belrenex.diskspectra.link;
    using System.IO;
    using System.ServiceModel;
    using System.Windows.Media.Imaging;
    using System.Threading;
    using com.belrenex.diskspectra.data;

    public partial class MainWindow : Window
    {
        #region Ui Clusters Map Display Private Functions

        /// <summary>
        /// Takes ObjLock before ClusterDataLock, the same order UpdateClusterGroupDisplay uses, so
        /// the two cannot deadlock each other. Returns at once, without touching the progress
        /// display, while m_PendingActiveVolumeData is set. The map image is rebuilt only when
        /// m_UpdateClusterMapImage is set, and the progress bar and status text are written after
        /// both locks are released.
        /// </summary>
        private void UpdateClusterMapCanvas()
        {
            double PercentScanned = 0;
            lock (ObjLock)
            {
                lock (ClusterDataLock)
                {
                    if (!object.ReferenceEquals(null, m_PendingActiveVolumeData))
                    {
                        return;
                    }
                    PercentScanned = m_TotalScannedClusters;
                    // Fraction of clusters scanned so far as a percentage: 500 scanned of 2000
                    // gives 0.25, then 25.
                    PercentScanned /= ActiveVolumeData.ClusterCount;
                    PercentScanned *= 100;
                    // Caps the value at 99.99 so the number given to the progress bar stays below
                    // 100 from this path.
                    if (PercentScanned >= 99.99)
                    {
                        PercentScanned = 99.99;
                    }
                    if (m_UpdateClusterMapImage)
                    {
                        try
                        {
                            // Source and Transform must be set between BeginInit and EndInit for a
                            // TransformedBitmap.
                            TransformedBitmap tmpSrc = new TransformedBitmap();
                            tmpSrc.BeginInit();
                            tmpSrc.Source = CreateClusterMapImage();
                            // Rotating by -90 degrees turns each group row of the map into a
                            // vertical column, with the right end of each row, where
                            // CreateClusterMapImage starts drawing, at the top.
                            RotateTransform transform = new RotateTransform(-90);
                            tmpSrc.Transform = transform;
                            tmpSrc.EndInit();
                            ClusterMapImage.Source = tmpSrc;
                            // Clearing the flag and disabling the timer only after a successful
                            // redraw means an exception leaves both set, so the next timer tick
                            // tries again.
                            m_UpdateClusterMapImage = false;
                            m_MapUpdateTimer.IsEnabled = false;
                            if (!object.ReferenceEquals(null, m_MapDetailWindow))
                            {
                                // Re-entering ClusterDataLock is allowed because this thread
                                // already holds it and Monitor locks are reentrant.
                                lock (ClusterDataLock)
                                {
                                    // A negative offset skips the refresh, which also keeps it
                                    // from being used as an index into m_ClusterGroupCounts.
                                    if (m_MapDetailWindowActiveGroupOffset >= 0)
                                    {
                                        m_MapDetailWindow.SetClusterInfoData(m_MapDetailWindowActiveGroupOffset, m_ClusterGroupCounts[m_MapDetailWindowActiveGroupOffset]);
                                    }
                                }
                            }
                            if (!object.ReferenceEquals(null, m_MapChartWindow))
                            {
                                // The chart gets the scanned cluster count only while a scan runs;
                                // otherwise null is passed.
                                UInt64? TotalClusterCount = null;
                                if (VolumeScanActive)
                                {
                                    TotalClusterCount = Convert.ToUInt64(m_TotalScannedClusters);
                                }
                                lock (ClusterDataLock)
                                {
                                    m_MapChartWindow.SetClusterInfoData(m_ClusterDistribution,TotalClusterCount);
                                }
                            }
                        }
                        catch (Exception CanvasUpdateError)
                        {
                            // Errors from building the image are shown and swallowed here, so the
                            // flag and timer stay set as described above.
                            MessageBox.Show(CanvasUpdateError.Message, "Cluster Map Display Error",
                                            MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }

            // When no scan is active the progress bar and status text keep whatever they last
            // showed.
            if (VolumeScanActive)
            {
                ClusterMapScanProgress.Value = PercentScanned;
                ClusterMapScanProgress.ToolTip = String.Format("Volume scanning is {0:N1}% complete", PercentScanned);
                string statusText = String.Format("Volume Scan {0:N1}%", PercentScanned);
                ClusterMapScanStatus.Text = statusText;
            }

        }

        #endregion Ui Cluster Map Display Private Functions

        #region Ui Clusters Layout Display Private Functions

        #region Cluster Layout Display
        /// <summary>
        /// Registers Instance under StoryName through SetRunningStoryboard and starts a
        /// System.Timers.Timer with an interval of RunTime milliseconds. The TimedStoryboard record
        /// ties that timer to the name and to ReplaceImage, which
        /// StoryboardReplacementTimer_Elapsed looks up when the interval passes.
        /// </summary>
        private void SetTimedRunningStoryboard(string StoryName, Storyboard Instance, int RunTime, Image ReplaceImage)
        {
            System.Timers.Timer sbTimer = new System.Timers.Timer(RunTime);
            SetRunningStoryboard(StoryName, Instance);
            sbTimer.Elapsed += StoryboardReplacementTimer_Elapsed;
            sbTimer.Start();
            m_TimedStoryboards.Add(new TimedStoryboard(StoryName, sbTimer, ReplaceImage));
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, so the
        /// storyboard and image changes are sent through the Dispatcher.
        /// </summary>
        void StoryboardReplacementTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            System.Timers.Timer ElapsedTimer = sender as System.Timers.Timer;
            TimedStoryboard TimedInstance = null;
            if (ElapsedTimer == null)
            {
                return;
            }
            // Stopped first because a System.Timers.Timer repeats by default and would raise
            // Elapsed again every RunTime milliseconds.
            ElapsedTimer.Stop();
            // Matches the record by timer reference, since the timer is all the event supplies.
            foreach (TimedStoryboard timed in m_TimedStoryboards)
            {
                if (object.ReferenceEquals(ElapsedTimer, timed.TimeoutTimer))
                {
                    TimedInstance = timed;
                    break;
                }
            }
            // Without a matching record there is no image to swap in, so the method stops here.
            if (TimedInstance == null)
            {
                return;
            }
            m_TimedStoryboards.Remove(TimedInstance);
            if (Dispatcher.CheckAccess())
            {
                ReplaceRunnningTimedStoryboard(TimedInstance);
            }
            else
            {
                // Invoke blocks this timer thread until the UI thread has run the replacement;
                // Send is the highest dispatcher priority, so it runs ahead of queued work.
                Dispatcher.Invoke(new ThreadStart(() =>
                        {
                            ReplaceRunnningTimedStoryboard(TimedInstance);
                        }), DispatcherPriority.Send);
            }
        }

        /// <summary>
        /// Makes Instance the running storyboard for StoryName. Registering the same instance again
        /// does nothing, while a different storyboard under the name is stopped and removed first.
        /// An image that had replaced the name's storyboard is hidden, so the final Add never meets
        /// a duplicate key.
        /// </summary>
        void SetRunningStoryboard(string StoryName, Storyboard Instance)
        {
            if(m_RunningStoryboards.ContainsKey(StoryName))
            {
                if (object.ReferenceEquals(m_RunningStoryboards[StoryName], Instance))
                {
                    return;
                }
                StopStoryboard(StoryName, true);
            }
            if (m_ImageReplacedStoryboards.ContainsKey(StoryName))
            {
                StopStoryboard(StoryName, true);
            }
            m_RunningStoryboards.Add(StoryName, Instance);
        }

        /// <summary>
        /// Stops a running storyboard and drops it from m_RunningStoryboards, or, when the name has
        /// been swapped for an image, collapses that image and forgets it; unknown names are
        /// ignored. Stop(this) targets the storyboard as controlled on this window, and DoRemove
        /// also calls Remove on it.
        /// </summary>
        void StopStoryboard(string StoryName, bool DoRemove)
        {
            if (m_RunningStoryboards.ContainsKey(StoryName))
            {
                Storyboard StopBoard = m_RunningStoryboards[StoryName];
                StopBoard.Stop(this);
                if (DoRemove)
                {
                    StopBoard.Remove();
                }
                m_RunningStoryboards.Remove(StoryName);
            }
            else if(m_ImageReplacedStoryboards.ContainsKey(StoryName))
            {
                m_ImageReplacedStoryboards[StoryName].Visibility = Visibility.Collapsed;
                m_ImageReplacedStoryboards.Remove(StoryName);
            }
        }

        /// <summary>
        /// Acts only if something still runs under the record's name, so a storyboard stopped
        /// before the timer fired stays stopped with no image shown. The check is by name only, so
        /// whichever storyboard currently runs under that name is the one replaced.
        /// </summary>
        void ReplaceRunnningTimedStoryboard(TimedStoryboard Instance)
        {
            if(m_RunningStoryboards.ContainsKey(Instance.BoardName))
            {
                StopStoryboard(Instance.BoardName, true);
                // Recording the image lets a later SetRunningStoryboard or StopStoryboard for the
                // same name collapse it again.
                m_ImageReplacedStoryboards.Add(Instance.BoardName, Instance.BoardReplaceImage);
                Instance.BoardReplaceImage.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// A name whose storyboard has been swapped for its image counts as not active.
        /// </summary>
        bool IsStoryBoardActive(string StoryName)
        {
            return m_RunningStoryboards.ContainsKey(StoryName);
        }

    #endregion Cluster Layout Display

    #region Cluster Map Display

    /// <summary>
    /// Each tick redraws through DoCanvasUpdate; UpdateClusterMapCanvas disables m_MapUpdateTimer
    /// once an image redraw succeeds.
    /// </summary>
    private void PendingWorkMapUpdateTimer_Tick(object sender, EventArgs e)
        {
            DoCanvasUpdate();
        }

        /// <summary>
        /// Catches whatever escapes UpdateClusterMapCanvas, such as failures outside its own image
        /// try block, and shows a general processing error instead of letting it reach the caller.
        /// </summary>
        private void DoCanvasUpdate()
        {
            try
            {
                UpdateClusterMapCanvas();
            }
            catch (Exception CanvasDrawException)
            {
                MessageBox.Show(String.Format("A general processing error has occurred.  We are sorry for the inconvenience.{0}You may wish to stop and restart Disk Spectra before proceeding.{0}If you continue to see this error, please report the problem to MITEVIO Systems.{0}{0}{1}",
                    Environment.NewLine,
                    CanvasDrawException.Message), 
                    "Processing Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Enables the map update timer under ObjLock, the lock UpdateClusterMapCanvas holds when
        /// it disables the timer; nothing happens while m_MapUpdateTimer is null.
        /// </summary>
        private void SetCanvasUpdateTimer()
        {
            //
            // enable the pending work update timer
            //
            lock (ObjLock)
            {
                if (!object.ReferenceEquals(null, m_MapUpdateTimer))
                {
                    m_MapUpdateTimer.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Returns the color channel StepOffset steps along a StepTotal-step fade from StartValue
        /// to EndValue. Step 0 or equal ends give StartValue, and step StepTotal-1 or later gives
        /// EndValue. In between, the value moves by the fraction StepOffset/StepTotal of the gap
        /// and Convert.ToByte rounds it: from 200 to 56 over 20 steps, step 5 gives 200 - 144 *
        /// 0.25 = 164.
        /// </summary>
        private byte ComputeGrandientValue(byte StartValue, byte EndValue, int StepOffset, int StepTotal)
        {
            if (StepOffset == 0 || StartValue == EndValue)
            {
                return StartValue;
            }
            if (StepOffset >= StepTotal - 1)
            {
                return EndValue;
            }
            double OffsetGain = StepOffset;
            // The gap is taken as a positive byte and its sign applied separately, which keeps the
            // byte subtraction from wrapping.
            byte PositiveOffset = StartValue > EndValue ? (byte)(StartValue - EndValue) : (byte)(EndValue - StartValue);
            double BaseValue = StartValue;
            OffsetGain = OffsetGain / StepTotal;
            BaseValue += PositiveOffset * OffsetGain * (StartValue > EndValue ? -1 : 1);
            return Convert.ToByte(BaseValue);
        }

        #endregion Cluster Map Display

        /// <summary>
        /// For each stream of FileDetail that owns clusters, builds a Bgra32 buffer
        /// m_LayoutCanvasWidth pixels wide in which each cluster of a fragment is one row, plus a
        /// highlight rectangle per fragment, and stores both in m_ClusterLayoutDisplayInfo. Any
        /// exception, including the memory check at the end, is stored in m_ClusterLayoutSetupError
        /// with the display info set to null rather than thrown; CreateClusterLayoutImages rethrows
        /// it.
        /// </summary>
        private void SetupClusterLayoutImages(FileAttrContents FileDetail, int SparseBreakHeight)
        {
            m_ClusterLayoutSetupError = null;
            // With m_SelectItemLayoutError set, or below when no stream owns clusters, the method
            // returns without replacing m_ClusterLayoutDisplayInfo.
            if(m_SelectItemLayoutError)
            {
                return;
            }
            try
            {
                List<FileAttributeInfo> AttrList = FileDetail.LCNOrderedAttrs;
                bool NoRanges = true;
                foreach (FileAttributeInfo AttrDetail in AttrList)
                {
                    //
                    // select all streams regardless of storage state (inline EOF is valid stream length, but 
                    //  display of resident data isn't a use of clusters that makes sense in this context)
                    //
                    if (AttrDetail.ClusterCount > 0)
                    {
                        NoRanges = false;
                        break;
                    }
                }
                if (NoRanges)
                {
                    return;
                }
                bool ObjIsDir = FileDetail.ObjDetail.IsDirectory;
                // Solid system and user colors come from FSUtil by cluster type, with the user
                // color depending on whether the item is a folder. Sparse ranges use a fixed light
                // gray, and each fade ends at the dark gray BorderColor.
                Color SystemColor = FSUtil.GetClusterTypeDrawColor(ClusterType.System);
                Color UserColor = FSUtil.GetClusterTypeDrawColor(ObjIsDir ? ClusterType.FolderData : ClusterType.FileData);
                Color SparseColor = Colors.Gainsboro;
                Color BorderColor = Color.FromRgb((byte)56, (byte)56, (byte)56);
                int SystemFadeSize = 20;
                int UserFadeSize = 20;
                //
                // sparse in extent list appears as break.  useful hook to reduce display of large sparse, but
                //  this is a very rare occurrence
                //
                int SparseToFadeSize = SparseBreakHeight >> 1;
                // The sheet is indexed in whole pixels: slots 0, 1 and 2 hold the solid system,
                // user and sparse colors, the system fade fills 3 to 22, the user fade 23 to 42,
                // and the sparse fade runs from 43 on. With SparseBreakHeight 30 the sparse fade
                // has 15 entries and the sheet holds 58 pixels.
                int RowByteIndex = 0;
                int SRBOStart = RowByteIndex++;
                int USRBOStart = RowByteIndex++;
                int SparseRBOStart = RowByteIndex++;
                int SFstart = SparseRBOStart + 1;
                int UFStart = SFstart + SystemFadeSize;
                int FTStart = UFStart + UserFadeSize;
                PixelFormat PixelFormatBgra32 = PixelFormats.Bgra32;
                // Row stride rounded up to whole bytes; Bgra32 uses 32 bits per pixel, so a width
                // of 100 gives 400 bytes and BytesPerPixel 4.
                int Bytesperrow = (m_LayoutCanvasWidth * PixelFormatBgra32.BitsPerPixel + 7) / 8;
                int BytesPerPixel = Bytesperrow / m_LayoutCanvasWidth;
                //
                // single canvas rectangle image sheet to use in composing detailed canvas area, each unique row here is cached
                // until the compute run is complete
                // BORDER(Pixeloffset): SRBOStart (0), USRBOStart (1), SparseRBOStart (2)
                // FADES(ByteIndex): SFstart (system), UFStart (user), FTStart (sparse)
                //
                byte[] CanvasImageSheet = new byte[BytesPerPixel * (FTStart + SparseToFadeSize)];
                // Channels are written in B, G, R, A order, which is the byte order Bgra32 expects
                // in memory.
                CanvasImageSheet[SRBOStart * BytesPerPixel] = SystemColor.B;
                CanvasImageSheet[SRBOStart * BytesPerPixel + 1] = SystemColor.G;
                CanvasImageSheet[SRBOStart * BytesPerPixel + 2] = SystemColor.R;
                CanvasImageSheet[SRBOStart * BytesPerPixel + 3] = SystemColor.A;
                // Pads any pixel bytes beyond the four channels; with Bgra32 the body does not
                // run, and the same holds for the padding loops below.
                for (int i = 4; i < BytesPerPixel; i++)
                {
                    CanvasImageSheet[SRBOStart * BytesPerPixel + i] = 0;
                }
                CanvasImageSheet[USRBOStart * BytesPerPixel] = UserColor.B;
                CanvasImageSheet[USRBOStart * BytesPerPixel + 1] = UserColor.G;
                CanvasImageSheet[USRBOStart * BytesPerPixel + 2] = UserColor.R;
                CanvasImageSheet[USRBOStart * BytesPerPixel + 3] = UserColor.A;
                for (int i = 4; i < BytesPerPixel; i++)
                {
                    CanvasImageSheet[USRBOStart * BytesPerPixel + i] = 0;
                }
                CanvasImageSheet[SparseRBOStart * BytesPerPixel] = SparseColor.B;
                CanvasImageSheet[SparseRBOStart * BytesPerPixel + 1] = SparseColor.G;
                CanvasImageSheet[SparseRBOStart * BytesPerPixel + 2] = SparseColor.R;
                CanvasImageSheet[SparseRBOStart * BytesPerPixel + 3] = SparseColor.A;
                for (int i = 4; i < BytesPerPixel; i++)
                {
                    CanvasImageSheet[SparseRBOStart * BytesPerPixel + i] = 0;
                }
                //
                // fade rows in fade section of data
                //
                for (int ByteIndex = 0; ByteIndex < SystemFadeSize; ByteIndex++)
                {
                    // Fade entry i is ComputeGrandientValue of each channel at step i of
                    // SystemFadeSize, so entry 0 is the solid system color and entry 19 is
                    // BorderColor.
                    CanvasImageSheet[(SFstart + ByteIndex) * BytesPerPixel] = ComputeGrandientValue(SystemColor.B, BorderColor.B, 
                        ByteIndex, SystemFadeSize);
                    CanvasImageSheet[(SFstart + ByteIndex) * BytesPerPixel + 1] = ComputeGrandientValue(SystemColor.G, BorderColor.G, 
                        ByteIndex, SystemFadeSize);
                    CanvasImageSheet[(SFstart + ByteIndex) * BytesPerPixel + 2] = ComputeGrandientValue(SystemColor.R, BorderColor.R, 
                        ByteIndex, SystemFadeSize);
                    CanvasImageSheet[(SFstart + ByteIndex) * BytesPerPixel + 3] = ComputeGrandientValue(SystemColor.A, BorderColor.A, 
                        ByteIndex, SystemFadeSize);
                    for (int i = 4; i < BytesPerPixel; i++)
                    {
                        CanvasImageSheet[(SFstart + ByteIndex) * BytesPerPixel + i] = 0;
                    }
                }
                for (int ByteIndex = 0; ByteIndex < UserFadeSize; ByteIndex++)
                {
                    CanvasImageSheet[(UFStart + ByteIndex) * BytesPerPixel] = ComputeGrandientValue(UserColor.B, BorderColor.B, 
                        ByteIndex, UserFadeSize);
                    CanvasImageSheet[(UFStart + ByteIndex) * BytesPerPixel + 1] = ComputeGrandientValue(UserColor.G, BorderColor.G, 
                        ByteIndex, UserFadeSize);
                    CanvasImageSheet[(UFStart + ByteIndex) * BytesPerPixel + 2] = ComputeGrandientValue(UserColor.R, BorderColor.R, 
                        ByteIndex, UserFadeSize);
                    CanvasImageSheet[(UFStart + ByteIndex) * BytesPerPixel + 3] = ComputeGrandientValue(UserColor.A, BorderColor.A, 
                        ByteIndex, UserFadeSize);
                    for (int i = 4; i < BytesPerPixel; i++)
                    {
                        CanvasImageSheet[(UFStart + ByteIndex) * BytesPerPixel + i] = 0;
                    }
                }
                for (int ByteIndex = 0; ByteIndex < SparseToFadeSize; ByteIndex++)
                {
                    // The sparse fade has SparseToFadeSize steps, half of SparseBreakHeight,
                    // because a shortened sparse range fades over each of its halves.
                    CanvasImageSheet[(FTStart + ByteIndex) * BytesPerPixel] = ComputeGrandientValue(SparseColor.B, BorderColor.B, 
                        ByteIndex, SparseToFadeSize);
                    CanvasImageSheet[(FTStart + ByteIndex) * BytesPerPixel + 1] = ComputeGrandientValue(SparseColor.G, BorderColor.G, 
                        ByteIndex, SparseToFadeSize);
                    CanvasImageSheet[(FTStart + ByteIndex) * BytesPerPixel + 2] = ComputeGrandientValue(SparseColor.R, BorderColor.R, 
                        ByteIndex, SparseToFadeSize);
                    CanvasImageSheet[(FTStart + ByteIndex) * BytesPerPixel + 3] = ComputeGrandientValue(SparseColor.A, BorderColor.A, 
                        ByteIndex, SparseToFadeSize);
                    for (int i = 4; i < BytesPerPixel; i++)
                    {
                        CanvasImageSheet[(FTStart + ByteIndex) * BytesPerPixel + i] = 0;
                    }
                }
                //
                // layout the detailed cluster ranges using the prepared canvas image data stripes
                //
                m_ClusterLayoutDisplayInfo = new Dictionary<FileAttributeInfo, ClusterLayoutCanvasInfo>();
                // Each stream gets two passes: the first sums the rows needed to size its buffer,
                // the second fills it. Both passes must clamp subrange heights the same way, or
                // the fill runs past the buffer or leaves it short.
                foreach (FileAttributeInfo AttrDetail in AttrList)
                {
                    if (AttrDetail.ClusterCount > 0)
                    {
                        // Sorting a copy orders fragments by ClusterRange's own comparison without
                        // reordering AttrDetail.ClusterRanges.
                        List<ClusterRange> FragmentsByLcnAscending = new List<ClusterRange>(AttrDetail.ClusterRanges);
                        // Starts at 3 for the padding rows above the first fragment that the
                        // highlight rectangle needs.
                        int CanvasSetHeight = 3;
                        Dictionary<ClusterRange, Rect> FragmentCanvas = new Dictionary<ClusterRange, Rect>();
                        lock (AppOptions.OptionsLock)
                        {
                            FragmentsByLcnAscending.Sort();
                        }
                        for (int FragmentOffset = 0; FragmentOffset < FragmentsByLcnAscending.Count; FragmentOffset++)
                        {
                            ClusterRange FragmentDetail = FragmentsByLcnAscending[FragmentOffset];
                            bool IsLast = FragmentOffset == FragmentsByLcnAscending.Count - 1;
                            foreach (ClusterRange.ClusterSubRange Subfragment in FragmentDetail.Subranges)
                            {
                                //
                                // add a pixel per cluster group member, add four pixels spacing between fragments
                                //
                                if (Subfragment.Valid)
                                {
                                    // A valid subrange takes one row per cluster up to 40 rows,
                                    // and a sparse one takes up to SparseBreakHeight rows;
                                    // fragments are separated by 4 empty rows, with none after the
                                    // last.
                                    int SubRangeHeight = (int)Subfragment.ClusterCount;
                                    if (SubRangeHeight > 40)
                                    {
                                        SubRangeHeight = 40;
                                    }
                                    CanvasSetHeight += SubRangeHeight;
                                }
                                else
                                {
                                    int SubRangeHeight = (int)Subfragment.ClusterCount < SparseBreakHeight ?
                                        (int)Subfragment.ClusterCount : SparseBreakHeight;
                                    CanvasSetHeight += SubRangeHeight;
                                }
                            }
                            CanvasSetHeight += IsLast ? 0 : 4;
                        }
                        //
                        // end of all fragments of stream are represented, add lines for top and bottom border 
                        //  padding (required for highlight)
                        //
                        int CanvasTotalHeight = CanvasSetHeight + 3;
                        // Example with SparseBreakHeight 30: fragment A holds 100 valid clusters
                        // and fragment B holds 5 valid then 500 sparse clusters, so the height is
                        // 3 + 40 + 4 + 5 + 30 + 3 = 85 rows. Bytes never written stay zero and
                        // fully transparent, so gaps and padding show the canvas background.
                        byte[] CanvasSetDetail = new byte[(uint)Bytesperrow * CanvasTotalHeight];
                        // Reset to the first drawable row for the fill pass.
                        CanvasSetHeight = 3;
                        for (int FragmentOffset = 0; FragmentOffset < FragmentsByLcnAscending.Count; FragmentOffset++)
                        {
                            ClusterRange FragmentDetail = FragmentsByLcnAscending[FragmentOffset];
                            bool IsLast = FragmentOffset == FragmentsByLcnAscending.Count - 1;
                            Rect RangeLayoutSpan = new Rect();
                            // The highlight rectangle starts 3 rows above the fragment and 3
                            // pixels left of the image, which CreateClusterLayoutImages places 8
                            // pixels in; the extra 6 of width leaves 3 pixels on each side. In the
                            // example, A's rectangle starts at row 0.
                            RangeLayoutSpan.Location = new System.Windows.Point(5, CanvasSetHeight - 3);
                            RangeLayoutSpan.Width = m_LayoutCanvasWidth + 6;
                            foreach (ClusterRange.ClusterSubRange Subfragment in FragmentDetail.Subranges)
                            {
                                int SubRangeHeight = (int)Subfragment.ClusterCount;
                                int IndentWidth = 0;
                                int StartRowOffset = FragmentDetail.IsSystem ? SRBOStart : USRBOStart;
                                // Byte offset of the current row; the fill loops advance it one
                                // byte at a time, so it ends at the start of the next subrange.
                                int StepOffset = (int)((uint)Bytesperrow * CanvasSetHeight);
                                if (Subfragment.Valid)
                                {
                                    //
                                    // long valid cluster ranges are shortened and drawn with faded edges
                                    //
                                    if (SubRangeHeight > 40)
                                    {
                                        // IndentWidth uses SystemFadeSize for user ranges too,
                                        // which matches because both fade sizes are 20.
                                        SubRangeHeight = 40;
                                        IndentWidth = SystemFadeSize;
                                        StartRowOffset = FragmentDetail.IsSystem ? SFstart : UFStart;
                                    }
                                }
                                else
                                {
                                    //
                                    // sparse cluster range is potentially massive, limit it to the sparse break height
                                    //
                                    StartRowOffset = SparseRBOStart;
                                    // Only sparse runs longer than SparseBreakHeight get the fade;
                                    // shorter ones are drawn solid at their true height.
                                    if (SubRangeHeight > SparseBreakHeight)
                                    {
                                        SubRangeHeight = SparseBreakHeight;
                                        IndentWidth = SparseToFadeSize;
                                        StartRowOffset = FTStart;
                                    }
                                }
                                if (IndentWidth > 0)
                                {
                                    int CanvasRowSpan = m_LayoutCanvasWidth;
                                    int CanvasRowLength = BytesPerPixel * CanvasRowSpan;
                                    //
                                    // fade in over the first IndentWidth rows, fade out over the last IndentWidth rows
                                    //
                                    for (int RowOffset = 0; RowOffset < SubRangeHeight; RowOffset++)
                                    {
                                        // Picks the fade entry for each row so the color goes from
                                        // solid at both ends toward BorderColor in the middle.
                                        // With height 40 and indent 20, rows 0-19 use entries 0-19
                                        // and rows 20-39 use 19 down to 0; with height 30 and
                                        // indent 15, rows 15-29 mirror rows 0-14. A row outside
                                        // both fades, such as the middle row of an odd
                                        // SparseBreakHeight, uses the last entry.
                                        int PixelOffset = RowOffset;
                                        if (RowOffset >= (SubRangeHeight - IndentWidth))
                                        {
                                            PixelOffset = SubRangeHeight - RowOffset - 1;
                                        }
                                        else if(RowOffset >= IndentWidth)
                                        {
                                            PixelOffset = IndentWidth-1;
                                        }
                                        // Each byte copies the matching channel of the chosen
                                        // sheet pixel, so every row of CanvasRowLength bytes
                                        // repeats one color.
                                        for (int Pixel = 0; Pixel < CanvasRowLength; Pixel++)
                                        {
                                            CanvasSetDetail[StepOffset++] =
                                                CanvasImageSheet[((PixelOffset + StartRowOffset) * BytesPerPixel) + (Pixel % BytesPerPixel)];
                                        }
                                    }
                                }
                                else
                                {
                                    // Solid fill: every pixel of all SubRangeHeight rows repeats
                                    // the single sheet pixel at StartRowOffset.
                                    int CanvasLineLength = m_LayoutCanvasWidth*SubRangeHeight;
                                    for (int Pixel = 0; Pixel < BytesPerPixel * CanvasLineLength; Pixel++)
                                    {
                                        CanvasSetDetail[StepOffset++] =
                                            CanvasImageSheet[(StartRowOffset * BytesPerPixel) + (Pixel % BytesPerPixel)];
                                    }
                                }
                                CanvasSetHeight += SubRangeHeight;
                            }
                            // Closes the rectangle 3 rows below the fragment: A ends at row 43 in
                            // the example, giving a height of 43 - 0 + 3 = 46, and B's rectangle
                            // then starts at row 44 with a height of 41.
                            RangeLayoutSpan.Height = CanvasSetHeight - RangeLayoutSpan.Top + 3;
                            FragmentCanvas.Add(FragmentDetail, RangeLayoutSpan);
                            CanvasSetHeight += IsLast ? 0 : 4;
                        }
                        // The height passed as CanvasSetHeight + 3 equals CanvasTotalHeight when
                        // both passes agree, 85 in the example.
                        m_ClusterLayoutDisplayInfo.Add(AttrDetail, new ClusterLayoutCanvasInfo(m_LayoutCanvasWidth, CanvasTotalHeight, 96.0,
                            96.0, PixelFormatBgra32, null, CanvasSetDetail, Bytesperrow, CanvasSetHeight + 3, FragmentCanvas));
                    }
                }
                // When memory use is high, a forced collection gets one chance to bring it down;
                // if it stays high, the throw is caught below and recorded like any other setup
                // error.
                if (!object.ReferenceEquals(null, m_ClusterLayoutDisplayInfo) && m_ClusterLayoutDisplayInfo.Count > 0 && FSUtil.HighMemUse)
                {
                    GC.Collect();
                    if (FSUtil.HighMemUse)
                    {
                        throw new System.OutOfMemoryException("Item Detail Layout requires too much memory for display");
                    }
                }
            }
            catch(Exception ListSetError)
            {
                // The error is kept for CreateClusterLayoutImages to rethrow, and any partly built
                // display info is discarded.
                m_ClusterLayoutSetupError = ListSetError;
                m_ClusterLayoutDisplayInfo = null;
            }
        }

        /// <summary>
        /// Adds the stream layouts of FileDetail to ItemDetailContentsLayoutGrid. With ForUpdate
        /// false it starts a new canvas map and rebuilds each buffer through
        /// SetupClusterLayoutImages. With ForUpdate true it reuses the buffers already in
        /// m_ClusterLayoutDisplayInfo, replaces the image inside each stream's existing canvas and
        /// appends rows only for streams without one. A stored setup error is rethrown, and the
        /// same memory check as in setup runs at the end.
        /// </summary>
        private void CreateClusterLayoutImages(FileAttrContents FileDetail, int SparseBreakHeight,bool ForUpdate)
        {
            if (m_SelectItemLayoutError)
            {
                return;
            }
            bool ObjIsDir = FileDetail.ObjDetail.IsDirectory;
            List<FileAttributeInfo> AttrList = FileDetail.LCNOrderedAttrs;
            Style ClusterLayoutTextStyle = (Style)FindResource("ClusterLayoutTextStyle");
            bool ActiveUpdate = ForUpdate;
            // New rows are appended after whatever rows the grid already has.
            int RowOffset = ItemDetailContentsLayoutGrid.RowDefinitions.Count;

            if(!ForUpdate)
            {
                m_ClusterLayoutDisplayedCanvasMap = new Dictionary<FileAttributeInfo, Canvas>();
                //
                // normal setup draws all 
                //
                SetupClusterLayoutImages(FileDetail, SparseBreakHeight);
            }
            if(!object.ReferenceEquals(null,m_ClusterLayoutSetupError))
            {
                // Rethrowing here also covers ForUpdate calls, which see the error left by the
                // last setup.
                throw m_ClusterLayoutSetupError;
            }
            if(!object.ReferenceEquals(null,m_ClusterLayoutDisplayInfo))
            {
                foreach (FileAttributeInfo AttrDetail in AttrList)
                {
                    //
                    // select all streams regardless of storage state (inline EOF is valid stream length, but 
                    //  display of resident data isn't a use of clusters that makes sense in this context)
                    //
                    if (AttrDetail.ClusterCount > 0 && m_ClusterLayoutDisplayInfo.ContainsKey(AttrDetail))
                    {
                        //
                        // have at least one cluster, make sure we have a display block for this stream
                        //
                        ClusterLayoutCanvasInfo ClusterLayout = m_ClusterLayoutDisplayInfo[AttrDetail];
                        //
                        // this LCN ordered list will be drawn as a Canvas in a grid, at the low side stream LCN
                        // ordered (row coordinate)
                        //
                        bool SkipNewStream = false;
                        Image subImage = new Image();

                        // For an existing canvas, its children are cleared and a fresh Image is
                        // added at the same position with the canvas height updated; no new grid
                        // rows or highlight entries are made.
                        if (ForUpdate && m_ClusterLayoutDisplayedCanvasMap.ContainsKey(AttrDetail))
                        {
                            Canvas SubContent = m_ClusterLayoutDisplayedCanvasMap[AttrDetail];
                            SubContent.Children.Clear();
                            subImage.Source = ClusterLayout.ImageSrc;
                            Canvas.SetTop(subImage, 0);
                            Canvas.SetLeft(subImage, 8);
                            SubContent.Children.Add(subImage);
                            SubContent.Height = ClusterLayout.SetCanvasHeight;
                            SkipNewStream = true;
                        }
                        if (!SkipNewStream)
                        {
                            //
                            // start a new row for each file access stream, (that has clusters).  Keep title and
                            //  graphic in same grid indices (rows)
                            //
                            TextBlock FileStreamName = new TextBlock();
                            Canvas ClusterLayoutCanvas = new Canvas();
                            // Each new stream takes two auto-height grid rows, the title and then
                            // the canvas, and RowOffset advances once for each.
                            RowDefinition textRow = new RowDefinition();
                            textRow.Height = new GridLength(0, GridUnitType.Auto);
                            //
                            // simple title
                            //
                            FileStreamName.Text = AttrDetail.DetailDisplayName;
                            FileStreamName.Style = ClusterLayoutTextStyle;
                            Grid.SetRow(FileStreamName, RowOffset++);
                            ItemDetailContentsLayoutGrid.RowDefinitions.Add(textRow);
                            ItemDetailContentsLayoutGrid.Children.Add(FileStreamName);
                            //
                            // default scroll to first data title and image
                            //
                            if (!ActiveUpdate)
                            {
                                   // On a fresh build only the first stream's title is scrolled
                                   // into view, after which ActiveUpdate stays true; with
                                   // ForUpdate true no title is scrolled to.
                                   FileStreamName.BringIntoView();
                                ActiveUpdate = true;
                            }
                            //
                            // and image below, new row
                            //
                            RowDefinition dataRow = new RowDefinition();
                            dataRow.Height = new GridLength(0, GridUnitType.Auto);
                            //
                            // create the detail layout canvas with ClusterLayout.SetCanvasHeight
                            //
                            ClusterLayoutCanvas.Width = m_LayoutCanvasWidth + 16;
                            // The canvas is 16 pixels wider than the image, which sits 8 pixels
                            // from its left edge, leaving an 8-pixel black border on each side.
                            ClusterLayoutCanvas.Margin = new System.Windows.Thickness(10, 0, 10, 5);
                            ClusterLayoutCanvas.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                            ClusterLayoutCanvas.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                            ClusterLayoutCanvas.Background = System.Windows.Media.Brushes.Black;
                            subImage.Source = ClusterLayout.ImageSrc;
                            Canvas.SetTop(subImage, 0);
                            Canvas.SetLeft(subImage, 8);
                            ClusterLayoutCanvas.Children.Add(subImage);
                            ClusterLayoutCanvas.Height = ClusterLayout.SetCanvasHeight;
                            //
                            // mapping back from subrange to display image highlight locations
                            //
                            foreach (ClusterRange DetailRange in ClusterLayout.LayoutHighlightList.Keys)
                            {
                                // Each fragment maps to its canvas and highlight rectangle, so a
                                // selected ClusterRange can be located in the display;
                                // Dictionary.Add throws if the same ClusterRange is already a key.
                                m_ClusterLayoutDetailAttrMap.Add(DetailRange, new ClusterLayoutLocate(ClusterLayoutCanvas, ClusterLayout.LayoutHighlightList[DetailRange]));
                            }
                            Grid.SetRow(ClusterLayoutCanvas, RowOffset++);
                            ItemDetailContentsLayoutGrid.RowDefinitions.Add(dataRow);
                            ItemDetailContentsLayoutGrid.Children.Add(ClusterLayoutCanvas);
                            m_ClusterLayoutDisplayedCanvasMap.Add(AttrDetail, ClusterLayoutCanvas);
                        }
                    }
                }
            }
            // Runs even when no layouts were built, so a high-memory state alone makes this method
            // throw.
            if (FSUtil.HighMemUse)
            {
                GC.Collect();
                if (FSUtil.HighMemUse)
                {
                    throw new System.OutOfMemoryException("Item Detail Layout requires too much memory for display");
                }
            }
        }

        #endregion Ui Clusters Layout Display Private Functions

        #region Ui Clusters Map Display Functions

        /// <summary>
        /// Builds the whole-volume map as a Bgra32 bitmap 26 pixels wide with one row per group in
        /// m_ClusterMapGroups. A sheet holds one pixel per ClusterType in FSUtil's draw color,
        /// indexed by the enum's integer value, so the values must run from zero without gaps. Each
        /// group row is painted from its right end leftward, one run per cluster type, using
        /// lengths from m_ClusterMapDrawLengths.
        /// </summary>
        private BitmapSource CreateClusterMapImage()
        {
            PixelFormat PixelFormatBgra32 = PixelFormats.Bgra32;
            int CanvasWidth = 26;
            // 26 pixels of 32 bits gives a 104-byte stride and BytesPerPixel 4.
            int Bytesperrow = (CanvasWidth * PixelFormatBgra32.BitsPerPixel + 7) / 8;
            int BytesPerPixel = Bytesperrow / CanvasWidth;
            byte[] CanvasImageSheet = null;
            int CanvasImageCount = 0;
            // Counts the enum values to size the sheet.
            foreach (ClusterType MapClusterType in Enum.GetValues(typeof(ClusterType)))
            {
                CanvasImageCount++;
            }
            CanvasImageSheet = new byte[BytesPerPixel * CanvasImageCount];
            foreach (ClusterType MapClusterType in Enum.GetValues(typeof(ClusterType)))
            {

                Color TypeColor = FSUtil.GetClusterTypeDrawColor(MapClusterType);
                // Stored as A, R, G, B; the row fill below writes each run backwards, which lands
                // every pixel in memory as B, G, R, A, the Bgra32 order.
                CanvasImageSheet[(int)MapClusterType * BytesPerPixel] = TypeColor.A;
                CanvasImageSheet[(int)MapClusterType * BytesPerPixel + 1] = TypeColor.R;
                CanvasImageSheet[(int)MapClusterType * BytesPerPixel + 2] = TypeColor.G;
                CanvasImageSheet[(int)MapClusterType * BytesPerPixel + 3] = TypeColor.B;
                for (int i = 4; i < BytesPerPixel; i++)
                {
                    CanvasImageSheet[(int)MapClusterType * BytesPerPixel + i] = 0;
                }
            }
            //
            // one canvas row for each group; columns of image correspond to 
            //  Cluster Type enum order.
            //
            int MapCanvasRows = Convert.ToInt32(m_ClusterMapGroups);
            byte[] RowCanvasDetail = new byte[Bytesperrow * MapCanvasRows];
            //
            // account for 1-based line offset
            //
            for (int GroupOffset = 0; GroupOffset < m_ClusterMapGroups; GroupOffset++)
            {
                Dictionary<ClusterType, int> GroupLengths = m_ClusterMapDrawLengths.ContainsKey(GroupOffset) ?
                    m_ClusterMapDrawLengths[GroupOffset] : null;
                //
                // move image placement to now unoccupied prior line, issue with this implemntation,
                //  will have to access images in reverse order, image index = MapCanvasRows-index
                //
                int MapImageByteOffset = Bytesperrow * (GroupOffset + 1);
                foreach (ClusterType DistType in Enum.GetValues(typeof(ClusterType)))
                {
                    // A group with no entry in m_ClusterMapDrawLengths is painted full width in
                    // Type_Unknown's color; otherwise each type present in its lengths adds a run,
                    // in enum order. Runs of 10 and 4 pixels for the first two types present fill
                    // pixels 25-16 and 15-12, leaving 0-11 zero and transparent.
                    if (GroupLengths == null && DistType == ClusterType.Type_Unknown || GroupLengths != null && GroupLengths.ContainsKey(DistType))
                    {
                        //
                        // in group without lengths, use full width for type none
                        //
                        int MapSmallLength = GroupLengths == null ? CanvasWidth : GroupLengths[DistType];
                        // The lengths in one group must total no more than 26, or the writes run
                        // into the previous row, or below index 0 for group 0.
                        int MapSmallTypeDraw = BytesPerPixel * MapSmallLength;
                        for (int PixelOffset = 0; PixelOffset < MapSmallTypeDraw; PixelOffset++)
                        {
                            RowCanvasDetail[--MapImageByteOffset] = CanvasImageSheet[((int)DistType * BytesPerPixel) + (PixelOffset % BytesPerPixel)];
                        }
                    }
                }
            }
            // Width stays 26 and height is the group count; UpdateClusterMapCanvas rotates the
            // result.
            return BitmapSource.Create(CanvasWidth, MapCanvasRows, 96.0, 96.0, PixelFormats.Bgra32, null, RowCanvasDetail, Bytesperrow);
        }

    #endregion Cluster Map Display

    #region Private Delegate Functions

    /// <summary>
    /// Applies UpdateList to the group display in batches, each under ObjLock then ClusterDataLock,
    /// with a 20 ms sleep between batches. The batch size is one sixty-fourth of the list clamped
    /// to 128-4096: 1000 items give 15, raised to 128; 10000 give 156; 1000000 give 15625, cut to
    /// 4096. The map update timer is enabled only after the whole list has been applied.
    /// </summary>
    private void UpdateClusterGroupDisplay(List<ClusterExtentInfo> UpdateList, Int64 ActiveVolumeTickTime)
    {
        int UpdateListIndex = 0;
        int UpdateListCount = UpdateList.Count;
        int UpdateQuantum = UpdateListCount >> 6;
        if (UpdateQuantum < 128)
        {
            UpdateQuantum = 128;
        }
        else if (UpdateQuantum > 4096)
        {
            UpdateQuantum = 4096;
        }
        while (UpdateListIndex < UpdateListCount)
        {
            //
            // break to allow other threads to get lock (avoid deadlock on GUI data source latch lock)
            //
            lock (ObjLock)
            {
                lock (ClusterDataLock)
                {
                    // Checked again on every batch because the locks are released between batches
                    // and the scan can be aborted or restarted meanwhile.
                    if (object.ReferenceEquals(ActiveVolumeData, null))
                    {
                        //
                        // volume scan may be aborted, invalidating the data source, if we're not the last thread holding
                        //  the cluster data lock, we should exit to prevent another null-ref on the lock
                        //
                        return;
                    }
                    // A mismatch with the tick time captured by the caller means a newer scan pass
                    // owns the display; returning here also skips SetCanvasUpdateTimer.
                    if (ActiveVolumeTickTime != ActiveVolumeData.ActiveTickTime)
                    {
                        //
                        // volume is the same, let newer tickcount from scan progress updater update canvas
                        //  likely a request to refresh previous volume scan
                        return;
                    }
                    for (int UpdateIndex = 0; UpdateIndex < UpdateQuantum && UpdateListIndex < UpdateListCount; UpdateIndex++)
                    {
                        // Calls the single-item overload of the same name for each extent.
                        UpdateClusterGroupDisplay(UpdateList[UpdateListIndex++]);
                    }
                }
            }
            // No sleep follows the last batch.
            if (UpdateListIndex < UpdateListCount)
            {
                Thread.Sleep(20);
            }
        }
        //
        // if the pending item list is not empty, make sure we eventually update the cluster display,
        //  we may write the timer often, but there's not a lot of alternative option in this runtime
        //
        SetCanvasUpdateTimer();
    }

    #endregion Private Delegate Functions

    #region Private Service Reference Functions

    /// <summary>
    /// Drops updates for any volume other than the active one, then batches the list with
    /// VolumeInstance's current tick time. ObjLock is released before batching, and
    /// UpdateClusterGroupDisplay compares the tick time again under both locks, so a change of
    /// ActiveVolumeData's tick time in between is still caught.
    /// </summary>
    private void UpdateClusterMapData(FileVolumeData VolumeInstance, List<ClusterExtentInfo> UpdateList,
    UInt64 MaxRecordNumber, UInt64 LastRecordNumber)
    {
        lock (ObjLock)
        {
            if (!object.ReferenceEquals(ActiveVolumeData, VolumeInstance))
            {
                return;
            }
        }
        UpdateClusterGroupDisplay(UpdateList, VolumeInstance.ActiveTickTime);
    }

    #endregion Private Service Reference Functions
    }

}
