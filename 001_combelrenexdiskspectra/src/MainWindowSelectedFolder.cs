/*
 * Keeps the main window's volume statistics, the selected-folder contents list and its refresh
 * indicators in step with the active volume and the folder the user picks. Assigning
 * SelectedFolder tears down the previous contents list and FileSystemWatcher, then builds new ones
 * for the new folder. The watcher raises its events on worker threads, so each handler tests the
 * changed path against the watched folder and queues a callback on the Dispatcher, which updates
 * the contents list and the volume tree on the UI thread. The refresh-state setters start or stop
 * storyboards and cursor overrides, and the storyboard Completed handlers finish the fades between
 * work panes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using com.belrenex.diskspectra.data;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Refreshes the free-cluster field and its tooltips. With no active volume both are
        /// blanked. With a null drive info, or one whose Name differs from the volume's display
        /// name, the cached FreeClusters count is shown. Otherwise the drive's live free bytes are
        /// turned into clusters. Only when that figure differs from the cached count, or the field
        /// is still empty, is the volume's sector data reloaded and the new count shown.
        /// </summary>
        private void SetVolumeFreeClusters(DispDriveInfo NewDriveInfo)
        {
            if ((null == ActiveVolumeData))
            {
                FreeClustersText.Text = string.Empty;
                FreeClusterLabel.ToolTip = string.Empty;
            }
            else if (((null == NewDriveInfo)
                        || (NewDriveInfo.Name != ActiveVolumeData.DisplayVolumeName)))
            {
                FreeClustersText.Text = string.Format(
                    AppOptions.GetDisplayClusterCountsFormatString("{0}", new int[1], 8),
                    ActiveVolumeData.FreeClusters);
                // The chained assignment gives the label and the text box the same tooltip, built
                // from the count that was just formatted.
                FreeClusterLabel.ToolTip = FreeClustersText.ToolTip = string.Format(
                    "The drive volume has {0} unused clusters",
                    FreeClustersText.Text);
            }
            else
            {
                ulong NewFreeAllocUnits = NewDriveInfo.FreeSpace;
                // Integer division drops any partial cluster. For example, 10,000,000 free bytes
                // with 4,096-byte clusters gives 2,441 clusters.
                NewFreeAllocUnits = (NewFreeAllocUnits / ActiveVolumeData.ClusterSize);
                // The empty-text test forces the field to be filled even when the count matches
                // the cache. Repeated calls with an unchanged count skip the reload.
                if ((NewFreeAllocUnits != ActiveVolumeData.FreeClusters)
                            || string.IsNullOrEmpty(FreeClustersText.Text))
                {
                    ActiveVolumeData.ReloadSectorData(true);
                    FreeClustersText.Text = string.Format(
                        AppOptions.GetDisplayClusterCountsFormatString("{0}", new int[1], 8),
                        NewFreeAllocUnits);
                    FreeClusterLabel.ToolTip = FreeClustersText.ToolTip = string.Format(
                        "The drive volume has {0} unused clusters",
                        FreeClustersText.Text);
                }
            }
        }

        /// <summary>
        /// Fills the sector size, cluster size, cluster count and free-cluster fields and their
        /// tooltips from ActiveVolumeData, or clears all of them when no volume is active.
        /// </summary>
        private void SetVolumeSizes()
        {
            if ((null == ActiveVolumeData))
            {
                SectorSizeText.Text = string.Empty;
                ClusterSizeText.Text = string.Empty;
                CluserCountText.Text = string.Empty;
                FreeClustersText.Text = string.Empty;
                SectorSizeLabel.ToolTip = string.Empty;
                ClusterSizeLabel.ToolTip = string.Empty;
                ClusterCountLabel.ToolTip = string.Empty;
                FreeClusterLabel.ToolTip = string.Empty;
            }
            else
            {
                // Byte sizes go through FSUtil.GetLargeByteString, with "{0} bytes" passed as the
                // default format.
                SectorSizeText.Text =
                    FSUtil.GetLargeByteString(ActiveVolumeData.SectorSize,
                                              AppOptions.GetDisplaySizesFormatString("{0} bytes", new int[1], null),
                                              true);
                ClusterSizeText.Text =
                    FSUtil.GetLargeByteString(ActiveVolumeData.ClusterSize,
                                              AppOptions.GetDisplaySizesFormatString("{0} bytes", new int[1], null),
                                              true);
                CluserCountText.Text = string.Format(
                    AppOptions.GetDisplayClusterCountsFormatString("{0}", new int[1], 8),
                    ActiveVolumeData.ClusterCount);
                FreeClustersText.Text = string.Format(
                    AppOptions.GetDisplayClusterCountsFormatString("{0}", new int[1], 8),
                    ActiveVolumeData.FreeClusters);
                SectorSizeLabel.ToolTip = SectorSizeText.ToolTip = string.Format(
                    "Hard drive sector size is {0}", SectorSizeText.Text);
                ClusterSizeLabel.ToolTip = ClusterSizeText.ToolTip = string.Format(
                    "File system allocation (cluster) size is {0}", ClusterSizeText.Text);
                ClusterCountLabel.ToolTip = CluserCountText.ToolTip = string.Format(
                    "The drive volume contains a total of {0} clusters", CluserCountText.Text);
                FreeClusterLabel.ToolTip = FreeClustersText.ToolTip = string.Format(
                    "The drive volume has {0} unused clusters", FreeClustersText.Text);
            }
            // Passing null takes SetVolumeFreeClusters' null-drive branch. That branch rewrites
            // the free-cluster field from the cached count, or blanks it again when no volume is
            // active.
            SetVolumeFreeClusters(null);
        }

        /// <summary>
        /// Runs when the free-space pane's fade-out ends. It stops that storyboard, unchecks the
        /// search toggle and hides the pane; Hidden keeps the pane's layout space.
        /// </summary>
        private void FreeSpaceFadeOutBoard_Completed(object sender, EventArgs e)
        {
            StopStoryboard("FreeSpaceWorkFadeOut", false);
            SearchFreeSpaceToggle.IsChecked = false;
            FreeSpaceDetailGrid.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// After the item-detail fade-out, the fragment-search title is collapsed only when its
        /// toggle is null or unchecked, so a running search keeps its title visible.
        /// </summary>
        private void ItemDetailFadeOutBoard_Completed(object sender, EventArgs e)
        {
            StopStoryboard("ItemDetailWorkFadeOut", false);
            ItemDetailWorkGrid.Visibility = Visibility.Hidden;
            if ((null == FragmentSearchToggle.IsChecked)
                        || (FragmentSearchToggle.IsChecked.Value == false))
            {
                FragmentSearchTitleGrid.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// After the free-space fade-in, the free-cluster number is updated and only then are both
        /// pane toggles enabled.
        /// </summary>
        private void FreeSpaceFadeInBoard_Completed(object sender, EventArgs e)
        {
            StopStoryboard("FreeSpaceWorkFadeIn", false);
            UpdateFreeClusterNumber(true, false);
            DisplayFreeSpaceToggle.IsEnabled = (DisplayItemDetailToggle.IsEnabled = true);
        }

        /// <summary>
        /// At the end of the item-detail fade-in, both pane toggles are enabled and the folder
        /// refresh button is shown.
        /// </summary>
        private void ItemDetailFadeInBoard_Completed(object sender, EventArgs e)
        {
            StopStoryboard("ItemDetailWorkFadeIn", false);
            DisplayFreeSpaceToggle.IsEnabled = (DisplayItemDetailToggle.IsEnabled = true);
            SelectedFolderRefreshButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Tracks whether the selected folder's contents are loading. Setting true starts the row
        /// refresh animation and a looping wait-watch storyboard, and disables the refresh button.
        /// Setting false tears down that state and clears the folder status text and
        /// fragment-search notices.
        /// </summary>
        private bool RefreshingDirData
        {
            get
            {
                return m_SelectedDirRefreshing;
            }
            set
            {
                // Returns early on an unchanged value, so the storyboards are never started twice
                // and the teardown never runs twice in a row.
                if (value == m_SelectedDirRefreshing)
                {
                    return;
                }
                if (value)
                {
                    string AnimateName = "DirItemRefreshAnimate";
                    Storyboard DirItemAnimator = FindResource(AnimateName) as Storyboard;
                    // Begin with true makes the storyboard controllable; StopStoryboard can then
                    // stop it when loading ends.
                    DirItemAnimator.Begin(this, true);
                    SetRunningStoryboard(AnimateName, DirItemAnimator);
                    SelectedFolderRefreshButton.IsEnabled = false;
                    AnimateName = "FolderLoadWaitWatchStoryboard";
                    DirItemAnimator = FindResource(AnimateName) as Storyboard;
                    // RepeatBehavior is set before Begin, so the watch animation loops until the
                    // false branch stops it.
                    DirItemAnimator.RepeatBehavior = RepeatBehavior.Forever;
                    DirItemAnimator.Begin(this, true);
                    // Registered with SetTimedRunningStoryboard together with 20000 and the
                    // FolderLoadWaitWatch element, unlike the row animation above.
                    SetTimedRunningStoryboard(AnimateName, DirItemAnimator,
                                              20000, FolderLoadWaitWatch);
                }
                else
                {
                    // The refresh button is re-enabled only when the defrag pane is not displayed
                    // and the work area is in item-detail mode.
                    SelectedFolderRefreshButton.IsEnabled =
                                (!m_DefragPaneDisplayed)
                                && (WorkAreaMode.ItemDetail == WorkMode);
                    FolderLoadWaitWatchHandCanvas.Visibility =
                                FolderLoadWaitWatch.Visibility = Visibility.Collapsed;
                    StopStoryboard("FolderLoadWaitWatchStoryboard", true);
                    StopStoryboard("DirItemRefreshAnimate", true);
                    ClearStatusText(StatusMsgType.ItemFolderOperation);
                    FragmentSearchUpdateStatus.Text = string.Empty;
                    FragmentSearchNotice.Text = string.Empty;
                    FragmentSearchNoticePanel.Visibility = Visibility.Collapsed;
                    GC.Collect();
                }
                // The backing field is written last, after the UI work, so the early-return test
                // compares against the state that was actually applied.
                m_SelectedDirRefreshing = value;
            }
        }

        /// <summary>
        /// Write-only. True paints the item refresh button with the highlight brush;
        /// SelectedFolder_ItemChanged does this when the selected item's path changes on disk.
        /// False restores the standard gray brush.
        /// </summary>
        private bool SelectedDataItemButtonHot
        {
            set
            {
                if (value)
                {
                    SelectedItemRefreshButton.Background = FindResource("HiLiteButtonBackgroundBrush") as SolidColorBrush;
                }
                else
                {
                    SelectedItemRefreshButton.Background = FindResource("StdGrayButtonBackgroundBrush") as SolidColorBrush;
                }
            }
        }

        /// <summary>
        /// Write-only counterpart of RefreshingDirData for the selected item's detail. Setting true
        /// starts the detail animation and a looping wait watch, and pushes a wait-cursor override
        /// id. Setting false stops both, pops one id and then calls PerformReloadItemAction.
        /// </summary>
        private bool RefreshingSelectedItemData
        {
            set
            {
                if (value == m_SelectedItemRefreshing)
                {
                    return;
                }
                if (value)
                {
                    string AnimateName = "ItemDetailRefreshAnimate";
                    Storyboard ItemDetailAnimator = FindResource(AnimateName) as Storyboard;
                    // The id returned by FSUtil.IncMouseOverride is kept so the matching
                    // DecMouseOverride can undo this exact override.
                    m_SelectedItemRefreshCursorIDs.Push(FSUtil.IncMouseOverride(Cursors.Wait));
                    ItemDetailAnimator.Begin(this, true);
                    SetRunningStoryboard(AnimateName, ItemDetailAnimator);
                    SelectedItemRefreshButton.IsEnabled = false;
                    AnimateName = "ItemLoadWaitWatchStoryboard";
                    ItemDetailAnimator = FindResource(AnimateName) as Storyboard;
                    ItemDetailAnimator.RepeatBehavior = RepeatBehavior.Forever;
                    ItemDetailAnimator.Begin(this, true);
                    SetRunningStoryboard(AnimateName, ItemDetailAnimator);
                }
                else
                {
                    SelectedItemRefreshButton.IsEnabled = true;
                    ItemLoadWaitWatchHandCanvas.Visibility =
                                ItemLoadWaitWatch.Visibility = Visibility.Collapsed;
                    StopStoryboard("ItemLoadWaitWatchStoryboard", true);
                    StopStoryboard("ItemDetailRefreshAnimate", true);
                    // The count check means a stop with no matching start pops nothing.
                    if (0 < m_SelectedItemRefreshCursorIDs.Count)
                    {
                        FSUtil.DecMouseOverride(m_SelectedItemRefreshCursorIDs.Pop());
                    }
                    // Runs on every true-to-false transition, after the indicators and the cursor
                    // override are gone.
                    PerformReloadItemAction();
                }
                m_SelectedItemRefreshing = value;
            }
        }

        /// <summary>
        /// Wraps the watcher's EnableRaisingEvents. With no watcher, the getter reports false and
        /// the setter does nothing.
        /// </summary>
        private bool FolderWatcherEnabled
        {
            get
            {
                if ((null == m_SelectedFolderWatcher))
                {
                    return false;
                }
                return m_SelectedFolderWatcher.EnableRaisingEvents;
            }
            set
            {
                if ((null == m_SelectedFolderWatcher))
                {
                    return;
                }
                m_SelectedFolderWatcher.EnableRaisingEvents = value;
            }
        }

        /// <summary>
        /// The setter returns early for the same instance, so reassigning the current folder does
        /// not rebuild anything. Otherwise it clears the list and disposes the old watcher. For
        /// null it shows the instruction text. For a folder it starts a new watcher and a new
        /// contents list and begins loading.
        /// </summary>
        private DiskFolder SelectedFolder
        {
            get
            {
                return m_SelectedFolder;
            }
            set
            {
                if (ReferenceEquals(m_SelectedFolder, value))
                {
                    return;
                }
                // Any pending tree selection is cancelled before the field changes.
                m_ActiveVolumeTreeView.CancelPendingSelect();
                m_SelectedFolder = value;
                FolderContentsList.SelectedItem = null;
                // Assigning null through FolderContentsDataList unhooks and disposes the previous
                // list before the items are cleared.
                FolderContentsDataList = null;
                FolderContentsList.Items.Clear();
                FolderContentsList.UpdateLayout();
                SetFragmentSearchEnable();
                if ((null != m_SelectedFolderWatcher))
                {
                    // The old watcher is disposed before it is replaced, so it stops raising
                    // events for the previous folder.
                    m_SelectedFolderWatcher.Dispose();
                }
                m_SelectedFolderWatcher = null;
                if ((null == m_SelectedFolder))
                {
                    SelectedItem = null;
                    DirItemsLabel.Text = (DirItemsCountLabel.Text = string.Empty);
                    DirItemsLabel.Visibility =
                                (DirItemsCountLabel.Visibility =
                                (FolderContentsList.Visibility = Visibility.Collapsed));
                    RefreshingDirData = false;
                    DisplayFolderUseButton.IsEnabled =
                                SelectedFolderRefreshButton.IsEnabled = false;
                    FolderListInstructText.Text = "Select a folder to view a list of folder contents";
                    FolderListInstructText.Visibility = Visibility.Visible;
                    RefreshingDirData = false;
                }
                else
                {
                    // Watches only this folder's direct entries, since IncludeSubdirectories keeps
                    // its default of false.
                    m_SelectedFolderWatcher = new FileSystemWatcher(m_SelectedFolder.FullPathName);
                    m_SelectedFolderWatcher.Changed +=
                                new FileSystemEventHandler(SelectedFolder_ItemChanged);
                    m_SelectedFolderWatcher.Created +=
                                new FileSystemEventHandler(SelectedFolder_ItemCreated);
                    m_SelectedFolderWatcher.Deleted +=
                                new FileSystemEventHandler(SelectedFolder_ItemDeleted);
                    m_SelectedFolderWatcher.Renamed +=
                                new RenamedEventHandler(SelectedFolder_ItemRenamed);
                    // The filter and all four handlers are set before events are enabled below, so
                    // no event can arrive half-configured.
                    m_SelectedFolderWatcher.NotifyFilter = (NotifyFilters.FileName
                                | NotifyFilters.DirectoryName | NotifyFilters.Attributes
                                | NotifyFilters.Size | NotifyFilters.LastWrite
                                | NotifyFilters.CreationTime | NotifyFilters.Security);
                    FolderWatcherEnabled = true;
                    FolderListLoadErrorText.Visibility = Visibility.Hidden;
                    DirItemsCountLabel.Visibility =
                                (DirItemsLabel.Visibility =
                                (FolderContentsList.Visibility = Visibility.Visible));
                    FolderListInstructText.Visibility = Visibility.Collapsed;
                    FolderListInstructText.Text = string.Empty;
                    SetStatusText(StatusMsgType.ItemFolderOperation,
                                  string.Format("Collecting contents of {0}...",
                                                m_SelectedFolder.DirInfo.FullName));
                    DirItemsLabel.Text = m_SelectedFolder.DirInfo.FullName;
                    DirItemsCountLabel.Text = "0 items";
                    // The selected item is cleared before the new list is attached, so no detail
                    // from the old folder stays shown.
                    SelectedItem = null;
                    // Creating the list through FolderContentsDataList hooks its events before
                    // LoadFolderContentsWindow starts filling it.
                    FolderContentsDataList =
                                new FolderContentFSDisplayList(FolderContentsList, ActiveVolumeData,
                                                               m_SelectedFolder);
                    LoadFolderContentsWindow(false);
                    UpdateExpandersActive(FolderExpander.ExpandersActive);
                    CheckVolumeOperations();
                }
            }
        }

        /// <summary>
        /// Write-only. When LocateSelectedItemClusters is unsupported, non-empty sets are ignored,
        /// but null or empty sets still pass so the display can be cleared. The value is parked in
        /// m_PendingSelectedItemClusterValues and applied later on the Dispatcher. Each assignment
        /// queues a call, and every call reads the latest parked value.
        /// </summary>
        private HashSet<int> SelectedItemClusterGroups
        {
            set
            {
                if ((FileSLink.AppFeatureSupported(AppFeature.LocateSelectedItemClusters) == false)
                            && (null != value) && (value.Count > 0))
                {
                    return;
                }
                m_PendingSelectedItemClusterValues = value;
                this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                        {
                            AssignNewSelectedItemClusterGroups();
                        }));
            }
        }

        /// <summary>
        /// Write-only, with the same feature gate using LocateHighlightedItemClusters. Null becomes
        /// an empty set, so the canvas is simply cleared. Each int is an x offset, and one arrow is
        /// drawn per value.
        /// </summary>
        private HashSet<int> HighlightedItemClusterGroups
        {
            set
            {
                if ((FileSLink.AppFeatureSupported(AppFeature.LocateHighlightedItemClusters) == false)
                            && (null != value) && (value.Count > 0))
                {
                    return;
                }
                HashSet<int> ClusterHits = ((null == value) ? new HashSet<int>() : value);
                // The free-space arrow style is used only in free-space mode while neither the
                // find worker nor the clear worker exists; every other case uses the highlight
                // style.
                Style ClusterHighlightArrowStyle = FindResource(
                            ((WorkMode == WorkAreaMode.FreeSpace)
                            && (null == m_FreeSpaceFindWorker)
                            && (null == m_FreeSpaceClearWorker))
                            ? "ClusterFreeLocateArrowStyle" : "ClusterHighlightLocateArrowStyle")
                            as Style;
                ClusterLocateHighlightCanvas.Children.Clear();
                foreach (int i in ClusterHits)
                {
                    System.Windows.Shapes.Path highlightIndicator = new System.Windows.Shapes.Path();
                    highlightIndicator.Style = ClusterHighlightArrowStyle;
                    // The style is applied first, so Width comes from it. With Width 10 and i =
                    // 100, the arrow's left edge is 100 - 5 + 4 = 99.
                    Canvas.SetLeft(highlightIndicator,
                                   (i - (highlightIndicator.Width / 2)) + 4);
                    ClusterLocateHighlightCanvas.Children.Add(highlightIndicator);
                }
            }
        }

        /// <summary>
        /// Handles a path-only notification on the UI thread. It first looks up an existing list
        /// item by name, re-checks it only if its parent is still the selected folder, and then
        /// returns. A name not in the list is probed on disk as a directory or file inside the
        /// selected folder. A path that is neither listed nor present does nothing.
        /// </summary>
        private void CheckFolderItemExistsCallback(string ItemName)
        {
            // The list is read once into a local, so every step below works on the same list.
            FolderContentFSDisplayList CheckList = FolderContentsDataList;
            if (null != CheckList)
            {
                FolderContentFSDisplayItem TargetDispFolder = CheckList.GetDisplayItem(ItemName);
                if ((null != TargetDispFolder))
                {
                    if (TargetDispFolder.IsFolder)
                    {
                        DirectoryInfo TargetDispDir = new DirectoryInfo(TargetDispFolder.FileSysFullName);
                        if ((TargetDispDir.Parent.FullName == SelectedFolder.FullPathName))
                        {
                            CheckList.CheckItemExists(TargetDispDir);
                        }
                    }
                    else
                    {
                        FileInfo TargetDispFile = new FileInfo(TargetDispFolder.FileSysFullName);
                        if ((TargetDispFile.Directory.FullName == SelectedFolder.FullPathName))
                        {
                            CheckList.CheckItemExists(TargetDispFile);
                        }
                    }
                    // Returns after any match, even if the parent test failed. The disk probe
                    // below therefore runs only for names not yet listed.
                    return;
                }
                if (Directory.Exists(ItemName))
                {
                    DirectoryInfo NewDirItem = new DirectoryInfo(ItemName);
                    if ((NewDirItem.Parent.FullName == SelectedFolder.FullPathName))
                    {
                        CheckList.CheckItemExists(NewDirItem);
                        return;
                    }
                }
                else if (File.Exists(ItemName))
                {
                    FileInfo NewFileItem = new FileInfo(ItemName);
                    if ((NewFileItem.Directory.FullName == SelectedFolder.FullPathName))
                    {
                        CheckList.CheckItemExists(NewFileItem);
                    }
                }
            }
        }

        /// <summary>
        /// Overload for an already-built FileSystemInfo. It makes no parent test of its own; its
        /// callers test the parent before queuing it.
        /// </summary>
        private void CheckFolderItemExistsCallback(FileSystemInfo CheckItem)
        {
            FolderContentFSDisplayList CheckList = FolderContentsDataList;
            if (null != CheckList)
            {
                CheckList.CheckItemExists(CheckItem);
            }
        }

        /// <summary>
        /// Passes the detail and volume captured on the watcher thread to the list, which may
        /// already have been replaced or cleared.
        /// </summary>
        private void CheckFolderUpdateItemCallback(FileObjDetail ItemDetail, FileVolumeData SrcVolume)
        {
            FolderContentFSDisplayList CheckList = FolderContentsDataList;
            if (null != CheckList)
            {
                CheckList.UpdateItem(ItemDetail, SrcVolume);
            }
        }

        private void UpdateTreeItemCallback(DiskFolder UpdateFolder)
        {
            m_ActiveVolumeTreeView.CheckItemExists(UpdateFolder);
        }

        /// <summary>
        /// Runs on a watcher thread, reading SelectedFolder once into a local. Both the old and the
        /// new path are tested against the folder. The old path lets the list find and re-check the
        /// stale entry by name; the new path adds or updates the renamed entry. Directories also
        /// queue a tree check; files update only the list.
        /// </summary>
        private void SelectedFolder_ItemRenamed(object sender, RenamedEventArgs e)
        {
            DiskFolder WatchedFolder = SelectedFolder;
            if (null == WatchedFolder)
            {
                return;
            }
            if (Directory.Exists(e.FullPath))
            {
                // DirectoryInfo can be built for the old path even though it no longer exists,
                // because its Parent comes from the path text.
                DirectoryInfo ExistDirItem = new DirectoryInfo(e.OldFullPath);
                if (ExistDirItem.Parent.FullName == WatchedFolder.FullPathName)
                {
                    DiskFolder UpdateTreeItem = new DiskFolder(WatchedFolder, ExistDirItem);
                    this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                                {
                                    CheckFolderItemExistsCallback(e.OldFullPath);
                                }), System.Windows.Threading.DispatcherPriority.Background);
                    this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                                {
                                    UpdateTreeItemCallback(UpdateTreeItem);
                                }), System.Windows.Threading.DispatcherPriority.Background);
                }
                DirectoryInfo AddDirItem = new DirectoryInfo(e.FullPath);
                if (AddDirItem.Parent.FullName == WatchedFolder.FullPathName)
                {
                    DiskFolder UpdateTreeItem = new DiskFolder(WatchedFolder, AddDirItem);
                    this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                                {
                                    CheckFolderItemExistsCallback(e.FullPath);
                                }), System.Windows.Threading.DispatcherPriority.Background);
                    this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                                {
                                    UpdateTreeItemCallback(UpdateTreeItem);
                                }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            else if (File.Exists(e.FullPath))
            {
                FileInfo CheckFileItem = new FileInfo(e.OldFullPath);
                if (CheckFileItem.Directory.FullName == WatchedFolder.FullPathName)
                {
                    this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                                {
                                    CheckFolderItemExistsCallback(CheckFileItem);
                                }), System.Windows.Threading.DispatcherPriority.Background);
                }
                FileInfo AddFileItem = new FileInfo(e.FullPath);
                if (AddFileItem.Directory.FullName == WatchedFolder.FullPathName)
                {
                    this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                                {
                                    CheckFolderItemExistsCallback(AddFileItem);
                                }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// The deleted path can no longer be told apart as file or directory, so it is always
        /// wrapped as a DirectoryInfo. Its Parent comes from the path alone. A list check and a
        /// tree check are queued for either kind.
        /// </summary>
        private void SelectedFolder_ItemDeleted(object sender, FileSystemEventArgs e)
        {
            DiskFolder WatchedFolder = SelectedFolder;
            if (null == WatchedFolder)
            {
                return;
            }
            DirectoryInfo TargetDirItem = new DirectoryInfo(e.FullPath);
            if (TargetDirItem.Parent.FullName == WatchedFolder.FullPathName)
            {
                DiskFolder UpdateTreeItem = new DiskFolder(WatchedFolder, TargetDirItem);
                this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                            {
                                CheckFolderItemExistsCallback(e.FullPath);
                            }), System.Windows.Threading.DispatcherPriority.Background);
                this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                            {
                                UpdateTreeItemCallback(UpdateTreeItem);
                            }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Runs later on the UI thread, so the parent is tested against the selection current at
        /// that time. A fresh DiskFolder is built for the selected folder from its ParentItem and
        /// DirInfo, with the new folder under it, for the tree check.
        /// </summary>
        private void SelectedFolder_FolderCreatedCallback(DirectoryInfo NewFolder)
        {
            if ((null != SelectedFolder) && (NewFolder.Parent.FullName == SelectedFolder.FullPathName))
            {
                DiskFolder UpdateTreeParent =
                            new DiskFolder(SelectedFolder.ParentItem, SelectedFolder.DirInfo);
                DiskFolder NewTreeItem = new DiskFolder(UpdateTreeParent, NewFolder);
                this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                            {
                                CheckFolderItemExistsCallback(NewFolder);
                            }), System.Windows.Threading.DispatcherPriority.Background);
                this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                            {
                                UpdateTreeItemCallback(NewTreeItem);
                            }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Directories are handed off at ContextIdle, and their parent test happens in
        /// SelectedFolder_FolderCreatedCallback. Files are tested here and queued at Background.
        /// The empty catch swallows any exception, including one from a null SelectedFolder.
        /// </summary>
        private void SelectedFolder_ItemCreated(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (Directory.Exists(e.FullPath))
                {
                    DirectoryInfo CreatedItem = new DirectoryInfo(e.FullPath);
                    this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                                {
                                    SelectedFolder_FolderCreatedCallback(CreatedItem);
                                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
                else if (File.Exists(e.FullPath))
                {
                    FileInfo CreatedItem = new FileInfo(e.FullPath);
                    if (CreatedItem.Directory.FullName == SelectedFolder.FullPathName)
                    {
                        this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                                    {
                                        CheckFolderItemExistsCallback(CreatedItem);
                                    }), System.Windows.Threading.DispatcherPriority.Background);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on a watcher thread. ActiveVolumeData is captured once, and the item detail is read
        /// here so the UI callback only applies it. A directory change counts when it is a child of
        /// the selected folder or the folder itself; a file must be a direct child. The empty catch
        /// swallows any failure.
        /// </summary>
        private void SelectedFolder_ItemChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                FileVolumeData ItemVolume = ActiveVolumeData;
                if (Directory.Exists(e.FullPath))
                {
                    DirectoryInfo TargetDir = new DirectoryInfo(e.FullPath);
                    if ((null != TargetDir)
                                && (null != TargetDir.Parent)
                                && ((TargetDir.Parent.FullName == SelectedFolder.FullPathName)
                                || (TargetDir.FullName == SelectedFolder.FullPathName)))
                    {
                        FileObjDetail ObjDetail = ItemVolume.GetFileObjDetail(TargetDir);
                        this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                            {
                                CheckFolderUpdateItemCallback(ObjDetail, ItemVolume);
                            }), System.Windows.Threading.DispatcherPriority.Background);
                    }
                }
                else if (File.Exists(e.FullPath))
                {
                    FileInfo TargetFile = new FileInfo(e.FullPath);
                    if ((null != TargetFile)
                                && (TargetFile.Directory.FullName == SelectedFolder.FullPathName))
                    {
                        FileObjDetail ObjDetail = ItemVolume.GetFileObjDetail(TargetFile);
                        this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                            {
                                CheckFolderUpdateItemCallback(ObjDetail, ItemVolume);
                            }), System.Windows.Threading.DispatcherPriority.Background);
                    }
                }
                // A change to the selected item's own path marks its refresh button hot. The
                // button is set directly on the UI thread; otherwise a synchronous Invoke at Send
                // priority waits until the brush is set.
                if ((null != SelectedItem)
                            && (SelectedItem.FullName == e.FullPath))
                {
                    if (Dispatcher.CheckAccess())
                    {
                        SelectedDataItemButtonHot = true;
                    }
                    else
                    {
                        Dispatcher.Invoke(DispatcherPriority.Send,
                                          new ThreadStart(() =>
                                              {
                                                  SelectedDataItemButtonHot = true;
                                              }));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Backed by the list control's ItemsSource. The getter returns null when ItemsSource is
        /// not a FolderContentFSDisplayList.
        /// </summary>
        private FolderContentFSDisplayList FolderContentsDataList
        {
            get
            {
                return FolderContentsList.ItemsSource as FolderContentFSDisplayList;
            }
            set
            {
                // The former list's four handlers are removed and the list is disposed, so it can
                // no longer call back into this window.
                FolderContentFSDisplayList FormerListContent = FolderContentsList.ItemsSource as FolderContentFSDisplayList;
                if (null != FormerListContent)
                {
                    FormerListContent.ListCountUpdated -= FolderContentDataList_ListCountUpdated;
                    FormerListContent.ListPopulated -= FolderContentDataList_ListPopulated;
                    FormerListContent.ListUpdated -= FolderContentDataList_ListUpdated;
                    FormerListContent.FragmentSearchUpdate -= FolderContentDataList_FragmentSearchUpdate;
                    FormerListContent.Dispose();
                }
                if (null != value)
                {
                    // Handlers are attached before the list becomes the ItemsSource.
                    value.ListPopulated += FolderContentDataList_ListPopulated;
                    value.ListUpdated += FolderContentDataList_ListUpdated;
                    value.ListCountUpdated += FolderContentDataList_ListCountUpdated;
                    value.FragmentSearchUpdate += FolderContentDataList_FragmentSearchUpdate;
                }
                FolderContentsList.ItemsSource = value;
            }
        }
    }
}
