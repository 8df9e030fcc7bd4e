/*
 * Sets up the main window when it loads and whenever license-driven features change. Window_Loaded
 * checks the license status first and may close the window before anything else runs. It then
 * wires static event hooks, builds the folder column list, starts the intro animation and restores
 * the saved splitter sizes. SetLicenseSetup hides, shows, unchecks or disables controls according
 * to FileSLink.AppFeatureSupported, and UpdateLicenseEnabledColumns applies the same gating to the
 * folder-content columns that LoadDisplayColumnList and SaveDisplayColumnList read from and write
 * to application settings. The remaining handlers move error notices onto the UI thread, record
 * which folder to reselect while a tree branch changes, and shut down size processors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.XPath;



using com.belrenex.diskspectra.data;
using com.belrenex.diskspectra.link;
using com.belrenex.diskspectra.forms;

namespace com.belrenex.diskspectra
{
    #region MainWindowCode

    public partial class MainWindow : Window
    {
        #region Setup

        /// <summary>
        /// Applies the current license features to the window. With OnLoad true it only records the
        /// license level before the shared control updates run. With OnLoad false it first clears
        /// state and modes that the new license no longer allows.
        /// </summary>
        private void SetLicenseSetup(bool OnLoad)
        {
            if (OnLoad == true)
            {
                // The level is recorded again at the end of the method, so both paths finish with
                // m_LastSetLicenseLevel matching FileSLink.LicenseLevel.
                this.m_LastSetLicenseLevel = FileSLink.LicenseLevel;
            }
            else
            {
                // Replaces the selected-cluster group set with an empty set when cluster locating
                // is not licensed, so no stale groups stay marked.
                if (FileSLink.AppFeatureSupported(AppFeature.LocateSelectedItemClusters) == false)
                {
                    this.SelectedItemClusterGroups = new HashSet<int>();
                }

                if (FileSLink.AppFeatureSupported(AppFeature.LocateHighlightedItemClusters) == false)
                {
                    this.HighlightedItemClusterGroups = new HashSet<int>();
                }

                // Restarts the active-volume state only when a volume is open, so that
                // volume-dependent work picks up the new license.
                if (object.ReferenceEquals(null, this.ActiveVolumeData) == false)
                {
                    this.RestartIsVolumeActive();
                }

                // When free-space volumes are no longer licensed, the window cannot stay in
                // free-space mode. Any running find or clear workers are cancelled and dropped
                // before the mode switches back to item detail.
                if (FileSLink.AppFeatureSupported(AppFeature.DiskSpaceVolumes) == false)
                {
                    if (this.WorkMode == WorkAreaMode.FreeSpace)
                    {
                        if (object.ReferenceEquals(null, this.m_FreeSpaceFindWorker) == false)
                        {
                            // CancelAsync only requests cancellation. Setting the field to null
                            // right after it means the window no longer tracks the worker, even if
                            // that worker is still finishing.
                            this.m_FreeSpaceFindWorker.CancelAsync();
                            this.m_FreeSpaceFindWorker = null;
                        }

                        if (object.ReferenceEquals(null, this.m_FreeSpaceClearWorker) == false)
                        {
                            this.m_FreeSpaceClearWorker.CancelAsync();
                            this.m_FreeSpaceClearWorker = null;
                        }

                        this.WorkMode = WorkAreaMode.ItemDetail;
                    }
                }

                // Recomputes the per-column license and volume flags. This only runs on the
                // non-load path, because LoadDisplayColumnList already calls it during load.
                this.UpdateLicenseEnabledColumns();
            }

            this.ItemDetailHardLinkNameList_ShowDeleteButton();
            this.ItemDetailStreamNameList_ShowDeleteButton();
            this.ReparseNameList_ShowDeleteButton();
            this.ShowObjectIDAddButton();

            // Licenses with volume features use the main toolbar. Other licenses get the side
            // toolbar, and the volume list is forced into its full grid with the collapse button
            // hidden.
            if (FileSLink.AppFeatureSupported(AppFeature.DiskSpaceVolumes) == true)
            {
                this.MainToolbar.Visibility = System.Windows.Visibility.Visible;
                this.MainToolbar.IsEnabled = true;
                this.SideToolBar.Visibility = System.Windows.Visibility.Collapsed;
                this.SideToolBar.IsEnabled = false;
                // The collapse button is shown only when a volume is open, since there is no
                // summary to collapse otherwise.
                this.VolumeListInfoCollapsePanelButton.Visibility = ((object.ReferenceEquals(null, this.ActiveVolumeData) == true)
                    ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible);
                this.VolumeListInfoCollapsePanelButton.IsEnabled = true;
            }
            else
            {
                this.MainToolbar.Visibility = System.Windows.Visibility.Collapsed;
                this.MainToolbar.IsEnabled = false;
                this.SideToolBar.Visibility = System.Windows.Visibility.Visible;
                this.SideToolBar.IsEnabled = true;

                this.VolumeListInfoCollapsePanelButton.Visibility = System.Windows.Visibility.Collapsed;
                this.VolumeListInfoCollapsePanelButton.IsEnabled = false;
                this.VolumeListSmallGrid.Visibility = System.Windows.Visibility.Collapsed;
                this.VolumeListMainGrid.Visibility = System.Windows.Visibility.Visible;
            }

            // The highlight canvas is only updated when selected-cluster locating is licensed. If
            // it is not, only the main locate canvas is collapsed and the highlight canvas keeps
            // its previous visibility.
            if (FileSLink.AppFeatureSupported(AppFeature.LocateSelectedItemClusters) == true)
            {
                this.ClusterLocateCanvas.Visibility = System.Windows.Visibility.Visible;
                if (FileSLink.AppFeatureSupported(AppFeature.LocateHighlightedItemClusters) == true)
                {
                    this.ClusterLocateHighlightCanvas.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    this.ClusterLocateHighlightCanvas.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else
            {
                this.ClusterLocateCanvas.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (FileSLink.AppFeatureSupported(AppFeature.CreateHardLinks) == true)
            {
                this.AddHardLinkButton.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                 this.AddHardLinkButton.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (FileSLink.AppFeatureSupported(AppFeature.CreateReparse) == true)
            {
                this.AddReparseButton.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.AddReparseButton.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (FileSLink.AppFeatureSupported(AppFeature.AddDataStream) == true)
            {
                this.AddStreamButton.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.AddStreamButton.Visibility = System.Windows.Visibility.Collapsed;
            }

            // With ACL support, the security ID appears as a clickable button. Without it, a plain
            // text field takes the button's place and the button is also disabled.
            if (FileSLink.AppFeatureSupported(AppFeature.SecurityAcl) == true)
            {
                this.SecurityIDButton.Visibility = System.Windows.Visibility.Visible;
                this.SecurityIDText.Visibility = System.Windows.Visibility.Collapsed;
                this.SecurityIDButton.IsEnabled = true;
            }
            else
            {
                this.SecurityIDText.Visibility = System.Windows.Visibility.Visible;
                this.SecurityIDButton.Visibility = System.Windows.Visibility.Collapsed;
                this.SecurityIDButton.IsEnabled = false;
            }

            if (FileSLink.AppFeatureSupported(AppFeature.ListSubFolderFiles) == true)
            {
                this.DisplayFolderUseButton.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                // The toggle is unchecked before it is hidden, so a folder-use display cannot stay
                // switched on with no visible control to turn it off.
                this.DisplayFolderUseButton.IsChecked = false;
                this.DisplayFolderUseButton.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (FileSLink.AppFeatureSupported(AppFeature.SelectColumns) == true)
            {
                this.SelectColumnsButton.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.SelectColumnsButton.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (FileSLink.AppFeatureSupported(AppFeature.FragmentSearch) == true)
            {
                this.FragmentSearchToggle.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                // As with the folder-use toggle, fragment search is switched off before its toggle
                // is hidden.
                this.FragmentSearchToggle.IsChecked = false;
                this.FragmentSearchToggle.Visibility = System.Windows.Visibility.Collapsed;
            }

            // The separator belongs to the column and fragment-search buttons. It is visible when
            // at least one of them is visible, for example when SelectColumns is licensed but
            // FragmentSearch is not.
            if ((FileSLink.AppFeatureSupported(AppFeature.SelectColumns) == true) ||
                (FileSLink.AppFeatureSupported(AppFeature.FragmentSearch) == true))
            {
                this.FragmentSearchSeparator.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.FragmentSearchSeparator.Visibility = System.Windows.Visibility.Collapsed;
            }

            this.EraseFreeSpaceButton.Visibility = ((FileSLink.AppFeatureSupported(AppFeature.ClearFreeCluster) == true) ?
               System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
            this.EraseAllFreeSpaceButton.Visibility = ((FileSLink.AppFeatureSupported(AppFeature.ClearFreeAll) == true) ? 
                System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);

            this.ItemDetailMapScroller.Visibility = ((FileSLink.AppFeatureSupported(AppFeature.VolumeMap) == true) ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);

            // Stores the level this setup was built for, then refreshes the title, which includes
            // the license display string.
            this.m_LastSetLicenseLevel = FileSLink.LicenseLevel;
            this.SetWindowTitle();
        }

        /// <summary>
        /// Builds the title from the fixed application name and the license display string. When a
        /// volume is active, the drive name is added in square brackets after them.
        /// </summary>
        private void SetWindowTitle()
        {
            if (object.ReferenceEquals(null, this.ActiveVolumeData) == true)
            {
                this.Title = String.Format("{0} {1}", "Disk Spectra", FSUtil.GetLicenseDisplayString(true));
            }
            else
            {
                this.Title = String.Format("{0} {1} [{2}]", "Disk Spectra", FSUtil.GetLicenseDisplayString(true), this.ActiveVolumeData.DriveInfo.Name);
            }
        }

        /// <summary>
        /// Opens a subfolder from the folder contents list by selecting it in the volume tree. Any
        /// other double-click, or any other work mode, is ignored.
        /// </summary>
        private void FolderContentDoubleClick(object sender, RoutedEventArgs e)
        {
            if (this.WorkMode != WorkAreaMode.ItemDetail)
            {
                return;
            }

            // The handler is attached to the list through ScrollViewer.MouseDoubleClickEvent, so
            // the sender is checked to make sure the event came from the folder contents list
            // itself.
            ListView LView = sender as ListView;
            if (object.ReferenceEquals(this.FolderContentsList, LView) == false)
            {
                return;
            }

            FolderContentFSDisplayItem FolderContentItem = this.FolderContentsList.SelectedItem as FolderContentFSDisplayItem;
            if (object.ReferenceEquals(null, FolderContentItem) == true)
            {
                return;
            }

            if (FolderContentItem.IsFolder == false)
            {
                return;
            }

            // The base folder entry is skipped, so double-clicking it does not select anything in
            // the tree.
            if (FolderContentItem.IsBaseFolder == true)
            {
                return;
            }

            try
            {
                // Builds a DiskFolder for the clicked entry with the current selection as its
                // parent, and lets the tree view select it. Moving into the folder happens through
                // that tree selection.
                this.m_ActiveVolumeTreeView.SelectDataItem(new DiskFolder(this.SelectedFolder, new DirectoryInfo(FolderContentItem.FileSysFullName)));
            }
            catch (Exception ex)
            {
                // If selecting fails, the contents view is reloaded before the error is shown, so
                // the list matches the folder that is still selected.
                this.LoadFolderContentsWindow(true);
                MessageBox.Show(ex.Message, "Error Selecting Folder", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sets IsLicenseEnabled and IsVolumeEnabled on every column and then rearranges the grid.
        /// Any column not handled below is always license-enabled and is volume-enabled whenever a
        /// volume is open.
        /// </summary>
        private void UpdateLicenseEnabledColumns()
        {
            // Builds m_ColumnList if it is empty. LoadDisplayColumnList calls back into this
            // method, and that inner call returns at once because the list has already been
            // filled.
            this.LoadDisplayColumnList();

            foreach (GridViewColumnInfo ColumnInfo in this.m_ColumnList)
            {
                // Cluster and fragment count columns need the ClusterCount feature and an open
                // volume.
                if (object.ReferenceEquals(ColumnInfo.Column, this.FolderContentsClusterCountColumn) == true ||
                    object.ReferenceEquals(ColumnInfo.Column, this.FolderContentsFragmentCountColumn) == true)
                {
                    ColumnInfo.IsLicenseEnabled = FileSLink.AppFeatureSupported(AppFeature.ClusterCount);
                    ColumnInfo.IsVolumeEnabled = (object.ReferenceEquals(null, this.ActiveVolumeData) == false);
                }
                else if (object.ReferenceEquals(ColumnInfo.Column, FolderContentsSecurityIDColumn) == true)
                {
                    // The security ID column also depends on ClusterCount, and on the volume
                    // reporting FILE_PERSISTENT_ACLS.
                    ColumnInfo.IsLicenseEnabled = FileSLink.AppFeatureSupported(AppFeature.ClusterCount);
                    ColumnInfo.IsVolumeEnabled = (object.ReferenceEquals(null, this.ActiveVolumeData) == false &&
                        this.ActiveVolumeData.FileSystemFlagSet(FileSystemFlags.FILE_PERSISTENT_ACLS) == true);
                }
                else if (object.ReferenceEquals(ColumnInfo.Column, FolderContentsSecurityIntegrityColumn) == true)
                {
                    // The integrity column needs both ClusterCount and FileIntegrity in the
                    // license, plus persistent ACLs on the volume.
                    ColumnInfo.IsLicenseEnabled = (FileSLink.AppFeatureSupported(AppFeature.ClusterCount) == true &&
                        FileSLink.AppFeatureSupported(AppFeature.FileIntegrity) == true);
                    ColumnInfo.IsVolumeEnabled = (object.ReferenceEquals(null, this.ActiveVolumeData) == false &&
                        this.ActiveVolumeData.FileSystemFlagSet(FileSystemFlags.FILE_PERSISTENT_ACLS) == true);
                }
                else if (object.ReferenceEquals(ColumnInfo.Column, FolderContentsQuotaRatioColumn) == true ||
                    object.ReferenceEquals(ColumnInfo.Column, FolderContentsQuotaChargeColumn) == true)
                {
                    ColumnInfo.IsLicenseEnabled = (FileSLink.AppFeatureSupported(AppFeature.ClusterCount) == true &&
                        FileSLink.AppFeatureSupported(AppFeature.VolumeQuotaAnalysis) == true);
                    // Quota columns need the volume to report FILE_VOLUME_QUOTAS and to have
                    // quotas enabled. If the flag is missing, QuotasEnabled is never read.
                    ColumnInfo.IsVolumeEnabled = (object.ReferenceEquals(null, this.ActiveVolumeData) == false &&
                        ((this.ActiveVolumeData.FileSystemFlagSet(FileSystemFlags.FILE_VOLUME_QUOTAS) == true) ? this.ActiveVolumeData.QuotasEnabled : false));
                }
                else
                {
                    ColumnInfo.IsLicenseEnabled = true;
                    ColumnInfo.IsVolumeEnabled = (object.ReferenceEquals(null, this.ActiveVolumeData) == false);
                }
            }

            this.ArrangeFolderColumns();
        }

        /// <summary>
        /// Saves column order and visibility to user settings as semicolon-separated header names.
        /// For example, a visible Name column followed by a hidden Size column saves ShowColumns
        /// "Name" and ColumnOrder "Name;Size".
        /// </summary>
        private void SaveDisplayColumnList()
        {
            // Without the SelectColumns feature nothing is written, so the saved settings stay as
            // they were.
            if (!FileSLink.AppFeatureSupported(AppFeature.SelectColumns)) // Column changes not allowed
            {
                return;
            }

            StringBuilder ColumnsOn = new StringBuilder();
            StringBuilder ColumnsAll = new StringBuilder();
            string HeaderName;
            foreach (GridViewColumnInfo ColInfo in this.m_ColumnList)
            {
                HeaderName = ColInfo.HeaderName;
                // Columns without a header name cannot be matched again when loading, so they are
                // left out of both lists.
                if (string.IsNullOrEmpty(HeaderName) == true)
                {
                    continue;
                }

                // A separator is added only after the first name, so neither string starts or ends
                // with a semicolon.
                if (ColumnsAll.Length > 0)
                {
                    ColumnsAll.Append(";");
                }
                ColumnsAll.Append(ColInfo.HeaderName);
                
                if (ColInfo.IsVisible == true)
                {
                    if (ColumnsOn.Length > 0)
                    {
                        ColumnsOn.Append(";");
                    }
                    ColumnsOn.Append(ColInfo.HeaderName);
                }
            }

            Properties.Settings.Default.ShowColumns = ColumnsOn.ToString();
            Properties.Settings.Default.ColumnOrder = ColumnsAll.ToString();
            // Saves both settings together, so the stored order and visibility always come from
            // the same column list.
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Builds m_ColumnList once from the grid's columns, ordered and made visible according to
        /// saved settings. When SelectColumns is not licensed, the settings are ignored and every
        /// column is shown in grid order.
        /// </summary>
        private void LoadDisplayColumnList()
        {
            // Any later call returns here. This also ends the nested call from
            // UpdateLicenseEnabledColumns.
            if (this.m_ColumnList.Count > 0)
            {
                return;
            }

            string ColumnsOn = string.Empty;
            string ColumnsAll = string.Empty;

            List<GridViewColumnInfo> ColumnList = new List<GridViewColumnInfo>();
            if (FileSLink.AppFeatureSupported(AppFeature.SelectColumns) == true)
            {
                ColumnsOn = Properties.Settings.Default.ShowColumns;
                ColumnsAll = Properties.Settings.Default.ColumnOrder;
            }

            GridViewColumnInfo ColInfo;
            foreach (GridViewColumn Column in this.FolderContentsListGrid.Columns)
            {
                // The name column is marked through the second argument. Every column starts out
                // with both boolean options set to true.
                ColInfo = new GridViewColumnInfo(Column, object.ReferenceEquals(this.FolderContentsNameColumn, Column), true, true);
                ColumnList.Add(ColInfo);
            }

            string[] ColumnArray;
            // Moves columns into m_ColumnList in the saved order, matching header names without
            // regard to case or surrounding spaces. For example, with ColumnOrder "size; Name" and
            // grid columns Name, Size and Date, the list becomes Size, Name, and then Date from
            // the next loop.
            if (!string.IsNullOrEmpty(ColumnsAll) == true)
            {
                ColumnArray = ColumnsAll.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string Column in ColumnArray)
                {
                    string ColTrim = Column.Trim().ToUpper();
                    foreach (GridViewColumnInfo ColumnInfo in ColumnList)
                    {
                        string ColUpper = ColumnInfo.HeaderName.ToUpper();
                        if (ColUpper == ColTrim)
                        {
                            this.m_ColumnList.Add(ColumnInfo);
                            // Removing the matched column from the working list is safe because
                            // the loop breaks right after. It also means a name saved twice can
                            // only be placed once.
                            ColumnList.Remove(ColumnInfo);
                            break;
                        }
                    }
                }
            }

            // Columns missing from the saved order, such as ones added to the grid later, are
            // appended in their grid order.
            foreach (GridViewColumnInfo ColumnInfo in ColumnList)
            {
                this.m_ColumnList.Add(ColumnInfo);
            }

            // When a visible list is saved, every column is hidden first and then only the named
            // ones are shown again. An empty setting leaves all columns visible.
            if (!string.IsNullOrEmpty(ColumnsOn) == true)
            {
                foreach (GridViewColumnInfo ColumnInfo in this.m_ColumnList)
                {
                    ColumnInfo.IsVisible = false;
                }

                ColumnArray = ColumnsOn.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string Column in ColumnArray)
                {
                    string ColTrim = Column.Trim().ToUpper();
                    foreach (GridViewColumnInfo ColumnInfo in this.m_ColumnList)
                    {
                        string ColUpper = ColumnInfo.HeaderName.ToUpper();
                        if (ColUpper == ColTrim)
                        {
                            ColumnInfo.IsVisible = true;
                            break;
                        }
                    }
                }
            }

            // Sets the license and volume flags on the list that was just built, and arranges the
            // grid columns.
            this.UpdateLicenseEnabledColumns();
        }

        /// <summary>
        /// Runs the startup sequence. The license is checked first, then handlers, layout, columns
        /// and animation are set up. Then license gating, option toggles, license dialogs and
        /// display notices follow, and a final scan runs over the registry key named by
        /// FileSLink.ErrFilesKeyName.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Priority boosting is optional. Any failure to set it is ignored, so it cannot
                // stop startup.
                Process.GetCurrentProcess().PriorityBoostEnabled = true;
            }             
            catch
            {
            }

            LicenseStatus LicenseStatus = FileSLink.AppLicenseStatus;
            switch (LicenseStatus.StatusLevel)
            {
                // A denied license ends the session. The user may choose to relaunch the entry
                // assembly as administrator, and the window closes whether or not they do.
                case AppLicenseStatus.LicenseDenied:
                    if (MessageBox.Show(
                        String.Format("{1}{0}{0}Would you like to restart the application as an Administator?",
                        Environment.NewLine, LicenseStatus.StatusMessage),
                        "User Error", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                    {
                        FileSLink.RunAsAdmin(this.Handle, Assembly.GetEntryAssembly().Location);
                    }
                    this.Close();
                    return;
            }

            // These handlers are attached to static events and callbacks, so they are only wired
            // once the license check has let the window stay open.
            FSUtil.FileSendErrNotify += new FSUtil.ProcessingErrorNotify(FSUtil_FileSendErrNotify);
            FileSLink.LicenseChanged += new EventHandler(FileSLink_LicenseChanged);
            FolderExpander.ExpandersStateChanged += VolumeTreeView_ActiveExpandersStateChanged;

            AppOptions.ShowHexClusterCountsChanged += AppOptions_ShowHexClusterCountsChanged;
            AppOptions.ShowHexClustersChanged += AppOptions_ShowHexClustersChanged;
            AppOptions.ShowHexSizesChanged += AppOptions_ShowHexSizesChanged;
            AppOptions.ShowClusterRangeOrderChanged += AppOptions_ShowClusterRangeOrderChanged;
            AppOptions.FolderContentSortChanged += AppOptions_FolderContentSortChanged;
            AppOptions.ShowVolumeUseTreeChanged += AppOptions_ShowVolumeUseTreeChanged;

            FolderChild.ChildItemsChanging += DiskFolder_ChildItemsChanging;
            FolderChild.ChildItemsChanged += DiskFolder_ChildItemsChanged;

            MessagePrompt.F1HelpCallback = MessagePromptHelpCallback;
            DiskFolder.FolderDataUpdaterCleanup = DataProcessorCleanup;

            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, F1HelpExecuted));

            // Pushes the intro icon toward the top left, using right and bottom margins of half
            // the window's current size.
            this.IconIntroView.Margin = new Thickness(0, 0, (this.ActualWidth / 2), (this.ActualHeight / 2));
            // The mode toggles start unchecked and disabled. Every work grid starts hidden and the
            // free-space options border starts collapsed.
            this.DisplayItemDetailToggle.IsChecked = this.DisplayFreeSpaceToggle.IsChecked = this.FragmentSearchToggle.IsChecked = false;
            this.DisplayItemDetailToggle.IsEnabled = this.DisplayFreeSpaceToggle.IsEnabled = this.FragmentSearchToggle.IsEnabled = false;

            Grid PictureGrid = this.VolumeDetailWorkGrid;
            Grid TextGrid = this.FreeSpaceDetailGrid;
            Grid FolderDetailGrid = this.ItemDetailWorkGrid;
            Visibility SwapVis = Visibility.Hidden;

            FolderDetailGrid.Visibility = SwapVis;
            PictureGrid.Visibility = TextGrid.Visibility = SwapVis;
            this.FreeSpaceSearchOptionsBorder.Visibility = Visibility.Collapsed;

            // AddHandler is used with the scroll viewer's double-click event, so double-clicks
            // raised inside the list reach FolderContentDoubleClick.
            FolderContentsList.AddHandler(ScrollViewer.MouseDoubleClickEvent, new RoutedEventHandler(FolderContentDoubleClick));

            // Volume loading starts before the column list is built and before the intro
            // storyboard begins.
            this.StartVolumeListLoad();
            this.LoadDisplayColumnList();

            string StoryboardName = "IconSlideInIntro";
            Storyboard PictureStoryboard = (Storyboard)FindResource(StoryboardName);
            PictureStoryboard.Completed += new EventHandler(this.IconIntro_Completed);

            // Starts the intro animation as controllable, and registers it by name through
            // SetRunningStoryboard. IconIntro_Completed is attached before Begin, so it runs when
            // the animation ends.
            PictureStoryboard.Begin(this, true);
            this.SetRunningStoryboard(StoryboardName, PictureStoryboard);

            GridLength CurWidth;
            // Restores the saved explorer column width only when it is a star value below 1. The
            // remaining share is split evenly across the other columns. For example, 0.4* with
            // three columns gives the other two 0.3* each.
            if (WndCommon.GetStringGridLen(AppOptions.FolderExplorerGridSizeString, out CurWidth) && CurWidth.IsStar && CurWidth.Value < 1.0)
            {
                GridLength ProcWidth = new GridLength((1.0 - CurWidth.Value)/(this.ItemDetailWorkGrid.ColumnDefinitions.Count - 1), GridUnitType.Star);
                this.FolderExplorerGridColumn.Width = CurWidth;

                foreach (ColumnDefinition Column in this.ItemDetailWorkGrid.ColumnDefinitions)
                {
                    if (object.ReferenceEquals(this.FolderExplorerGridColumn, Column) == false)
                    {
                        Column.Width = ProcWidth;
                    }
                }

                this.ItemDetailWorkGrid.UpdateLayout();
            }

            GridLength CurHeight;
            // Uses the same rule for the folder contents row. For example, a saved 0.5* with two
            // rows gives the other row 0.5*.
            if (WndCommon.GetStringGridLen(AppOptions.FolderContentsGridSizeString, out CurHeight) && CurHeight.IsStar && CurHeight.Value < 1.0)
            {
                GridLength ProcHeight = new GridLength((1.0 - CurHeight.Value) / (this.FolderItemContentDetailGrid.RowDefinitions.Count - 1), GridUnitType.Star);
                this.FolderContentsGridRow.Height = CurHeight;

                foreach (RowDefinition Row in this.FolderItemContentDetailGrid.RowDefinitions)
                {
                    if (object.ReferenceEquals(this.FolderContentsGridRow, Row) == false)
                    {
                        Row.Height = ProcHeight;
                    }
                }

                this.FolderItemContentDetailGrid.UpdateLayout();
            }

            // Applies license gating in load mode, after the column list exists and the volume
            // list load has started.
            this.SetLicenseSetup(true);

            this.DisplayHexSizesToggle.IsChecked = AppOptions.DisplayHexSizes;
            this.DisplayClusterValuesToggle.IsChecked = AppOptions.DisplayHexClusters;
            this.DisplayClusterCountsToggle.IsChecked = AppOptions.DisplayHexClusterCounts;
            this.DisplayVCNOrderButton.IsChecked = AppOptions.DisplayVCNOrderedClusters;

            SystemGenInfo SysInfo = FileSLink.SysInfo;
            this.ComputerNameText.Text = SysInfo.ComputerName;
            this.VolumeSummaryComputerNameText.Text = SysInfo.ComputerName;

            // Any exception in the license dialogs shows an error and closes the window.
            try
            {
                switch (LicenseStatus.StatusLevel)
                {
                    case AppLicenseStatus.LicenseInvalid:
                        // The window is disabled while the license dialog is open, and the status
                        // is read again after the dialog closes. If the license is still invalid,
                        // the window is hidden and closed.
                        this.IsEnabled = false;

                        LicenseWindow ActivateWindow = new LicenseWindow();
                        ActivateWindow.Owner = this;
                        ActivateWindow.ShowDialog();

                        LicenseStatus = FileSLink.AppLicenseStatus;
                        if (LicenseStatus.StatusLevel == AppLicenseStatus.LicenseInvalid)
                        {
                            this.Visibility = System.Windows.Visibility.Hidden;
                            this.Close();
                            return;
                        }

                        this.IsEnabled = true;
                        break;
                    case AppLicenseStatus.TrialUsed:
                        // The trial prompt needs both an expiration value and a message. The
                        // message box only appears when both are present, because the checks
                        // before it short-circuit.
                        if (object.ReferenceEquals(null, LicenseStatus.Expiration) == false &&
                            string.IsNullOrEmpty(LicenseStatus.StatusMessage) == false &&
                            MessageBox.Show(LicenseStatus.StatusMessage + Environment.NewLine + Environment.NewLine + "Would you like to register a product key now?", "Trial License", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            LicenseWindow ExpirationWindow = new LicenseWindow();
                            ExpirationWindow.Owner = this;
                            ExpirationWindow.ShowDialog();
                        }
                        break;
                    case AppLicenseStatus.LicenseExceeded:
                        if (string.IsNullOrEmpty(LicenseStatus.StatusMessage) == false &&
                            MessageBox.Show(LicenseStatus.StatusMessage + Environment.NewLine + Environment.NewLine + "Would you like to register a product key now?", "License Notice", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            LicenseWindow RegisterWindow = new LicenseWindow();
                            RegisterWindow.Owner = this;
                            RegisterWindow.ShowDialog();
                        }
                        break;
                    case AppLicenseStatus.LicenseNotice:
                        if (string.IsNullOrEmpty(LicenseStatus.StatusMessage) == false)
                        {
                            MessageBox.Show(LicenseStatus.StatusMessage, "License Notice", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Close();
            }

            // Warns once about screens smaller than 1024 by 768. The prompt sets Suppress through
            // ref, and a true value is saved as a helper option so the notice is not shown again.
            if (FSUtil.HelperOptionSet(NoHelperMsgPrompts.NoNotifyScreenResolution) == false)
            {
                bool Suppress;
                System.Drawing.Rectangle Resolution = FormsHelper.ScreenResolution;

                if (Resolution.Width < 1024 || Resolution.Height < 768)
                {
                    Suppress = false;
                    MessagePrompt.Show(this, String.Format("The current screen resolution setting is {0} x {1}.  Disk Spectra requires a minimum resolution setting of 1024 x 768.{2}{2}The application will still run, but the graphical user experience will be hindered and it may be difficult to view all the information provided.{2}{2}For a better experience, please set your display resoultion to at least 1024 x 768.", Resolution.Width, Resolution.Height, Environment.NewLine), "Screen Resolution Notice", new MessagePromptButton[1], MsgIconType.Info, MessagePromptButton.OK, string.Empty, ref Suppress, "Screen_Resolution_Notice");
                    if (Suppress == true)
                    {
                        FSUtil.SetHelperOption(NoHelperMsgPrompts.NoNotifyScreenResolution, true);
                    }
                }
            }

            // The color warning only appears for depths from 2 to 23 bits. Values of 1 or less,
            // and 24 bits or more, show nothing.
            if (FSUtil.HelperOptionSet(NoHelperMsgPrompts.NoNotifyScreenColorResolution) == false &&
                FormsHelper.ScreenColorResolution < 24 &&
                FormsHelper.ScreenColorResolution > 1)
            {
                    bool Suppress = false;
                    MessagePrompt.Show(this, String.Format("The current screen color level is set to {0} bits.  Disk Spectra displays many screens with a color gradient that may not appear as clean as designed on displays using settings lower than 24-bit color.{1}{1}The application will still run, but the graphical user experience will not be as clear as desired in some windows.{1}{1}For a better experience, please set your display to at least 24-bit color.", FormsHelper.ScreenColorResolution, Environment.NewLine), "Screen Color Notice", new MessagePromptButton[1], MsgIconType.Info, MessagePromptButton.OK, string.Empty, ref Suppress, "Screen_Color_Notice");
                    if (Suppress == true)
                    {
                        FSUtil.SetHelperOption(NoHelperMsgPrompts.NoNotifyScreenColorResolution, true);
                    }
            }

            // NaN is the WPF value for automatic height, so the volume list grid sizes itself to
            // its content.
            this.VolumeListMainGrid.Height = double.NaN;

            // The key name is split at the first backslash into a root and the rest, and the rest
            // is split at its last backslash into a subkey and a final key. For example,
            // "HKLM\A\B\C" gives root "HKLM", subkey "A\B" and key "C".
            string ErrRegKey = FileSLink.ErrFilesKeyName;
            if (string.IsNullOrEmpty(ErrRegKey) == false)
            {
                try
                {
                    int Ndx = ErrRegKey.IndexOf('\\');

                    // A key name with no backslash, or one that starts with a backslash, is
                    // skipped entirely.
                    if (Ndx > 0)
                    {
                        string RootKey = ErrRegKey.Substring(0, Ndx);
                        string SubKey = null;
                        string AppKey = ErrRegKey.Substring(Ndx + 1);
                        int Ndx2 = AppKey.LastIndexOf('\\');
                        if (Ndx2 > 0)
                        {
                            SubKey = AppKey.Substring(0, Ndx2);
                            AppKey = AppKey.Substring(Ndx2 + 1);
                        }

                        // Only the local machine hive is handled, written either in full or in its
                        // short form, without regard to case.
                        if (RootKey.ToUpper() == "HKEY_LOCAL_MACHINE" || RootKey.ToUpper() == "HKLM")
                        {
                            Microsoft.Win32.RegistryKey HklmRegKey = Microsoft.Win32.Registry.LocalMachine;
                            Microsoft.Win32.RegistryKey TheKey = null;
                            List<string> FileGuids = new List<string>();

                            if (!string.IsNullOrEmpty(SubKey))
                            {
                                // The subkey is opened with read-write access to the whole
                                // subtree. Any exception this raises, such as denied access, is
                                // caught by the outer catch and the scan is dropped.
                                HklmRegKey = HklmRegKey.OpenSubKey(SubKey, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
                            }
                            // The final key is only opened when it is listed among the subkeys, so
                            // a missing key leaves TheKey null and FileGuids empty.
                            if (HklmRegKey.GetSubKeyNames().Contains(AppKey))
                            {
                                TheKey = HklmRegKey.OpenSubKey(AppKey, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);

                                string[] ValueNames = TheKey.GetValueNames();
                                foreach (string ValueName in ValueNames)
                                {
                                    try
                                    {
                                        // A value name is used only when its first underscore is
                                        // at index 5 or later, and the text after it parses as a
                                        // Guid. A name with no underscore gives -1 and is skipped.
                                        int Ndx3 = ValueName.IndexOf('_');
                                        if (Ndx3 < 5)
                                        {
                                            continue;
                                        }
                                        // Guid parsing is used only as a check. A name that fails
                                        // to parse throws, the empty catch skips it, and the full
                                        // value name is what gets collected.
                                        Guid Id = new Guid(ValueName.Substring(Ndx3 + 1));
                                        FileGuids.Add(ValueName);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }

                            // ErrReport is created only when at least one matching value name was
                            // found, and it gets the open key along with the collected names.
                            if (FileGuids.Count > 0)
                            {
                                ErrReport CheckReport = new ErrReport(TheKey, FileGuids);
                                CheckReport.Run();
                            }
                        }
                    }
                }
                catch
                {
                    // if no access, so be it.
                }
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Shows the file send error. It must run on the UI thread, which the wrapper below makes
        /// sure of.
        /// </summary>
        private void FSUtil_FileSendErrNotify_Callback(object sender, EventArgs e, string ErrMsg)
        {
            // if asynchronous, then updates to WPF objects cause exception

            string Message = String.Format("An error occurred while sending files to the file server.  We are very sorry for this inconvenience.{0}{0}{1}",
                Environment.NewLine, ErrMsg);

            MessageBox.Show(Message, "File Send Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
        }

        private void FSUtil_FileSendErrNotify(object sender, EventArgs e, string ErrMsg)
        {
            // Dispatcher.Invoke runs the callback on the UI thread and waits for it, so the
            // notifying thread is blocked until the message box is closed.
            Dispatcher.Invoke((System.Threading.ThreadStart)delegate { this.FSUtil_FileSendErrNotify_Callback(sender, e, ErrMsg); });
        }

        /// <summary>
        /// Once the children have finished changing, the remembered folder is cleared.
        /// </summary>
        private void DiskFolder_ChildItemsChanged(FolderChild ChildItem)
        {
            this.m_ReselectFolder = null;
        }

        /// <summary>
        /// Before a folder's children change, the current selection is remembered if it lies inside
        /// that folder. Non-folder items, or having no selection, leave m_ReselectFolder unchanged.
        /// </summary>
        private void DiskFolder_ChildItemsChanging(FolderChild ChildItem)
        {
            DiskFolder Folder = ChildItem as DiskFolder;
            if (object.ReferenceEquals(null, Folder))
            {
                return;
            }

            if (object.ReferenceEquals(null, this.SelectedFolder) == true)
            {
                return;
            }

            if (this.SelectedFolder.IsDescendentOf(Folder) == true)
            {
                this.m_ReselectFolder = this.SelectedFolder;
            }
        }

        /// <summary>
        /// Disposes a size processor and makes the volume tree usable again at full opacity. A null
        /// processor does nothing, and in that case the tree grid is not re-enabled either.
        /// </summary>
        private void ShutdownDataProcessor(ProcessVolumeSizes Processor)
        {
            if (object.ReferenceEquals(null, Processor) == true)
            {
                return;
            }

            Processor.Dispose();
            this.VolumeTreeWorkGrid.IsEnabled = true;
            this.VolumeTreeWorkGrid.Opacity = 1;
        }
        #endregion
    }

    #endregion
}
