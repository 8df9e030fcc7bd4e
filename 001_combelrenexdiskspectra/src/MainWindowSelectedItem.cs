using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using com.belrenex.diskspectra.data;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// The selected volume, folder contents loading, the selected item's detail and the status line.
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Selected Volume
        /// <summary>
        /// Selecting another volume loads its data; selecting the volume again loads it only when
        /// no volume is active and none is loading, as after a failed load.
        /// </summary>
        private string SelectedVolumeName
        {
            get { return m_SelectedVolumeName; }
            set
            {
                if ((value == m_SelectedVolumeName) && (!ReferenceEquals(null, ActiveVolumeData) || !ReferenceEquals(null, m_VolumeDataLoadWorker)))
                {
                    return;
                }
                m_SelectedVolumeName = value;
                LoadSelectedVolumeData(value);
                // The rows are built again so that the selected one is drawn bold and highlighted,
                // and the work grid shows the load in progress.
                m_NewVolumeList = true;
                UpdateVolumeInfoDisplay();
            }
        }
        #endregion

        #region Status Line
        /// <summary>
        /// Keeps one message of each type; the status line shows the one that sorts first.
        /// </summary>
        internal void SetStatusText(StatusMsgType MsgType, string Message)
        {
            m_MessageList.RemoveAll(Msg => Msg.MsgType == MsgType);
            m_MessageList.Add(new StatusMsg(MsgType, Message));
            DisplayStatusText();
        }

        internal void ClearStatusText(StatusMsgType MsgType)
        {
            m_MessageList.RemoveAll(Msg => Msg.MsgType == MsgType);
            DisplayStatusText();
        }

        /// <summary>
        /// Only the messages of the current work area are shown: the free space ones in free space
        /// work, the item ones in any other.
        /// </summary>
        private void DisplayStatusText()
        {
            m_MessageList.Sort();
            bool FreeSpaceWork = (WorkMode == WorkAreaMode.FreeSpace);
            StatusMsg ShowMsg = m_MessageList.Find(Msg =>
                ((Msg.MsgType == StatusMsgType.FreeSpaceCurrent) || (Msg.MsgType == StatusMsgType.FreeSpaceOperation)) == FreeSpaceWork);
            OutputStatus.Text = ReferenceEquals(null, ShowMsg) ? string.Empty : ShowMsg.Message;
        }
        #endregion

        #region Folder Contents
        /// <summary>
        /// Fills the folder contents list of the selected folder, or with Refresh set reads it
        /// again; the refresh display runs until the list reports it is updated.
        /// </summary>
        private void LoadFolderContentsWindow(bool Refresh)
        {
            FolderContentFSDisplayList LoadList = FolderContentsDataList;
            if (ReferenceEquals(null, LoadList) || ReferenceEquals(null, SelectedFolder))
            {
                return;
            }
            FolderListLoadErrorText.Visibility = Visibility.Hidden;
            SetStatusText(StatusMsgType.ItemFolderOperation,
                          string.Format("Collecting contents of {0}...", SelectedFolder.DirInfo.FullName));
            RefreshingDirData = true;
            // A folder that does not show its child items lists only itself.
            if (Refresh)
            {
                LoadList.RefreshList(!SelectedFolder.DisplayChildItems);
            }
            else
            {
                LoadList.FillList(!SelectedFolder.DisplayChildItems);
            }
            CheckVolumeOperations();
        }

        /// <summary>
        /// Puts the selected folder's own contents back in the list after a fragment search.
        /// </summary>
        private void ResetFolderContentsWindow()
        {
            FolderContentFSDisplayList ResetList = FolderContentsDataList;
            if (ReferenceEquals(null, ResetList) || ReferenceEquals(null, SelectedFolder))
            {
                return;
            }
            DirItemsLabel.Text = SelectedFolder.DirInfo.FullName;
            ResetList.FillFragmentValueList(null, false, 0, 0, FragmentSearchSubMode.Disable, 0, true);
            // A list that is filled again shows the refresh display until it reports it is updated.
            RefreshingDirData = !ResetList.Updated;
        }

        /// <summary>
        /// Called by the folder contents list when reading the folder fails.
        /// </summary>
        internal void SelectedFolderError(FolderContentFSDisplayList ErrorList, Exception Error)
        {
            // An error of a list that is no longer on display is of no interest.
            if (!ReferenceEquals(ErrorList, FolderContentsDataList))
            {
                return;
            }
            RefreshingDirData = false;
            FolderListLoadErrorText.Text = string.Format("Error loading folder contents{0}{1}", Environment.NewLine, Error.Message);
            FolderListLoadErrorText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Fragment search works on the listed folder, in item detail work, while no volume
        /// operation runs.
        /// </summary>
        private void SetFragmentSearchEnable()
        {
            FragmentSearchToggle.IsEnabled = FileSLink.AppFeatureSupported(AppFeature.FragmentSearch)
                && ((WorkMode == WorkAreaMode.ItemDetail) || (WorkMode == WorkAreaMode.FragmentSearch))
                && !ReferenceEquals(null, FolderContentsDataList)
                && !VolumeOperationInProgress;
        }
        #endregion

        #region Selected Item
        /// <summary>
        /// Setting an item clears the item detail and starts collecting the new item's detail on a
        /// worker; null leaves the detail empty. Each new object reloads, even for the same path.
        /// </summary>
        private FileSystemInfo SelectedItem
        {
            get { return m_SelectedItem; }
            set
            {
                if (ReferenceEquals(m_SelectedItem, value))
                {
                    return;
                }
                m_SelectedItem = value;
                if (!ReferenceEquals(null, m_SelectedItemDetailCollector))
                {
                    // The completion of a superseded collector is ignored.
                    m_SelectedItemDetailCollector.CancelAsync();
                    m_SelectedItemDetailCollector = null;
                }
                m_SelectItemLayoutError = false;
                ResetSelectedItemDisplay();
                if (ReferenceEquals(null, m_SelectedItem) || ReferenceEquals(null, ActiveVolumeData))
                {
                    RefreshingSelectedItemData = false;
                    CheckVolumeOperations();
                    return;
                }
                ItemDetailLoadWaitText.Visibility = Visibility.Visible;
                SelectedDataItemButtonHot = false;
                RefreshingSelectedItemData = true;
                m_SelectedItemDetailCollector = new BackgroundWorker();
                m_SelectedItemDetailCollector.WorkerReportsProgress = true;
                m_SelectedItemDetailCollector.WorkerSupportsCancellation = true;
                m_SelectedItemDetailCollector.DoWork += SelectedItemDetailCollector_DoWork;
                m_SelectedItemDetailCollector.ProgressChanged += SelectedItemDetailCollector_ProgressChanged;
                m_SelectedItemDetailCollector.RunWorkerCompleted += SelectedItemDetailCollector_RunWorkerCompleted;
                m_SelectedItemDetailCollector.RunWorkerAsync(
                    new DetailItemCollectInfo(m_SelectedItem, ActiveVolumeData, m_ClusterMapClustersPerGroup));
                CheckVolumeOperations();
            }
        }

        /// <summary>
        /// Reads the item's detail; the cluster map marks are handed on first, then the attribute
        /// map.
        /// </summary>
        private void SelectedItemDetailCollector_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker Collector = (BackgroundWorker)sender;
            DetailItemCollectInfo CollectInfo = (DetailItemCollectInfo)e.Argument;
            FileObjDetail ItemDetail = CollectInfo.VolumeInfo.GetFileObjDetail(CollectInfo.FileInfo);
            Collector.ReportProgress((int)DetailItemCollectState.SetItemClusterGroupList,
                                     GetFileDetailClusterGroups(ItemDetail, CollectInfo.VolumeClustersPerGroup));
            if (Collector.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            Collector.ReportProgress((int)DetailItemCollectState.SetAttrMap, new FileAttrContents(ItemDetail));
        }

        private void SelectedItemDetailCollector_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, m_SelectedItemDetailCollector))
            {
                return;
            }
            switch ((DetailItemCollectState)e.ProgressPercentage)
            {
                case DetailItemCollectState.SetItemClusterGroupList:
                    SelectedItemClusterGroups = e.UserState as HashSet<int>;
                    break;

                case DetailItemCollectState.SetAttrMap:
                    FileAttrInfo = e.UserState as FileAttrContents;
                    break;
            }
        }

        private void SelectedItemDetailCollector_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!ReferenceEquals(sender, m_SelectedItemDetailCollector))
            {
                return;
            }
            m_SelectedItemDetailCollector = null;
            ItemDetailLoadWaitText.Visibility = Visibility.Collapsed;
            if (!ReferenceEquals(null, e.Error))
            {
                ItemDetailLoadErrorText.Text = string.Format("Error loading item detail{0}{1}", Environment.NewLine, e.Error.Message);
                ItemDetailLoadErrorText.Visibility = Visibility.Visible;
            }
            else if (!e.Cancelled && !ReferenceEquals(null, FileAttrInfo))
            {
                SetSelectedItemDetail();
                SetItemDetailLayout();
                ItemDetailInfoViewer.Visibility = Visibility.Visible;
            }
            CheckVolumeOperations();
            // Ending the refresh runs any reload action that waited for the item.
            RefreshingSelectedItemData = false;
        }

        /// <summary>
        /// Fills the item detail fields that the attribute contents (FileAttrInfo) do not fill.
        /// </summary>
        private void SetSelectedItemDetail()
        {
            FileObjDetail ItemDetail = FileAttrInfo.ObjDetail;
            FolderContentFSDisplayItem ListItem = FolderContentsList.SelectedItem as FolderContentFSDisplayItem;
            DetailItemTypeImage.Source = ReferenceEquals(null, ListItem) ? null : ListItem.TypeImage;
            DetailItemLabel.Text = SelectedItem.FullName;
            DetailItemAttrsLabel.Text = FSUtil.GetFSAttrs(SelectedItem, false);
            UpdateSelectedItemTimes();

            OwnerIDText.Text = ItemDetail.OwnerName;
            SecurityIDText.Text = string.Format("{0:N0}", ItemDetail.SecurityID);
            SecurityIDButton.Content = SecurityIDText.Text;
            SecurityIntegrityText.Text = ItemDetail.SecurityIntegrity.HasValue
                ? FSUtil.GetIntegrityString(ItemDetail.SecurityIntegrity.Value, ItemDetail.SecurityIntegrityPolicy ?? 0)
                : "<default>";

            FileObjIDText.Text = (ItemDetail.FileObjID == Guid.Empty) ? "<not set>" : ItemDetail.FileObjID.ToString();
            FileObjIDLabelPanel.Visibility = ActiveVolumeData.FileSystemFlagSet(FileSystemFlags.FILE_SUPPORTS_OBJECT_IDS)
                ? Visibility.Visible : Visibility.Collapsed;

            // The item's other names; its own name is left out.
            List<string> LinkNames = ((ItemDetail.LinkCount > 1) && ActiveVolumeData.FileSystemFlagSet(FileSystemFlags.FILE_SUPPORTS_HARD_LINKS))
                ? ActiveVolumeData.GetFileDetailLinkNames(ItemDetail, SelectedItem.FullName) : new List<string>();
            foreach (string LinkName in LinkNames)
            {
                ItemDetailHardLinkNameList.Items.Add(LinkName);
            }
            ItemDetailLinks.Header = string.Format("{0:N0} Link{1}", LinkNames.Count, (LinkNames.Count == 1) ? string.Empty : "s");
            ItemDetailLinks.Visibility = (LinkNames.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            ItemDetailLinkNotice.Text = "<none>";
            ItemDetailLinkNotice.Visibility = (LinkNames.Count > 0) ? Visibility.Collapsed : Visibility.Visible;
            FileLinkLablePanel.Visibility = ItemDetail.SupportsHardLinks ? Visibility.Visible : Visibility.Collapsed;

            // One reparse name shows as text, several in the drop list, in volume display form.
            string[] ReparseNames = ReferenceEquals(null, ItemDetail.ReparseNames) ? new string[0] : ItemDetail.ReparseNames;
            foreach (string ReparseName in ReparseNames)
            {
                ReparseNameList.Items.Add(FSUtil.FormatVolumeDisplay(ReparseName));
            }
            ReparseNameText.Text = (ReparseNames.Length == 1) ? FSUtil.FormatVolumeDisplay(ReparseNames[0]) : string.Empty;
            ReparseNameText.Visibility = (ReparseNames.Length == 1) ? Visibility.Visible : Visibility.Collapsed;
            ReparseNameDrop.Header = string.Format("{0:N0} Names", ReparseNames.Length);
            ReparseNameDrop.Visibility = (ReparseNames.Length > 1) ? Visibility.Visible : Visibility.Collapsed;
            switch (ItemDetail.ParseType)
            {
                case ReparseType.MountPoint:
                    ReparseNamesLabel.Content = "Mount Point";
                    break;

                case ReparseType.SymbolicLink:
                    ReparseNamesLabel.Content = (SelectedItem is FileInfo) ? "Symbolic Link To" : "Junction To";
                    break;

                default:
                    ReparseNamesLabel.Content = "Soft Links";
                    break;
            }
            ReparseNamesLabelPanel.Visibility = ActiveVolumeData.FileSystemFlagSet(FileSystemFlags.FILE_SUPPORTS_REPARSE_POINTS)
                ? Visibility.Visible : Visibility.Collapsed;

            ItemDetailHardLinkNameList_ShowDeleteButton();
            ItemDetailStreamNameList_ShowDeleteButton();
            ReparseNameList_ShowDeleteButton();
            ShowObjectIDAddButton();
        }

        /// <summary>
        /// Shows the item's times with how long ago each was, and times the next update for when
        /// the finest of those texts changes.
        /// </summary>
        private void UpdateSelectedItemTimes()
        {
            if (ReferenceEquals(null, SelectedItem))
            {
                return;
            }
            DateTime Now = DateTime.Now;
            TimeSpan CreateGranularity, WriteGranularity, AccessGranularity;
            CreateTimeText.Text = SelectedItem.CreationTime.ToString();
            CreateTimeSpanText.Text = string.Format("[{0}]", FSUtil.TimeAgoString(SelectedItem.CreationTime, Now, "ago", "from now", out CreateGranularity));
            WriteTimeText.Text = SelectedItem.LastWriteTime.ToString();
            WriteTimeSpanText.Text = string.Format("[{0}]", FSUtil.TimeAgoString(SelectedItem.LastWriteTime, Now, "ago", "from now", out WriteGranularity));
            AccessTimeText.Text = SelectedItem.LastAccessTime.ToString();
            AccessTimeSpanText.Text = string.Format("[{0}]", FSUtil.TimeAgoString(SelectedItem.LastAccessTime, Now, "ago", "from now", out AccessGranularity));
            if (ReferenceEquals(null, m_UpdateSelectedTimesTimer))
            {
                m_UpdateSelectedTimesTimer = new DispatcherTimer();
                m_UpdateSelectedTimesTimer.Tick += (sender, e) => UpdateSelectedItemTimes();
            }
            // A timer waits at most a day (its limit is under 25 days; a granularity can be a year).
            m_UpdateSelectedTimesTimer.Interval = new TimeSpan(Math.Min(TimeSpan.TicksPerDay,
                Math.Min(CreateGranularity.Ticks, Math.Min(WriteGranularity.Ticks, AccessGranularity.Ticks))));
            m_UpdateSelectedTimesTimer.Start();
        }

        /// <summary>
        /// Empties the item detail, the item's marks on the cluster map and its layout, as when no
        /// item is selected.
        /// </summary>
        private void ResetSelectedItemDisplay()
        {
            if (!ReferenceEquals(null, m_UpdateSelectedTimesTimer))
            {
                m_UpdateSelectedTimesTimer.Stop();
            }
            FileAttrInfo = null;
            SetItemDetailSizes();
            DataStreams = null;
            FileRecordIDsList.Items.Clear();
            ItemDetailHardLinkNameList.Items.Clear();
            ReparseNameList.Items.Clear();
            DetailItemTypeImage.Source = null;
            SecurityIDButton.Content = null;
            DetailItemLabel.Text = DetailItemAttrsLabel.Text = string.Empty;
            CreateTimeText.Text = CreateTimeSpanText.Text = WriteTimeText.Text = WriteTimeSpanText.Text = string.Empty;
            AccessTimeText.Text = AccessTimeSpanText.Text = string.Empty;
            OwnerIDText.Text = SecurityIDText.Text = SecurityIntegrityText.Text = FileObjIDText.Text = string.Empty;
            FragmentCountText.Text = FragmentIndexText.Text = ReparseNameText.Text = string.Empty;
            FragmentCountLabelPanel.Visibility = FragmentCountLabel.Visibility = Visibility.Hidden;
            AddFileObjIDButton.Visibility = FileObjIDLabelPanel.Visibility = FileLinkLablePanel.Visibility = Visibility.Collapsed;
            ItemDetailLinkNotice.Visibility = ItemDetailLinks.Visibility = Visibility.Collapsed;
            ReparseNameDrop.Visibility = ReparseNameText.Visibility = ReparseNamesLabelPanel.Visibility = Visibility.Collapsed;
            ItemDetailStreams.Visibility = ItemDetailStreamsNotice.Visibility = Visibility.Collapsed;
            ItemDetailLoadWaitText.Visibility = ItemDetailLoadErrorText.Visibility = Visibility.Collapsed;
            ItemDetailInfoViewer.Visibility = Visibility.Collapsed;
            ItemDetailContentsLayoutGrid.Children.Clear();
            ItemDetailContentsLayoutGrid.RowDefinitions.Clear();
            ItemDetailRecordContentsLayoutGrid.Children.Clear();
            ItemDetailRecordContentsLayoutGrid.RowDefinitions.Clear();
            ItemDetailContentsErrorText.Visibility = Visibility.Collapsed;
            ClearClusterLayoutHighlights();
            SelectedItemClusterGroups = null;
            HighlightedItemClusterGroups = null;
        }

        /// <summary>
        /// Runs the step a reload was asked for once the reloaded item is on display, and then
        /// forgets it.
        /// </summary>
        private void PerformReloadItemAction()
        {
            ReloadCurrentItemAction Action = m_CurrentReloadItemAction;
            m_CurrentReloadItemAction = ReloadCurrentItemAction.None;
            switch (Action)
            {
                case ReloadCurrentItemAction.ExpandHardLinks:
                    ItemDetailLinks.IsExpanded = true;
                    break;

                case ReloadCurrentItemAction.ExpandDataStreams:
                    ItemDetailStreams.IsExpanded = true;
                    break;
            }
        }

        /// <summary>
        /// Draws a locate arrow under the cluster map for each group of the selected item's
        /// clusters, from the latest pending set; null or empty clears them.
        /// </summary>
        private void AssignNewSelectedItemClusterGroups()
        {
            HashSet<int> ClusterGroups = m_PendingSelectedItemClusterValues;
            ClusterLocateCanvas.Children.Clear();
            if (ReferenceEquals(null, ClusterGroups))
            {
                return;
            }
            Style ClusterLocateArrowStyle = FindResource("ClusterHighlightLocateArrowStyle") as Style;
            foreach (int Group in ClusterGroups)
            {
                System.Windows.Shapes.Path LocateIndicator = new System.Windows.Shapes.Path();
                LocateIndicator.Style = ClusterLocateArrowStyle;
                Canvas.SetLeft(LocateIndicator, (Group - (LocateIndicator.Width / 2)) + 4);
                ClusterLocateCanvas.Children.Add(LocateIndicator);
            }
        }
        #endregion

        #region Item Attribute Contents
        /// <summary>
        /// Adds one attribute to the item detail contents: resident data as a line of text, any
        /// other attribute as an expander whose list shows its cluster ranges.
        /// </summary>
        private void DisplayAttrContentInstance(FileAttributeInfo AttrInfo, bool ResidentData)
        {
            Border ContentBorder = new Border();
            ContentBorder.Tag = AttrInfo;
            if (ResidentData)
            {
                ContentBorder.Child = new TextBlock() { Text = ItemDetailAttrResidentDataText(AttrInfo) };
            }
            else
            {
                GridView RangeColumns = new GridView();
                RangeColumns.Columns.Add(new GridViewColumn() { Header = "Clusters", DisplayMemberBinding = new Binding("RangeText") });
                RangeColumns.Columns.Add(new GridViewColumn() { Header = "Count", DisplayMemberBinding = new Binding("CountText") });
                RangeColumns.Columns.Add(new GridViewColumn() { Header = "Size", DisplayMemberBinding = new Binding("SizeText") });
                ListView RangeView = new ListView() { View = RangeColumns, ItemsSource = AttrInfo.ClusterRangesDisplayList };
                RangeView.SelectionChanged += (sender, e) => HighlightSelectedClusterRange(RangeView);
                Grid RangeGrid = new Grid();
                RangeGrid.Children.Add(RangeView);
                Expander AttrExpander = new Expander() { Header = ItemDetailAttrHeaderDataText(AttrInfo), Content = RangeGrid };
                AttrExpander.Expanded += (sender, e) =>
                {
                    UpdateAttrExpanders_Expanded(AttrExpander);
                    HighlightSelectedClusterRange(RangeView);
                };
                // Dropping the selection clears the range's marks.
                AttrExpander.Collapsed += (sender, e) => RangeView.SelectedItem = null;
                ContentBorder.Child = AttrExpander;
            }
            ItemDetailContentsGrid.Children.Add(ContentBorder);
        }

        /// <summary>
        /// One item detail expander is open at a time: every other one is collapsed, all of them
        /// for null, which also clears their marks.
        /// </summary>
        private void UpdateAttrExpanders_Expanded(Expander ExpandedItem)
        {
            if (!ReferenceEquals(FileRecordsExpander, ExpandedItem))
            {
                FileRecordsExpander.IsExpanded = false;
            }
            foreach (object ContentElement in ItemDetailContentsGrid.Children)
            {
                Border ContentBorder = ContentElement as Border;
                Expander AttrExpander = ReferenceEquals(null, ContentBorder) ? null : ContentBorder.Child as Expander;
                if (!ReferenceEquals(null, AttrExpander) && !ReferenceEquals(ExpandedItem, AttrExpander))
                {
                    AttrExpander.IsExpanded = false;
                }
            }
        }

        /// <summary>
        /// Marks the range selected in an attribute's range list in the layout and on the cluster
        /// map; no selection clears both marks.
        /// </summary>
        private void HighlightSelectedClusterRange(ListView RangeView)
        {
            ClusterRange Range = RangeView.SelectedItem as ClusterRange;
            if (ReferenceEquals(null, Range))
            {
                ClearClusterLayoutHighlights();
                HighlightedItemClusterGroups = null;
                return;
            }
            HighlightClusterLayoutRange(Range);
            HighlightedItemClusterGroups = GetClusterRangeGroups(Range, m_ClusterMapClustersPerGroup);
        }
        #endregion
    }
}
