/*
 * Splits a volume's clusters into groups, one per pixel column of the cluster map, and keeps
 * per-group counts by cluster type that feed the map image. SetupVolumeClusterMap picks the group
 * size from the on-screen width and resets all map state. Extent updates go through
 * UpdateClusterGroupDisplay, which uses GetClusterUpdateGroups and GetClusterGroups to find the
 * affected groups, creating them as free space when first reached, and then applies counts with
 * UpdateGroupClusterDisplay and recomputes draw lengths. The FileVolumeData event handlers ignore
 * volumes other than the active one, set args.Cancelled when their worker is gone or cancelling,
 * and marshal UI work onto the dispatcher. Shared map state is locked with ObjLock first and then
 * ClusterDataLock, in that order everywhere both are taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Globalization;
using System.Windows.Media.Animation;
using System.Linq.Expressions;
using System.Windows.Media.Media3D;
using System.Threading;
using com.belrenex.diskspectra.data;
using com.belrenex.diskspectra.link;
using com.belrenex.diskspectra.forms;

namespace com.belrenex.diskspectra
  {
  public partial class MainWindow : Window
    {
    #region Cluster Mapper Code
    private void SetupVolumeClusterMap()
      {
      // The usable map width is the screen width minus every sibling panel, margin, border and
      // window frame around the map, so the map can take one group per remaining pixel.
      System.Drawing.Rectangle ScreenArea = FormsHelper.ScreenArea;
      double CanvasAreaWidth;
      CanvasAreaWidth =
        ScreenArea.Width     - ScanTimesPanel.ActualWidth - VolumeScanRefreshButton.ActualWidth -
        WorkGrid.Margin.Left - WorkGrid.Margin.Right - ScanTimesPanel.Margin.Left -
        ScanTimesPanel.Margin.Right - VolumeScanRefreshButton.Margin.Left -
        VolumeScanRefreshButton.Margin.Right - VolumeDetailWorkGrid.Margin.Left -
        VolumeDetailWorkGrid.Margin.Right - VolumeScanInfoBorder.Margin.Left -
        VolumeScanInfoBorder.Margin.Right - VolumeScanInfoBorder.BorderThickness.Left -
        VolumeScanInfoBorder.BorderThickness.Right - VolumeScanInfoGrid.Margin.Left -
        VolumeScanInfoGrid.Margin.Right - VolumeScanClusterMapGrid.Margin.Left -
        VolumeScanClusterMapGrid.Margin.Right - VolumeScanClusterMapViewer.Margin.Left -
        VolumeScanClusterMapViewer.Margin.Right - ClusterLocateCanvasGrid.Margin.Left -
        ClusterLocateCanvasGrid.Margin.Right - ClusterMapImageBorder.Margin.Left -
        ClusterMapImageBorder.Margin.Right - ClusterMapImageBorder.BorderThickness.Left -
        ClusterMapImageBorder.BorderThickness.Right - 2 * SystemParameters.BorderWidth -
        2 * SystemParameters.FixedFrameVerticalBorderWidth;
      // The same lock order, ObjLock then ClusterDataLock, is used by SetClusterGroupDrawLengths,
      // GetClusterGroups and GetClusterUpdateGroups; a different order elsewhere could deadlock.
      lock (ObjLock)
        lock (ClusterDataLock)
          {
          FileVolumeData NewVolumeData;
          ulong CanvasAreaMaxEntries;
          int GroupInfoCapacity;
          NewVolumeData               = this.ActiveVolumeData;
          m_TotalScannedClusters      = 0;
          // Integer division truncates, e.g. a 4096-byte cluster with 1024-byte records gives 4.
          m_FileRecordsPerCluster     = (int)(NewVolumeData.ClusterSize / NewVolumeData.FileSystemRecordSize);
          CanvasAreaMaxEntries        = (ulong)CanvasAreaWidth;
          // When every cluster fits in its own column, each group holds exactly one cluster and no
          // remainder group is needed.
          if (CanvasAreaMaxEntries >= NewVolumeData.ClusterCount)
            {
            m_ClusterMapClustersPerGroup = 1;
            m_ClusterMapGroups           = (uint)NewVolumeData.ClusterCount;
            m_LastGroupClusterCount      = 0;
            }
          else
            {
            // Ceiling division gives the smallest group size that fits the width, e.g. 10 clusters
            // over 3 columns gives 3 with remainder 1, so 4.
            m_ClusterMapClustersPerGroup = NewVolumeData.ClusterCount / CanvasAreaMaxEntries;
            if (NewVolumeData.ClusterCount % CanvasAreaMaxEntries > 0)
              m_ClusterMapClustersPerGroup++;
            ulong CanvasAreaUsuableSize;
            // The group size may only grow while the group count stays within 90% of the width;
            // larger counts are skipped by the continue below.
            CanvasAreaUsuableSize = (ulong)(CanvasAreaMaxEntries * 0.9);
            // Grows the group size until it divides the cluster count exactly, or until an
            // accepted size leaves a final partial group of at least 70% of a full group. Example
            // with 10 clusters and width 3: the usable size is 2 and the start size is 4. The loop
            // moves to 5, giving 2 groups, which is within 2. The remainder is 0, below 3, so
            // there is no break, but 10 % 5 is 0, so the loop ends with 5 clusters per group.
            while((NewVolumeData.ClusterCount % m_ClusterMapClustersPerGroup) > 0)
              {
              m_ClusterMapClustersPerGroup++;
              uint NewGroupCount;
              NewGroupCount = (uint)(NewVolumeData.ClusterCount / m_ClusterMapClustersPerGroup);
              if (CanvasAreaUsuableSize < NewGroupCount) continue;
              if ((NewVolumeData.ClusterCount - (NewGroupCount * m_ClusterMapClustersPerGroup)) >=
                  (ulong)(0.7 * m_ClusterMapClustersPerGroup))
                break;
              }
            // A nonzero remainder becomes one extra, smaller last group. Otherwise the last group
            // is full, so m_LastGroupClusterCount always holds the real size of the last group in
            // this branch.
            m_ClusterMapGroups      = (uint)(NewVolumeData.ClusterCount / m_ClusterMapClustersPerGroup);
            m_LastGroupClusterCount = NewVolumeData.ClusterCount - (m_ClusterMapGroups * m_ClusterMapClustersPerGroup);
            if (m_LastGroupClusterCount > 0)
              m_ClusterMapGroups++;
            else
              m_LastGroupClusterCount = m_ClusterMapClustersPerGroup;
            }
          // Each group is one pixel column wide in the map image.
          ClusterMapImage.Width = ClusterMapImageCanvas.Width = m_ClusterMapGroups;
          if (FileSLink.AppFeatureSupported(AppFeature.ClusterLocateWidensCanvas))
            {
            // The locate canvas is made 8 units wider than the map, and the highlight canvas
            // copies that width when that feature is on.
            ClusterLocateCanvas.Width = (m_ClusterMapGroups + 8);
            if (FileSLink.AppFeatureSupported(AppFeature.ClusterLocateHighlights))
              ClusterLocateHighlightCanvas.Width = ClusterLocateCanvas.Width;
            }
          // This height of 26 matches the height passed to FSUtil.GetClusterGroupDrawLengths, so
          // the draw lengths fill the image vertically.
          ClusterMapImage.Height = ClusterMapImageCanvas.Height = 26;
          lock (ClusterDataLock)
            {
            // Only the capacity is reserved here. The list starts empty, and GetClusterGroups adds
            // groups on demand.
            m_ClusterGroupCounts =
              new List<Dictionary<ClusterType, ulong>>((int)m_ClusterMapGroups);
            m_ClusterDistribution = new Dictionary<ClusterType, ulong>();
            }
          // Draw lengths are keyed by group index and replaced group by group in
          // SetClusterGroupDrawLengths.
          m_ClusterMapDrawLengths = new Dictionary<int, Dictionary<ClusterType, int>>();
          m_UpdateClusterMapImage = false;
          ClusterMapImage.Source  = null;
          // Use application idle messages for pending work
          if (!ReferenceEquals(null, m_MapUpdateTimer))
            m_MapUpdateTimer.Stop();
          // The previous timer is stopped before it is replaced. The new one ticks at idle
          // priority every second and is not started in this method.
          m_MapUpdateTimer          = new DispatcherTimer(DispatcherPriority.ApplicationIdle);
          m_MapUpdateTimer.Tick    += PendingWorkMapUpdateTimer_Tick;
          m_MapUpdateTimer.Interval = new TimeSpan(0, 0, 0, 1);
          DoCanvasUpdate();
          }
      }

    /// <summary>
    /// Find the VolumeData object for the given drive.  We maintain a list of volumes that we
    /// interrogate and return the appropriate VolumeData object, creating a new one for new
    /// volumes. </summary>
    /// <param name="VolumeName">Identifies drive.</param>
    /// <returns>VolumeData object.</returns>
    private FileVolumeData GetDriveVolumeData(string VolumeName)
      {
      FileVolumeData NewVolume;
      lock (ObjLock)
        {
        // A null or empty name returns null without adding an entry.
        if (string.IsNullOrEmpty(VolumeName))
          return null;
        // Each volume name gets one FileVolumeData, and its handlers are subscribed only at
        // creation, so repeated lookups return the same instance without adding duplicate
        // subscriptions.
        if (!m_VolumeDataList.ContainsKey(VolumeName))
          {
          NewVolume = new FileVolumeData(VolumeName);
          NewVolume.ClusterMappingStart    += VolumeData_ClusterMappingStart;
          NewVolume.ClusterMappingEnd      += VolumeData_ClusterMappingEnd;
          NewVolume.ClusterMappingUpdate   += VolumeData_ClusterMappingUpdate;
          NewVolume.ClusterSearchUpdate    += VolumeData_ClusterSearchUpdate;
          NewVolume.ClusterClearUpdate     += VolumeData_ClusterClearUpdate;
          NewVolume.DefragItemUpdate       += VolumeData_DefragItemUpdate;
          NewVolume.EditSecApplyUpdate     += VolumeData_EditSecApplyUpdate;
          m_VolumeDataList.Add(VolumeName, NewVolume);
          }
        return m_VolumeDataList[VolumeName];
        }
      }

    /// <summary>
    /// Does nothing when no volume is active.
    /// </summary>
    private void EditSecApplyUpdateCallback(ApplySecUpdateUpdateEventArgs args)
      {
      if (!ReferenceEquals(null, ActiveVolumeData))
        ActiveVolumeData.UpdateApplySec(args);
      }

    private void VolumeData_EditSecApplyUpdate(object sender, ApplySecUpdateUpdateEventArgs args)
      {
      // During a defrag, we may be getting a message from the non-defrag editsec
      if (args.EditSecResults.SecEditID == 0)
        return;
      // Invoke runs synchronously at Send priority, so a background caller waits until the update
      // has been applied on the UI thread.
      if (this.Dispatcher.CheckAccess())
        EditSecApplyUpdateCallback(args);
      else
        this.Dispatcher.Invoke((ThreadStart)delegate
                                                {
                                                EditSecApplyUpdateCallback(args);
                                                }, DispatcherPriority.Send);
      }

    /// <summary>
    /// Updates the status text and highlights the single group that holds the current cluster, e.g.
    /// cluster 12 with 5 clusters per group highlights group 2.
    /// </summary>
    private void UpdateClusterSearchHighlight(ulong CurrentClusterNumber)
      {
      try
        {
        // Once shutdown has begun (m_ShutdownTimer set), progress updates are dropped.
        if (!ReferenceEquals(null, m_ShutdownTimer))
          return;
        // The same method serves search and clear, and the text depends on whether a free-space
        // clear worker exists.
        if (!ReferenceEquals(null, m_FreeSpaceClearWorker))
          SetStatusText(StatusMsgType.FreeSpaceOperation,
                        string.Format("Clearing cluster #{0}", string.Format(AppOptions.GetDisplayClustersFormatString("{0}", new int[1], 10), CurrentClusterNumber)));
        else
          SetStatusText(StatusMsgType.FreeSpaceOperation,
                        string.Format("Searching cluster #{0}", string.Format(AppOptions.GetDisplayClustersFormatString("{0}", new int[1], 10), CurrentClusterNumber)));
        HighlightedItemClusterGroups = new HashSet<int>
                                       {
                                       (int)(CurrentClusterNumber / (ulong)m_ClusterMapClustersPerGroup)
                                       };
        }
      catch (Exception ex)
        {
        // Errors are shown to the user here instead of escaping from a dispatcher callback.
        MessageBox.Show(
          string.Format(
            @"A general processing error has occurred.  We are sorry for the inconvenience.{0}You may wish to stop and restart Disk Spectra before proceeding.{0}If you continue to see this error, please report the problem to VZ Systems.{0}{0}{1}",
            Environment.NewLine, ex.Message), "Processing Error", MessageBoxButton.OK, MessageBoxImage.Stop);
        }
      }

    private void VolumeData_ClusterSearchUpdate(object sender, ClusterSearchUpdateEventArgs args)
      {
      // This event handler is used during free space search activity
      var VolumeData = sender as FileVolumeData;
      // Only the active volume's search progress is shown.
      if (ReferenceEquals(null, VolumeData))
        return;
      if (!ReferenceEquals(VolumeData, ActiveVolumeData))
        return;
      // A missing worker or a pending cancellation sets args.Cancelled, which the sender can read
      // to stop searching.
      if (ReferenceEquals(null, m_FreeSpaceFindWorker))
        {
        args.Cancelled = true;
        return;
        }
      if (m_FreeSpaceFindWorker.CancellationPending)
        {
        args.Cancelled = true;
        return;
        }
      // The cluster number is copied before BeginInvoke, which queues the UI update without
      // blocking the search thread.
      var ShowClusterNumber = args.UpdateClusterNumber;
      if (this.Dispatcher.CheckAccess())
        UpdateClusterSearchHighlight(ShowClusterNumber);
      else
        this.Dispatcher.BeginInvoke((ThreadStart)delegate
                                                 {
                                                 UpdateClusterSearchHighlight(ShowClusterNumber);
                                                 });
      }

    /// <summary>
    /// Runs or stops the tree-loading animation depending on whether folder expansion or volume
    /// sizing is active.
    /// </summary>
    private void CheckTreeViewActive()
      {
      bool TreeActivityWorking = false;
      lock (ObjLock)
        {
        if (m_FolderExpandersActive || IsVolumeSizeProcessorActive)
          TreeActivityWorking = true;
        if (TreeActivityWorking)
          {
          var Key = "TreeLoadWaitWatchStoryboard";
          var Start = (Storyboard)FindResource(Key);
          // A newly started animation repeats forever. It is registered without a time limit while
          // folders are expanding, and with a 30000 limit when only volume sizing is running.
          if (!IsStoryBoardActive("TreeLoadWaitWatchStoryboard"))
            {
            Start.RepeatBehavior = RepeatBehavior.Forever;
            Start.Begin(this, true);
            if (m_FolderExpandersActive)
              SetRunningStoryboard(Key, Start);
            else
              SetTimedRunningStoryboard(Key, Start, 30000, TreeLoadWaitWatch);
            }
          else if (!m_FolderExpandersActive)
            {
              // The animation is already running but folder expansion has ended, so it is
              // re-registered with the shorter 500 limit and TreeLoadWaitWatch.
              SetTimedRunningStoryboard(Key, Start, 500, TreeLoadWaitWatch);
            }
          }
        else
          StopStoryboard("TreeLoadWaitWatchStoryboard", true);
        }
      }

    /// <summary>
    /// Sets enable state and opacity for three cases, checked in order: an item operation in
    /// progress, the folder tree pane hidden, and normal.
    /// </summary>
    private void CheckVolumeOperations()
      {
      // These toggles follow VolumeOperationInProgress alone, in every case.
      VolumeInfoDisplay.IsEnabled    =
      DisplayFreeSpaceToggle.IsEnabled   =
      DisplayItemDetailToggle.IsEnabled    = !VolumeOperationInProgress;
      SetFragmentSearchEnable();
      // During an item operation the list, tree and refresh button are disabled and dimmed to 0.4,
      // and the method returns early.
      if (ItemOperationInProgress)
        {
        FolderContentsList.IsEnabled      =
        VolumeTreeWorkGrid.IsEnabled       =
        SelectedFolderRefreshButton.IsEnabled        = false;
        FolderContentsList.Opacity        =
        TreeViewContainer.Opacity          = .4;
        return;
        }
      if (!FolderTreePaneVisible)
        {
        VolumeTreeWorkGrid.IsEnabled = false;
        TreeViewContainer.Opacity    = .4;
        FolderContentsList.Opacity   = 1;
        FolderContentsList.IsEnabled = true;
        // The folder refresh button is enabled only when the defrag pane is hidden, no directory
        // refresh is running, and the work mode is ItemDetail.
        SelectedFolderRefreshButton.IsEnabled  = !m_DefragPaneDisplayed &&
                                                 !RefreshingDirData &&
                                                 WorkMode == WorkAreaMode.ItemDetail;
        return;
        }
      FolderContentsList.Opacity  =
      TreeViewContainer.Opacity   = 1;
      FolderContentsList.IsEnabled =
      VolumeTreeWorkGrid.IsEnabled  = true;
      SelectedFolderRefreshButton.IsEnabled = !m_DefragPaneDisplayed &&
                                              !RefreshingDirData &&
                                              WorkMode == WorkAreaMode.ItemDetail;
      }

    /// <summary>
    /// Shows progress of a free-space clear and moves the highlight to the current cluster.
    /// </summary>
    private void UpdateClusterClearWorkNumber(ulong CurrentClusterNumber)
      {
      try
        {
        if (!ReferenceEquals(null, m_ShutdownTimer))
          return;
        if (m_FreeSpaceClearAllOperation)
          {
          // Cluster 0 shows only the generic message and returns before any highlight is set.
          if (CurrentClusterNumber == 0)
            {
            SetStatusText(StatusMsgType.FreeSpaceOperation, "Clearing all free space clusters");
            return;
            }
          else
            {
              // Percent is cluster number over volume cluster count, e.g. 500 of 2000 gives 25.00.
              // It is capped at 99.99 so the display never reads 100% while clearing is still
              // under way.
              var PercentDone = (double)CurrentClusterNumber;
              PercentDone /= ActiveVolumeData.ClusterCount;
              PercentDone *= 100.0;
              if (PercentDone >= 99.99)
                PercentDone = 99.99;
              SetStatusText(StatusMsgType.FreeSpaceOperation,
                            string.Format("Clearing all free space clusters - {0:N2}% done", PercentDone));
              ClearOpProgressBar.Value = PercentDone;
              SetProgressNotify(ActiveVolumeData.ClusterCount, CurrentClusterNumber);
            }
          }
        UpdateClusterSearchHighlight(CurrentClusterNumber);
        }
      catch (Exception ex)
        {
        MessageBox.Show(
          string.Format(
            @"A general processing error has occurred.  We are sorry for the inconvenience.{0}You may wish to stop and restart Disk Spectra before proceeding.{0}If you continue to see this error, please report the problem to VZ Systems.{0}{0}{1}",
            Environment.NewLine, ex.Message), "Processing Error", MessageBoxButton.OK, MessageBoxImage.Stop);
        }
      }

    /// <summary>
    /// Handles defrag progress for the one file in m_DefragInfo. It cancels the operation when the
    /// worker or defrag info is gone or cancelling, and skips updates for other file records.
    /// </summary>
    private void VolumeData_DefragItemUpdate(object sender, DefragItemUpdateEventArgs args)
      {
      if (!(sender is FileVolumeData VolumeData))
        return;
      if (VolumeData != ActiveVolumeData)
        return;
      if (ReferenceEquals( null, m_DefragItemWorker))
        {
        args.Cancelled  = true;
        return;
        }
      if (ReferenceEquals(null, m_DefragInfo))
        {
        args.Cancelled = true;
        return;
        }
      if (!ReferenceEquals(null, m_ShutdownTimer))
        return;
      if (args.ProgressResults.FileObj.RecordNumber != m_DefragInfo.ObjDetail.RecordNumber)
        return;
      if (m_DefragItemWorker.CancellationPending)
        {
        args.Cancelled = true;
        return;
        }
      // The fragment count is compared and stored under ObjLock, so a repeated report with an
      // unchanged count does no UI work.
      lock (ObjLock)
        {
        if (m_DefragInfo.UpdatedFragmentCount == args.ProgressResults.NewFragmentCount)
          return;
        m_DefragInfo.UpdatedFragmentCount = args.ProgressResults.NewFragmentCount;
        }

      ThreadStart SetupLayout = delegate
        {
        // A 100-character sample string in 9-point Segoe UI is measured to get the line height
        // used for the layout images.
        var Probe = new FormattedText(new string('X', 100), CultureInfo.CurrentUICulture,
          FlowDirection.LeftToRight, new Typeface("Segoe UI"), 9, (Brush)FindResource("ClusterLayoutTextForegroundBrush"));
        SetupClusterLayoutImages(new FileAttrContents(args.ProgressResults.FileObj), (int)Math.Ceiling(Probe.Height));
        };
      // On the UI thread everything runs directly.
      if (Dispatcher.CheckAccess())
        {
        SetupLayout();
        DisplayDefragItemClusterGroups(GetFileDetailClusterGroups(args.ProgressResults.FileObj,
                                                                  m_ClusterMapClustersPerGroup));
        DisplayDefragProgress(args.ProgressResults, false);
          }
      else
        {
        // Off the UI thread, the cluster groups are computed on the calling thread. The three
        // BeginInvoke calls share the same priority, so the dispatcher runs them in the order
        // queued.
        var FileDetailClusterGroups = GetFileDetailClusterGroups(args.ProgressResults.FileObj,
                                                                 m_ClusterMapClustersPerGroup);
        Dispatcher.BeginInvoke(SetupLayout);
        Dispatcher.BeginInvoke((ThreadStart)delegate
                                                 {
                                                 DisplayDefragItemClusterGroups(FileDetailClusterGroups);
                                                 });
        Dispatcher.BeginInvoke((ThreadStart)delegate
                                                 {
                                                 DisplayDefragProgress(args.ProgressResults, false);
                                                 });
        }
      }

    /// <summary>
    /// Replaces the selected-group set with the defrag item's current groups.
    /// </summary>
    private void DisplayDefragItemClusterGroups(HashSet<int> NewClusterGroups)
      {
      SelectedItemClusterGroups = NewClusterGroups;
      }

    /// <summary>
    /// Shows the fragment index and fragment progress for a defrag step, then disposes
    /// ProgressResults, so callers must not use it afterwards.
    /// </summary>
    private void DisplayDefragProgress(DefragResults ProgressResults, bool Done)
      {
      try
        {
        var OrigFragCount = ProgressResults.FileObj.FragmentIndex;
        float FI;
        // FragmentIndex is stored as tenths, e.g. 37 displays as 3.7; the brush lookup gets the
        // tenths value back as FI * 10.
        FI = (float)OrigFragCount;
        FI /= 10;
        DefragProgressFragIndexText.Text = string.Format("{0:N1}", FI);
        if (FileSLink.AppFeatureSupported(AppFeature.ClusterFragmentIndex))
          DefragProgressFragIndexText.Foreground = FSUtil.GetClusterFragmentIndexBrush(FI * 10);
        DefragFragmentIndexPanel.Visibility = Visibility.Visible;
        // With no reduction yet, only the remaining count is shown and the bar is hidden. The
        // plural "s" is dropped when exactly one fragment remains.
        if (ProgressResults.NewFragmentCount >= ProgressResults.OriginalFragmentCount)
          {
          DefragProgressBaseText.Text = string.Format("{0:N0} fragment{1} remaining...", ProgressResults.NewFragmentCount,
                                          ProgressResults.NewFragmentCount == 1 ? string.Empty : "s");
          DefragUnfragProgressBar.Visibility = Visibility.Hidden;
          }
        else
          {
          // The bar shows the share of fragments removed, e.g. 40 reduced to 10 gives (40 - 10) /
          // 40 = 75%.
          double PercentToGo = ProgressResults.OriginalFragmentCount - ProgressResults.NewFragmentCount;
          PercentToGo /= ProgressResults.OriginalFragmentCount;
          PercentToGo *= 100.0;
          DefragProgressBaseText.Text = string.Format("Fragments reduced from {0:N0} to {1:N0}", ProgressResults.OriginalFragmentCount, ProgressResults.NewFragmentCount);
          DefragUnfragProgressBar.Value = PercentToGo;
          DefragUnfragProgressBar.Visibility = Visibility.Visible;
          SetProgressNotify(ProgressResults.OriginalFragmentCount, ProgressResults.OriginalFragmentCount - ProgressResults.NewFragmentCount);
          }
        DisplayItemDetailLayout(new FileAttrContents(ProgressResults.FileObj), true);
        ProgressResults.Dispose();
        }
      catch (Exception ex)
        {
        MessageBox.Show(
          string.Format(
            @"A general processing error has occurred.  We are sorry for the inconvenience.{0}You may wish to stop and restart Disk Spectra before proceeding.{0}If you continue to see this error, please report the problem to VZ Systems.{0}{0}{1}",
            Environment.NewLine, ex.Message), "Processing Error", MessageBoxButton.OK, MessageBoxImage.Stop);
        }
      }

    /// <summary>
    /// Filters clear progress the same way as the search handler and forwards only the cluster
    /// number to the UI thread.
    /// </summary>
    private void VolumeData_ClusterClearUpdate(object sender, ClusterClearUpdateEventArgs args)
      {
      // This event handler is used during free space clear activity
      if (!(sender is FileVolumeData VolumeData))
        return;
      if (VolumeData != ActiveVolumeData)
        return;
      if (ReferenceEquals(null, m_FreeSpaceClearWorker))
        {
        args.Cancelled = true;
        return;
        }
      if (m_FreeSpaceClearWorker.CancellationPending)
        {
        args.Cancelled = true;
        return;
        }
      if (Dispatcher.CheckAccess())
        UpdateClusterClearWorkNumber(args.UpdateClusterNumber);
      else
        Dispatcher.BeginInvoke((ThreadStart)delegate
                                                 {
                                                 UpdateClusterClearWorkNumber(args.UpdateClusterNumber);
                                                 });
      }

    /// <summary>
    /// Recomputes one group's type draw lengths for the 26-unit map height. GroupOffset must
    /// already exist in m_ClusterGroupCounts, and an existing entry is replaced.
    /// </summary>
    private void SetClusterGroupDrawLengths(int GroupOffset)
      {
      lock (ObjLock)
        lock (ClusterDataLock)
          {
          var NewGroupDrawLengths
            = FSUtil.GetClusterGroupDrawLengths(m_ClusterGroupCounts[GroupOffset],
                                                26,
                                                m_ClusterMapClustersPerGroup);
          if (m_ClusterMapDrawLengths.ContainsKey(GroupOffset))
            m_ClusterMapDrawLengths[GroupOffset] = NewGroupDrawLengths;
          else
            m_ClusterMapDrawLengths.Add(GroupOffset, NewGroupDrawLengths);
          }
      }

    /// <summary>
    /// Returns up to Count stored group dictionaries starting at FirstIndex, or null before
    /// SetupVolumeClusterMap has run. The list holds the stored dictionaries themselves, so changes
    /// a caller makes to them change the map data.
    /// </summary>
    private List<Dictionary<ClusterType, ulong>> GetClusterGroups(int FirstIndex, int Count)
      {
      List<Dictionary<ClusterType, ulong>> NewClusterGroups = null;
      lock (ObjLock)
      lock (ClusterDataLock)
        {
        if (ReferenceEquals(null, m_ClusterGroupCounts))
          return null;
        // If we need to extend the store of summarized cluster group data, do it here
        var LastRequired = FirstIndex + Count;
        // Groups are created in order up to the requested end, but never beyond
        // m_ClusterMapGroups.
        while (m_ClusterGroupCounts.Count < Math.Min(LastRequired, (int)m_ClusterMapGroups))
          {
          var NewGroupIndex = m_ClusterGroupCounts.Count;
          // A new group counts all its clusters as Free: the full group size, or
          // m_LastGroupClusterCount for the final group. Its draw lengths are set at once.
          var NewGroup =
            new Dictionary<ClusterType, ulong>
            {
            {
              ClusterType.Free,
              (NewGroupIndex + 1) == m_ClusterMapGroups
                ? m_LastGroupClusterCount
                : m_ClusterMapClustersPerGroup
              }
            }; // A new group starts out free space
          m_ClusterGroupCounts.Add(NewGroup);
          SetClusterGroupDrawLengths(NewGroupIndex);
          }
        NewClusterGroups = new List<Dictionary<ClusterType, ulong>>();
        for (int i = 0; i < Count; i++)
          {
          var PointToGroup = FirstIndex + i;
          // Requests past the last group stop early, so the list can be shorter than Count.
          if (PointToGroup >= m_ClusterGroupCounts.Count)
            break;
          NewClusterGroups.Add(m_ClusterGroupCounts[FirstIndex + i]);
          }
        }
      return NewClusterGroups;
      }

    /// <summary>
    /// Maps an extent to the group indexes it spans and returns the first index. For example, LCN 8
    /// and 5 clusters at 5 per group give first index 8/5 = 1 and last index 12/5 = 2, so 2 groups
    /// are fetched.
    /// </summary>
    private int GetClusterUpdateGroups(ClusterExtentInfo UpdateInfo,
                                       out List<Dictionary<ClusterType, ulong>> UpdateList)
      {
      int FirstIndex;
      int DrawGroupIndex;
      lock (ObjLock)
      lock (ClusterDataLock)
        {
        FirstIndex       = (int)((ulong)UpdateInfo.VolumeLCN / m_ClusterMapClustersPerGroup);
        var LastIndex    = (int)((ulong)(UpdateInfo.VolumeLCN + UpdateInfo.ClusterCount - 1) /
                              m_ClusterMapClustersPerGroup);
        UpdateList       = GetClusterGroups(FirstIndex, LastIndex - FirstIndex + 1);
        DrawGroupIndex   = FirstIndex;
        }
      return DrawGroupIndex;
      }

    /// <summary>
    /// Moves ClusterCount clusters into UpdateType within one group, taking them from Free first
    /// and then from Used, and then recomputes that group's draw lengths.
    /// </summary>
    private void UpdateGroupClusterDisplay(int GroupOffset,
                                           ClusterType UpdateType, ulong ClusterCount,
                                           Dictionary<ClusterType, ulong> GroupData)
      {
      // Free updates change nothing, because every group starts out entirely free.
      if (UpdateType == ClusterType.Free)
        return;
      // Unmovable clusters are recorded under Used, not under their own key. For example, Free 5
      // and Used 0 with 3 unmovable gives Free 2 and Used 3. If the count is at least Free, all
      // Free clusters move to Used and any excess is not added.
      if (UpdateType == ClusterType.Unmovable)
        {
        // Here, we give unmovable clusters preference over free and used
        var FreeClusterCount  = GroupData.ContainsKey(ClusterType.Free)
                                  ? GroupData[ClusterType.Free]
                                  : (ulong)0;
        var UsedClusterCount  = GroupData.ContainsKey(ClusterType.Used)
                                  ? GroupData[ClusterType.Used]
                                  : (ulong)0;
        if (FreeClusterCount <= ClusterCount)
          {
          GroupData.Remove(ClusterType.Free);
          GroupData[ClusterType.Used] = UsedClusterCount + FreeClusterCount;
          }
        else
          {
          GroupData[ClusterType.Free] = (FreeClusterCount - ClusterCount);
          GroupData[ClusterType.Used] = UsedClusterCount + ClusterCount;
          }
        }
      else
        {
        var FreeClusterCount     = GroupData.ContainsKey(ClusterType.Free)
                                     ? GroupData[ClusterType.Free]
                                     : (ulong)0;
        var UsedClusterCount     = GroupData.ContainsKey(ClusterType.Used)
                                     ? GroupData[ClusterType.Used]
                                     : (ulong)0;
        var TypeClusterCount = GroupData.ContainsKey(UpdateType)
                                 ? GroupData[UpdateType]
                                 : (ulong)0;
        ulong TotalTypeCount = 0;
        // If Free cannot cover the count, Free is emptied and the rest comes from Used. For
        // example, Free 2, Used 3 and 4 new clusters give Used 3 - (4 - 2) = 1 and type 0 + 4 = 4,
        // so the group total stays 5.
        if (FreeClusterCount <= ClusterCount)
          {
          GroupData.Remove(ClusterType.Free);
          if ( (FreeClusterCount+UsedClusterCount) <= ClusterCount)
            {
            GroupData.Remove(ClusterType.Used);
            TotalTypeCount        = TypeClusterCount + FreeClusterCount + UsedClusterCount;
            }
          else
            {
            GroupData[ClusterType.Used]  = UsedClusterCount - (ClusterCount - FreeClusterCount);
            TotalTypeCount      = TypeClusterCount + ClusterCount;
            }
          }
        else
          {
          GroupData[ClusterType.Free] = (FreeClusterCount - ClusterCount);
          TotalTypeCount  = TypeClusterCount + ClusterCount;
          }
        // A zero total removes the type key, so groups never keep zero-count entries.
        if (TotalTypeCount == 0)
          GroupData.Remove(UpdateType);
        else
          GroupData[UpdateType]  = TotalTypeCount;
        }
      SetClusterGroupDrawLengths(GroupOffset);
      }

    /// <summary>
    /// Keeps volume-wide totals per cluster type. Nothing is recorded before SetupVolumeClusterMap
    /// has created the dictionary.
    /// </summary>
    private void UpdateClusterDistribution(ClusterExtentInfo UpdateInfo)
      {
      lock (ClusterDataLock)
        {
        if (ReferenceEquals(null, m_ClusterDistribution))
          return;
        if (!m_ClusterDistribution.ContainsKey(UpdateInfo.FileClusterType))
          m_ClusterDistribution.Add(UpdateInfo.FileClusterType, (ulong)UpdateInfo.ClusterCount);
        else
          m_ClusterDistribution[UpdateInfo.FileClusterType] += (ulong)UpdateInfo.ClusterCount;
        }
      }

    /// <summary>
    /// Applies one extent to the map, then updates the per-type totals and the scanned-cluster
    /// count and marks the image for redraw.
    /// </summary>
    private void UpdateClusterGroupDisplay(ClusterExtentInfo UpdateInfo)
      {
      List<Dictionary<ClusterType, ulong>> UpdateList;
      var DrawGroupIndex = GetClusterUpdateGroups(UpdateInfo, out UpdateList);
      long UpdateCount   = UpdateInfo.ClusterCount;
      long GroupLCN      = UpdateInfo.VolumeLCN;
      int  UpdateOffset  = 0;
      // A null list means the map is not set up. A negative LCN is rejected only after the groups
      // have been fetched, so those groups may still have been created.
      if (ReferenceEquals(null, UpdateList))
        return;
      if (GroupLCN < 0)
        return;
      while (UpdateCount > 0)
        {
        // Each pass fills only up to the end of the current group. For example, LCN 8 and 5
        // clusters at 5 per group put 2 clusters in group 1 and then 3 in group 2.
        var GroupLeftForChange = (long)m_ClusterMapClustersPerGroup - (GroupLCN % (long)m_ClusterMapClustersPerGroup);
        if (GroupLeftForChange > UpdateCount)
          GroupLeftForChange = UpdateCount;
        UpdateGroupClusterDisplay(DrawGroupIndex, UpdateInfo.FileClusterType,
                                  (ulong)GroupLeftForChange, UpdateList[UpdateOffset]);
        UpdateOffset++;
        UpdateCount -= GroupLeftForChange;
        GroupLCN    += GroupLeftForChange;
        DrawGroupIndex++;
        }
      // Totals and the redraw flag are updated only after every group in the extent has been
      // changed.
      UpdateClusterDistribution(UpdateInfo);
      m_TotalScannedClusters       += UpdateInfo.ClusterCount;
      m_UpdateClusterMapImage       = true;
      }
    #endregion
    }
  }
