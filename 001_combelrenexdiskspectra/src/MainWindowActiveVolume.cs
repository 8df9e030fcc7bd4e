/*
 * Turns a file's or a volume's extent records into sets of cluster numbers or cluster-group
 * indexes, and drives the main window's switch from one active volume to another. Per-extent
 * expansion feeds the list builders, whose lists are then merged and deduplicated by the HashSet
 * wrappers and by the per-record and per-file collectors. The ActiveVolumeData setter takes down
 * the old folder tree view, builds a new one with its event handlers, and shows or hides the
 * volume detail controls. That setter, the scan flag and the progress notifier all lock the single
 * m_LockObj, which is also the cluster data lock.
 */
namespace com.belrenex.diskspectra
{
    using System;
    using System.Collections.Generic;

    public partial class MainWindow: System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Return list of clusters represented by a extent.
        /// </summary>
        private static List<int> GetClusterExtentListClusterNumbers(List<link.ClusterExtentInfo> ClusterExtentList)
        {
            // The result keeps the order of the extents and may hold repeats. A null extent list
            // gives an empty list rather than null, so callers can test Count without a null
            // check.
            List<int> clusterSet = new List<int>();

            if (!object.ReferenceEquals(null, ClusterExtentList))
            {
                for (int indexExt = 0; indexExt < ClusterExtentList.Count; indexExt++)
                {
                    link.ClusterExtentInfo extInfo = ClusterExtentList[indexExt];

                    // Extents with no clusters or with a negative volume LCN are skipped. For
                    // example, an extent with ClusterCount 0, or one with VolumeLCN -1, adds no
                    // entries.
                    if (extInfo.ClusterCount > 0 && extInfo.VolumeLCN >= 0)
                    {
                        clusterSet.AddRange(GetClusterExtentClusters(extInfo));
                    }
                }
            }
            return clusterSet;
        }

        /// <summary>
        /// Does the same walk as the cluster-number version, but each usable extent is expanded by
        /// GetClusterExtentGroups into group indexes for UseClustersPerGroup. Entries from
        /// different extents are appended without merging, so the list can repeat an index.
        /// </summary>
        private static List<int> GetClusterExtentListClusterGroups(List<link.ClusterExtentInfo> ClusterExtentList,
                                                                   ulong UseClustersPerGroup)
        {
            List<int> groupIndex = new List<int>();

            if (!object.ReferenceEquals(null, ClusterExtentList))
            {
                for (int indexExt = 0; indexExt < ClusterExtentList.Count; indexExt++)
                {
                    link.ClusterExtentInfo extInfo = ClusterExtentList[indexExt];

                    // This uses the same filter as the cluster-number walk: zero-length extents
                    // and extents with a negative VolumeLCN add no group indexes.
                    if (extInfo.ClusterCount > 0 && extInfo.VolumeLCN >= 0)
                    {
                        groupIndex.AddRange(GetClusterExtentGroups(extInfo, UseClustersPerGroup));
                    }
                }
            }
            return groupIndex;
        }

        /// <summary>
        /// Builds the file's cluster list and collapses it into a set. For example, the list [10,
        /// 11, 11, 12] from two overlapping extents becomes {10, 11, 12}. A null extent list gives
        /// an empty set.
        /// </summary>
        private static HashSet<int> GetFileDetailExtentClusterNumbers(List<link.FileObjDetailExtents> Extents,
                                                                             bool IncludeDataExtents)
        {
            /// Get a list of all clusters allocated to the file.
            List<int> clusters = GetFileDetailClusterNumbers(Extents, IncludeDataExtents);
            HashSet<int> clusterSet = new HashSet<int>();

            // Adding a number that is already present does nothing on a HashSet, and that is what
            // removes the repeats.
            foreach (int clusterIndex in clusters)
            {
                clusterSet.Add(clusterIndex);
            }
            return clusterSet;
        }

        /// <summary>
        /// This is the group-index counterpart. The same extents are expanded with
        /// UseClustersPerGroup and then deduplicated, so a group index returned by several extents
        /// appears only once.
        /// </summary>
        private static HashSet<int> GetFileDetailExtentClusterGroups(List<link.FileObjDetailExtents> Extents,
                                                                     ulong UseClustersPerGroup,
                                                                     bool IncludeDataExtents)
        {
            /// Get a list of all cluster groups allocated to the file.
            List<int> clusterGroups = GetFileDetailClusterGroups(Extents, UseClustersPerGroup, IncludeDataExtents);

            HashSet<int> clusterGroupSet = new HashSet<int>();

            // Each repeated group index is dropped here by HashSet.Add.
            foreach (int clusterIndex in clusterGroups)
            {
                clusterGroupSet.Add(clusterIndex);
            }
            return clusterGroupSet;
        }

        private static HashSet<int> GetFileObjDetailRecordNumClusterNumbers(data.FileAttrContents FileDetail,
                                                                           ulong FileRecordNumber,
                                                                           bool IncludeDataExtents)
        {
            // Record-level extents are used only when the requested record number is the detail's
            // own FileRecordID. Any other record number starts from an empty list and goes
            // straight to the detail extents for that record.
            List<int> extList = FileDetail.FileRecordID == FileRecordNumber ? GetClusterExtentListClusterNumbers(FileDetail.FileRecordClusterExtents) : new List<int>();

            // An empty list can also mean that the detail's own record had no usable extents
            // (null, zero-length or negative LCN); the per-record detail extents are then used
            // instead. For example, record 7 with FileRecordID 7 and no usable record extents
            // falls back to FileRecordDetailExtents(7).
            if (extList.Count == 0)
            {
                return GetFileDetailExtentClusterNumbers(FileDetail.FileRecordDetailExtents(FileRecordNumber),
                                                         IncludeDataExtents);
            }

            // Record extents gave at least one cluster, so only they are returned; the per-record
            // detail extents aren't merged in this case.
            HashSet<int> clusterSet = new HashSet<int>();

            foreach (int clusterIndex in extList)
            {
                clusterSet.Add(clusterIndex);
            }
            return clusterSet;
        }

        /// <summary>
        /// Makes the same choice as the cluster-number version, but with group indexes. It uses the
        /// own record's extents when the record number matches and they yield anything; otherwise
        /// it uses the detail extents for that record. Either way the result is turned into a set.
        /// </summary>
        private static HashSet<int> GetFileObjDetailRecordNumClusterGroups(data.FileAttrContents FileDetail,
                                                                           ulong FileRecordNumber,
                                                                           ulong UseClustersPerGroup,
                                                                           bool IncludeDataExtents)
        {
            // FileDetail is read before any check, so the caller must pass a non-null detail.
            List<int> extList = FileDetail.FileRecordID == FileRecordNumber ? GetClusterExtentListClusterGroups(FileDetail.FileRecordClusterExtents, UseClustersPerGroup) : new List<int>();

            if (extList.Count == 0)
            {
                return GetFileDetailExtentClusterGroups(FileDetail.FileRecordDetailExtents(FileRecordNumber), UseClustersPerGroup,
                                                        IncludeDataExtents);
            }

            // The own record's group indexes are deduplicated here; the detail extents are not
            // consulted.
            HashSet<int> clusterSet = new HashSet<int>();

            foreach (int clusterIndex in extList)
            {
                clusterSet.Add(clusterIndex);
            }
            return clusterSet;
        }

        /// <summary>
        /// Collects the clusters of every record in UsedFileIDs into one set. Each record follows
        /// the rule of GetFileObjDetailRecordNumClusterNumbers: the own record's extents when they
        /// yield clusters, otherwise that record's detail extents. An empty UsedFileIDs gives an
        /// empty set.
        /// </summary>
        private static HashSet<int> GetFileObjDetailRecordNumClusters(data.FileAttrContents FileDetail,
                                                                      bool IncludeDataExtents)
        {
            HashSet<int> clusterSet = new HashSet<int>();

            foreach (ulong recordNumber in FileDetail.UsedFileIDs)
            {
                // A fresh set for each record keeps one record's own extents from carrying over
                // into the next.
                HashSet<int> extSet = new HashSet<int>();

                // The FileRecordClusterExtents null test yields the same empty list that the
                // helper itself returns for null, so a null there also leads to the detail-extent
                // fallback.
                List<int> extList = FileDetail.FileRecordID == recordNumber ?
                                    (!object.ReferenceEquals(null, FileDetail.FileRecordClusterExtents) ?
                                      GetClusterExtentListClusterNumbers(FileDetail.FileRecordClusterExtents) :
                                      new List<int>() ) :
                                    new List<int>();

                if (extList.Count == 0)
                {
                    // UnionWith merges this record's clusters into the running set, so a cluster
                    // reported by several records is counted once.
                    clusterSet.UnionWith(GetFileDetailExtentClusterNumbers(FileDetail.FileRecordDetailExtents(recordNumber),
                                                                           IncludeDataExtents));
                }
                else
                {
                    foreach (int indexLocal in extList)
                    {
                        extSet.Add(indexLocal);
                    }
                    // A cluster already added by an earlier record stays a single entry after the
                    // union.
                    clusterSet.UnionWith(extSet);
                }
            }

            return clusterSet;
        }

        /// <summary>
        /// For each detail item, adds the clusters of the data extents first, but only when
        /// IncludeDataExtents is true, and then the item's own record cluster extents, which are
        /// always added. The list keeps this order and its repeats; a null input gives an empty
        /// list.
        /// </summary>
        private static List<int> GetFileDetailClusterNumbers(List<link.FileObjDetailExtents> ExtentDetailList,
                                                             bool IncludeDataExtents)
        {
            List<int> clusterSet = new List<int>();
            
            if (!object.ReferenceEquals(null, ExtentDetailList))
            {
                for (int indexExt = 0; indexExt < ExtentDetailList.Count; indexExt++)
                {
                    link.FileObjDetailExtents extItem = ExtentDetailList[indexExt];

                    if (IncludeDataExtents)
                    {
                        // ExtentList is read without a null test, so each item must carry a
                        // non-null list whenever IncludeDataExtents is true.
                        List<link.FileObjDetailExtentInfo> extList = extItem.ExtentList;

                        for (int indexList = 0; indexList < extList.Count; indexList++)
                        {
                            link.FileObjDetailExtentInfo extInfo = extList[indexList];

                            // The same rule applies as for record extents: zero-length extents and
                            // negative VolumeLCN values add nothing.
                            if (extInfo.ClusterCount > 0 && extInfo.VolumeLCN >= 0)
                            {
                                clusterSet.AddRange(GetExtentDetailClusterNumbers(extInfo));
                            }
                        }
                    }

                    // Record extents go through GetClusterExtentListClusterNumbers, which accepts
                    // a null FileRecordClusterExtentsList and adds nothing for it. With
                    // IncludeDataExtents false, this line is the only source of clusters.
                    clusterSet.AddRange(GetClusterExtentListClusterNumbers(extItem.FileRecordClusterExtentsList));
                }
            }
            return clusterSet;
        }

        /// <summary>
        /// This is the group-index twin of GetFileDetailClusterNumbers, with the same order. Data
        /// extent groups come first when IncludeDataExtents is true, then record extent groups.
        /// Indexes may repeat across extents and items.
        /// </summary>
        private static List<int> GetFileDetailClusterGroups(List<link.FileObjDetailExtents> ExtentDetailList,
                                                            ulong UseClustersPerGroup,
                                                            bool IncludeDataExtents)
        {
            List<int> clusterGroupSet = new List<int>();

            if (!object.ReferenceEquals(null, ExtentDetailList))
            {
                for (int indexExt = 0; indexExt < ExtentDetailList.Count; indexExt++)
                {
                    link.FileObjDetailExtents extItem = ExtentDetailList[indexExt];

                    if (IncludeDataExtents)
                    {
                        // As in the cluster-number version, ExtentList must be non-null when data
                        // extents are included.
                        List<link.FileObjDetailExtentInfo> extList = extItem.ExtentList;

                        for (int indexList = 0; indexList < extList.Count; indexList++)
                        {
                            link.FileObjDetailExtentInfo extInfo = extList[indexList];

                            if (extInfo.ClusterCount > 0 && extInfo.VolumeLCN >= 0)
                            {
                                clusterGroupSet.AddRange(GetExtentDetailClusterGroups(extInfo, UseClustersPerGroup));
                            }
                        }
                    }
                    // Record extent groups are appended for every item whatever IncludeDataExtents
                    // is, and a null record extent list adds nothing.
                    clusterGroupSet.AddRange(
                        GetClusterExtentListClusterGroups(extItem.FileRecordClusterExtentsList,
                                                          UseClustersPerGroup));
                }
            }
            return clusterGroupSet;
        }

        /// <summary>
        /// Takes a whole FileObjDetail and merges group indexes from three sources into one set:
        /// its data extents, its system extents (both with their data extents included) and its own
        /// record extents. Group 3 reported by both data and record extents, for example, is stored
        /// once.
        /// </summary>
        private static HashSet<int> GetFileDetailClusterGroups(link.FileObjDetail FileDetail,
                                                               ulong UseClustersPerGroup)
        {
            HashSet<int> clusterGroupSet = new HashSet<int>();

            try
            {
                // All three lists are built before any index is added to the set. An exception in
                // any of them, including a null FileDetail, therefore leaves the set empty.
                List<int> dataGroupSet = GetFileDetailClusterGroups(FileDetail.DataExtentsList,
                                                                          UseClustersPerGroup,
                                                                          true);
                // System extents also pass true, so their nested data extent lists are expanded as
                // well as their record extents.
                List<int> systemGroupSet = GetFileDetailClusterGroups(FileDetail.SystemExtentsList,
                                                                            UseClustersPerGroup,
                                                                            true);

                List<int> recordGroup = GetClusterExtentListClusterGroups(FileDetail.FileRecordClusterExtentsList,
                                                                                UseClustersPerGroup);

                // Add drops indexes already placed by an earlier list, so the order of the three
                // loops doesn't change the result.
                foreach (int groupIndex in dataGroupSet)
                {
                    clusterGroupSet.Add(groupIndex);
                }

                foreach (int groupIndex in systemGroupSet)
                {
                    clusterGroupSet.Add(groupIndex);
                }

                foreach (int groupIndex in recordGroup)
                {
                    clusterGroupSet.Add(groupIndex);
                }
            }
            catch (Exception Error)
            {
                // On failure the user sees the exception message under fixed text, and the caller
                // gets an empty set instead of an exception.
                System.Windows.MessageBox.Show(
                    String.Format("A general processing error has occurred.  We are sorry for the inconvenience." + System.Environment.NewLine +
                        "You may wish to stop and restart Disk Spectra before proceeding." + System.Environment.NewLine +
                        "If you continue to see this error, please report the problem to Kestrel Software." + System.Environment.NewLine +
                        System.Environment.NewLine + "{0}", Error.Message),
                    "Processing Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand);
            }
            // The set may be empty, either when the file has no usable extents or after an error.
            return clusterGroupSet;
        }

        /// <summary>
        /// Object to be locked when writing shared data objects across threads.
        /// </summary>
        private object m_LockObj = new object();
        /// <summary>
        /// Cursor override ID values of cursors to be shown when a treeview is refreshing the selection path.
        /// </summary>
        private System.Collections.Generic.Stack<long> m_SelectedItemRefreshCursorIDs = new System.Collections.Generic.Stack<long>();
        /// <summary>
        /// Information saved for a window message to refresh the current status text by selecting the given message index.
        /// </summary>
        private System.Collections.Generic.List<StatusMsg> m_MessageList = new System.Collections.Generic.List<StatusMsg>();
        /// <summary>
        /// Set to update columns when license level becomes set.
        /// </summary>
        private link.AppLicenseLevel m_LastSetLicenseLevel = link.AppLicenseLevel.Standard;
        /// <summary>
        /// Dictionary of loaded and running Storyboards (values) by registration name (key).
        /// </summary>
        private System.Collections.Generic.Dictionary<string, System.Windows.Media.Animation.Storyboard> m_RunningStoryboards = new System.Collections.Generic.Dictionary<string, System.Windows.Media.Animation.Storyboard>();
        /// <summary>
        /// Dictionary of loaded Storyboards (values) affecting Image elements by registration name (key).
        /// </summary>
        private System.Collections.Generic.Dictionary<string, System.Windows.Controls.Image> m_ImageReplacedStoryboards = new System.Collections.Generic.Dictionary<string, System.Windows.Controls.Image>();
        /// <summary>
        /// A list of timed Storyboard instances that determine when to stop.
        /// </summary>
        private System.Collections.Generic.List<TimedStoryboard> m_TimedStoryboards = new System.Collections.Generic.List<TimedStoryboard>();
        /// <summary>
        /// List of columns currently loaded in the view grid.
        /// </summary>
        private System.Collections.Generic.List<GridViewColumnInfo> m_ColumnList = new System.Collections.Generic.List<GridViewColumnInfo>();
        /// <summary>
        /// Dictionary of VolumeDisplayElements instances (values) by volume name (key).
        /// </summary>
        private System.Collections.Generic.Dictionary<string, VolumeDisplayElements> m_DisplayVolumes = new System.Collections.Generic.Dictionary<string, VolumeDisplayElements>();
        /// <summary>
        /// Dictionary of loaded FileVolumeData instances (values) by volume name (key).
        /// </summary>
        private System.Collections.Generic.Dictionary<string, FileVolumeData> m_VolumeDataList = new System.Collections.Generic.Dictionary<string, FileVolumeData>();
        /// <summary>
        /// Name of the currently selected volume.
        /// </summary>
        private string m_SelectedVolumeName = string.Empty;
        /// <summary>
        /// Offset of the currently selected cluster range group on the cluster map.
        /// </summary>
        private int m_MapDetailWindowActiveGroupOffset = -1;
        /// <summary>
        /// Collection of data stream information shown in the file attributes.
        /// </summary>
        private System.Collections.Generic.List<data.FileAttributeInfo> m_CurrentDataStreams = new System.Collections.Generic.List<data.FileAttributeInfo>();
        /// <summary>
        /// Defines mapping of a file record ID to Canvas controls showing cluster maps.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, System.Windows.Controls.Canvas> m_ClusterLayoutRecordIDMap = new System.Collections.Generic.Dictionary<int, System.Windows.Controls.Canvas>();
        /// <summary>
        /// Defines mapping of a nested cluster range reported by a file attribute to a Canvas control displaying cluster maps.
        /// </summary>
        private System.Collections.Generic.Dictionary<data.ClusterRange, ClusterLayoutLocate> m_ClusterLayoutDetailAttrMap = new System.Collections.Generic.Dictionary<data.ClusterRange, ClusterLayoutLocate>();
        /// <summary>
        /// Maps each displayed file attribute to the Canvas that shows its cluster map. Lookups
        /// depend on how data.FileAttributeInfo defines equality.
        /// </summary>
        private System.Collections.Generic.Dictionary<data.FileAttributeInfo, System.Windows.Controls.Canvas> m_ClusterLayoutDisplayedCanvasMap = new System.Collections.Generic.Dictionary<data.FileAttributeInfo, System.Windows.Controls.Canvas>();
        /// <summary>
        /// List of shape highlights.
        /// </summary>
        private System.Collections.Generic.List<System.Windows.Shapes.Rectangle> m_ClusterLayoutHighlights = new System.Collections.Generic.List<System.Windows.Shapes.Rectangle>();
        /// <summary>
        /// Format to use when displaying free space cluster data.
        /// </summary>
        private DisplayContentFormat m_FreeSpaceDisplayContentMode = DisplayContentFormat.Byte;

        public MainWindow()
        {
            // InitializeComponent loads the window's XAML and assigns the named controls used
            // throughout this class, such as VolumeScanProgressGrid and TreeViewContainer. These
            // controls are null until it has run.
            InitializeComponent();
        }

        #region Private Properties
        /// <summary>
        /// Object to be locked when writing shared data objects across threads.
        /// </summary>
        private object ClusterDataLock { get { return m_LockObj; } }
        /// <summary>
        /// Main application lock object.
        /// </summary>
        private object ObjLock { get { return m_LockObj; } }
        /// <summary>
        /// Safely return the object reference to the notifier instance.
        /// </summary>
        private link.ProgressNotify ProgressNotifier
        {
            get
            {
                // ObjLock and ClusterDataLock both return m_LockObj, so this read waits while any
                // code holds either lock. It can't see the field in the middle of the setter,
                // between Dispose and the new assignment.
                lock (ObjLock)
                {
                    return m_ProgressNotify;
                }
            }
            set
            {
                lock (ObjLock)
                {
                    // The outgoing notifier is disposed before the new one is stored, so assigning
                    // null disposes the current notifier and leaves none.
                    if (!object.ReferenceEquals(null, m_ProgressNotify))
                    {
                        m_ProgressNotify.Dispose();
                    }

                    m_ProgressNotify = value;
                }
            }
        }
        /// <summary>
        /// Set when an initial volume scan is occurring.
        /// </summary>
        private bool VolumeScanActive
        {
            // The getter reads the field without taking the lock; only writes are serialized.
            get { return m_VolumeScanActive; }
            set
            {
                lock (ObjLock)
                {
                    m_VolumeScanActive = value;

                    // Setting true only stores the flag. All the work below runs only when the
                    // flag is set to false.
                    if (!m_VolumeScanActive)
                    {
                        /// Since the scan is stopped, hide the scan progress grid.
                        VolumeScanProgressGrid.Visibility = System.Windows.Visibility.Collapsed;
                        // The bar is reset to zero and its tooltip removed, so the next scan
                        // starts from an empty bar.
                        ClusterMapScanProgress.Value = 0.0;
                        ClusterMapScanProgress.ToolTip = null;

                        if (object.ReferenceEquals(null, ActiveVolumeData))
                        {
                            // With no active volume there is no status to report, so the status
                            // line is cleared.
                            ClusterMapScanStatus.Text = string.Empty;
                        }
                        else
                        {
                            // The pending volume is finished here only if it is the active one.
                            // The backing field is set rather than the property, so this setter
                            // does not run again, and clearing m_PendingActiveVolumeData means
                            // this happens only once.
                            if (object.ReferenceEquals(ActiveVolumeData, m_PendingActiveVolumeData))
                            {
                                /// The pending volume data item was not set since the volume scan was in progress.
                                /// Normally we would have to wait until the next refresh to make this happen.
                                /// We know the volume scan has stopped, so we can do it here.
                                m_PendingActiveVolumeData.IsActive = true;
                                m_VolumeScanActive = true;
                                m_PendingActiveVolumeData = null;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Set to the currently active file volume data display item.
        /// </summary>
        internal FileVolumeData ActiveVolumeData
        {
            get
            {
                // The value is kept in the static FileVolumeData.ActiveVolumeData, so every
                // MainWindow instance shares it.
                return FileVolumeData.ActiveVolumeData;
            }
            set
            {
                lock (ObjLock)
                {
                    FileVolumeData previousData = FileVolumeData.ActiveVolumeData;

                    // A change is detected only when exactly one of the old and new values is
                    // null, or when both are set with different DriveInfo.Name values. For
                    // example, going from "C:\" to "D:\" rebuilds everything, while assigning a
                    // new FileVolumeData for "C:\" while "C:\" is active only refreshes the title
                    // and columns at the end.
                    if ((object.ReferenceEquals(null, value) && !object.ReferenceEquals(null, previousData)) ||
                        (object.ReferenceEquals(null, previousData) && !object.ReferenceEquals(null, value)) ||
                        (!object.ReferenceEquals(null, value) && !object.ReferenceEquals(null, previousData) &&
                            previousData.DriveInfo.Name != value.DriveInfo.Name))
                    {
                        if (!object.ReferenceEquals(null, previousData))
                        {
                            // The outgoing volume is marked inactive before the static value is
                            // replaced.
                            previousData.IsActive = false;
                        }

                        // From here on, previousData holds the new value, not the old one, so
                        // every later test of previousData is about the volume being activated.
                        FileVolumeData.ActiveVolumeData = previousData = value;

                        if (!object.ReferenceEquals(null, m_ActiveVolumeTreeView))
                        {
                            /// Remove additional refresh cursor if it was added.
                            FSUtil.DecMouseOverride(m_ActiveVolumeTreeViewRefreshCursorID);
                            // The ID is zeroed after being passed to FSUtil.DecMouseOverride, so
                            // the stored value no longer names that override.
                            m_ActiveVolumeTreeViewRefreshCursorID = 0;

                            /// Force event handlers to be unregistered and tree model data
                            /// to close its link with the back-end model.
                            m_ActiveVolumeTreeView.SelectedItemRefreshComplete -= ActiveVolumeTreeView_SelectedItemRefreshComplete;
                            // Handlers are removed before Dispose, so events raised by the old
                            // tree view no longer reach this window.
                            m_ActiveVolumeTreeView.ProcessorCreated -= ActiveVolumeTreeView_ProcessorCreated;
                            m_ActiveVolumeTreeView.SelectedItemChanged -= ActiveVolumeTreeView_SelectedItemChanged;
                            m_ActiveVolumeTreeView.ItemExpanded -= ActiveVolumeTreeView_ItemExpanded;

                            m_ActiveVolumeTreeView.Dispose();
                        }

                        // Both flags are reset on every real switch, before any new tree view
                        // exists.
                        IsVolumeSizeProcessorActive = false;
                        AreExpandersActive = false;

                        if (object.ReferenceEquals(null, previousData))
                        {
                            // With no volume, the selected path is cleared and the tree view
                            // reference is dropped. SelectedItemChanged then ignores every sender,
                            // because none can match null.
                            UpdatedSelectedPath(null);
                            m_ActiveVolumeTreeView = null;
                            WorkMode = WorkAreaMode.None;

                            VolumeListInfoCollapsePanelButton.Visibility = System.Windows.Visibility.Collapsed;
                            VolumeListInfoCollapsePanelButton.IsEnabled = false;

                            // The full volume list grid is shown and the small grid hidden when
                            // nothing is active.
                            VolumeListSmallGrid.Visibility = System.Windows.Visibility.Collapsed;
                            VolumeListMainGrid.Visibility = System.Windows.Visibility.Visible;
                        }
                        else
                        {
                            // The collapse panel button is shown and enabled only when the app
                            // feature is supported; otherwise it is hidden and disabled.
                            if (link.FileSLink.AppFeatureSupported(link.AppFeature.VolumeInfoCollapsePanel))
                            {
                                VolumeListInfoCollapsePanelButton.Visibility = System.Windows.Visibility.Visible;
                                VolumeListInfoCollapsePanelButton.IsEnabled = true;
                            }
                            else
                            {
                                VolumeListInfoCollapsePanelButton.Visibility = System.Windows.Visibility.Collapsed;
                                VolumeListInfoCollapsePanelButton.IsEnabled = false;
                            }

                            // Builds a new folder tree view for the new volume inside
                            // TreeViewContainer, from the volume link and a folder item source for
                            // its drive.
                            m_ActiveVolumeTreeView = new ItemListTreeView(
                                                                 previousData.VolumeLink,
                                                                 TreeViewContainer,
                                                                 FSObjFactory.GetItemListSource(FSObjType.Folders,
                                                                 previousData.DriveInfo),
                                                                 new FSObjTypeDesc("Folders", "Files and Folders",
                                                                 FSObjType.Folders, true));

                            // Handlers are attached right after construction, and the same four
                            // are removed when the next volume replaces this one.
                            m_ActiveVolumeTreeView.SelectedItemRefreshComplete += ActiveVolumeTreeView_SelectedItemRefreshComplete;
                            m_ActiveVolumeTreeView.ProcessorCreated += ActiveVolumeTreeView_ProcessorCreated;
                            m_ActiveVolumeTreeView.SelectedItemChanged += ActiveVolumeTreeView_SelectedItemChanged;
                            m_ActiveVolumeTreeView.ItemExpanded += ActiveVolumeTreeView_ItemExpanded;

                            VolumeFolderTreeRefreshButton.IsEnabled = true;
                        }

                        // This runs for both outcomes, after m_ActiveVolumeTreeView has been
                        // replaced or cleared.
                        UpdateSelectedVolumeWorkGrid();

                        if (object.ReferenceEquals(null, previousData))
                        {
                            VolumeScanRefreshButton.IsEnabled = false;
                            // The setter takes the same lock object this code already holds. A C#
                            // lock is reentrant on the same thread, so the call doesn't block.
                            // Because ActiveVolumeData is now null, that setter also clears the
                            // scan status text.
                            VolumeScanActive = false;

                            VolumeNameLabel.Visibility = System.Windows.Visibility.Collapsed;
                            VolumeSummaryNameLabel.Visibility = System.Windows.Visibility.Collapsed;
                            VolumeDeviceNameText.Visibility = System.Windows.Visibility.Collapsed;
                            VolumeSummaryDeviceNameText.Visibility = System.Windows.Visibility.Collapsed;
                            VolumeSummaryUsedText.Visibility = System.Windows.Visibility.Collapsed;
                            VolumeNameText.Visibility = System.Windows.Visibility.Collapsed;
                            VolumeSummaryNameText.Visibility = System.Windows.Visibility.Collapsed;
                            SerialNumberLabel.Visibility = System.Windows.Visibility.Collapsed;
                            SerialNumberText.Visibility = System.Windows.Visibility.Collapsed;
                            SectorSizeLabel.Visibility = System.Windows.Visibility.Collapsed;
                            SectorSizeText.Visibility = System.Windows.Visibility.Collapsed;
                            ClusterSizeLabel.Visibility = System.Windows.Visibility.Collapsed;
                            ClusterSizeText.Visibility = System.Windows.Visibility.Collapsed;
                            ClusterCountLabel.Visibility = System.Windows.Visibility.Collapsed;
                            CluserCountText.Visibility = System.Windows.Visibility.Collapsed;
                            FreeClusterLabel.Visibility = System.Windows.Visibility.Collapsed;
                            FreeClustersText.Visibility = System.Windows.Visibility.Collapsed;
                            VolumeAttributesPanel.Visibility = System.Windows.Visibility.Collapsed;
                            VolumeScanRefreshButton.IsEnabled = false;

                            // ClusterDataLock returns the lock already held, so this nested lock
                            // doesn't block. Other threads that take it see the three cluster
                            // arrays cleared together.
                            lock (ClusterDataLock)
                            {
                                m_ClusterGroupCounts = null;
                                m_ClusterDistribution = null;
                                m_ClusterMapDrawLengths = null;
                            }

                            // The timer is stopped before its reference is dropped, so it raises
                            // no more ticks for the old volume.
                            if (!object.ReferenceEquals(null, m_MapUpdateTimer))
                            {
                                /// Turn off the map update timer until volume data is loaded.
                                m_MapUpdateTimer.Stop();
                                m_MapUpdateTimer = null;
                            }

                            // The image update flag is cleared and the map source removed, so no
                            // map from the previous volume stays on screen.
                            m_UpdateClusterMapImage = false;
                            ClusterMapImage.Source = null;
                        }
                        else
                        {
                            /// Ensure displayed information is reset when a valid volume is mounted.
                            SelectVolumeErrorText.Text = string.Empty;
                            // Any earlier volume error message is removed before the new volume's
                            // details are filled in.
                            SelectVolumeErrorText.Visibility = System.Windows.Visibility.Collapsed;

                            // The new volume is marked active before the scan flag is set.
                            previousData.IsActive = true;

                            // Pending is cleared first. Setting VolumeScanActive to true runs none
                            // of the setter's false-branch logic, so the pending path isn't taken
                            // here.
                            m_PendingActiveVolumeData = null;
                            VolumeScanActive = true;

                            VolumeNameText.Text = VolumeSummaryNameText.Text = previousData.DisplayVolumeName;
                            // "X16" prints 16 uppercase hexadecimal digits padded with zeros; for
                            // example, 0x1A2B is shown as 0000000000001A2B.
                            SerialNumberText.Text = previousData.SerialNumber.ToString("X16");
                            VolumeAttributesList.Text = previousData.VolumeFlagNameSet;

                            // Sizes are filled in before SetupVolumeClusterMap runs at the end of
                            // this branch.
                            SetVolumeSizes();

                            string deviceName = FSUtil.GetTrimmedDeviceVolumeName(previousData.VolumeDeviceName);

                            // A null or empty trimmed device name clears the device name texts and
                            // the used text, and collapses them. Otherwise the same name goes into
                            // both device name fields.
                            if (string.IsNullOrEmpty(deviceName))
                            {
                                VolumeDeviceNameText.Text =
                                    VolumeSummaryDeviceNameText.Text =
                                    VolumeSummaryUsedText.Text =
                                    string.Empty;

                                VolumeDeviceNameText.Visibility =
                                    VolumeSummaryUsedText.Visibility =
                                    VolumeSummaryDeviceNameText.Visibility = System.Windows.Visibility.Collapsed;
                            }
                            else
                            {
                                VolumeDeviceNameText.Text = VolumeSummaryDeviceNameText.Text = deviceName;

                                VolumeDeviceNameText.Visibility =
                                    VolumeSummaryDeviceNameText.Visibility = System.Windows.Visibility.Visible;
                            }

                            // Every label and text hidden in the no-volume branch above is made
                            // visible again here.
                            VolumeNameLabel.Visibility = System.Windows.Visibility.Visible;
                            VolumeSummaryNameLabel.Visibility = System.Windows.Visibility.Visible;
                            VolumeNameText.Visibility = System.Windows.Visibility.Visible;
                            VolumeSummaryNameText.Visibility = System.Windows.Visibility.Visible;
                            SerialNumberLabel.Visibility = System.Windows.Visibility.Visible;
                            SerialNumberText.Visibility = System.Windows.Visibility.Visible;
                            SectorSizeLabel.Visibility = System.Windows.Visibility.Visible;
                            SectorSizeText.Visibility = System.Windows.Visibility.Visible;
                            ClusterSizeLabel.Visibility = System.Windows.Visibility.Visible;
                            ClusterSizeText.Visibility = System.Windows.Visibility.Visible;
                            ClusterCountLabel.Visibility = System.Windows.Visibility.Visible;
                            CluserCountText.Visibility = System.Windows.Visibility.Visible;
                            FreeClusterLabel.Visibility = System.Windows.Visibility.Visible;
                            FreeClustersText.Visibility = System.Windows.Visibility.Visible;
                            VolumeAttributesPanel.Visibility = System.Windows.Visibility.Visible;

                            // ActiveVolumeData reads the static value just assigned, so these flag
                            // tests apply to the new volume.
                            if (ActiveVolumeData.FileSystemFlagSet(link.FileSystemFlags.FILE_SUPPORTS_OBJECT_IDS))
                            {
                                FileObjIDLabel.Visibility = System.Windows.Visibility.Visible;
                                FileObjIDText.Visibility = System.Windows.Visibility.Visible;
                            }
                            else
                            {
                                FileObjIDLabel.Visibility = System.Windows.Visibility.Collapsed;
                                FileObjIDText.Visibility = System.Windows.Visibility.Collapsed;
                            }

                            // Security controls appear only for volumes with persistent ACLs. The
                            // feature checks then choose between an ID button and plain text, and
                            // decide whether integrity details show. Without the flag, all five
                            // controls are collapsed.
                            if (ActiveVolumeData.FileSystemFlagSet(link.FileSystemFlags.FILE_PERSISTENT_ACLS))
                            {
                                SecurityIDLabel.Visibility = System.Windows.Visibility.Visible;

                                if (link.FileSLink.AppFeatureSupported(link.AppFeature.SecurityAcl))
                                {
                                    SecurityIDButton.Visibility = System.Windows.Visibility.Visible;
                                    SecurityIDText.Visibility = System.Windows.Visibility.Collapsed;
                                }
                                else
                                {
                                    SecurityIDText.Visibility = System.Windows.Visibility.Visible;
                                    SecurityIDButton.Visibility = System.Windows.Visibility.Collapsed;
                                }

                                if (link.FileSLink.AppFeatureSupported(link.AppFeature.FileIntegrity))
                                {
                                    SecurityIntegrityLabel.Visibility = System.Windows.Visibility.Visible;
                                    SecurityIntegrityText.Visibility = System.Windows.Visibility.Visible;
                                }
                                else
                                {
                                    SecurityIntegrityLabel.Visibility = System.Windows.Visibility.Collapsed;
                                    SecurityIntegrityText.Visibility = System.Windows.Visibility.Collapsed;
                                }
                            }
                            else
                            {
                                SecurityIDLabel.Visibility = System.Windows.Visibility.Collapsed;
                                SecurityIDText.Visibility = System.Windows.Visibility.Collapsed;
                                SecurityIDButton.Visibility = System.Windows.Visibility.Collapsed;
                                SecurityIntegrityLabel.Visibility = System.Windows.Visibility.Collapsed;
                                SecurityIntegrityText.Visibility = System.Windows.Visibility.Collapsed;
                            }

                            // These item detail controls are collapsed on every switch to a
                            // volume, whatever the volume's flags.
                            AddFileObjIDButton.Visibility = System.Windows.Visibility.Collapsed;

                            FileObjIDLabelPanel.Visibility = System.Windows.Visibility.Collapsed;
                            ItemDetailLinkNotice.Visibility = System.Windows.Visibility.Collapsed;
                            ItemDetailLinks.Visibility = System.Windows.Visibility.Collapsed;
                            FileLinkLablePanel.Visibility = System.Windows.Visibility.Collapsed;
                            ReparseNameDrop.Visibility = System.Windows.Visibility.Collapsed;
                            ReparseNameText.Visibility = System.Windows.Visibility.Collapsed;
                            ReparseNamesLabelPanel.Visibility = System.Windows.Visibility.Collapsed;
                            ItemDetailStreams.Visibility = System.Windows.Visibility.Collapsed;
                            ItemDetailStreamsNotice.Visibility = System.Windows.Visibility.Collapsed;

                            // The stream names label follows the volume's named-streams flag
                            // alone.
                            if (ActiveVolumeData.FileSystemFlagSet(link.FileSystemFlags.FILE_NAMED_STREAMS))
                            {
                                StreamNamesLabel.Visibility = System.Windows.Visibility.Visible;
                            }
                            else
                            {
                                StreamNamesLabel.Visibility = System.Windows.Visibility.Collapsed;
                            }

                            // Quota controls need both the app feature and the volume quota flag;
                            // if either is missing, all six labels and texts are collapsed.
                            if (link.FileSLink.AppFeatureSupported(link.AppFeature.VolumeQuotaAnalysis) &&
                                ActiveVolumeData.FileSystemFlagSet(link.FileSystemFlags.FILE_VOLUME_QUOTAS))
                            {
                                QuotaIDLabel.Visibility = QuotaChgLabel.Visibility = QuotaRatioLabel.Visibility = System.Windows.Visibility.Visible;

                                QuotaIDText.Visibility = QuotaChgText.Visibility = QuotaRatioText.Visibility = System.Windows.Visibility.Visible;
                            }
                            else
                            {
                                QuotaIDLabel.Visibility = QuotaChgLabel.Visibility = QuotaRatioLabel.Visibility = System.Windows.Visibility.Collapsed;

                                QuotaIDText.Visibility = QuotaChgText.Visibility = QuotaRatioText.Visibility = System.Windows.Visibility.Collapsed;
                            }

                            // The cluster map is set up last, once the sizes, flags and scan state
                            // are in place.
                            SetupVolumeClusterMap();
                        }
                    }
                }

                // These two calls run on every assignment, still inside the lock, even when the
                // drive did not change.
                SetWindowTitle();

                /// Ensure columns reflect the current options.
                UpdateLicenseEnabledColumns();
            }
        }
        #endregion
        #region Private Event Handlers
        private void ActiveVolumeTreeView_ItemExpanded(object sender, ItemListView.ItemExpandChangedEventArgs args)
        {
            // The last entry of the selected path is the selected item; an empty path gives null.
            System.Collections.Generic.List<ItemListData> selPath = args.SelectedPath;
            ItemListData selItem = selPath.Count > 0 ? selPath[selPath.Count - 1] : null;
            // The cast yields null for items that are not DiskFolder, so only folders go on to the
            // next check.
            DiskFolder selFolder = object.ReferenceEquals(null, selItem) ? null : selItem as DiskFolder;

            // The message is shown only for folders whose data processor is registered.
            if (!object.ReferenceEquals(null, selFolder) && selFolder.DataProcessorRegistered)
            {
                // BeginInvoke queues the callback on the window's dispatcher and returns at once,
                // so the callback runs later on the UI thread. The ThreadStart cast gives the
                // lambda the delegate type that BeginInvoke needs.
                this.Dispatcher.BeginInvoke((System.Threading.ThreadStart)(() =>
                {
                    /// Show the expanded item count.
                    CallbackExpandingHighlightedSubfolderMessage();
                }));
            }
        }
        private void ActiveVolumeTreeView_SelectedItemChanged(object sender, ItemListView.ItemSelectionChangedEventArgs args)
        {
            ItemListTreeView treeView = sender as ItemListTreeView;

            // Senders that are not an ItemListTreeView are ignored.
            if (object.ReferenceEquals(null, treeView))
            {
                return;
            }

            // Events from a tree view other than the current one, such as one already replaced by
            // the ActiveVolumeData setter, are ignored.
            if (!object.ReferenceEquals(m_ActiveVolumeTreeView, treeView))
            {
                return;
            }

            // The path from the event, which may be empty, is passed through unchanged.
            UpdatedSelectedPath(args.SelectedPath);
        }
        #endregion
    }
}
