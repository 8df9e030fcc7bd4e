/*
 * Keeps a grid of drive volumes on screen, one row per drive with an icon, name, format, label,
 * total size and a used-space bar, and handles the events that go with it. A background loop reads
 * System.IO.DriveInfo every ten seconds, wraps and sorts the drives, and hands the list to the UI
 * thread through the Dispatcher. UpdateVolumeListInfo compares the new list with the last one and
 * sets m_NewVolumeList when the rows must be rebuilt, then calls UpdateVolumeInfoDisplay, which
 * rebuilds controls only when that flag is set but refreshes the used percentages on every call.
 * m_DisplayVolumes, keyed by drive name, links each drive to its controls, and every control's Tag
 * points back to its row data so the mouse handlers can find it. The rest handles folder-list
 * events, the search status line and F1 help.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Input;
using System.ServiceModel;
using System.Threading;
using com.belrenex.diskspectra.link;
using com.belrenex.diskspectra.data;

namespace com.belrenex.diskspectra
{
/// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        #region Methods

        #region Volume Info Routines

        /// <summary>
        /// Works in two phases: an optional rebuild of every row's controls when m_NewVolumeList is
        /// set, then a refresh of usage text and bar widths for every drive. Nothing happens until
        /// the first drive list has arrived.
        /// </summary>
        void UpdateVolumeInfoDisplay()
        {
            if (object.ReferenceEquals(m_DriveVolumes, null)) return;
            // Captured before the flag is cleared at the end of the rebuild, so the grid width and
            // work grid are only recomputed on calls that actually rebuilt the rows.
            bool DoGridResize = m_NewVolumeList;
            List<VolumeDisplayElements> OldDE = null;

            if (m_NewVolumeList)
            {
                // The old row objects are kept aside and disposed only at the very end, after the
                // new rows are in the grid and refreshed.
                OldDE = new List<VolumeDisplayElements>();
                foreach (VolumeDisplayElements de in m_DisplayVolumes.Values)
                {
                    OldDE.Add(de);
                }
                // Grid row index; rows follow the order of m_DriveVolumes, which the polling loop
                // sorts.
                int DrRow = 0;
                m_DisplayVolumes.Clear();
                VolumeSummaryGrid.Children.Clear();
                VolumeSummaryGrid.RowDefinitions.Clear();
                foreach (DispDriveInfo di in m_DriveVolumes)
                {
                    VolumeDisplayElements dde = new VolumeDisplayElements(di, DrRow);
                    // Selection is worked out once per row here and then drives font weight,
                    // border brushes, border opacity and text colour below.
                    bool sr = IsSelectedVolumeInfo(dde);
                    // The refresh phase looks rows up by this same name, so the key must match
                    // DispDriveInfo.Name exactly.
                    m_DisplayVolumes.Add(di.Name, dde);
                    dde.Icon = new System.Windows.Controls.Image();
                    dde.NameText = new TextBlock();
                    dde.FmtText = new TextBlock();
                    dde.LabelText = new TextBlock();
                    dde.SizeText = new TextBlock();

                    RowDefinition VolDetRow = new RowDefinition();
                    // Auto height lets each row size to its tallest cell, such as the 24-pixel
                    // icon or the usage bar.
                    VolDetRow.Height = new System.Windows.GridLength(0.0, System.Windows.GridUnitType.Auto);
                    this.VolumeSummaryGrid.RowDefinitions.Add(VolDetRow);

                    // Every cell of the row gets the same three handlers, so hovering or clicking
                    // anywhere in the row acts on the whole row; the handlers find the row through
                    // the Tag set below.
                    dde.Icon.MouseEnter += new MouseEventHandler(SelectVolumeBorder_MouseEnter);
                    dde.Icon.MouseLeave += new MouseEventHandler(SelectVolumeBorder_MouseLeave);
                    dde.Icon.MouseLeftButtonDown += new MouseButtonEventHandler(HighlightBorder_MouseLeftButtonDown);
                    dde.NameText.MouseEnter += new MouseEventHandler(SelectVolumeBorder_MouseEnter);
                    dde.NameText.MouseLeave += new MouseEventHandler(SelectVolumeBorder_MouseLeave);
                    dde.NameText.MouseLeftButtonDown += new MouseButtonEventHandler(HighlightBorder_MouseLeftButtonDown);
                    dde.FmtText.MouseEnter += new MouseEventHandler(SelectVolumeBorder_MouseEnter);
                    dde.FmtText.MouseLeave += new MouseEventHandler(SelectVolumeBorder_MouseLeave);
                    dde.FmtText.MouseLeftButtonDown += new MouseButtonEventHandler(HighlightBorder_MouseLeftButtonDown);
                    dde.LabelText.MouseEnter += new MouseEventHandler(SelectVolumeBorder_MouseEnter);
                    dde.LabelText.MouseLeave += new MouseEventHandler(SelectVolumeBorder_MouseLeave);
                    dde.LabelText.MouseLeftButtonDown += new MouseButtonEventHandler(HighlightBorder_MouseLeftButtonDown);
                    dde.SizeText.MouseEnter += new MouseEventHandler(SelectVolumeBorder_MouseEnter);
                    dde.SizeText.MouseLeave += new MouseEventHandler(SelectVolumeBorder_MouseLeave);
                    dde.SizeText.MouseLeftButtonDown += new MouseButtonEventHandler(HighlightBorder_MouseLeftButtonDown);
                    dde.NameText.Text = di.Name;
                    // All cells share one Tag, the row's VolumeDisplayElements, which is how the
                    // event handlers and FullSpaceBar_SizeChanged reach the row data from the
                    // sender.
                    dde.Icon.Tag = dde.NameText.Tag = dde.FmtText.Tag = dde.LabelText.Tag = dde.SizeText.Tag = dde;
                    dde.NameText.TextWrapping = dde.LabelText.TextWrapping = dde.FmtText.TextWrapping = dde.SizeText.TextWrapping = TextWrapping.NoWrap;
                    dde.NameText.Margin = dde.LabelText.Margin = dde.FmtText.Margin = dde.SizeText.Margin = new System.Windows.Thickness(2.0);
                    dde.Icon.Margin = new System.Windows.Thickness(1.0);
                    dde.NameText.HorizontalAlignment = dde.LabelText.HorizontalAlignment = dde.FmtText.HorizontalAlignment = HorizontalAlignment.Left;
                    dde.SizeText.HorizontalAlignment = HorizontalAlignment.Center;
                    dde.Icon.HorizontalAlignment = HorizontalAlignment.Center;
                    dde.NameText.VerticalAlignment = dde.LabelText.VerticalAlignment = dde.FmtText.VerticalAlignment = dde.SizeText.VerticalAlignment =
                        System.Windows.VerticalAlignment.Center;
                    dde.Icon.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    dde.NameText.FontFamily = dde.LabelText.FontFamily = dde.FmtText.FontFamily = dde.SizeText.FontFamily = new System.Windows.Media.FontFamily("Verdana");
                    dde.NameText.FontWeight = dde.LabelText.FontWeight = dde.FmtText.FontWeight = dde.SizeText.FontWeight = sr ? FontWeights.Bold : FontWeights.Normal;
                    // A drive that is not ready gets no icon image, no usage bar and no
                    // HighlightBorder; because the border stays null the hover and click handlers
                    // return early, so such a row can never be highlighted or selected.
                    if (!di.IsReady)
                    {
                        dde.NameText.Foreground = dde.LabelText.Foreground = dde.FmtText.Foreground = dde.SizeText.Foreground =
                            (System.Windows.Media.SolidColorBrush)this.FindResource("VolumeSummaryNotReadyColorBrush");
                        dde.FmtText.Text = string.Empty;
                        dde.LabelText.Text = "--not ready--";
                    }
                    else
                    {
                        dde.Icon.Width = 24.0;
                        dde.Icon.Height = 24.0;
                        dde.Icon.Source = FSUtil.GetDriveTypeImageInstance(di);
                        // A drive whose FreeSpace equals UInt64.MaxValue gets no usage bar, and
                        // the refresh phase then skips its percentage as well because
                        // FreeSpaceText stays null.
                        if (di.FreeSpace != UInt64.MaxValue)
                        {
                            // Only a CD-ROM reporting zero free space is left without a bar; a
                            // fixed drive with zero free space still gets one and shows 100.00%
                            // used.
                            if (di.FreeSpace != 0 || di.DriveType != DriveType.CDRom)
                            {
                                // Three layers share one grid cell: the stroked outline bar
                                // stretched across the cell, the used bar aligned left whose width
                                // UpdateUsedBarWidth sets, and the centred percentage text; they
                                // are added in that order, so the text is drawn on top.
                                dde.FreeSpaceGrid = new Grid();
                                dde.FullSpaceBar = new Rectangle();
                                dde.FreeSpaceBar = new Rectangle();
                                dde.FreeSpaceText = new TextBlock();
                                dde.FreeSpaceGrid.Tag = dde.FullSpaceBar.Tag = dde.FreeSpaceBar.Tag = dde.FreeSpaceText.Tag = dde;
                                dde.FreeSpaceGrid.MouseEnter += new MouseEventHandler(SelectVolumeBorder_MouseEnter);
                                dde.FreeSpaceGrid.MouseLeave += new MouseEventHandler(SelectVolumeBorder_MouseLeave);
                                dde.FreeSpaceGrid.MouseLeftButtonDown += new MouseButtonEventHandler(HighlightBorder_MouseLeftButtonDown);
                                dde.FullSpaceBar.MouseEnter += new MouseEventHandler(SelectVolumeBorder_MouseEnter);
                                dde.FullSpaceBar.MouseLeave += new MouseEventHandler(SelectVolumeBorder_MouseLeave);
                                // Only the outline bar tracks size changes, because the used bar's
                                // width is derived from the outline's width whenever the column or
                                // window is resized.
                                dde.FullSpaceBar.SizeChanged += FullSpaceBar_SizeChanged;
                                dde.FullSpaceBar.MouseLeftButtonDown += new MouseButtonEventHandler(HighlightBorder_MouseLeftButtonDown);
                                dde.FreeSpaceBar.MouseEnter += new MouseEventHandler(SelectVolumeBorder_MouseEnter);
                                dde.FreeSpaceBar.MouseLeave += new MouseEventHandler(SelectVolumeBorder_MouseLeave);
                                dde.FreeSpaceBar.MouseLeftButtonDown += new MouseButtonEventHandler(HighlightBorder_MouseLeftButtonDown);
                                dde.FreeSpaceText.MouseEnter += new MouseEventHandler(SelectVolumeBorder_MouseEnter);
                                dde.FreeSpaceText.MouseLeave += new MouseEventHandler(SelectVolumeBorder_MouseLeave);
                                dde.FreeSpaceText.MouseLeftButtonDown += new MouseButtonEventHandler(HighlightBorder_MouseLeftButtonDown);
                                dde.FreeSpaceGrid.Margin = new System.Windows.Thickness(4.0, 5.0, 4.0, 5.0);
                                dde.FullSpaceBar.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                                dde.FullSpaceBar.Fill = (System.Windows.Media.SolidColorBrush)this.FindResource("VolumeFullSpaceBarFillBrush");
                                dde.FullSpaceBar.Margin = new System.Windows.Thickness(2.0, 1.0, 2.0, 1.0);
                                dde.FullSpaceBar.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                                dde.FreeSpaceBar.Margin = new System.Windows.Thickness(3.0, 2.0, 3.0, 2.0);
                                dde.FreeSpaceBar.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                                dde.FreeSpaceText.Margin = new System.Windows.Thickness(4.0, 2.0, 4.0, 2.0);
                                dde.FreeSpaceText.Foreground = (System.Windows.Media.SolidColorBrush)this.FindResource("VolumeFullTextBrush");
                                dde.FreeSpaceText.FontSize = 11.0;
                                dde.FreeSpaceText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                                dde.FreeSpaceText.HorizontalAlignment = HorizontalAlignment.Center;
                                dde.FreeSpaceText.TextWrapping = System.Windows.TextWrapping.NoWrap;
                                Grid.SetRow(dde.FreeSpaceGrid, DrRow);
                                // Column 5 follows the icon, name, format, label and size columns
                                // set further down.
                                Grid.SetColumn(dde.FreeSpaceGrid, 5);
                                dde.FreeSpaceGrid.Children.Add(dde.FullSpaceBar);
                                dde.FreeSpaceGrid.Children.Add(dde.FreeSpaceBar);
                                dde.FreeSpaceGrid.Children.Add(dde.FreeSpaceText);
                            }
                        }
                        // For example a format of NTFS shows as "[NTFS]"; an empty or null format
                        // leaves the cell blank.
                        dde.FmtText.Text = string.IsNullOrEmpty(di.DriveFormat) ? string.Empty : string.Format("[{0}]", di.DriveFormat);
                        dde.LabelText.Text = string.IsNullOrEmpty(di.VolumeLabel) ? "<no label>" : string.Format("\"{0}\"", di.VolumeLabel);
                        dde.SizeText.Text = FSUtil.GetLargeByteString(di.TotalSize, AppOptions.GetDisplaySizesFormatString("{0} bytes", new int[1], null), true);
                        // Rows fall into three colour classes: local NTFS volumes, local
                        // FAT-family volumes, and everything else including network and unknown
                        // drives. Only the NTFS class gets a HighlightBorder, so only those rows
                        // respond to hover and click.
                        if (di.DriveType != DriveType.Network && di.DriveType != DriveType.NoRootDirectory && di.DriveType != DriveType.Unknown &&
                            di.DriveFormat == "NTFS")
                        {
                            // The bar may not exist when the free-space checks above skipped it,
                            // so every fill assignment is guarded.
                            if (!object.ReferenceEquals(null, dde.FreeSpaceBar))
                            {
                                dde.FreeSpaceBar.Fill = (System.Windows.Media.SolidColorBrush)this.FindResource("VolumeNTFSUsedSpaceBarFillBrush");
                            }

                            dde.HighlightBorder = new System.Windows.Controls.Border();
                            dde.HighlightBorder.Tag = dde;
                            dde.HighlightBorder.BorderThickness = new System.Windows.Thickness(1.0);
                            dde.HighlightBorder.CornerRadius = new System.Windows.CornerRadius(2.0);
                            dde.HighlightBorder.BorderBrush = (System.Windows.Media.SolidColorBrush)this.FindResource(sr ? "VolumeSelectBorderBrush" : "VolumeHighlightBorderBrush");
                            dde.HighlightBorder.Background = (System.Windows.Media.LinearGradientBrush)this.FindResource(sr ? "VolumeSelectBackgroundBrush" : "VolumeHighlightBackgroundBrush");
                            // Spanning every column puts the border behind the whole row; it is
                            // added to Children before the cell controls, so the cells draw over
                            // it.
                            Grid.SetColumnSpan(dde.HighlightBorder, VolumeSummaryGrid.ColumnDefinitions.Count);
                            Grid.SetRow(dde.HighlightBorder, DrRow);
                            Grid.SetColumn(dde.HighlightBorder, 0);
                            // Opacity zero hides the border while it still takes mouse input,
                            // which is what lets MouseEnter reach it and show it again on hover.
                            dde.HighlightBorder.Opacity = sr ? 100.0 : 0.0;
                            dde.HighlightBorder.MouseEnter += new MouseEventHandler(SelectVolumeBorder_MouseEnter);
                            dde.HighlightBorder.MouseLeave += new MouseEventHandler(SelectVolumeBorder_MouseLeave);
                            dde.HighlightBorder.MouseLeftButtonDown += new MouseButtonEventHandler(HighlightBorder_MouseLeftButtonDown);
                            VolumeSummaryGrid.Children.Add(dde.HighlightBorder);
                            // A selected row uses black text to stand out on the selection
                            // background; unselected rows use the usable colour resource.
                            dde.NameText.Foreground = dde.LabelText.Foreground = dde.FmtText.Foreground = dde.SizeText.Foreground =
                                sr ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black) :
                                (System.Windows.Media.SolidColorBrush)this.FindResource("VolumeSummaryUsableColorBrush");
                        }
                        else if (di.DriveType != DriveType.Network && di.DriveType != DriveType.NoRootDirectory && di.DriveType != DriveType.Unknown &&
                            (di.DriveFormat == "FAT32" || di.DriveFormat == "FAT16" || di.DriveFormat == "FAT12" || di.DriveFormat == "FAT"))
                        {
                            if (!object.ReferenceEquals(null, dde.FreeSpaceBar))
                            {
                                dde.FreeSpaceBar.Fill = (System.Windows.Media.SolidColorBrush)this.FindResource("VolumeFATUsedSpaceBarFillBrush");
                            }
                            // FAT-family rows get the same treatment as NTFS rows for text colour,
                            // but with their own brush and no highlight border.
                            dde.NameText.Foreground = dde.LabelText.Foreground = dde.FmtText.Foreground = dde.SizeText.Foreground =
                                sr ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black) :
                                (System.Windows.Media.SolidColorBrush)this.FindResource("VolumeSummaryFutureUsableColorBrush");
                        }
                        else
                        {
                            if (!object.ReferenceEquals(null, dde.FreeSpaceBar))
                            {
                                dde.FreeSpaceBar.Fill = (System.Windows.Media.SolidColorBrush)this.FindResource("VolumeOtherUsedSpaceBarFillBrush");
                            }
                            dde.NameText.Foreground = dde.LabelText.Foreground = dde.FmtText.Foreground = dde.SizeText.Foreground =
                                (System.Windows.Media.SolidColorBrush)this.FindResource("VolumeSummaryUnusableColorBrush");
                        }
                    }
                    // Columns 0 to 4 hold icon, name, format, label and size, in the order the
                    // grid's column definitions lay them out.
                    Grid.SetRow(dde.Icon, DrRow);
                    Grid.SetRow(dde.NameText, DrRow);
                    Grid.SetRow(dde.LabelText, DrRow);
                    Grid.SetRow(dde.FmtText, DrRow);
                    Grid.SetRow(dde.SizeText, DrRow);
                    Grid.SetColumn(dde.Icon, 0);
                    Grid.SetColumn(dde.NameText, 1);
                    Grid.SetColumn(dde.FmtText, 2);
                    Grid.SetColumn(dde.LabelText, 3);
                    Grid.SetColumn(dde.SizeText, 4);
                    VolumeSummaryGrid.Children.Add(dde.Icon);
                    VolumeSummaryGrid.Children.Add(dde.NameText);
                    VolumeSummaryGrid.Children.Add(dde.FmtText);
                    VolumeSummaryGrid.Children.Add(dde.LabelText);
                    VolumeSummaryGrid.Children.Add(dde.SizeText);
                    // The usage grid exists only when the free-space checks created it.
                    if (!object.ReferenceEquals(null, dde.FreeSpaceGrid))
                    {
                        VolumeSummaryGrid.Children.Add(dde.FreeSpaceGrid);
                    }
                    DrRow++;    // Next row...
                }
                // Cleared so later timer-driven calls only run the refresh phase until the drive
                // set changes again.
                m_NewVolumeList = false; // No longer building a new list!
            }
            {
                // This refresh block runs on every call, whether or not the rows were rebuilt.
                FileVolumeData dfv = ActiveVolumeData;
                foreach (DispDriveInfo di in m_DriveVolumes)
                {   // Recall that there's no ordering/unique correlation of m_DriveVolumes and m_DisplayVolumes.
                    // The lookup by name relies on every drive in m_DriveVolumes having a row;
                    // that holds because UpdateVolumeListInfo forces a rebuild whenever the count
                    // or any name differs.
                    VolumeDisplayElements dde = m_DisplayVolumes[di.Name];
                    // Only the drive shown in the active volume view gets its free-cluster data
                    // refreshed.
                    if (!object.ReferenceEquals(null, dfv) && (di.Name == dfv.DisplayVolumeName))
                    {
                        SetVolumeFreeClusters(di);
                    }
                    if (!object.ReferenceEquals(null, dde.FreeSpaceText))
                    {
                        // Worked example: TotalSize 500 and FreeSpace 125 give 375, then 375 / 500
                        // = 0.75, then 75.0, shown as "75.00% Used". With TotalSize zero the
                        // double division gives NaN rather than throwing.
                        double percusedval = di.TotalSize - di.FreeSpace;
                        percusedval /= di.TotalSize;
                        percusedval *= 100.0d;
                        dde.FreeSpaceText.Text = string.Format("{0:N2}% Used", percusedval);
                        // Forces a layout pass so ActualWidth reflects the new text; the outline
                        // bar's MinWidth is then set to it so the text never overflows the bar.
                        dde.FreeSpaceText.UpdateLayout();
                        dde.FullSpaceBar.MinWidth = dde.FreeSpaceText.ActualWidth;
                        // Recomputes the used bar from the new percentage now rather than waiting
                        // for a size change.
                        UpdateUsedBarWidth(dde);
                        if (!object.ReferenceEquals(null, dfv) && (di.Name == dfv.DisplayVolumeName))
                        {
                            // The header repeats the active drive's usage with its total size, for
                            // example "(75.00% of 500 bytes Used)" under the default format
                            // string.
                            VolumeSummaryUsedText.Text = string.Format("({0:N2}% of {1} Used)", percusedval,
                                FSUtil.GetLargeByteString(di.TotalSize, AppOptions.GetDisplaySizesFormatString("{0} bytes", new int[1], null), false));
                            VolumeSummaryUsedText.Visibility = System.Windows.Visibility.Visible;
                        }
                    }
                }
                // Sizing the summary grid and the selected-volume work grid only matters when the
                // rows were rebuilt.
                if (DoGridResize)
                {
                    UpdateSummaryGridWidth();
                    UpdateSelectedVolumeWorkGrid();
                }
                // Disposing the old rows last means their controls were already removed from the
                // grid by the Clear calls during the rebuild.
                if (!object.ReferenceEquals(null, OldDE))
                {
                    foreach (VolumeDisplayElements de in OldDE)
                    {
                        de.Dispose();
                    }
                }
            }
        }
        /// <summary>
        /// Selects the clicked row's volume. Rows without a HighlightBorder, that is non-NTFS or
        /// not-ready drives, ignore clicks.
        /// </summary>
        private void HighlightBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement fsender = sender as FrameworkElement;
            VolumeDisplayElements HighlightVolData = object.ReferenceEquals(null, fsender) ? null : fsender.Tag as VolumeDisplayElements;
            Border HighlightBorder = object.ReferenceEquals(null, HighlightVolData) ? null : HighlightVolData.HighlightBorder;
            if (object.ReferenceEquals(null, HighlightBorder)) return;
            SelectedVolumeName = HighlightVolData.DriveInfo.Name;
        }
        /// <summary>
        /// Retrieve event for top-level folder pick from folder content list.
        /// </summary>
        /// <param name="SelectedPath"></param>
        internal void UpdatedSelectedPath(List<ItemListData> SelectedPath)
        {
            // A null or empty path clears the selected folder.
            if (object.ReferenceEquals(null, SelectedPath) || SelectedPath.Count == 0)
            {
                SelectedFolder = null;
                return;
            }
            // A pending reselect folder takes priority over the picked path; it is cleared before
            // SelectDataItem runs, so it is used only once.
            if (object.ReferenceEquals(null, m_ReselectFolder))
            {
                // The last entry is the deepest folder in the path; the 'as' cast yields null when
                // that entry is not a DiskFolder.
                SelectedFolder = SelectedPath[SelectedPath.Count - 1] as DiskFolder;
            }
            else
            {
                DiskFolder NewRootFolder = m_ReselectFolder;
                m_ReselectFolder = null;
                m_ActiveVolumeTreeView.SelectDataItem(NewRootFolder);
            }
        }
        void FolderContentDataList_ListCountUpdated(object sender, EventArgs e)
        {
            if (object.ReferenceEquals(sender, FolderContentsDataList))
            {
                // Pluralizes by count, for example "1 item", "0 items" or "1,234 items" with the
                // N0 group separators.
                DirItemsCountLabel.Text = string.Format("{0:N0} item{1}", FolderContentsList.Items.Count, FolderContentsList.Items.Count == 1 ? string.Empty : "s");
            }
        }

        void FolderContentDataList_ListPopulated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Status updates are dropped once the shutdown timer exists. Any exception while setting
        /// the text is shown to the user in a message box instead of escaping.
        /// </summary>
        void SetUpdateStatusText(string NewText)
        {
            try
            {
                if (!object.ReferenceEquals(null, m_ShutdownTimer)) return;
                FragmentSearchUpdateStatus.Text = NewText;
            }
            catch (Exception e)
            {
                string Msg = string.Format("A general processing error has occurred.  We are sorry for the inconvenience.{0}You may wish to stop and restart Disk Spectra before proceeding.{0}If you continue to see this error, please report the problem to Northbrook Software.{0}{0}{1}", Environment.NewLine, e.Message);
                System.Windows.MessageBox.Show(Msg, "Processing Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        void FolderContentDataList_FragmentSearchUpdate(object sender, FragmentSearchUpdateEventArgs args)
        {
            // Events from any list other than the folder contents list are ignored.
            if (!object.ReferenceEquals(sender, FolderContentsDataList)) return;
            string CurrentSearchText = string.Format("searching {0}", args.CurrentSearchDir.FullName);
            // Search updates may arrive on a worker thread; CheckAccess decides whether to set the
            // text directly or queue it asynchronously on the UI thread with the text already
            // formatted.
            if (Dispatcher.CheckAccess())
            {
                SetUpdateStatusText(CurrentSearchText);
            }
            else
            {
                Dispatcher.BeginInvoke(new ThreadStart(() =>
                {
                    SetUpdateStatusText(CurrentSearchText);
                }));
            }
        }
        void FolderContentDataList_ListUpdated(object sender, EventArgs e)
        {
            if (!object.ReferenceEquals(sender, FolderContentsDataList)) return;
            // A finished update of the folder contents list ends the refreshing state.
            RefreshingDirData = false;
        }
        void FullSpaceBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            FrameworkElement fsender = sender as FrameworkElement;
            // The row data comes from the Tag set when the bar was built; a sender without it is
            // ignored.
            VolumeDisplayElements dde = object.ReferenceEquals(null, fsender) ? null : fsender.Tag as VolumeDisplayElements;
            if (!object.ReferenceEquals(null, dde))
            {
                UpdateUsedBarWidth(dde);
            }
        }
        /// <summary>
        /// Hides the hover highlight when the pointer leaves any cell of the row, except on the
        /// selected row, whose border must stay visible.
        /// </summary>
        void SelectVolumeBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            FrameworkElement fsender = sender as FrameworkElement;
            VolumeDisplayElements HighlightVolData = object.ReferenceEquals(null, fsender) ? null : fsender.Tag as VolumeDisplayElements;
            Border HighlightBorder = object.ReferenceEquals(null, HighlightVolData) ? null : HighlightVolData.HighlightBorder;
            if (object.ReferenceEquals(null, HighlightBorder)) return;
            if (IsSelectedVolumeInfo(HighlightVolData)) return;
            HighlightBorder.Opacity = 0.0;
        }

        /// <summary>
        /// Shows the hover highlight on entering any cell of the row; the selected row already
        /// shows its border and is left alone.
        /// </summary>
        void SelectVolumeBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            FrameworkElement fsender = sender as FrameworkElement;
            VolumeDisplayElements HighlightVolData = object.ReferenceEquals(null, fsender) ? null : fsender.Tag as VolumeDisplayElements;
            Border HighlightBorder = object.ReferenceEquals(null, HighlightVolData) ? null : HighlightVolData.HighlightBorder;
            if (object.ReferenceEquals(null, HighlightBorder)) return;
            if (IsSelectedVolumeInfo(HighlightVolData)) return;
            HighlightBorder.Opacity = 100.0;
        }

        /// <summary>
        /// Decides whether the rows must be rebuilt, stores the new list and refreshes the display.
        /// A rebuild is forced on the first non-null list, on a change in drive count, or when any
        /// position changes name or readiness; readiness matters because not-ready rows are built
        /// without icon, bar and border.
        /// </summary>
        void UpdateVolumeListInfo(List<DispDriveInfo> NewInfo)
        {
            try
            {
                if (object.ReferenceEquals(null, m_DriveVolumes))
                {
                    m_NewVolumeList = !object.ReferenceEquals(null, NewInfo);
                }
                else if (NewInfo.Count != m_DriveVolumes.Count)
                {
                    m_NewVolumeList = true;
                }
                else
                {
                    // The lists are compared by position, which relies on both being sorted the
                    // same way. Names are compared for every drive, since the display rows are
                    // keyed by name.
                    for (int i = 0; i < NewInfo.Count; i++)
                    {
                        if (NewInfo[i].IsReady != m_DriveVolumes[i].IsReady ||
                            NewInfo[i].Name != m_DriveVolumes[i].Name)
                        {
                            m_NewVolumeList = true;
                            break;
                        }
                    }
                }
                // Stored even when no rebuild is needed, so the refresh phase uses the latest
                // sizes and free space.
                m_DriveVolumes = NewInfo;
                // The loading label is hidden and the volume panel shown from the first successful
                // list onward.
                LoadingInfoVolumeLabel.Visibility = System.Windows.Visibility.Hidden;
                VolumeInfoDisplay.Visibility = System.Windows.Visibility.Visible;
                UpdateVolumeInfoDisplay();
            }
            catch (Exception e)
            {
                // Any exception in the comparison or display update ends up in this message box
                // rather than propagating to the dispatcher.
                string Msg = string.Format("A general processing error has occurred.  We are sorry for the inconvenience.{0}You may wish to stop and restart Disk Spectra before proceeding.{0}If you continue to see this error, please report the problem to Northbrook Software.{0}{0}{1}", Environment.NewLine, e.Message);
                System.Windows.MessageBox.Show(Msg, "Processing Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Polling loop for the background thread. Each pass builds a fresh sorted list and posts
        /// it to the UI thread without waiting for it to be applied.
        /// </summary>
        void VolumeInfoThreadRun()
        {
            while (true)
            {
                System.IO.DriveInfo[] deviceinfo;
                try
                {
                    deviceinfo = System.IO.DriveInfo.GetDrives();
                    List<DispDriveInfo> PassDriveInfo = new List<DispDriveInfo>();
                    foreach (System.IO.DriveInfo drive in deviceinfo)
                    {
                        PassDriveInfo.Add(new DispDriveInfo(drive));
                    }
                    // Sorting gives a stable order, which the position-by-position comparison in
                    // UpdateVolumeListInfo and the row order both depend on.
                    PassDriveInfo.Sort();
                    if (Dispatcher.CheckAccess())
                    {
                        UpdateVolumeListInfo(PassDriveInfo);
                    }
                    else
                    {
                        // BeginInvoke queues the update and returns at once; the lambda captures
                        // this pass's list, so each queued update sees its own snapshot.
                        Dispatcher.BeginInvoke(new ThreadStart(() =>
                        {
                            UpdateVolumeListInfo(PassDriveInfo);
                        }));
                    }
                }
                catch (ThreadAbortException)
                {   // Handle ThreadAbortException by resetting the abort,
                    // and bailing out of the thread loop.
                    Thread.ResetAbort();
                    // Leaving the loop is the only way the thread ends; every other exception is
                    // swallowed by the empty catch below so polling continues on the next pass.
                    break;
                }
                catch
                {
                }
                // 1000 ms times 10 gives a 10,000 ms pause between polls.
                int SecsPause = 1000 * 10;	// 10 seconds
                Thread.Sleep(SecsPause);
            }
        }
        #endregion  // Volume Info Routines

        #region Navigation Routines

        private void F1HelpExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // The help topic follows the current work mode. Any mode other than None or
            // FreeSpace opens the item detail topic.
            if (WorkMode == WorkAreaMode.None)
            {
                HelpHelper.ShowHelpContextTopic("DiskSpectraHelp.chm", "Application_Window_Layout");
            }
            else if (WorkMode == WorkAreaMode.FreeSpace)
            {
                HelpHelper.ShowHelpContextTopic("DiskSpectraHelp.chm", "Free_Space_Window_Layout");
            }
            else
            {
                HelpHelper.ShowHelpContextTopic("DiskSpectraHelp.chm", "Item_Detail_Window_Layout");
            }
        }
        #endregion  // Navigation Routines

        #endregion  // Methods
    }
}
