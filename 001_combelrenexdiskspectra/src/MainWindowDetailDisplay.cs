/*
 * Fills the main window's item-detail and free-space work areas and switches between them.
 * Assigning FileAttrInfo rebuilds the detail pane: a sorted file-record list, the fragment count
 * and index, the data-stream list and the defrag and VCN-order buttons. Assigning WorkMode moves
 * among the None, FreeSpace, ItemDetail and FragmentSearch modes, and picks fade or flip
 * storyboards from the previous and next mode. IndexSearchMode maps a search sub-mode onto
 * WorkMode. Lock-guarded flags call CheckTreeViewActive only when they change, and the progress
 * helpers do nothing while no notifier exists.
 */
namespace com.belrenex.diskspectra {
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.Linq;
   using System.Windows;
   using System.Windows.Controls;
   using System.Windows.Input;
   using System.Windows.Media;
   using System.Windows.Media.Animation;
   using System.Windows.Shapes;
   using Microsoft.Win32;
   using com.belrenex;
   using com.belrenex.diskspectra.data;
   using com.belrenex.diskspectra.link;
   using _MessageBox = System.Windows.MessageBox;
   using _Clipboard = System.Windows.Clipboard;
   using _Cursors = System.Windows.Input.Cursors;
   using _MessageBoxButton = System.Windows.MessageBoxButton;
   using _MessageBoxImage = System.Windows.MessageBoxImage;
   using _MessageBoxResult = System.Windows.MessageBoxResult;
   using _IOFileInfo = System.IO.FileInfo;

   public partial class MainWindow : Window {
      #region Private Properties

      /// <summary>
      /// The setter clears the detail grid and record list first, so assigning null leaves an empty
      /// pane with both buttons hidden.
      /// </summary>
      private FileAttrContents FileAttrInfo {
         get { return m_FileAttrInfo; }
         set {
            m_FileAttrInfo = value;

            ItemDetailContentsGrid.Children.Clear();
            FileRecordIDsList.Items.Clear();

            // Both buttons are hidden on every assignment and come back only under the conditions
            // checked further down.
            DefragItemButton.Visibility = DisplayVCNOrderButton.Visibility = Visibility.Hidden;
            if (!object.ReferenceEquals(null, m_FileAttrInfo)) {
               SetItemDetailSizes();

               // The header is pluralised from the count, so one id gives "File Table: 1 record"
               // and three give "File Table: 3 records".
               FileRecordsExpander.Header = string.Format("File Table: {0:N0} record{1}", m_FileAttrInfo.UsedFileIDs.Count, m_FileAttrInfo.UsedFileIDs.Count == 1 ? string.Empty : "s");
               // The ids are copied into a list and sorted ascending, so the records always show
               // in numeric order whatever order UsedFileIDs yields.
               List<ulong> __FileIDs = new List<ulong>();
               foreach (ulong _FileID in m_FileAttrInfo.UsedFileIDs) {
                  __FileIDs.Add(_FileID);
               }
               __FileIDs.Sort();
               foreach (ulong _FileID in __FileIDs) {
                  ListBoxItem _Item = new ListBoxItem();
                  // The asterisk marks the record equal to FileRecordID, and only when more than
                  // one record is listed; a single record shows no marker.
                  if (m_FileAttrInfo.FileRecordID == _FileID && __FileIDs.Count > 1) {
                     _Item.Content = string.Format("Record #{0:N0}  *", _FileID);
                  } else {
                     _Item.Content = string.Format("Record #{0:N0}", _FileID);
                  }
                  // The Tag keeps the numeric id, so code reading the selection gets the number
                  // rather than the formatted text.
                  _Item.Tag = _FileID;
                  FileRecordIDsList.Items.Add(_Item);
               }

               SetItemDetailAttrValues(false, false);

               FragmentCountText.Text = m_FileAttrInfo.FragmentCount.ToString("N0");
               if (0 == m_FileAttrInfo.FragmentCount) {
                  FragmentCountLabelPanel.Visibility = FragmentCountLabel.Visibility = Visibility.Hidden;
               } else {

                  // FragmentIndex is kept in tenths: a stored 37 shows as "3.7", and the weight
                  // and brush helpers get _Index * 10, which brings the value back to the tenths
                  // scale (37).
                  float _Index = (float)m_FileAttrInfo.FragmentIndex;
                  _Index /= 10;
                  FragmentIndexText.Text = string.Format("{0:N1}", _Index);

                  FragmentIndexText.FontWeight = FSUtil.GetClusterFragmentIndexWeight(_Index * 10); 
                  // The foreground, background and padding are set in both branches, so no styling
                  // from a previously shown item carries over.
                  if (FileSLink.AppFeatureSupported(AppFeature.ClusterIndexByteHighlighting)) {
                     FragmentIndexText.Foreground = Brushes.Black;
                     FragmentIndexText.Background = FSUtil.GetClusterFragmentIndexBackgroundBrush(_Index * 10);
                     FragmentIndexText.Padding = new Thickness(2, 0, 2, 0);
                  } else {
                     FragmentIndexText.Foreground = (SolidColorBrush)this.FindResource("ItemDetailInfoBrush");
                     FragmentIndexText.Background = null;
                     FragmentIndexText.Padding = new Thickness(0);
                  }

                  FragmentCountLabelPanel.Visibility = FragmentCountLabel.Visibility = Visibility.Visible;
               }

               // The stream list is rebuilt here only when the volume reports FILE_NAMED_STREAMS.
               if (ActiveVolumeData.FileSystemFlagSet(FileSystemFlags.FILE_NAMED_STREAMS)) {
                  DataStreams = m_FileAttrInfo.GetAttrs(NTFSAttrType.ATTR_TYPE_DATA);
               }
               // The defrag button is shown and enabled only for an item marked Defragable.
               if (m_FileAttrInfo.Defragable) {
                  DefragItemButton.Visibility = Visibility.Visible;
                  DefragItemButton.IsEnabled = true;
               }
               // The VCN-order toggle, hidden there too, comes back for an item with clusters to order.
               if (m_FileAttrInfo.ClustersUsed > 0) {
                  DisplayVCNOrderButton.Visibility = Visibility.Visible;
               }
            }
         }
      }

      private List<FileAttributeInfo> DataStreams {
         get { return m_CurrentDataStreams; }
         set {
            m_CurrentDataStreams = object.ReferenceEquals(null, value) ? new List<FileAttributeInfo>() : value;
            ItemDetailStreamNameList.Items.Clear();
            if (object.ReferenceEquals(null, value) || value.Count == 0) {
               ItemDetailStreamsNotice.Text = "<none>";
               ItemDetailStreamsNotice.Visibility = Visibility.Visible;
               ItemDetailStreams.Visibility = Visibility.Hidden;
            }
            else if (value.Count == 1 && string.IsNullOrEmpty(value[0].Name) && SelectedItem is _IOFileInfo) {
               ItemDetailStreamsNotice.Text = "<standard data>";
               ItemDetailStreamsNotice.Visibility = Visibility.Visible;
               ItemDetailStreams.Visibility = Visibility.Hidden;
            }
            else {
               foreach (FileAttributeInfo _DataStreamInfo in m_CurrentDataStreams) {
                  ListBoxItem _Item = new ListBoxItem();
                  string _NameText = _DataStreamInfo.Name;
                  // Unnamed streams in the list are labelled according to what kind of item is
                  // selected.
                  if (string.IsNullOrEmpty(_NameText)) {
                     if (SelectedItem is _IOFileInfo) {
                        _NameText = "<standard data>";
                     } else {
                        _NameText = "<no name>";
                     }
                  }
                  // Each entry reads as "name  [size]", with the size text built by FSUtil from
                  // the AppOptions size pattern. The Tag keeps the stream's FileAttributeInfo.
                  _Item.Content = string.Format("{0}  [{1}]", _NameText, FSUtil.GetLargeByteNonDecimalString(_DataStreamInfo.DataSize, AppOptions.GetDisplaySizesFormatString("{0} B", new int[] { 0 }), false));
                  _Item.Tag = _DataStreamInfo;
                  ItemDetailStreamNameList.Items.Add(_Item);
               }

               // The header uses the count with a thousands separator, for example "2 Streams".
               ItemDetailStreams.Header = string.Format("{0:N0} Streams", m_CurrentDataStreams.Count);
               ItemDetailStreams.Visibility = Visibility.Visible;
               ItemDetailStreamsNotice.Visibility = Visibility.Hidden;
            }
         }
      }

      /// <summary>
      /// Unnamed streams give null or empty names. The default string comparer sorts null before
      /// every other string, so they come first.
      /// </summary>
      private List<string> DataStreamNames {
         get {
            List<string> _Names = new List<string>(DataStreams.Count);
            foreach (FileAttributeInfo _DataStreamInfo in DataStreams) {
               _Names.Add(_DataStreamInfo.Name);
            }
            _Names.Sort();
            return _Names;
         }
      }

      /// <summary>
      /// The result depends only on whether the defrag worker field holds an object.
      /// </summary>
      private bool DefragItemInProgress {
         get {
            if (!object.ReferenceEquals(null, m_DefragItemWorker)) {
               return true;
            }
            return false;
         }
      }

      /// <summary>
      /// This reduces to DefragItemInProgress; the defrag worker is the only item operation
      /// checked.
      /// </summary>
      private bool ItemOperationInProgress {
         get {
            if (DefragItemInProgress) {
               return true;
            }
            return false;
         }
      }

      /// <summary>
      /// This is true while any of five worker or collector fields is set. The defrag worker counts
      /// both here and as an item operation.
      /// </summary>
      private bool VolumeOperationInProgress {
         get {
            if (!object.ReferenceEquals(null, m_VolumeDataLoadWorker)) {
               return true;
            }
            if (!object.ReferenceEquals(null, m_SelectedItemDetailCollector)) {
               return true;
            }
            if (!object.ReferenceEquals(null, m_DefragItemWorker)) {
               return true;
            }
            if (!object.ReferenceEquals(null, m_FreeSpaceFindWorker)) {
               return true;
            }
            if (!object.ReferenceEquals(null, m_FreeSpaceClearWorker)) {
               return true;
            }
            return false;
         }
      }

      /// <summary>
      /// The flag is read and written under ObjLock. The setter returns early when the value is
      /// unchanged, so CheckTreeViewActive runs only on a real change, and it is called after the
      /// lock is released.
      /// </summary>
      private bool IsVolumeSizeProcessorActive {
         get {
            bool _IsActive;
            lock (ObjLock) {
               _IsActive = m_VolumeDataProcessorActive;
            }
            return _IsActive;
         }
         set {
            lock (ObjLock) {
               if (m_VolumeDataProcessorActive == value) {
                  return;
               }
               m_VolumeDataProcessorActive = value;
            }
            CheckTreeViewActive();
         }
      }

      /// <summary>
      /// This follows the same pattern as IsVolumeSizeProcessorActive: a locked read, a locked
      /// change-only write, then CheckTreeViewActive outside the lock.
      /// </summary>
      private bool AreExpandersActive {
         get {
            bool _IsActive;
            lock (ObjLock) {
               _IsActive = m_FolderExpandersActive;
            }
            return _IsActive;
         }
         set {
            lock (ObjLock) {
               if (m_FolderExpandersActive == value) {
                  return;
               }
               m_FolderExpandersActive = value;
            }
            CheckTreeViewActive();
         }
      }

      /// <summary>
      /// Assigning the current value is ignored. The field is updated before WorkMode is set, so
      /// the WorkMode setter reads the new sub-mode when it builds its label.
      /// </summary>
      private FragmentSearchSubMode IndexSearchMode {
         get { return m_IndexSearchMode; }
         set {
            if (m_IndexSearchMode == value) {
               return;
            }
            m_IndexSearchMode = value;

            switch (m_IndexSearchMode) {
               case FragmentSearchSubMode.Disable:
                  // IsChecked is a nullable bool, so a null value counts as unchecked and leads
                  // back to ItemDetail.
                  if (DisplayFreeSpaceToggle.IsChecked != null && DisplayFreeSpaceToggle.IsChecked.Value) {
                      WorkMode = WorkAreaMode.FreeSpace;
                  } else {
                      WorkMode = WorkAreaMode.ItemDetail;
                  }
                  break;

               case FragmentSearchSubMode.FragmentIndex:
               case FragmentSearchSubMode.MinSizeRatio:
               case FragmentSearchSubMode.MaxSizeRatio:
               case FragmentSearchSubMode.MinQuotaRatio:
               case FragmentSearchSubMode.MaxQuotaRatio:
               case FragmentSearchSubMode.HasDataStreams:
               case FragmentSearchSubMode.HasHardLinks:
                  WorkMode = WorkAreaMode.FragmentSearch;
                  break;
            }
         }
      }

      /// <summary>
      /// Assigning the current value is ignored. Otherwise all three mode toggles are disabled at
      /// the start. Only the branches that start no storyboard re-enable them within this setter,
      /// apart from whatever SetFragmentSearchEnable does.
      /// </summary>
      private WorkAreaMode WorkMode {
         get { return m_WorkMode; }
         set {
            if (m_WorkMode == value) {
               return;
            }
            WorkAreaMode _PrevWorkMode = m_WorkMode;

            DisplayFreeSpaceToggle.IsEnabled = DisplayItemDetailToggle.IsEnabled = FragmentSearchToggle.IsEnabled = false;
            bool _ActivateTree = true;
            bool _SelectTreeRootItem = false;

            Storyboard _WorkFadeOutBoard = null;
            string _WorkFadeOutBoardKey = string.Empty;

            Storyboard _WorkFadeInBoard = null;
            string _WorkFadeInBoardKey = string.Empty;

            // The new mode is stored before the switches run, so code reached from the
            // SelectedItem and other assignments below sees it. Clearing ProgressNotifier makes
            // SetProgressNotify and SetProgressState do nothing until InitProgressNotify runs
            // again.
            m_WorkMode = value;
            ProgressNotifier = null;
            switch (_PrevWorkMode) {
               case WorkAreaMode.None:
                  FragmentSearchTitleGrid.Visibility = Visibility.Hidden;
                  break;

               case WorkAreaMode.FreeSpace:
                  // The resource key is recorded along with the storyboard so that
                  // SetRunningStoryboard can file it later. FillBehavior.Stop lets the animated
                  // values revert when the board finishes instead of holding their final frame.
                  _WorkFadeOutBoard = (Storyboard)FindResource(_WorkFadeOutBoardKey = "FreeSpaceWorkFadeOut");
                  _WorkFadeOutBoard.FillBehavior = FillBehavior.Stop;
                  _WorkFadeOutBoard.Completed += FreeSpaceFadeOutBoard_Completed;
                  ActiveFreeSpaceCluster = null;
                  break;

               case WorkAreaMode.ItemDetail:
                  // Leaving ItemDetail fades out only when going to FreeSpace. Going to
                  // FragmentSearch uses the flip storyboard chosen in the next switch.
                  if (value == WorkAreaMode.FreeSpace) {
                     _WorkFadeOutBoard = (Storyboard)FindResource(_WorkFadeOutBoardKey = "ItemDetailWorkFadeOut");
                     _WorkFadeOutBoard.FillBehavior = FillBehavior.Stop;
                     _WorkFadeOutBoard.Completed += ItemDetailFadeOutBoard_Completed;
                     SelectedItem = null;
                  }
                  break;

               case WorkAreaMode.FragmentSearch:
                  // The field is written directly, not through IndexSearchMode, whose setter would
                  // assign WorkMode again from inside this setter.
                  m_IndexSearchMode = FragmentSearchSubMode.Disable;
                  if (value == WorkAreaMode.FreeSpace) {
                     _WorkFadeOutBoard = (Storyboard)FindResource(_WorkFadeOutBoardKey = "ItemDetailWorkFadeOut");
                     _WorkFadeOutBoard.FillBehavior = FillBehavior.Stop;
                     _WorkFadeOutBoard.Completed += ItemDetailFadeOutBoard_Completed;
                     SelectedItem = null;
                  } else {
                     // When moving to any mode other than FreeSpace, the search status, notice and
                     // title are cleared and hidden.
                     FragmentSearchUpdateStatus.Text = string.Empty;
                     FragmentSearchNotice.Text = string.Empty;
                     FragmentSearchNoticePanel.Visibility = System.Windows.Visibility.Hidden;
                     FragmentSearchTitleGrid.Visibility = Visibility.Hidden;
                  }
                  FragmentSearchToggle.ToolTip = "Select to search & display items based on an index/ratio filter";
                  break;
            }
            switch (value) {
               case WorkAreaMode.FreeSpace:
                  _WorkFadeInBoard = (Storyboard)FindResource(_WorkFadeInBoardKey = "FreeSpaceWorkFadeIn");
                  _WorkFadeInBoard.Completed += FreeSpaceFadeInBoard_Completed;
                  DisplayFreeSpaceToggle.IsChecked = true;
                  VolumeDetailWorkGrid.Visibility = FreeSpaceDetailGrid.Visibility = Visibility.Visible;
                  WorkModeLabel.Content = "Mode: Free Space";
                  WorkModeLabel.Visibility = Visibility.Visible;
                  SelectColumnsButton.IsEnabled = false;
                  break;

               case WorkAreaMode.ItemDetail:
                  // The previous mode picks the entry animation: a fade-in from FreeSpace, a flip
                  // back from FragmentSearch, and none otherwise. With no animation the toggles
                  // are enabled at once.
                  if (_PrevWorkMode == WorkAreaMode.FreeSpace) {
                     _WorkFadeInBoard = (Storyboard)FindResource(_WorkFadeInBoardKey = "ItemDetailWorkFadeIn");
                     _WorkFadeInBoard.Completed += ItemDetailFadeInBoard_Completed;
                     FragmentSearchToggle.IsEnabled = false;
                  } else if (_PrevWorkMode == WorkAreaMode.FragmentSearch) {
                     _WorkFadeInBoard = (Storyboard)FindResource(_WorkFadeInBoardKey = "FlipContentsBorderFromSearch");
                     _WorkFadeInBoard.FillBehavior = FillBehavior.Stop;
                     _WorkFadeInBoard.Completed += ContentsTransitionFromSearch_Completed;
                  } else {
                     DisplayItemDetailToggle.IsEnabled = DisplayFreeSpaceToggle.IsEnabled = true;
                  }
                  ResetFolderContentsWindow();
                  DisplayItemDetailToggle.IsChecked = true;
                  WorkModeLabel.Content = "Mode: Item Detail";
                  WorkModeLabel.Visibility = Visibility.Visible;
                  VolumeDetailWorkGrid.Visibility = Visibility.Visible;
                  // While a defrag runs, the detail grid and current selection are left as they
                  // are.
                  if (!DefragItemInProgress) {
                     ItemDetailWorkGrid.Visibility = Visibility.Visible;
                     SelectedItem = null;
                  }
                  _SelectTreeRootItem = false;
                  SelectColumnsButton.IsEnabled = true;
                  break;

               case WorkAreaMode.FragmentSearch:
                  // The entry animation works like ItemDetail's: a fade-in from FreeSpace, a flip
                  // to the search side from ItemDetail, and immediate toggle enabling otherwise.
                  if (_PrevWorkMode == WorkAreaMode.FreeSpace) {
                     _WorkFadeInBoard = (Storyboard)FindResource(_WorkFadeInBoardKey = "ItemDetailWorkFadeIn");
                     _WorkFadeInBoard.Completed += ItemDetailFadeInBoard_Completed;
                  } else if (_PrevWorkMode == WorkAreaMode.ItemDetail) {
                     _WorkFadeInBoard = (Storyboard)FindResource(_WorkFadeInBoardKey = "FlipContentsBorderToSearch");
                     _WorkFadeInBoard.FillBehavior = FillBehavior.Stop;
                     _WorkFadeInBoard.Completed += ContentsTransitionToSearch_Completed;
                  } else {
                     DisplayItemDetailToggle.IsEnabled = DisplayFreeSpaceToggle.IsEnabled = true;
                  }
                  if (!DefragItemInProgress) {
                     ItemDetailWorkGrid.Visibility = Visibility.Visible;
                     SelectedItem = null;
                  }
                  FragmentSearchToggle.IsEnabled = false;
                  FragmentSearchToggle.IsChecked = true;
                  string _WorkModeText = "Index/Ratio Search";
                  // The label text falls back to "Index/Ratio Search" when the sub-mode matches
                  // none of the cases, for example Disable.
                  switch (m_IndexSearchMode) {
                     case FragmentSearchSubMode.FragmentIndex:
                        _WorkModeText = "Fragment Index Search";
                        break;
                     case FragmentSearchSubMode.MaxQuotaRatio:
                        _WorkModeText = "Max Quota Ratio Search";
                        break;
                     case FragmentSearchSubMode.MaxSizeRatio:
                        _WorkModeText = "Max Size Ratio Search";
                        break;
                     case FragmentSearchSubMode.MinQuotaRatio:
                        _WorkModeText = "Min Quota Ratio Search";
                        break;
                     case FragmentSearchSubMode.MinSizeRatio:
                        _WorkModeText = "Min Size Ratio Search";
                        break;
                     case FragmentSearchSubMode.HasDataStreams:
                        _WorkModeText = "Data Streams Search";
                        break;
                     case FragmentSearchSubMode.HasHardLinks:
                        _WorkModeText = "Hard Links Search";
                        break;
                  }
                  WorkModeLabel.Content = string.Format("Mode: Item Detail - {0}", _WorkModeText);
                  WorkModeLabel.Visibility = Visibility.Visible;
                  // FragmentSearch is the only mode that hides the folder tree pane; every other
                  // mode leaves _ActivateTree true.
                  _ActivateTree = false;
                  if (!DefragItemInProgress) {
                     SelectedItem = null;
                  }
                  FragmentSearchToggle.ToolTip = "Click to disable index/ratio search mode";
                  _SelectTreeRootItem = false;
                  SelectColumnsButton.IsEnabled = true;
                  break;

               case WorkAreaMode.None:
                  // None clears the fade-out board chosen by the first switch, so leaving any mode
                  // for None runs no animation and simply collapses the work grids.
                  _WorkFadeInBoardKey = _WorkFadeOutBoardKey = string.Empty;
                  _WorkFadeOutBoard = null;
                  DisplayItemDetailToggle.IsChecked = DisplayFreeSpaceToggle.IsChecked = FragmentSearchToggle.IsChecked = false;
                  DisplayItemDetailToggle.IsEnabled = DisplayFreeSpaceToggle.IsEnabled = FragmentSearchToggle.IsEnabled = false;
                  VolumeDetailWorkGrid.Visibility = FreeSpaceDetailGrid.Visibility = ItemDetailWorkGrid.Visibility = Visibility.Collapsed;
                  WorkModeLabel.Content = null;
                  WorkModeLabel.Visibility = Visibility.Hidden;
                  SelectColumnsButton.IsEnabled = false;
                  break;

               default:
                  WorkModeLabel.Content = null;
                  WorkModeLabel.Visibility = Visibility.Hidden;
                  SelectColumnsButton.IsEnabled = false;
                  break;
            }

            // These steps run after both switches for every mode: they apply the tree pane
            // visibility, then let SetFragmentSearchEnable adjust the search controls.
            FolderTreePaneVisible = _ActivateTree;
            SetFragmentSearchEnable();
            if (_SelectTreeRootItem && FolderListLoadErrorText.Visibility == Visibility.Visible && !object.ReferenceEquals(null, m_ActiveVolumeTreeView)) {
               m_ActiveVolumeTreeView.SelectRootItem(true);
            }
            // The fade-in starts before the fade-out. Each running board is registered under the
            // resource key it was loaded with.
            if (!object.ReferenceEquals(null, _WorkFadeInBoard)) {
               _WorkFadeInBoard.Begin();
               SetRunningStoryboard(_WorkFadeInBoardKey, _WorkFadeInBoard);
            }
            if (!object.ReferenceEquals(null, _WorkFadeOutBoard)) {
               _WorkFadeOutBoard.Begin();
               SetRunningStoryboard(_WorkFadeOutBoardKey, _WorkFadeOutBoard);
            }

            // The status text is refreshed last, so it reflects the mode and selection set above.
            DisplayStatusText();
         }
      }

      #endregion

      #region File Attributes

      /// <summary>
      /// This returns empty for null. The size shown is the allocated space, ClustersUsed *
      /// ClusterSize; for example, 3 clusters of 4096 bytes give 12288 bytes, formatted by FSUtil.
      /// Five spaces separate the name from the bracketed size.
      /// </summary>
      private string ItemDetailAttrHeaderDataText(FileAttributeInfo AttrInfo) {
         if (object.ReferenceEquals(null, AttrInfo)) {
            return string.Empty;
         }
         return string.Format("{0}     [{1}]"
            , AttrInfo.DetailDisplayName
            , FSUtil.GetLargeByteString(
               AttrInfo.ClustersUsed * ActiveVolumeData.ClusterSize
               , AppOptions.GetDisplaySizesFormatString("{0} bytes", new int[] { 0 }), true
            )
         );
      }

      /// <summary>
      /// The size pattern from AppOptions is appended to "{0} : " and formatted with the name and
      /// then ResidentDataSize. Here the index array passed is 1, while the other calls in this
      /// document pass 0.
      /// </summary>
      private string ItemDetailAttrResidentDataText(FileAttributeInfo AttrInfo) {
         if (object.ReferenceEquals(null, AttrInfo)) {
            return string.Empty;
         }
         return string.Format("{0} : "+ AppOptions.GetDisplaySizesFormatString("{0} bytes in file table", new int[] { 1 }), AttrInfo.DetailDisplayName, AttrInfo.ResidentDataSize);
      }

      #endregion

      #region Free Space Stuff

      /// <summary>
      /// Earlier highlights are cleared first. Each data highlight becomes a rectangle of CharWidth
      /// * text length + 2 by TextHeight + 2, placed 1 pixel up and left, so it frames the text
      /// with a 1-pixel margin; for example, 8 characters at width 7 give a width of 58.
      /// </summary>
      private void ShowFreeSpaceHighlights(List<HighlightTextRect> DataHighlights, List<HighlightTextRect> ContentHighlights) {
         ClearFreeSpaceHighlights();
         Rect _DataArea = new Rect();
         foreach (HighlightTextRect _Highlight in DataHighlights) {
            Rectangle _Highlighter = new Rectangle();
            double _Left = _Highlight.LeftPos - 1, _Top = _Highlight.TopPos - 1;
            _Highlighter.Style = (Style)FindResource("SearchHighlightRectangleStyle");
            _Highlighter.Width = (CurrentFreeSpaceDisplayMetrics.CharWidth * _Highlight.Text.Length) + 2;
            _Highlighter.Height = CurrentFreeSpaceDisplayMetrics.TextHeight + 2;
            Canvas.SetLeft(_Highlighter, _Left);
            Canvas.SetTop(_Highlighter, _Top);
            FreeSpaceHighlightDataCanvas.Children.Add(_Highlighter);

            // A zero height marks the running bounding box as empty. The first rectangle seeds it,
            // and each later one widens it to cover both, plus 1. The data canvas then scrolls to
            // the whole box.
            if (_DataArea.Height == 0) {
               _DataArea = new Rect(_Left, _Top, _Highlighter.Width, _Highlighter.Height);
            } else {
               Rect _NextDataArea = new Rect(_Left, _Top, _Highlighter.Width, _Highlighter.Height);
               _Left = Math.Min(_DataArea.Left, _Left);
               _Top = Math.Min(_DataArea.Top, _Top);
               _DataArea = new Rect(
                  _Left
                  , _Top
                  , Math.Max(_DataArea.Right, _NextDataArea.Right) - _Left + 1
                  , Math.Max(_DataArea.Bottom, _NextDataArea.Bottom) - _Top + 1
               );
            }
         }
         if (_DataArea.Height > 0) {
            FreeSpaceHighlightDataCanvas.BringIntoView(_DataArea);
         }

         // The box is reset for the content canvas. An entry with empty Text gets no rectangle but
         // can still get a hover panel below.
         _DataArea = new Rect();
         foreach (HighlightTextRect _Highlight in ContentHighlights) {
            Rectangle _Highlighter = null;
            double _Top = 0, _Left = 0;
            if (!string.IsNullOrEmpty(_Highlight.Text)) {
               _Highlighter = new Rectangle();
               _Highlighter.Style = (Style)FindResource("SearchHighlightRectangleStyle");
               _Highlighter.Width = (CurrentFreeSpaceDisplayMetrics.CharWidth * _Highlight.Text.Length) + 2;
               _Highlighter.Height = CurrentFreeSpaceDisplayMetrics.TextHeight + 2;
               Canvas.SetLeft(_Highlighter, _Left = _Highlight.LeftPos - 1);
               Canvas.SetTop(_Highlighter, _Top = _Highlight.TopPos - 1);
               FreeSpaceContentsHighlightCanvas.Children.Add(_Highlighter);

               if (_DataArea.Height == 0) {
                  _DataArea = new Rect(_Left, _Top, _Highlighter.Width, _Highlighter.Height);
               } else {
                  Rect _NextDataArea = new Rect(_Left, _Top, _Highlighter.Width, _Highlighter.Height);
                  double _UnionLeft = Math.Min(_DataArea.Left, _Left);
                  double _UnionTop = Math.Min(_DataArea.Top, _Top);
                  _DataArea = new Rect(
                     _UnionLeft
                     , _UnionTop
                     , Math.Max(_DataArea.Right, _NextDataArea.Right) - _UnionLeft + 1
                     , Math.Max(_DataArea.Bottom, _NextDataArea.Bottom) - _UnionTop + 1
                  );
               }
               // Each content rectangle is scrolled into view on its own. The box covering every
               // rectangle so far is then scrolled into view on each pass of the loop.
               FreeSpaceContentsHighlightCanvas.BringIntoView(new Rect(_Left, _Top, _Highlighter.Width, _Highlighter.Height));
            }            
            if (_DataArea.Height > 0) {
               FreeSpaceContentsHighlightCanvas.BringIntoView(_DataArea);
            }

            if (!object.ReferenceEquals(null, _Highlight.TextList)) {
               // The hover panel is a styled border holding one 10-point text block per string in
               // TextList, drawn with the display brush.
               Border _Hover = new Border();
               StackPanel _HoverPanel = new StackPanel();
               int _MaxStringLength = 0;
               _Hover.Style = (Style)FindResource("HoverHighlightSpaceBorderStyle");
               foreach (string _Text in _Highlight.TextList) {
                  TextBlock _Block = new TextBlock();
                  _Block.Text = _Text;
                  if (_Text.Length > _MaxStringLength) {
                     _MaxStringLength = _Text.Length;
                  }
                  _Block.FontSize = 10;
                  _Block.Foreground = CurrentFreeSpaceDisplayMetrics.DisplayBrush;
                  _HoverPanel.Children.Add(_Block);
               }
               _Hover.Child = _HoverPanel;
               FreeSpaceContentsHoverCanvas.Children.Add(_Hover);
               // UpdateLayout measures the panel now, so ActualWidth and ActualHeight hold real
               // values for the placement below.
               _Hover.UpdateLayout();
               double _RectLeft = 0, _RectTop = 0;
               // With no rectangle, the panel is centred on the content group's midpoint, then
               // clamped to the canvas edges, with a 2-pixel gap on the right and bottom.
               if (object.ReferenceEquals(null, _Highlighter)) {
                  _RectLeft = _Highlight.LeftPos + (CurrentFreeSpaceDisplayMetrics.ContentGroupDisplaySize / 2) - (_Hover.ActualWidth / 2);
                  _RectTop = _Highlight.TopPos + (CurrentFreeSpaceDisplayMetrics.TextHeight / 2) - (_Hover.ActualHeight / 2);
                  if (_RectLeft < 0) {
                     _RectLeft = 0;
                  } else if (_RectLeft + _Hover.ActualWidth > FreeSpaceContentsHoverCanvas.ActualWidth) {
                     _RectLeft = FreeSpaceContentsHoverCanvas.ActualWidth - _Hover.ActualWidth - 2;
                  }
                  if (_RectTop < 0) {
                     _RectTop = 0;
                  } else if (_RectTop + _Hover.ActualHeight > FreeSpaceContentsHoverCanvas.ActualHeight) {
                     _RectTop = FreeSpaceContentsHoverCanvas.ActualHeight - _Hover.ActualHeight - 2;
                  }
               } else {
                  // With a rectangle, the panel sits 2 pixels below it, left-aligned. If it would
                  // pass the canvas bottom, it moves above the rectangle instead.
                  _RectLeft = _Left ;
                  _RectTop = _Top + _Highlighter.ActualHeight + 2;
                  if (_RectLeft < 0) {
                     _RectLeft = 0;
                  } else if (_RectLeft + _Hover.ActualWidth > FreeSpaceContentsHoverCanvas.ActualWidth) {
                     _RectLeft = FreeSpaceContentsHoverCanvas.ActualWidth - _Hover.ActualWidth - 2;
                  }
                  if (_RectTop < 0) {
                     _RectTop = 0;
                  } else if (_RectTop + _Hover.ActualHeight > FreeSpaceContentsHoverCanvas.ActualHeight) {
                     _RectTop = _Top - _Hover.ActualHeight - 2;
                  }                 
               }
               Canvas.SetLeft(_Hover, _RectLeft);
               Canvas.SetTop(_Hover, _RectTop);
               _Hover.BringIntoView();
            }
         }
      }

      #endregion

      #region Progress Notification Stuff

      /// <summary>
      /// The notifier is bound to this window's handle and stays indeterminate until
      /// SetProgressNotify supplies a value.
      /// </summary>
      private void InitProgressNotify() {
         ProgressNotifier = new ProgressNotify(this.Handle);
         ProgressNotifier.State = ProgressNotify.ProgressState.Indeterminate;         
      }

      private void SetProgressNotify(ulong TotalValue, ulong CurrentValue) {
         // The property is read once into a local, so the null check and the calls act on the same
         // instance even if WorkMode clears the property in between.
         ProgressNotify _Notifier = ProgressNotifier;
         if(object.ReferenceEquals(null, _Notifier)) {
            return;
         }
         _Notifier.SetProgressValue(TotalValue, CurrentValue);
         // Supplying a value also switches the notifier out of the indeterminate state into
         // Normal.
         _Notifier.State = ProgressNotify.ProgressState.Normal;
      }

      private void SetProgressState(ProgressNotify.ProgressState NewState) {
         // Like SetProgressNotify, this does nothing while no notifier exists.
         ProgressNotify _Notifier = ProgressNotifier;
         if (object.ReferenceEquals(null, _Notifier)) {
            return;
         }
         _Notifier.State = NewState;
      }

      #endregion
   }
}
