/*
 * Handles the free-space view and the item-detail buttons of the main window. A BackgroundWorker
 * turns the user's search settings into option flags, sizes a read window, calls the volume's
 * FindFreeCluster and passes the found cluster, its bytes and its matches on as a
 * FreeSpaceFoundInfo. UI handlers set display modes, cycle through search matches, jump to a typed
 * cluster number, cancel the find or clear workers, map the mouse to a byte offset, and confirm
 * erasing before calling ClearFreeSpaceCluster. The reparse-link and data-stream handlers turn
 * FolderWatcherEnabled off around each file-system change, turn it back on in a finally block, and
 * then set ReloadItemAction.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Drawing.Printing;
using WinFormControls = System.Windows.Forms;
using WinFormMessgBox = System.Windows.Forms.MessageBox;
using WinFormMsgBoxButtons = System.Windows.Forms.MessageBoxButtons;
using WinFormMsgBoxIcon = System.Windows.Forms.MessageBoxIcon;
using WinFormMsgBoxOptions = System.Windows.Forms.MessageBoxOptions;
using WinFormDialogResult = System.Windows.Forms.DialogResult;
using System.Windows.Markup;
using System.Windows.Media.Effects;

using com.belrenex.diskspectra.link;
using com.belrenex.diskspectra.data;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

#region Free Space

#region Free Space Find Operation Handling

        /// <summary>
        /// Runs on the worker thread. e.Argument must be a FreeSpaceFindInfo, because the cast
        /// throws on any other type. Whatever is put in e.Result reaches the worker's completion
        /// handler.
        /// </summary>
        private void FreeSpaceFindWorker_DoWork(object sender, DoWorkEventArgs e)
        {

            // The worker reference is used here only to read CancellationPending after the search
            // returns.
            BackgroundWorker worker = sender as BackgroundWorker;
            FreeSpaceFindInfo info = (FreeSpaceFindInfo)e.Argument;

            byte[] ContentBytes;
            ulong? FoundFreeCluster;
            ulong FoundBufferSize = 0;
            List<FreeSpaceMatch> spaceMatches;
            // Starts with no flags, and each enabled option below ORs in its own bit.
            ClusterSearchOptionFlags SearchOptions = 0;
            int SearchSize;

            // With a single processor, the scan thread drops below normal priority so it does not
            // take the core at the same priority as the UI thread.
            if (Environment.ProcessorCount < 2) {
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            }

            // Each boolean maps to its own flag independently. Signed and unsigned can both be
            // set, and FindFreeCluster decides what that combination means.
            if (info.MoveForward) {
                SearchOptions |= ClusterSearchOptionFlags.CLUSTER_SEARCH_FORWARD;
            }

            if (info.CaseSensitive) {
                SearchOptions |= ClusterSearchOptionFlags.SEARCH_CASE_SENSITIVE;
            }

            if (info.MatchStartString) {
                SearchOptions |= ClusterSearchOptionFlags.SEARCH_MATCH_START;
            }

            if (info.FloatDoublePrecision) {
                SearchOptions |= ClusterSearchOptionFlags.SEARCH_FLOAT_DOUBLE_WIDTH;
            }

            if (info.IntSigned) {
                SearchOptions |= ClusterSearchOptionFlags.SEARCH_INT_IS_SIGNED;
            }

            if (info.IntUnsigned) {
                SearchOptions |= ClusterSearchOptionFlags.SEARCH_INT_IS_UNSIGNED;
            }

            // m_ClusterMapClustersPerGroup is read under ClusterDataLock because other code guards
            // the cluster data with that lock. Half of that group size is the largest read window
            // allowed.
            lock(ClusterDataLock) {
                FoundBufferSize = (m_ClusterMapClustersPerGroup >> 1);
            }

            // SearchSize is the smallest of a per-mode cap (text 1024, numeric 2048, other modes
            // 8192) and min(max(8192, ClusterCount / 128), FoundBufferSize). Example: numeric
            // mode, ClusterCount 4,000,000 gives 31250, and FoundBufferSize 16384 makes the inner
            // value 16384, so SearchSize is 2048. A FoundBufferSize of 512 would instead give 512.
            SearchSize = Math.Min(info.UseSearch == FreeSpaceSearchMode.TextString ? 1024 : (info.UseSearch == FreeSpaceSearchMode.Numeric ? 2048 : 8192),
                                    (int)Math.Min(Math.Max(8192, info.VolumeData.ClusterCount >> 7), FoundBufferSize));

            // The nullable cluster number, the content bytes and the match list come back
            // unchanged from FindFreeCluster and are packed into the result below.
            FoundFreeCluster = info.VolumeData.FindFreeCluster(info.StartingCluster, SearchOptions, info.UseSearch, info.SearchText, info.SearchFloat,
                                                                                info.SearchInt, (uint)SearchSize, out ContentBytes, out spaceMatches);

            // Cancellation is checked only once the search has returned, so a cancel request does
            // not cut FindFreeCluster short from here. With e.Cancel set, reading Result in the
            // completion handler throws, as BackgroundWorker does for cancelled runs.
            if (worker.CancellationPending) {
                e.Cancel = true;
            }

            // The result is built even on cancel, so a completion handler that skips the Cancelled
            // check still has data.
            e.Result = new FreeSpaceFoundInfo(info, FoundFreeCluster, ContentBytes, spaceMatches);

        }

#endregion

#region Free Space Data Display Settings

        /// <summary>
        /// Redraws the contents whenever the grid is resized, so the layout matches the new size.
        /// </summary>
        private void FreeSpaceDataViewGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateFreeSpaceContentsDisplay();
        }

        /// <summary>
        /// The data-width radios only assign FreeSpaceDataDisplayMode; they call nothing else
        /// themselves.
        /// </summary>
        private void FreeSpaceData1ByteRadio_Checked(object sender, RoutedEventArgs e)
        {
            FreeSpaceDataDisplayMode = DisplayDataWidthMode.One;
        }

        private void FreeSpaceData2ByteRadio_Checked(object sender, RoutedEventArgs e)
        {
            FreeSpaceDataDisplayMode = DisplayDataWidthMode.Two;
        }

        private void FreeSpaceData4ByteRadio_Checked(object sender, RoutedEventArgs e)
        {
            FreeSpaceDataDisplayMode = DisplayDataWidthMode.Four;
        }

        private void FreeSpaceData8ByteRadio_Checked(object sender, RoutedEventArgs e)
        {
            FreeSpaceDataDisplayMode = DisplayDataWidthMode.Eight;
        }

#endregion

#region Free Space Search Match Navigation

        /// <summary>
        /// Steps back with wrap-around. With 3 matches, index 0 becomes 2. With no matches the
        /// index becomes -1.
        /// </summary>
        private void PrevFreeSpaceSearchMatchButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentFreeSpaceMatchIndex <= 0) {
                CurrentFreeSpaceMatchIndex = ClusterSearchMatchData.Count - 1;
            } else {
                CurrentFreeSpaceMatchIndex--;
            }            
        }

        /// <summary>
        /// Steps forward with wrap-around. With 3 matches, index 2 becomes 0. With no matches, 0 +
        /// 1 &gt;= 0 keeps it at 0.
        /// </summary>
        private void NextFreeSpaceSearchMatchButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentFreeSpaceMatchIndex + 1 >= ClusterSearchMatchData.Count) {
                CurrentFreeSpaceMatchIndex = 0;
            } else {
                CurrentFreeSpaceMatchIndex++;
            }
        }

#endregion

#region Free Space Content Display Mode

        /// <summary>
        /// The content-format radios only assign FreeSpaceContentDisplayMode, one format each.
        /// </summary>
        private void FreeSpaceContentANSICharactersRadio_Checked(object sender, RoutedEventArgs e)
        {
            FreeSpaceContentDisplayMode = DisplayContentFormat.AnsiChars;
        }

        private void FreeSpaceContentUnicodeCharactersRadio_Checked(object sender, RoutedEventArgs e)
        {
            FreeSpaceContentDisplayMode = DisplayContentFormat.Unicode;
        }

        private void FreeSpaceContentByteRadio_Checked(object sender, RoutedEventArgs e)
        {
            FreeSpaceContentDisplayMode = DisplayContentFormat.Byte;
        }

        private void FreeSpaceContentShortRadio_Checked(object sender, RoutedEventArgs e)
        {
            FreeSpaceContentDisplayMode = DisplayContentFormat.Short;
        }

        private void FreeSpaceContentWordRadio_Checked(object sender, RoutedEventArgs e)
        {
            FreeSpaceContentDisplayMode = DisplayContentFormat.Word;
        }

        private void FreeSpaceContentLongRadio_Checked(object sender, RoutedEventArgs e)
        {
            FreeSpaceContentDisplayMode = DisplayContentFormat.Long;
        }

        private void FreeSpaceContentFloatRadio_Checked(object sender, RoutedEventArgs e)
        {
            FreeSpaceContentDisplayMode = DisplayContentFormat.Float;
        }

        private void FreeSpaceContentDoubleRadio_Checked(object sender, RoutedEventArgs e)
        {
            FreeSpaceContentDisplayMode = DisplayContentFormat.Double;
        }


#endregion

#region Free Space Jump To Cluster Number

        /// <summary>
        /// Swaps the cluster-number label for an editable box and a Go button. Without an active
        /// cluster nothing happens. The button starts disabled until TextChanged finds valid text.
        /// </summary>
        private void FreeSpaceClusterNumberText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            if (!ActiveFreeSpaceCluster.HasValue) {
                return;
            }

            GotoFreeSpaceBlockButton.Visibility = System.Windows.Visibility.Visible;
            GotoFreeSpaceBlockButton.IsEnabled = false;

            FreeSpaceClusterNumberInputText.Visibility = System.Windows.Visibility.Visible;
            FreeSpaceClusterNumberInputText.IsEnabled = true;
            FreeSpaceClusterNumberInputText.Text = ActiveFreeSpaceCluster.Value.ToString();
            // Laying out the box that was just made visible lets Focus succeed, since a box that
            // has not been arranged yet cannot take focus.
            FreeSpaceClusterNumberInputText.UpdateLayout();
            FreeSpaceClusterNumberInputText.Focus();
            // Selects the whole prefilled number so typing replaces it.
            FreeSpaceClusterNumberInputText.SelectionStart = 0;
            FreeSpaceClusterNumberInputText.SelectionLength = FreeSpaceClusterNumberInputText.Text.Length;
            // Sets keyboard focus as well as logical focus so keystrokes go straight into the box.
            System.Windows.Input.Keyboard.Focus(FreeSpaceClusterNumberInputText);

            FreeSpaceClusterNumberText.Visibility = System.Windows.Visibility.Collapsed;

        }

        /// <summary>
        /// Ignores text changes raised before the window has finished loading, then enables Go only
        /// while the text passes IsTextValidULong.
        /// </summary>
        private void FreeSpaceClusterNumberInputText_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!this.IsLoaded) {
                return;
            }
            GotoFreeSpaceBlockButton.IsEnabled = FSUtil.IsTextValidULong(FreeSpaceClusterNumberInputText.Text, true);
        }

        /// <summary>
        /// Returns false when the text fails validation or when parsing or the jump throws, and
        /// true otherwise. Both input controls are disabled before the jump starts, and this method
        /// does not enable them again. If the validator accepts empty text, the method returns true
        /// without jumping.
        /// </summary>
        private bool JumpToClusterNumber(string ClusterNumberText)
        {

            bool WasValid = FSUtil.IsTextValidULong(ClusterNumberText, true);
            if (!WasValid) {
                return WasValid;
            }

            GotoFreeSpaceBlockButton.IsEnabled = false;
            FreeSpaceClusterNumberInputText.IsEnabled = false;
            if (!String.IsNullOrEmpty(ClusterNumberText)) {
                try {
                    ulong GotoNumber = FSUtil.TextULongNumber(ClusterNumberText);
                    // The typed number N is passed as N - 1, and 0 is passed as null. For example,
                    // "500" becomes a start of 499 and "1" becomes 0.
                    if (GotoNumber == 0) {
                        JumpToNearestFreeClusterNumber(null, true, false);
                    }
                    else {
                        JumpToNearestFreeClusterNumber(GotoNumber - 1, true, false);
                    }
                }
                catch {
                    return false;
                }
            }

            return WasValid;

        }

        /// <summary>
        /// The button and the Return key both go through JumpToClusterNumber, and both ignore its
        /// return value.
        /// </summary>
        private void GotoFreeSpaceBlockButton_Click(object sender, RoutedEventArgs e)
        {
            string ClusterNumberText = FreeSpaceClusterNumberInputText.Text;
            JumpToClusterNumber(ClusterNumberText);
        }

        /// <summary>
        /// Escape hides the input box and the Go button, clears the text and shows the label again.
        /// Return submits, and other keys fall through to the text box.
        /// </summary>
        private void FreeSpaceClusterNumberInputText_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) {
                GotoFreeSpaceBlockButton.Visibility = System.Windows.Visibility.Collapsed;
                GotoFreeSpaceBlockButton.IsEnabled = false;
                FreeSpaceClusterNumberInputText.Visibility = System.Windows.Visibility.Collapsed;
                FreeSpaceClusterNumberInputText.IsEnabled = false;
                FreeSpaceClusterNumberInputText.Text = string.Empty;
                FreeSpaceClusterNumberText.Visibility = System.Windows.Visibility.Visible;
                return;
            }

            if (e.Key == Key.Return) {
                string ClusterNumberText = FreeSpaceClusterNumberInputText.Text;
                JumpToClusterNumber(ClusterNumberText);
            }

        }

#endregion

#region Free Space Operation Cancel Button Handling

        /// <summary>
        /// Acts only while a find worker exists. CancelAsync only requests a stop, which DoWork
        /// notices after the search finishes, so the UI shows a pending message and the operation
        /// is still marked active.
        /// </summary>
        private void FreeSpaceSearchCancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (!object.ReferenceEquals(null, m_FreeSpaceFindWorker)) {
                FreeSpaceOperationProgressText.Text = String.Empty;
                FreeSpaceOperationProgressText.Visibility = System.Windows.Visibility.Collapsed;
                m_FreeSpaceFindWorker.CancelAsync();
                FreeSpaceFindErrorText.Text = "Search Operation Cancel Pending...";
                FreeSpaceFindErrorText.Visibility = System.Windows.Visibility.Visible;
                UpdateFreeSpaceOperationActive(true);
            }
        }

#endregion

#region Free Space Data Canvas Mouse Handling

        private void UpdateFreeSpaceDataCanvasMouseOver(object sender, MouseEventArgs e)
        {

            // Hover tracking is off while the display shows searched clusters.
            if (CurrentFreeSpaceClusterSource == FreeSpaceClusterSource.Searched) {
                return;
            }

            Canvas PanelCanvas = sender as Canvas;
            if (object.ReferenceEquals(null, PanelCanvas)) {
                return;
            }

            Point MousePosSender = e.GetPosition(PanelCanvas);
            var hitTestResult = VisualTreeHelper.HitTest(PanelCanvas, MousePosSender) as PointHitTestResult;

            // HitTest returns a result only over rendered content, so over empty canvas the
            // previous offset stays.
            if (hitTestResult != null) {

                Point MousePosRoot = e.GetPosition(this);

                double hitLine = Math.Floor(MousePosSender.Y / CurrentFreeSpaceDisplayMetrics.YOffsetInc);
                double hitGroup = Math.Floor(MousePosSender.X / CurrentFreeSpaceDisplayMetrics.DataGroupDisplayOffset);
                if (MousePosSender.X <= ((hitGroup * CurrentFreeSpaceDisplayMetrics.DataGroupDisplayOffset) + CurrentFreeSpaceDisplayMetrics.DataGroupDisplaySize)) {
                    CurrentFreeFindSpaceByteOffset = (Convert.ToInt32(hitLine) * CurrentFreeSpaceDisplayMetrics.BytesPerLine) + (Convert.ToInt32(hitGroup) * CurrentFreeSpaceDisplayMetrics.BytesPerGroup);
                }
                else {
                    CurrentFreeFindSpaceByteOffset = -1;
                }

            }

        }

        private void FreeSpaceDataCanvas_MouseEnter(object sender, MouseEventArgs e)
        {
            UpdateFreeSpaceDataCanvasMouseOver(sender, e);
        }

        /// <summary>
        /// -1 means no byte is under the pointer.
        /// </summary>
        private void FreeSpaceDataCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            CurrentFreeFindSpaceByteOffset = -1;
        }

        private void FreeSpaceDataCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            UpdateFreeSpaceDataCanvasMouseOver(sender, e);
        }

#endregion

#region Free Space Content Canvas Mouse Handling

        private void UpdateFreeSpaceContentCanvasMouseOver(object sender, MouseEventArgs e)
        {

            Canvas PanelCanvas = sender as Canvas;
            if (object.ReferenceEquals(null, PanelCanvas)) {
                return;
            }

            Point MousePosSender = e.GetPosition(PanelCanvas);
            var hitTestResult = VisualTreeHelper.HitTest(PanelCanvas, MousePosSender) as PointHitTestResult;

            if (hitTestResult != null) {

                Point MousePosRoot = e.GetPosition(this);

            }

        }

        /// <summary>
        /// Enter and Move share one handler, and Leave does nothing for the contents canvas.
        /// </summary>
        private void FreeSpaceContentsCanvas_MouseEnter(object sender, MouseEventArgs e)
        {
           UpdateFreeSpaceContentCanvasMouseOver(sender, e);
        }

        private void FreeSpaceContentsCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void FreeSpaceContentsCanvas_MouseMove(object sender, MouseEventArgs e)
        {
           UpdateFreeSpaceContentCanvasMouseOver(sender, e);
        }

#endregion

#region Window Deactivation Handling

        /// <summary>
        /// When the window loses activation, CheckWindowActivePriority is asked to re-evaluate
        /// priority.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            CheckWindowActivePriority();
        }

#endregion

#region Free Space Data Clear Operation Handling

        /// <summary>
        /// Cancel is the default button, so a stray Enter on the dialog does not erase. After OK,
        /// only the active cluster is cleared, with a count of 1, and nothing happens without an
        /// active cluster.
        /// </summary>
        private void EraseFreeSpaceButton_Click(object sender, RoutedEventArgs e)
        {

            string ConfirmText = "This operation will zero (clear) the data in this free space cluster." + System.Environment.NewLine + System.Environment.NewLine +
                                    "This will not effect any current file or folder contents or items " +
                                    "in the Recycle Bin, but the data in this cluster will no longer be recoverable using file undelete operations or utilities." + System.Environment.NewLine + System.Environment.NewLine +
                                    "Please click OK to continue with this operation.";

            if (System.Windows.MessageBox.Show(ConfirmText, "Confirm Operation", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK) {
                if (ActiveFreeSpaceCluster.HasValue) {
                    ClearFreeSpaceCluster(ActiveFreeSpaceCluster.Value, 1);
                }
            }

        }

        /// <summary>
        /// Same confirmation as the single-cluster erase, but -1 is passed as the count, which
        /// marks this as the whole-volume clear; it still starts from the active cluster and needs
        /// one to exist.
        /// </summary>
        private void EraseAllFreeSpaceButton_Click(object sender, RoutedEventArgs e)
        {

            string ConfirmText = "This operation will zero (clear) the data in all of the free space clusters on this volume." + System.Environment.NewLine + System.Environment.NewLine +
                                    "This will not effect any current file or folder contents or items " +
                                    "in the Recycle Bin, but the data in the free space clusters will no longer be recoverable using file undelete operations or utilities." + System.Environment.NewLine + System.Environment.NewLine +
                                    "Please Note: In order to properly clear free space data on the hard drive, this operation can take some time.  " +
                                    "The work progress will be displayed and you can cancel the operation at any time if you wish." + System.Environment.NewLine + System.Environment.NewLine +
                                    "Please click OK to continue with this operation.";

            if (System.Windows.MessageBox.Show(ConfirmText, "Confirm Operation", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK) {
                if (ActiveFreeSpaceCluster.HasValue) {
                    ClearFreeSpaceCluster(ActiveFreeSpaceCluster.Value, -1);
                }
            }

        }

#endregion

#region Free Space Operation Cancel Button Handling

        /// <summary>
        /// Mirrors the search cancel for the clear worker and also resets and hides the progress
        /// bar. The worker only stops when it next checks for cancellation.
        /// </summary>
        private void EraseFreeSpaceCancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (!object.ReferenceEquals(null, m_FreeSpaceClearWorker)) {
                FreeSpaceOperationProgressText.Text = String.Empty;
                FreeSpaceOperationProgressText.Visibility = System.Windows.Visibility.Collapsed;
                ClearOpProgressBar.Value = 0;
                ClearOpProgressBar.Visibility = System.Windows.Visibility.Collapsed;
                m_FreeSpaceClearWorker.CancelAsync();
                FreeSpaceFindErrorText.Text = "Clearing Operation Cancel Pending...";
                FreeSpaceFindErrorText.Visibility = System.Windows.Visibility.Visible;
                UpdateFreeSpaceOperationActive(true);
            }
        }

#endregion

#endregion

#region Toolbar Help Button Click

        /// <summary>
        /// The toolbar and sidebar help buttons open the same help file by its bare file name.
        /// </summary>
        private void ToolbarHelpIndexButton_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowHelpIndex("DiskSpectraHelp.chm");
        }

        private void ToolbarHelpContentsButton_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowHelpContents("DiskSpectraHelp.chm");
        }

        private void ToolbarHelpSearchButton_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowHelpSearch("DiskSpectraHelp.chm");
        }

        private void ToolbarHelpAboutButton_Click(object sender, RoutedEventArgs e)
        {
            DisplayAbout();
        }

        private void ToolbarHelpWebSiteButton_Click(object sender, RoutedEventArgs e)
        {
            OpenWebSite();
        }

#endregion

#region Sidebar Help Button Click

        private void SideBarHelpIndexButton_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowHelpIndex("DiskSpectraHelp.chm");
        }

        private void SideBarHelpContentsButton_Click(object sender, RoutedEventArgs e)
        {
            HelpHelper.ShowHelpContents("DiskSpectraHelp.chm");
        }

        private void SideBarAboutButton_Click(object sender, RoutedEventArgs e)
        {
            DisplayAbout();
        }

#endregion

#region Web Site and About Display

        /// <summary>
        /// The sidebar passes true to open the home page, while the toolbar button uses the default
        /// false and opens the product page.
        /// </summary>
        private void SideBarHelpWebSiteButton_Click(object sender, RoutedEventArgs e)
        {
            OpenWebSite(true);
        }

        private void DisplayAbout()
        {
            About AboutWin = new About();
            AboutWin.ShowDialog();
        }

        private void OpenWebSite(bool GotoHome = false)
        {
            FileSLink.OpenDoc(GotoHome ? "http://www.softwarevendor.example" : "http://www.softwarevendor.example/products/prods.aspx?id=E1BAA194-1316-44bc-A226-F2E2287DEA35");
        }

#endregion

#region Item Attribute List Button Display State

        /// <summary>
        /// The Add Object ID button shows only when all of these hold: a volume is active, its file
        /// system supports object IDs, the feature is enabled, attribute info exists, and the item
        /// has no object ID yet (Guid.Empty).
        /// </summary>
        private void ShowObjectIDAddButton()
        {

            bool KeepButtonShown = false;
            if (!object.ReferenceEquals(null, ActiveVolumeData) && ActiveVolumeData.FileSystemFlagSet(FileSystemFlags.FILE_SUPPORTS_OBJECT_IDS) &&
                FileSLink.AppFeatureSupported(AppFeature.CREATE_OBJECT_ID) && !object.ReferenceEquals(null, FileAttrInfo) && FileAttrInfo.ObjectID == Guid.Empty) {
                KeepButtonShown = true;
            }

            if (KeepButtonShown) {
                AddFileObjIDButton.Visibility = System.Windows.Visibility.Visible;
            }
            else {
                AddFileObjIDButton.Visibility = System.Windows.Visibility.Collapsed;
            }

        }

        /// <summary>
        /// ReparseCanBeDeleted alone decides visibility. When it is true, FileAttrInfo is
        /// dereferenced for the tooltip, which differs for mount points and other links.
        /// </summary>
        private void ReparseNameList_ShowDeleteButton()
        {
            if (ReparseCanBeDeleted) {
                DelReparseButton.Visibility = System.Windows.Visibility.Visible;
                if (FileAttrInfo.ObjDetail.ParseType == ReparseType.MountPoint) {
                    DelReparseButton.ToolTip = "Delete the selected mount point";
                }
                else {
                    DelReparseButton.ToolTip = "Delete the selected link";
                }
                
            }
            else {
                DelReparseButton.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void ReparseNameList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ReparseNameList_ShowDeleteButton();
        }

        /// <summary>
        /// Sets the delete and extract stream buttons independently, each gated by its feature
        /// flag. For a file, entry 0 of the list hides both buttons. Extract also needs the
        /// selected entry's Tag to be a FileAttributeInfo with a non-zero DataSize.
        /// </summary>
        private void ItemDetailStreamNameList_ShowDeleteButton()
        {

            if (FileSLink.AppFeatureSupported(AppFeature.DELETE_FILE_STREAMS)) {
                if (object.ReferenceEquals(null, ItemDetailStreamNameList.SelectedItem)) {
                    DelStreamButton.Visibility = System.Windows.Visibility.Collapsed;
                }
                else {
                    if (ItemDetailStreamNameList.SelectedIndex == 0 && SelectedItem is FileInfo) {
                        DelStreamButton.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    else {
                        DelStreamButton.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            }
            else {
                DelStreamButton.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (FileSLink.AppFeatureSupported(AppFeature.ExtractDataStream)) {
                if (object.ReferenceEquals(null, ItemDetailStreamNameList.SelectedItem)) {
                    ExtractStreamButton.Visibility = System.Windows.Visibility.Collapsed;
                }
                else {
                    if (ItemDetailStreamNameList.SelectedIndex == 0 && SelectedItem is FileInfo) {
                        ExtractStreamButton.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    else {
                        ListBoxItem itemSelected = ItemDetailStreamNameList.SelectedItem as ListBoxItem;
                        FileAttributeInfo attrInfo = object.ReferenceEquals(null, itemSelected) ? null : itemSelected.Tag as FileAttributeInfo;
                        if (object.ReferenceEquals(null, attrInfo) || attrInfo.DataSize == 0) {
                            ExtractStreamButton.Visibility = System.Windows.Visibility.Collapsed;
                        }
                        else {
                            ExtractStreamButton.Visibility = System.Windows.Visibility.Visible;
                        }
                    }
                }
            }
            else {
                ExtractStreamButton.Visibility = System.Windows.Visibility.Collapsed;
            }

        }

        /// <summary>
        /// Despite its name, the helper updates both the delete and the extract button.
        /// </summary>
        private void ItemDetailStreamNameList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ItemDetailStreamNameList_ShowDeleteButton();
        }

#endregion

#region Item Reparse Operation Handling

        /// <summary>
        /// Returns quietly unless the feature is enabled, attribute info exists and the link is
        /// marked deletable. Then it asks for confirmation with No as the default, adding a note
        /// when the source has System and/or Hidden set.
        /// </summary>
        private void DelReparseButton_Click(object sender, RoutedEventArgs e)
        {

            if (!FileSLink.AppFeatureSupported(AppFeature.RemoveReparse)) {
                return;
            }

            if (object.ReferenceEquals(FileAttrInfo, null)) {
                return;
            }

            if (!FileAttrInfo.ReparseDeleteable) {
                return;
            }

            // The formatted name is only shown to the user. The unformatted name is the path that
            // is checked on disk and passed to DeleteSoftLink.
            string destinationFormatted = SelectedReparseName;
            string destinationName = FSUtil.UnFormatVolumeDisplay(SelectedReparseName);
            string sourceName = FileAttrInfo.ObjDetail.FullName;

            string specialAttrs = string.Empty;
            if (FileAttrInfo.ObjDetail.IsSystem) {
                if (FileAttrInfo.ObjDetail.IsHidden) {
                    specialAttrs = "System & Hidden attributes";
                }
                else {
                    specialAttrs = "System attribute";
                }
            }
            else if (FileAttrInfo.ObjDetail.IsHidden) {
                specialAttrs = "Hidden attribute";
            }

            if (String.IsNullOrEmpty(specialAttrs)) {

                if (System.Windows.MessageBox.Show(
                        String.Format("Are you sure you want to delete this link?" + 
                                        "{0}{0}" +
                                        "This will delete the link from {1} to {2}." + 
                                        "{0}" +
                                        "Any applications depending on this link may experience errors." +
                                        "{0}{0}" +
                                        "Please click 'Yes' to continue with the delete operation.",
                                        Environment.NewLine, sourceName, destinationFormatted),
                                        "Confirm Link Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                                            != MessageBoxResult.Yes) {
                    return;
                }

            }
            else {

                if (System.Windows.MessageBox.Show(
                            String.Format("Are you sure you want to delete this link?" +
                                            "{0}{0}" +
                                            "This will delete the link from {1} to {2}." +
                                            "{0}" +
                                            "Any applications depending on this link may experience errors." +
                                            "{0}{0}" +
                                            "NOTE: '{1}' is marked with the {3}." +
                                            "{0}{0}" +
                                            "Please click 'Yes' to continue with the delete operation.",
                                            Environment.NewLine, sourceName, destinationFormatted, specialAttrs),
                                            "Confirm Link Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                                                != MessageBoxResult.Yes) {
                    return;
                }

            }

            // The source is treated as a directory or a file according to
            // FileAttrInfo.IsDirectory, not by probing the disk.
            System.IO.FileSystemInfo srcItem = FileAttrInfo.IsDirectory ? new DirectoryInfo(sourceName) as FileSystemInfo : new FileInfo(sourceName) as FileSystemInfo;

            FileSystemInfo destItem = System.IO.Directory.Exists(destinationName) ? new DirectoryInfo(destinationName) as FileSystemInfo
                                        : (System.IO.File.Exists(destinationName) ? new FileInfo(destinationName) as FileSystemInfo : null);

            // The folder watcher is off while the link is removed, and the finally block turns it
            // on again whatever the outcome.
            try {

                FolderWatcherEnabled = false;

                // Only a true result refreshes the folder list entry and, for directories, the
                // tree node. A false result changes nothing and shows no message.
                if (ActiveVolumeData.DeleteSoftLink(srcItem, destinationName, FileAttrInfo.ObjDetail.ParseType)) {

                    FolderContentFSDisplayList FolderItems = FolderContentsDataList;
                    if (!object.ReferenceEquals(null, FolderItems)) {
                        FolderItems.CheckItemExists(srcItem);
                    }

                    if (srcItem is DirectoryInfo) {
                        DiskFolder UpdatedSrcDir = new DiskFolder(SelectedFolder, srcItem as DirectoryInfo);
                        m_ActiveVolumeTreeView.UpdateDataItemDisplay(UpdatedSrcDir, false);
                    }

                    // Tells the reload logic to take no further action for the current item after
                    // this change.
                    ReloadItemAction = ReloadCurrentItemAction.NoAction;

                }

            }
            catch (Exception Exx) {
                // Any exception from the delete or the refresh is shown to the user in an error
                // box.
                FolderWatcherEnabled = true;
                System.Windows.MessageBox.Show(Exx.Message, "Delete Link Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally {
                FolderWatcherEnabled = true;
            }

        }

        /// <summary>
        /// Needs the CreateReparse feature and expects FileAttrInfo to be set, because ObjDetail is
        /// read before the dialog opens. The link is created only when the dialog returns true.
        /// </summary>
        private void AddReparseButton_Click(object sender, RoutedEventArgs e)
        {

            if (!FileSLink.AppFeatureSupported(AppFeature.CreateReparse)) {
                return;
            }

            AddSoftLinkWindow AddLinkWin = new AddSoftLinkWindow(ActiveVolumeData, SelectedItem, FileAttrInfo.ObjDetail);
            AddLinkWin.Owner = this;

            bool? res = AddLinkWin.ShowDialog();
            if (res.HasValue && res.Value) {

                LinkType LinkCreateType = AddLinkWin.SetLinkType;
                string srcPath = AddLinkWin.LinkSource;
                string destPath = AddLinkWin.LinkTarget;

                try {

                    FolderWatcherEnabled = false;

                    // CreateSoftLink takes the target path first and the source path second.
                    if (ActiveVolumeData.CreateSoftLink(destPath, srcPath, LinkCreateType)) {

                        // Resets the selected folder's data so its contents are read again.
                        SelectedFolder.ResetData(true);

                        if (SelectedItem is DirectoryInfo) {
                            DiskFolder SelectedDir = new DiskFolder(SelectedFolder.ParentItem, SelectedItem as DirectoryInfo);
                            m_ActiveVolumeTreeView.UpdateDataItemDisplay(SelectedDir, false);
                        }

                        // For a directory source that is not a drive root and sits on the same
                        // root as the selected item, rebuilds the tree node of the source's parent
                        // under its own parent. If that parent is the root, it is also selected
                        // and expanded. The upper-casing makes the path comparisons
                        // case-insensitive.
                        if (System.IO.Directory.Exists(srcPath)) {
                            DirectoryInfo srcDir = new DirectoryInfo(srcPath);
                            if (srcDir.Root.FullName.ToUpper() != srcDir.FullName.ToUpper()) {
                                if (srcDir.Root.FullName.ToUpper() == ((DirectoryInfo)SelectedItem).Root.FullName.ToUpper()) {
                                    DiskFolder srcFolder = m_ActiveVolumeTreeView.GetDirectoryItem(srcDir.Parent);
                                    if (!object.ReferenceEquals(null, srcFolder)) {
                                        DiskFolder srcFolderParent = m_ActiveVolumeTreeView.GetDirectoryItem(srcFolder.DirInfo.Parent);
                                        m_ActiveVolumeTreeView.UpdateDataItemDisplay(new DiskFolder(srcFolderParent, srcFolder.DirInfo), false);
                                        if (srcFolder.DirInfo.Root.FullName.ToUpper() == srcFolder.DirInfo.FullName.ToUpper()) {
                                            m_ActiveVolumeTreeView.SelectAndExpandDataItem(srcFolder);
                                        }
                                    }

                                }
                            }
                        }

                        // Rechecks the selected item, the target and the source in the folder
                        // list. The target and source checks each have their own try block, so a
                        // failure on one does not stop the other and errors are ignored.
                        FolderContentFSDisplayList FolderItems = FolderContentsDataList;
                        if (!object.ReferenceEquals(null, FolderItems)) {
                            FolderItems.CheckItemExists(SelectedItem);
                            try {
                                if (System.IO.Directory.Exists(destPath)) {
                                    FolderItems.CheckItemExists(new DirectoryInfo(destPath));
                                }
                                else if (System.IO.File.Exists(destPath)) {
                                    FolderItems.CheckItemExists(new FileInfo(destPath));
                                }
                            }
                            catch { }
                            try {
                                if (System.IO.Directory.Exists(srcPath)) {
                                    FolderItems.CheckItemExists(new DirectoryInfo(srcPath));
                                }
                                else if (System.IO.File.Exists(srcPath)) {
                                    FolderItems.CheckItemExists(new FileInfo(srcPath));
                                }
                            }
                            catch { }
                        }

                        // Tells the reload logic to take no further action after the link is
                        // created.
                        ReloadItemAction = ReloadCurrentItemAction.NoAction;                        

                    }

                }
                catch (Exception Exx) {
                    FolderWatcherEnabled = true;
                    System.Windows.MessageBox.Show(Exx.Message, "Create Link Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally {
                    FolderWatcherEnabled = true;
                }

            }

        }

#endregion

#region Item Attribute List Button Events

        /// <summary>
        /// Returns unless the feature is enabled, the list has entries and the selected entry's Tag
        /// gives a non-empty stream name. Confirmation defaults to No.
        /// </summary>
        private void DelStreamButton_Click(object sender, RoutedEventArgs e)
        {

            if (!FileSLink.AppFeatureSupported(AppFeature.DELETE_FILE_STREAMS)) {
                return;
            }

            if (ItemDetailStreamNameList.Items.Count < 1) {
                return;
            }

            ListBoxItem itemSelected = ItemDetailStreamNameList.SelectedItem as ListBoxItem;
            FileAttributeInfo attrInfo = object.ReferenceEquals(null, itemSelected) ? null : itemSelected.Tag as FileAttributeInfo;
            string streamName = object.ReferenceEquals(null, attrInfo) ? null : attrInfo.Name;
            if (String.IsNullOrEmpty(streamName)) {
                return;
            }

            if (System.Windows.MessageBox.Show(String.Format("Are you sure you want to delete the data stream '{0}' from '{1}'?", streamName, SelectedItem.FullName),
                                    "Confirm Data Stream Delete", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes) {
                try {
                    FolderWatcherEnabled = false;
                    // A successful delete sets ReloadItemAction to ExpandDataStreams for the
                    // reload step. A false result leaves the reload action unchanged.
                    if (ActiveVolumeData.DeleteFileStream(SelectedItem, streamName)) {
                        ReloadItemAction = ReloadCurrentItemAction.ExpandDataStreams;
                    }
                }
                catch (Exception Exx) {
                    FolderWatcherEnabled = true;
                    System.Windows.MessageBox.Show(Exx.Message, "Delete Data Stream Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally {
                    FolderWatcherEnabled = true;
                }
            }

        }

#endregion

    }
}
