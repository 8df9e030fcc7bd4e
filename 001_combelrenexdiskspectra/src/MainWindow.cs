/*
 * Code-behind for the main window that loads per-drive volume data in the background and reflects
 * a volume's cluster-scan lifecycle in the UI. Selecting a drive clears ActiveVolumeData and
 * starts a BackgroundWorker, whose completion sets ActiveVolumeData or shows the load error. Scan
 * start and end events from a FileVolumeData are marshalled onto the dispatcher, and update events
 * are forwarded to the cluster map. Each handler acts only if the sender is still ActiveVolumeData
 * and the event's tick count matches its ActiveTickTime, so events from a replaced volume or an
 * older scan run leave the display alone.
 */
namespace com.belrenex.diskspectra
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.Eventing.Reader;
    using System.IO;
    using System.Media;
    using System.Runtime.Remoting.Messaging;
    using System.Security.Cryptography;
    using System.Security.Policy;
    using System.ServiceModel;
    using System.Threading;

    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;

    public partial class MainWindow : System.Windows.Window
    {
        #region VolumeScanningCode
        /// <summary>
        /// Runs on the UI thread. For example, if a scan with tick 5 is superseded by one with tick
        /// 6, a late start for tick 5 returns before touching the map or the status text.
        /// </summary>
        private void SetClusterMapStart(FileVolumeData VolumeInstance, long VolumeActiveTickCount)
        {
            try
            {
                if (object.ReferenceEquals(ActiveVolumeData, VolumeInstance) == false)
                {
                    return;
                }
                if (ActiveVolumeData.ActiveTickTime != VolumeActiveTickCount)
                {
                    return;
                }
                DateTime BeginDateTimeValue = DateTime.Now;
                VolumeScanRefreshButton.IsEnabled = true;
                // The cluster map is rebuilt and the running flag set under ObjLock, the lock
                // SetClusterMapEnd also takes when it clears the flag.
                lock (ObjLock)
                {
                    SetupVolumeClusterMap();
                    m_VolumeScanRunning = true;
                }
                VolumeScanStartText.Text = string.Format("S: {0:g}", BeginDateTimeValue);
                VolumeScanStartText.ToolTip =
                    string.Format("Volume cluster scanning was started @ {0:g}", BeginDateTimeValue);
                VolumeScanEndText.Text = string.Empty;
                VolumeScanEndText.ToolTip = null;
                ClusterMapScanProgress.Value = 0.0;
                ClusterMapScanProgress.ToolTip = "Volume scanning has started";
                ClusterMapScanStatus.Text = "Volume Scan Started";
                ClusterMapScanStatus.Visibility = Visibility.Visible;
                VolumeScanProgressGrid.Visibility = Visibility.Visible;
            }
            catch (Exception Ex)
            {
                // Any exception while updating the UI is reported in a message box rather than
                // propagated to the dispatcher.
                MessageBox.Show(string.Format("A general processing error has occurred.  We are sorry for " +
                    "the inconvenience.{0}You may wish to stop and restart Disk Spectra before proceeding.{0}" +
                    "If you continue to see this error, please report the problem to VZ Systems.{0}{0}{1}",
                    Environment.NewLine, Ex.Message), "Processing Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// The sender check comes first, but the tick check is split. A stale end still updates the
        /// end text and clears VolumeScanActive, and only the "complete" status is skipped.
        /// </summary>
        private void SetClusterMapEnd(FileVolumeData VolumeInstance, long VolumeActiveTickCount)
        {
            try
            {
                if (object.ReferenceEquals(ActiveVolumeData, VolumeInstance) == false)
                {
                    return;
                }
                DateTime EndDateTimeValue = DateTime.Now;
                lock (ObjLock)
                {
                    // Only the matching scan run may clear the running flag, so a late end from an
                    // earlier run cannot mark a newer scan as stopped.
                    if (ActiveVolumeData.ActiveTickTime == VolumeActiveTickCount)
                    {
                        m_VolumeScanRunning = false;
                    }
                    // A pending volume means another selection is queued, so a finish time would
                    // be misleading and the end text is blanked instead.
                    if (object.ReferenceEquals(null, m_PendingActiveVolumeData))
                    {
                        VolumeScanEndText.Text = string.Format("E: {0:g}", EndDateTimeValue);
                        VolumeScanEndText.ToolTip =
                            string.Format("Volume cluster scanning finished @ {0:g}", EndDateTimeValue);
                    }
                    else
                    {
                        VolumeScanEndText.Text = string.Empty;
                        VolumeScanEndText.ToolTip = null;
                    }
                }
                VolumeScanActive = false;
                if (ActiveVolumeData.ActiveTickTime != VolumeActiveTickCount)
                {
                    return;
                }
                ClusterMapScanStatus.Text = "Volume Scan Complete";
            }
            catch (Exception Ex)
            {
                // Same generic error report as in SetClusterMapStart.
                MessageBox.Show(string.Format("A general processing error has occurred.  We are sorry for " +
                    "the inconvenience.{0}You may wish to stop and restart Disk Spectra before proceeding.{0}" +
                    "If you continue to see this error, please report the problem to VZ Systems.{0}{0}{1}",
                    Environment.NewLine, Ex.Message), "Processing Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Unlike start and end, updates are not marshalled here, so UpdateClusterMapData is called
        /// on whatever thread raised the event. Updates are passed on only while m_ShutdownTimer is
        /// null, the sender is the active volume and the tick count matches the current run.
        /// </summary>
        private void VolumeData_ClusterMappingUpdate(object sender, FileVolumeClusterUpdateEventArgs args)
        {
            FileVolumeData Caller = sender as FileVolumeData;
            if (object.ReferenceEquals(null, Caller))
            {
                return;
            }
            if (object.ReferenceEquals(null, m_ShutdownTimer) &&
                object.ReferenceEquals(Caller, ActiveVolumeData) &&
                Caller.ActiveTickTime == args.VolumeActiveTickCount)
            {
                UpdateClusterMapData(Caller, args.UpdateList, args.MaxRecordNumber,
                    args.LastRecordNumber);
            }
        }

        /// <summary>
        /// Marshals the start onto the UI thread. It calls directly when already there, or
        /// otherwise queues it at the default dispatcher priority.
        /// </summary>
        private void VolumeData_ClusterMappingStart(object sender,
            ClusterMapActivateEventArgs e)
        {
            FileVolumeData Caller = sender as FileVolumeData;
            if (object.ReferenceEquals(null, Caller))
            {
                return;
            }
            if (Dispatcher.CheckAccess())
            {
                SetClusterMapStart(Caller, e.VolumeActiveTickCount);
            }
            else
            {
                Dispatcher.BeginInvoke(
                    (ThreadStart)(delegate
                    {
                        SetClusterMapStart(Caller, e.VolumeActiveTickCount);
                    }));
            }
        }

        /// <summary>
        /// The end is queued at ApplicationIdle, so it runs after higher-priority dispatcher work
        /// already queued, including a start callback queued at the default priority.
        /// </summary>
        private void VolumeData_ClusterMappingEnd(object sender, ClusterMapActivateEventArgs e)
        {
            FileVolumeData Caller = sender as FileVolumeData;
            if (object.ReferenceEquals(null, Caller))
            {
                return;
            }
            if (Dispatcher.CheckAccess())
            {
                SetClusterMapEnd(Caller, e.VolumeActiveTickCount);
            }
            else
            {
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                    (ThreadStart)(delegate
                    {
                        SetClusterMapEnd(Caller, e.VolumeActiveTickCount);
                    }));
            }
        }
        #endregion VolumeScanningCode

        #region DriveSelectionCode
        /// <summary>
        /// Caches one FileVolumeData per drive name, so the same drive always maps to the same
        /// instance. The reference comparisons against ActiveVolumeData depend on this.
        /// </summary>
        private FileVolumeData GetDriveVolumeData(DriveInfo DriveData)
        {
            if (m_VolumeDataList.ContainsKey(DriveData.Name) == false)
            {
                m_VolumeDataList.Add(DriveData.Name, new FileVolumeData(DriveData));
            }
            return m_VolumeDataList[DriveData.Name];
        }

        /// <summary>
        /// Returns false for null; otherwise it compares the drive name with SelectedVolumeName
        /// using string equality, which is case-sensitive.
        /// </summary>
        private bool IsSelectedVolumeInfo(VolumeDisplayElements CheckDriveInfo)
        {
            if (object.ReferenceEquals(null, CheckDriveInfo))
            {
                return false;
            }
            if (CheckDriveInfo.DriveInfo.Name == SelectedVolumeName)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns quietly if the display info or either bar is missing.
        /// </summary>
        private void UpdateUsedBarWidth(VolumeDisplayElements DisplayInfo)
        {
            if (object.ReferenceEquals(null, DisplayInfo))
            {
                return;
            }
            if (object.ReferenceEquals(null, DisplayInfo.FreeSpaceBar))
            {
                return;
            }
            if (object.ReferenceEquals(null, DisplayInfo.FullSpaceBar))
            {
                return;
            }
            // The used fraction is (TotalSize - FreeSpace) / TotalSize. With 100 GB total and 25
            // GB free, that is 0.75, so a 200-pixel full bar gives a 150-pixel used bar.
            double PercentUsed = DisplayInfo.DriveInfo.TotalSize -
                DisplayInfo.DriveInfo.FreeSpace;
            PercentUsed = PercentUsed / DisplayInfo.DriveInfo.TotalSize;
            DisplayInfo.FreeSpaceBar.Width = DisplayInfo.FullSpaceBar.ActualWidth * PercentUsed;
        }

        /// <summary>
        /// Chooses one of three layouts: no drive list (everything hidden), a drive list with no
        /// volume loaded (a prompt, or a spinning watch while the worker runs), or an active volume
        /// (work area shown and all waiting animations stopped).
        /// </summary>
        private void UpdateSelectedVolumeWorkGrid()
        {
            if (object.ReferenceEquals(ActiveVolumeData, null))
            {
                // With nothing loaded the work area mode is forced to None.
                WorkMode = WorkAreaMode.None;
                if (object.ReferenceEquals(null, m_DriveVolumes))
                {
                    SelectVolumeLabel.Visibility = Visibility.Hidden;
                    SelectVolumeErrorText.Visibility = Visibility.Hidden;
                    WorkGrid.Cursor = Cursors.Arrow;
                    StopStoryboard("VolumeLoadWaitWatchStoryboard", true);
                    VolumeLoadWaitWatchHandCanvas.Visibility = Visibility.Hidden;
                    VolumeLoadWaitWatch.Visibility = Visibility.Hidden;
                }
                else
                {
                    SelectVolumeLabel.Visibility = Visibility.Visible;
                    if (object.ReferenceEquals(null, m_VolumeDataLoadWorker))
                    {
                        SelectVolumeLabel.Content =
                            "Select a local volume (drive) above to view detail information";
                        WorkGrid.Cursor = Cursors.Arrow;
                        StopStoryboard("VolumeLoadWaitWatchStoryboard", true);
                        VolumeLoadWaitWatchHandCanvas.Visibility = Visibility.Hidden;
                        VolumeLoadWaitWatch.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        // The watch storyboard is started as controllable and repeats forever, and
                        // it is registered by name so StopStoryboard can stop it later.
                        string StoryboardName = "VolumeLoadWaitWatchStoryboard";
                        Storyboard sb = (Storyboard)FindResource(StoryboardName);
                        sb.RepeatBehavior = RepeatBehavior.Forever;
                        sb.Begin(this, true);
                        SetRunningStoryboard(StoryboardName, sb);
                        SelectVolumeErrorText.Text = string.Empty;
                        SelectVolumeErrorText.Visibility = Visibility.Hidden;
                        SelectVolumeLabel.Content = "Loading selected volume data...";
                        WorkGrid.Cursor = Cursors.Wait;
                    }
                }
            }
            else
            {
                SelectVolumeErrorText.Text = string.Empty;
                SelectVolumeErrorText.Visibility = Visibility.Hidden;
                // ItemDetail is the default mode on first load, but a mode the user already chose
                // is kept.
                if (WorkMode == WorkAreaMode.None)
                {
                    WorkMode = WorkAreaMode.ItemDetail;
                }
                SelectVolumeLabel.Visibility = Visibility.Hidden;
                StopStoryboard("VolumeLoadWaitWatchStoryboard", true);
                VolumeLoadWaitWatchHandCanvas.Visibility = Visibility.Hidden;
                VolumeLoadWaitWatch.Visibility = Visibility.Hidden;
                WorkGrid.Cursor = Cursors.Arrow;
                StopAllStartupAnimations();
            }
            // Forces an immediate layout pass so the visibility changes take effect at once.
            WorkGrid.UpdateLayout();
        }

        #region DataLoader
        /// <summary>
        /// Clearing ActiveVolumeData first puts the work grid into its loading state. The new
        /// worker becomes the current one, and its completion is the only one the completed handler
        /// will apply. The selected name is passed as the worker argument.
        /// </summary>
        private void LoadSelectedVolumeData(string NewSelectedVolumeName)
        {
            ActiveVolumeData = null;
            VolumeInfoDisplay.IsEnabled = false;
            m_VolumeDataLoadWorker = new BackgroundWorker();
            // The wait-cursor override ID is kept so the completed handler can release this same
            // override.
            m_VolumeDataLoadWorkerCursorID =
                FSUtil.IncMouseOverride(System.Windows.Input.Cursors.Wait);
            m_VolumeDataLoadWorker.DoWork += VolumeDataLoadWorker_DoWork;
            m_VolumeDataLoadWorker.RunWorkerCompleted += VolumeDataLoadWorker_RunWorkerCompleted;
            m_VolumeDataLoadWorker.RunWorkerAsync(NewSelectedVolumeName);
            CheckVolumeOperations();
        }

        /// <summary>
        /// Completions from any worker other than the current one are ignored, so an earlier
        /// selection's result cannot overwrite a newer one. This handler clears the cursor
        /// override, the worker reference and the loading animation, and re-enables the volume
        /// display. It then applies either the result or the error.
        /// </summary>
        void VolumeDataLoadWorker_RunWorkerCompleted(object sender,
            RunWorkerCompletedEventArgs e)
        {
            if (object.ReferenceEquals(sender, m_VolumeDataLoadWorker))
            {
                try
                {
                    FSUtil.DecMouseOverride(m_VolumeDataLoadWorkerCursorID);
                    m_VolumeDataLoadWorkerCursorID = 0;
                    VolumeInfoDisplay.IsEnabled = true;
                    m_VolumeDataLoadWorker = null;
                    StopStoryboard("VolumeLoadWaitWatchStoryboard", true);
                    VolumeLoadWaitWatchHandCanvas.Visibility = Visibility.Hidden;
                    VolumeLoadWaitWatch.Visibility = Visibility.Hidden;
                    CheckVolumeOperations();
                    // An exception thrown in DoWork arrives here as e.Error. The message is shown
                    // and the grid is put back into its selection prompt.
                    if (object.ReferenceEquals(null, e.Error) == false)
                    {
                        SelectVolumeErrorText.Text = string.Format("Error loading volume data{0}{1}",
                            Environment.NewLine, e.Error.Message);
                        SelectVolumeErrorText.Visibility = Visibility.Visible;
                        SelectVolumeLabel.Content =
                            "Select a local volume (drive) above to view detail information";
                        SelectVolumeLabel.Visibility = Visibility.Visible;
                        ActiveVolumeData = null;
                        WorkGrid.Cursor = Cursors.Arrow;
                    }
                    else
                    {
                        // The as cast yields null if the result is not a FileVolumeData, which
                        // leaves the grid without an active volume.
                        ActiveVolumeData = e.Result as FileVolumeData;
                    }
                }
                catch (Exception Ex)
                {
                    SelectVolumeErrorText.Text = string.Format("Error loading volume data{0}{1}",
                        Environment.NewLine, Ex.Message);
                    SelectVolumeErrorText.Visibility = Visibility.Visible;
                    SelectVolumeLabel.Content =
                        "Select a local volume (drive) above to view detail information";
                    SelectVolumeLabel.Visibility = Visibility.Visible;
                    ActiveVolumeData = null;
                    WorkGrid.Cursor = Cursors.Arrow;
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread. It resolves the named volume's data and returns it through
        /// e.Result, which the completed handler reads on the UI thread.
        /// </summary>
        void VolumeDataLoadWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            System.Threading.Thread.Sleep(100);
            string NewSelectedVolumeName = e.Argument as string;
            FileVolumeData Instance = GetDriveVolumeData(NewSelectedVolumeName);
            e.Result = Instance;
        }
        #endregion DataLoaderCode
        #endregion DriveSelectionCode
    }
}
