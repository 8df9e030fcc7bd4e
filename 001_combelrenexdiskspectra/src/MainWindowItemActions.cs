/*
 * Handles the main window's commands for the selected item. These cover extracting and adding
 * alternate data streams, adding an object ID, defragmenting the item, and switching the folder
 * contents to an index, ratio, stream or link search. A defragment runs on a BackgroundWorker
 * whose argument is a DefragItemInfo; both are kept in m_DefragItemWorker and m_DefragInfo, and
 * either the completion handler or StopDefragment clears them. The defragment pane is faded in and
 * out by storyboards whose Completed handlers swap the item-detail and defragment grids, with
 * m_DefragPaneDisplayed tracking which one is shown. Most informational prompts can be turned off
 * for good through FSUtil helper options.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Threading;
using System.IO;
using System.Security;
using System.ServiceModel;

using com.belrenex;
using com.belrenex.diskspectra.link;
using com.belrenex.diskspectra.forms;
using com.belrenex.diskspectra.data;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // Extract Alternate Data Stream command button
        private void ExtractStreamButton_Click(object sender, RoutedEventArgs e)
        {
            // Returns quietly when the feature is off, so the button does nothing rather than
            // showing an error.
            if (!FileSLink.AppFeatureSupported(AppFeature.ExtractDataStream))
                return;

            // An empty stream list means there is nothing to extract, even if a stale selection
            // existed.
            if (ItemDetailStreamNameList.Items.Count < 1)
                return;

            // The selected list entry carries its FileAttributeInfo in Tag; either the selection
            // or the tag may be missing, so each step is null-checked before the stream name is
            // read.
            ListBoxItem metaItem = ItemDetailStreamNameList.SelectedItem as ListBoxItem;

            FileAttributeInfo metaInfo = null;
            if (!object.ReferenceEquals(null, metaItem))
                metaInfo = metaItem.Tag as FileAttributeInfo;

            string dataStreamName = (object.ReferenceEquals(null, metaInfo)) ? null : metaInfo.Name;

            // These three values are filled by the prompt through ref parameters: the target file
            // path, whether to append an extension, and whether to delete the stream afterwards.
            string extractImageTargetName = string.Empty;
            bool extractAppendExtension = false;
            bool deleteStreamAfterExtract = false;

            if (string.IsNullOrEmpty(dataStreamName))
                return;

            // Nothing happens unless the user confirms the dialog, which also supplies the target
            // path used below.
            if (FormsHelper.PromptExtractDataStream(this.SelectedItem, dataStreamName, ref extractImageTargetName, ref extractAppendExtension,
                                                                                         ref deleteStreamAfterExtract))
            {
                try
                {
                    // Only a true result from ExtractFileStream leads to the folder refresh and
                    // the optional delete; a false result ends silently, and an exception goes to
                    // the outer catch.
                    if (this.ActiveVolumeData.ExtractFileStream(this.SelectedItem, extractImageTargetName, dataStreamName, extractAppendExtension))
                    {
                        // The folder list is reloaded only in item-detail mode and only when the
                        // new file lands in the folder on screen. The comparison ignores case by
                        // upper-casing both sides, so a target "c:\temp\x.dat" matches a shown
                        // folder "C:\Temp".
                        if ((this.WorkMode == WorkAreaMode.ItemDetail) && (this.SelectedFolder.FullPathName.ToUpper().Equals(System.IO.Path.GetDirectoryName(extractImageTargetName)
                                                                                                                              .ToUpper())))
                            this.LoadFolderContentsWindow(true);

                        if (deleteStreamAfterExtract)
                        {
                            // Deleting needs a second confirmation whose default button is No, so
                            // pressing Enter keeps the stream.
                            MessageBoxResult deleteStreamConfirm = MessageBox.Show(string.Format("Data stream '{0}' has been extracted to file '{1}'.  Are you sure you want to delete the data stream from '{2}'?", dataStreamName, extractImageTargetName, this.SelectedItem.FullName),
                                                                          "Confirm Data Stream Delete", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

                            if (deleteStreamConfirm == MessageBoxResult.Yes)
                            {
                                try
                                {
                                    // The folder watcher is paused while the stream is removed;
                                    // the finally block turns it back on whether the delete
                                    // succeeds, fails or throws.
                                    this.FolderWatcherEnabled = false;

                                    // A successful delete asks for the item to be reloaded with
                                    // its data-stream section expanded, so the shortened stream
                                    // list is shown.
                                    if (this.ActiveVolumeData.DeleteFileStream(this.SelectedItem, dataStreamName))
                                        this.ReloadItemAction = ReloadCurrentItemAction.ExpandDataStreams;
                                }
                                catch (Exception expt)
                                {
                                    // A delete failure is reported in its own error box and does
                                    // not reach the outer extract-error handler.
                                    this.FolderWatcherEnabled = true;
                                    MessageBox.Show(expt.Message, "Delete Data Stream Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                                finally
                                {
                                    this.FolderWatcherEnabled = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception expt)
                {
                    // Any exception from the extraction itself, or from the folder refresh, is
                    // shown here with its message.
                    MessageBox.Show(expt.Message, "Extract Data Stream Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // Add Alternate Data Stream command button
        private void AddStreamButton_Click(object sender, RoutedEventArgs e)
        {
            // Same feature gate as extraction: an unsupported feature makes the click a no-op.
            if (!FileSLink.AppFeatureSupported(AppFeature.AddDataStream))
                return;

            string dataImageText;
            string dataStreamName;

            // The prompt returns the new stream name and its text content through out parameters;
            // a cancelled prompt leaves the item untouched.
            if (FormsHelper.PromptAddDataStream(this.SelectedItem, out dataStreamName, out dataImageText))
            {
                // An empty stream name is treated as nothing to create, even when the prompt
                // returned true.
                if (!string.IsNullOrEmpty(dataStreamName))
                {
                    // verify the name is not already in use
                    foreach(string metaName in this.DataStreamNames)
                    {
                        // Names are compared after upper-casing, so "Info" and "INFO" count as the
                        // same stream and creation is refused.
                        if (dataStreamName.ToUpper() == metaName.ToUpper())
                        {
                            MessageBox.Show(string.Format("The data stream name '{0}' already exists in '{1}'", metaName, this.SelectedItem.Name),
                                            "Stream Exists", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }

                    // Only a successful create triggers a reload with the stream list expanded;
                    // exceptions are reported and leave the reload action unchanged.
                    try
                    {
                        if (this.ActiveVolumeData.CreateFileStream(this.SelectedItem, dataImageText, dataStreamName))
                            this.ReloadItemAction = ReloadCurrentItemAction.ExpandDataStreams;
                    }
                    catch(Exception expt)
                    {
                        MessageBox.Show(expt.Message, "Create Data Stream Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        // reset switches when data stream section is collapsed
        private void ItemDetailStreams_Collapsed(object sender, RoutedEventArgs e)
        {
            // Clearing the selection keeps a hidden stream from remaining the target of the
            // extract command.
            this.ItemDetailStreamNameList.SelectedItem = null;
        }

        // reset switches when reparse info section is collapsed
        private void ReparseNameDrop_Collapsed(object sender, RoutedEventArgs e)
        {
            // Clearing the selection when the reparse section closes, in the same way as for data
            // streams.
            this.ReparseNameList.SelectedItem = null;
        }

        // Add Object ID command button
        private void AddFileObjIDButton_Click(object sender, RoutedEventArgs e)
        {
            // The whole operation, including the prompt, is wrapped so any exception ends in one
            // error box.
            try
            {
                // The warning that object IDs should not be removed is shown unless the user has
                // chosen earlier to hide it.
                if (!FSUtil.HelperOptionSet(NoHelperMsgPrompts.NoNotifyObjectID))
                {
                    bool hidePrompt = false;
                    // Cancel is the default button, so the user must pick OK to go ahead; ticking
                    // the hide box is stored in hidePrompt.
                    MessagePromptButton resultClick = MessagePrompt.Show(this, string.Format("This operation will add an object ID to '{0}' which will consume a small amount of space in the file record.  Once an object ID is created for an item it should not be removed since these IDs can be used by various file system operations and other utilities.{1}{1}Disk Spectra does not provide functionality to remove object IDs for this reason.", SelectedItem.Name, Environment.NewLine),
                                                                                   "Confirm Add Object ID", 
                                                                                   new MessagePromptButton[] {MessagePromptButton.OK, MessagePromptButton.Cancel},
                                                                                   MsgIconType.Info, MessagePromptButton.Cancel, string.Empty, ref hidePrompt, "Add_Object_ID_Prompt");
                    // The hide choice is saved even when the user then cancels.
                    if (hidePrompt)
                        FSUtil.SetHelperOption(NoHelperMsgPrompts.NoNotifyObjectID, true);

                    if (resultClick == MessagePromptButton.Cancel)
                        return;
                }

                // CreateFileObjID signals failure by returning Guid.Empty rather than throwing,
                // which is why the result is checked below.
                Guid objID = this.ActiveVolumeData.CreateFileObjID(this.SelectedItem);
                
                if (objID == Guid.Empty)
                {
                    MessageBox.Show("The Add Object ID operation failed for an unspecified reason.  Trying the operation again may fix the problem.", "Create Object ID Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // Runs after both success and the Guid.Empty failure, but is skipped when an
                // exception is thrown.
                this.ReloadItemAction = ReloadCurrentItemAction.NoAction;
            }
            catch (Exception expt)
            {
                MessageBox.Show(expt.Message, "Create Object ID Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Defrag Item command button
        private void DefragItemButton_Click(object sender, RoutedEventArgs e)
        {
            // Thin wrapper so the defragment start logic can also be reached from elsewhere in the
            // window.
            this.StartDefragment();
        }

        // start defragmenting this item
        private void StartDefragment()
        {
            // Only one item defragment may run at a time; a live worker reference makes further
            // starts no-ops.
            if (!object.ReferenceEquals(null, this.m_DefragItemWorker))
                return;

            if (!FileSLink.AppFeatureSupported(AppFeature.DefragFile))
                return;

            // Items the attribute info marks as not defragmentable are skipped without a message.
            if (!this.FileAttrInfo.Defragable)
                return;

            string warnItemAttrName = string.Empty;

            // Directories never get the attribute warning; for files the text names System and
            // Hidden together, System alone, or Hidden alone.
            if (!this.FileAttrInfo.ObjDetail.IsDirectory)
            {
                if (this.FileAttrInfo.ObjDetail.IsSystem)
                {
                    if (this.FileAttrInfo.ObjDetail.IsHidden)
                        warnItemAttrName = "System & Hidden attributes";
                    else
                        warnItemAttrName = "System attribute";
                }
                else if (this.FileAttrInfo.ObjDetail.IsHidden)
                    warnItemAttrName = "Hidden attribute";
            }

            // The warning appears only when one of those attributes was found, and No is the
            // default button.
            if (!string.IsNullOrEmpty(warnItemAttrName))
            {
                MessagePromptButton notifyResult = MessagePrompt.Show(string.Format("Some system and utility files are occassionally used in ways that make the files susceptible to errors if they are defragmented while being used.{2}{2}'{0}' is marked with the {1}.  Please check the vendor documentation for this file before proceeding to see if it is listed in the defragment exclusions list.  If it is in the exclusions list, please do not proceed with this defragmentation or follow the vendor's instructions for defragmenting procedures.{2}{2}Would you like to defragment '{0}'?", this.FileAttrInfo.ObjDetail.FullName, warnItemAttrName, Environment.NewLine),
                                                                     "Confirm Defragment",
                                                                     new MessagePromptButton[] { MessagePromptButton.Yes, MessagePromptButton.No },
                                                                                   MsgIconType.Warning, MessagePromptButton.No, "System_File_Defrag_Notice");

                if (notifyResult == MessagePromptButton.No)
                    return;
            }

            // The progress pane is reset before the worker starts: index panel and progress bar
            // hidden, error and notice text hidden, animation shown.
            this.DefragmentingItemInfoText.Text = string.Format("Defragmenting {0}...", this.SelectedItem.Name);
            this.DefragProgressBaseText.Text = string.Empty;
            this.DefragFragmentIndexPanel.Visibility = this.DefragUnfragProgressBar.Visibility = Visibility.Collapsed;
            this.DefragAnimateBase.Visibility = Visibility.Visible;
            this.DefragOpErrorText.Visibility = this.DefragOpNoticeText.Visibility = Visibility.Collapsed;
            // Both buttons stay disabled until the fade-in storyboard completes, where they are
            // enabled again.
            this.CancelDefragItemButton.IsEnabled = this.DefragItemButton.IsEnabled = false;
            this.CancelDefragItemButton.ToolTip = "Stop the defragmenting operation";

            string animateName = "DefragmentAnimation";
            // The full name is captured now so the status text and command-line tip use the item
            // as it was when the defragment began.
            string actItemName = this.SelectedItem.FullName;

            // The storyboard is begun as controllable, so it can be stopped later by name through
            // StopStoryboard; RepeatBehavior.Forever keeps it running until then.
            Storyboard defragAnimate = (Storyboard)this.FindResource(animateName);
            defragAnimate.RepeatBehavior = RepeatBehavior.Forever;
            defragAnimate.Begin(this, true);
            this.SetRunningStoryboard(animateName, defragAnimate);

            // The fade-in runs only when the defragment pane is not already on screen, for example
            // when a result from an earlier run is still being shown.
            if (!this.m_DefragPaneDisplayed)
            {
                string viewInInfoName = "DefragInfoFadeIn";
                Storyboard switch2DefragInfo = (Storyboard)this.FindResource(viewInInfoName);

                switch2DefragInfo.Completed += new EventHandler(this.DefragInTransitionBoard_Completed);
                switch2DefragInfo.Begin();
                this.SetRunningStoryboard(viewInInfoName, switch2DefragInfo);

                this.m_DefragPaneDisplayed = true;
                // The item refresh button is hidden while the defragment pane is shown and is
                // restored when the pane fades out.
                this.SelectedItemRefreshButton.Visibility = Visibility.Collapsed;
            }

            this.UpdateAttrExpanders_Expanded(null);    // clear item display details

            // The same DefragItemInfo is both the worker's argument and the field StopDefragment
            // uses to signal the running operation to stop.
            this.m_DefragInfo = new DefragItemInfo(this.SelectedItem, this.FileAttrInfo.ObjDetail, this.ActiveVolumeData);

            this.m_DefragItemWorker = new BackgroundWorker();
            this.m_DefragItemWorker.DoWork += new DoWorkEventHandler(this.DefragItemWorker_DoWork);
            this.m_DefragItemWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.DefragItemWorker_RunWorkerCompleted);
            // Cancellation is enabled so StopDefragment can call CancelAsync on this worker.
            this.m_DefragItemWorker.WorkerReportsProgress = true;
            this.m_DefragItemWorker.WorkerSupportsCancellation = true;
            // The worker is started before the notices below, so those notices appear while the
            // defragment is already running.
            this.m_DefragItemWorker.RunWorkerAsync(this.m_DefragInfo);

            this.InitProgressNotify();
            this.CheckVolumeOperations();
            this.SetStatusText(StatusMsgType.ItemSelectOperation, string.Format("Defragmenting {0}...", actItemName));

            // The slow-defragment notice applies to files over 1 GiB, files with more than 1000
            // fragments, or files over 10 MiB on a volume with under a fifth of its clusters free.
            // For example, a 50 MiB file on a volume of 1,000,000 clusters with 150,000 free
            // qualifies, since 150,000 is less than 200,000.
            if ((this.FileAttrInfo.ObjDetail.FileSize > 1073741824) || (this.FileAttrInfo.ObjDetail.FragmentCount > 1000) ||
                (this.FileAttrInfo.ObjDetail.FileSize > 10485760 && (this.ActiveVolumeData.FreeClusters < (this.ActiveVolumeData.ClusterCount / 5))))
            {
                if (!FSUtil.HelperOptionSet(NoHelperMsgPrompts.NoNotifyLargeFileDefrag))
                {
                    bool disablePromptForLargeFileDefrag = false;

                    // Purely informational: there is only an OK button, and the defragment keeps
                    // running whatever the answer.
                    MessagePrompt.Show(this, string.Format("Large files, files with a large number of fragments, and/or files on volumes with a small amount of free space can take significant time to defragment while Disk Spectra determines the most efficient way to eliminate fragments and implement the defragmentation process.{0}{0}This defragmentation operation may take considerable time to complete.", Environment.NewLine),
                                       "Defragment Notice", new MessagePromptButton[] {MessagePromptButton.OK},
                                       MsgIconType.Info, string.Empty, ref disablePromptForLargeFileDefrag);

                    if (disablePromptForLargeFileDefrag)
                        FSUtil.SetHelperOption(NoHelperMsgPrompts.NoNotifyLargeFileDefrag, true);
                }
            }

            if (!FSUtil.HelperOptionSet(NoHelperMsgPrompts.NoNotifyDefragItemCmdLine))
            {
                bool disableCmdLineTip = false;

                // Shows the equivalent command line; TrimEnd strips a trailing backslash, so
                // "D:\Logs\" appears as "D:\Logs".
                MessagePrompt.Show(this, string.Format("Note: Defragmenting items can also be done using the Disk Spectra command line interface (DSCmd).{0}{0}The current operation you are running would be started with the following command;{0}{0}    DSCmd /Defrag \"{1}\"{0}{0}Please see the help file for more information.", Environment.NewLine, actItemName.TrimEnd('\\')),
                                   "Tip", new MessagePromptButton[] {MessagePromptButton.OK},
                                   MsgIconType.Info, string.Empty, ref disableCmdLineTip, "DSCmd_Defrag_Tip");

                if (disableCmdLineTip)
                    FSUtil.SetHelperOption(NoHelperMsgPrompts.NoNotifyDefragItemCmdLine, true);
            }
        }

        // defragment item task completed
        private void DefragItemWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // StopDefragment clears m_DefragItemWorker, so when a stopped worker finishes later
            // its completion returns here and leaves the display alone.
            if (object.ReferenceEquals(null, this.m_DefragItemWorker))
                return;

            // A completion from any worker other than the current one is ignored, so an old run
            // cannot reset the state of a newer one.
            if (!object.ReferenceEquals(this.m_DefragItemWorker, sender))
                return;

            this.m_DefragItemWorker = null;
            // The defragment is over, so its status line and item info go too.
            this.m_DefragInfo = null;
            this.ClearStatusText(StatusMsgType.ItemSelectOperation);
            this.DefragProgressFragIndexText.Text = string.Empty;
            this.DefragFragmentIndexPanel.Visibility = this.DefragUnfragProgressBar.Visibility = Visibility.Collapsed;
            this.DefragProgressBaseText.Text = string.Empty;
            
            this.StopStoryboard("DefragmentAnimation", false);

            this.DefragAnimateBase.Visibility = Visibility.Collapsed;
            // The layout error flag is reset on every finish, in the same way StopDefragment
            // resets it.
            this.m_SelectItemLayoutError = false;

            // An exception thrown inside DoWork arrives here as e.Error; its message is shown in
            // the pane, the progress state is set to error, and the pane stays open for the user
            // to close.
            if (!object.ReferenceEquals(null, e.Error))
            {
                this.SetProgressState(ProgressNotify.ProgressState.Error);
                this.CancelDefragItemButton.ToolTip = "Close the defragment information display";
                this.DefragOpErrorText.Text = string.Format("Error defragmenting item{0}{1}", Environment.NewLine, e.Error.Message);
                this.DefragOpErrorText.Visibility = Visibility.Visible;
                this.StopDefragment(false);
                return;
            }

            // A cancelled run closes the pane directly and shows no result.
            if (e.Cancelled)
            {
                this.CloseDefragmentDisplay();
                return;
            }

            // The worker returns a DefragResults; the finally block below disposes it however this
            // handler exits.
            DefragResults dfrgResult = e.Result as DefragResults;

            try
            {
                bool closeWorkerResult = true;
                // No refresh notice is due when the fragment count did not change from a non-zero
                // value: 5 before and 5 after gives false, 5 before and 1 after gives true, and 0
                // before and 0 after also gives true.
                bool refreshDataResult = ((dfrgResult.OriginalFragmentCount == dfrgResult.NewFragmentCount) && (dfrgResult.OriginalFragmentCount > 0)) ? false : true;

                // Results is a flag set. When the Complete flag is present, closeWorkerResult
                // stays true, no message is written and the pane closes; otherwise the pane stays
                // open with an error or notice.
                if ((dfrgResult.Results & DefragResults.ResultType.Complete) != DefragResults.ResultType.Complete)
                {
                    closeWorkerResult = false;

                    this.DefragmentingItemInfoText.Text = string.Format("'{0}' defragment complete", dfrgResult.FileName);

                    if (dfrgResult.HasError)
                    {
                        this.DefragOpErrorText.Visibility = Visibility.Visible;

                        // The error checks run in order, so when both the read-error and lock
                        // flags are set, the read-error text is the one shown.
                        if ((dfrgResult.Results & DefragResults.ResultType.ErrorRead) == DefragResults.ResultType.ErrorRead)
                        {
                            this.DefragOpErrorText.Text = "Defragmenting encountered an error while reading file system item information";
                        }
                        else if ((dfrgResult.Results & DefragResults.ResultType.LockAlreadyExists) == DefragResults.ResultType.LockAlreadyExists)
                        {
                            this.DefragOpErrorText.Text = "Defragmenting operation could not run because another defragment operation is already running on this computer";
                        }
                        else
                        {
                            this.DefragOpErrorText.Text = "Defragmenting could not complete due to an unspecified error";
                        }
                    }
                    else
                    {
                        // A stopped run is reported first; the flag checks that follow only apply
                        // when the run was not stopped.
                        if (dfrgResult.WasStopped)
                        {
                            this.DefragOpNoticeText.Text = "Defragmenting operation was stopped before completing";
                        }
                        else if ((dfrgResult.Results & DefragResults.ResultType.NotMoved) == DefragResults.ResultType.NotMoved)
                        {
                            this.DefragOpNoticeText.Text = "Defragmenting operation completed but was unable to eliminate any fragments";
                            // Nothing moved, so no clusters changed place and the later notice
                            // about moved clusters is suppressed.
                            refreshDataResult = false;
                        }
                        else if ((dfrgResult.Results & DefragResults.ResultType.SomeMoved) == DefragResults.ResultType.SomeMoved)
                        {
                            this.DefragOpNoticeText.Text = "Defragmenting operation completed but was only able to eliminate some of the fragments";
                        }
                        else if ((dfrgResult.Results & DefragResults.ResultType.LockAlreadyExists) == DefragResults.ResultType.LockAlreadyExists)
                        {
                            this.DefragOpNoticeText.Text = "Defragmenting operation could not run because another defragment operation is already running on this computer";
                        }
                        else if ((dfrgResult.Results & DefragResults.ResultType.NotRequired) == DefragResults.ResultType.NotRequired)
                        {
                            this.DefragOpNoticeText.Text = "Defragmenting operation did not find any fragments that could be eliminated";
                            // No fragments were removable, so the moved-cluster notice is
                            // suppressed here too.
                            refreshDataResult = false;
                        }
                        else
                        {
                            this.DefragOpNoticeText.Text = "Defragmenting operation completed with no results";
                        }

                        this.DefragOpNoticeText.Visibility = Visibility.Visible;
                    }
                }

                // With the pane left open, the button now closes the results rather than stopping
                // a run.
                if (!closeWorkerResult)
                    this.CancelDefragItemButton.ToolTip = "Close the defragment information display";

                // The worker field is already null by this point, so this only decides whether the
                // pane closes: true when the run completed, false to keep the message visible.
                this.StopDefragment(closeWorkerResult);

                // The notice about moved clusters and unrefreshed graphs appears only when
                // clusters may have moved and the user has not turned it off.
                if (refreshDataResult && !FSUtil.HelperOptionSet(NoHelperMsgPrompts.NoNotifyDefragChanges))
                {
                    bool disablePromptForChanges = false;

                    MessagePrompt.Show(this, string.Format("A result of defragmentation is that at least some of the clusters of this item have been moved to a different location on the volume.  Some of the old clusters were returned to the system as free clusters.  If this item contains sensitive information, please use the clear free space feature to clear out your free clusters.{0}{0}Also note that the cluster layout & use graphs are not updated as part of this defragment operation.  If you wish, these can be updated by restarting the volume scan operation.", Environment.NewLine),
                           "Defragment Notice", new MessagePromptButton[] { MessagePromptButton.OK },
                           MsgIconType.Info, string.Empty, ref disablePromptForChanges, "Clear_Defragmented_Space_Notice");

                    if (disablePromptForChanges)
                        FSUtil.SetHelperOption(NoHelperMsgPrompts.NoNotifyDefragChanges, true);
                }
            }
            finally
            {
                // Disposing in finally releases the result even if updating the display throws.
                if (!object.ReferenceEquals(null, dfrgResult))
                    dfrgResult.Dispose();
            }
        }

        // defragment worker task
        private void DefragItemWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The argument is the DefragItemInfo passed to RunWorkerAsync; anything else ends the
            // work with a null result.
            DefragItemInfo dfrgWrkArg = e.Argument as DefragItemInfo;

            if (object.ReferenceEquals(null, dfrgWrkArg))
                return;

            // On a single-processor machine the worker thread's priority is lowered so it competes
            // less with the UI thread.
            if (Environment.ProcessorCount < 2)
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;

            // Runs synchronously on the worker thread; an exception thrown here reaches the
            // completion handler as e.Error instead of crashing the window.
            DefragResults wrkResult = dfrgWrkArg.Volume.RunItemDefragment(dfrgWrkArg.ItemHandle);

            e.Result = wrkResult;
        }

        // completion of panel transition between item detail and defragment information
        private void DefragInTransitionBoard_Completed(object sender, EventArgs e)
        {
            // Once the fade-in ends, both grids are fixed at their final opacity and visibility so
            // the pane stays put after the storyboard stops.
            StopStoryboard("DefragInfoFadeIn", false);
            this.ItemDetailDefragInfoGrid.Opacity = 1.0;
            this.ItemDetailDefragInfoGrid.Visibility = System.Windows.Visibility.Visible;
            this.ItemDetailStdInfoGrid.Opacity = 0.0;
            this.ItemDetailStdInfoGrid.Visibility = System.Windows.Visibility.Hidden;
            // The buttons disabled at start are enabled here, and the defrag button is collapsed
            // while the pane is up.
            this.CancelDefragItemButton.IsEnabled = this.DefragItemButton.IsEnabled = true;
            this.DefragItemButton.Visibility = System.Windows.Visibility.Collapsed;
        }

        // Cancel Defrag button
        private void CancelDefragItemButton_Click(object sender, RoutedEventArgs e)
        {
            // Passing true both stops a running defragment and fades the pane back to item
            // details, so the same button also closes a finished result.
            this.StopDefragment(true);
        }

        // Restores display to item detail display when defragment completes
        private void CloseDefragmentDisplay()
        {
            // The guard prevents a second fade-out, and a second Completed handler, when the pane
            // is already closed or closing.
            if (!this.m_DefragPaneDisplayed)
                return;

            this.ProgressNotifier = null;
            string viewOutInfoName = "DefragInfoFadeOut";
            Storyboard switchFromDefragInfo = (Storyboard)this.FindResource(viewOutInfoName);

            // Grids are swapped and the item display restored in
            // DefragOutTransitionBoard_Completed once this fade-out ends.
            switchFromDefragInfo.Completed += new EventHandler(this.DefragOutTransitionBoard_Completed);
            switchFromDefragInfo.Begin();
            this.SetRunningStoryboard(viewOutInfoName, switchFromDefragInfo);

            this.m_DefragPaneDisplayed = false;
            // The folder tree pane is shown again only when the work area is in item-detail mode.
            this.FolderTreePaneVisible = (this.WorkMode == WorkAreaMode.ItemDetail);
            // The selected item is reloaded with the post-defragment action so its new fragment
            // layout is read.
            this.ReloadItemAction = ReloadCurrentItemAction.PostDefrag;
            this.DefragProgressFragIndexText.Text = string.Empty;
            this.DefragFragmentIndexPanel.Visibility = this.DefragUnfragProgressBar.Visibility = Visibility.Collapsed;
            this.DefragProgressBaseText.Text = string.Empty;
        }

        // Stops a defrag operation, if one is active
        private void StopDefragment(bool ChangeDisplay)
        {
            // Stopping only takes effect when both the worker and its info object are present;
            // otherwise only the optional display change happens.
            if (!object.ReferenceEquals(null, this.m_DefragItemWorker) && !object.ReferenceEquals(null, this.m_DefragInfo))
            {
                // CancelAsync only sets the worker's cancellation flag; SetStopEvent is what
                // signals the running defragment inside the DefragItemInfo.
                this.m_DefragItemWorker.CancelAsync();
                this.m_DefragInfo.SetStopEvent();
                this.ClearStatusText(StatusMsgType.ItemSelectOperation);

                // The shared fields are cleared under ObjLock. Because the worker reference
                // becomes null, the later completion of this run is ignored by the completed
                // handler.
                lock (this.ObjLock)
                {
                    this.m_DefragItemWorker = null;
                    this.m_DefragInfo = null;
                    this.m_SelectItemLayoutError = false;
                }

                // A full collection is forced after the references to the stopped worker and its
                // info are dropped.
                GC.Collect();
            }

            if (ChangeDisplay)
                this.CloseDefragmentDisplay();
        }

        // completion of panel transition between defragment information and item detail
        private void DefragOutTransitionBoard_Completed(object sender, EventArgs e)
        {
            // Ends the repeating defragment animation that was started when the defragment began.
            StopStoryboard("DefragmentAnimation", true);
            StopStoryboard("DefragInfoFadeOut", false);
            this.ItemDetailDefragInfoGrid.Opacity = 0.0;
            this.ItemDetailDefragInfoGrid.Visibility = System.Windows.Visibility.Hidden;
            this.ItemDetailStdInfoGrid.Opacity = 1.0;
            this.ItemDetailStdInfoGrid.Visibility = System.Windows.Visibility.Visible;
            this.SelectedItemRefreshButton.Visibility = Visibility.Visible;

            // If the selection was cleared while the pane was up, the item display is reset
            // instead of showing stale details.
            if (object.ReferenceEquals(null, this.SelectedItem))
                this.ResetSelectedItemDisplay();

            // When a detail collector exists, the viewer is kept collapsed, so details are not
            // shown part way through being gathered.
            if (!object.ReferenceEquals(null, this.m_SelectedItemDetailCollector))
                this.ItemDetailInfoViewer.Visibility = Visibility.Collapsed;

            this.DefragmentingItemInfoText.Text = this.DefragProgressFragIndexText.Text = this.DefragProgressBaseText.Text = string.Empty;
            this.DefragFragmentIndexPanel.Visibility = this.DefragUnfragProgressBar.Visibility = System.Windows.Visibility.Collapsed;
        }

        // fragment search is on
        private void FragmentSearchToggle_Checked(object sender, RoutedEventArgs e)
        {
            // Guards against re-entry when the toggle is checked while a search is already the
            // active mode.
            if (this.WorkMode == WorkAreaMode.FragmentSearch)
                return;

            FolderContentFSDisplayList wkList = this.FolderContentsDataList;

            if (object.ReferenceEquals(null, wkList))
                return;

            // The search dialog opens on the current volume and folder and returns the mode,
            // threshold, base folder and options.
            FragmentSearchInput wkWin = new FragmentSearchInput(this.ActiveVolumeData, this.SelectedFolder.DirInfo);

            // ShowDialog returns a nullable bool, so both false and null count as cancel.
            // Unchecking the toggle then fires the Unchecked handler, which returns at once
            // because the work mode is not yet a search.
            if (wkWin.ShowDialog() != true)
            {
                this.FragmentSearchToggle.IsChecked = false;
                return;
            }

            // The raw dialog value is kept for the search call; the float copy is only for display
            // and command-line text.
            int    fndIndex   = wkWin.FragmentIndexValue;
            float  indexValue = fndIndex;
            DirectoryInfo searchDir  = wkWin.BaseFolder;
            
            string indexDesc   = string.Empty;
            string cmdLineCmd  = string.Empty;
            string cmdLineDesc = string.Empty;
            string cmdLineTag  = string.Empty;
            string scanBase    = searchDir.FullName.TrimEnd('\\');
            NoHelperMsgPrompts cmdLinePrompt = NoHelperMsgPrompts.NullPrompt;

            this.IndexSearchMode = wkWin.SearchMode;

            // Link and stream counts are whole numbers and are used as entered, while index and
            // ratio values are stored in tenths: an entered value of 25 is shown as 2.5.
            switch (this.IndexSearchMode)
            {
                case FragmentSearchSubMode.HasHardLinks:
                case FragmentSearchSubMode.HasDataStreams:
                    { // do nothing
                    }
                    break;

                default:
                    {
                        indexValue /= 10;
                    }
                    break;
            }

            // Each mode sets the title suffix, the prompt-suppression option and the tag for its
            // command-line tip; a mode with no case leaves cmdLinePrompt as NullPrompt and no tip
            // is shown.
            switch (this.IndexSearchMode)
            {
                case FragmentSearchSubMode.FragmentIndex:
                    {
                        indexDesc   = string.Format("Fragment Index {0:N1} and above", indexValue);
                        cmdLinePrompt = NoHelperMsgPrompts.NoNotifyFindFragmentsCmdLine;
                        cmdLineDesc = "Finding items by fragment index";
                        cmdLineCmd  = string.Format("DSCmd /Find \"{0}\" /Fragments {1:N1}{2}",  scanBase, indexValue, wkWin.IncludeSubfolders ? " /Subdirs" : string.Empty);
                        cmdLineTag  = "DSCmd_FindFragment_Tip";
                    }
                    break;

                case FragmentSearchSubMode.MinSizeRatio:
                    {
                        indexDesc   = string.Format("Size Ratio above {0:N1}", indexValue);
                        cmdLinePrompt = NoHelperMsgPrompts.NoNotifyFindFragmentsCmdLine;
                        cmdLineDesc = "Finding items by minimum size ratio";
                        cmdLineCmd  = string.Format("DSCmd /Find \"{0}\" /MinSize {1:N1}{2}", scanBase, indexValue, wkWin.IncludeSubfolders ? " /Subdirs" : string.Empty);
                        cmdLineTag  = "DSCmd_FindMinSize_Tip";
                    }
                    break;

                case FragmentSearchSubMode.MinQuotaRatio:
                    {
                        indexDesc   = string.Format("Quota Ratio above {0:N1}", indexValue);
                        cmdLinePrompt = NoHelperMsgPrompts.NoNotifyMinQuotaCmdLine;
                        cmdLineDesc = "Finding items by minimum quota ratio";
                        cmdLineCmd  = string.Format("DSCmd /Find \"{0}\" /MinQuota {1:N1}{2}", scanBase, indexValue, wkWin.IncludeSubfolders ? " /Subdirs" : string.Empty);
                        cmdLineTag  = "DSCmd_FindMinQuota_Tip";
                    }
                    break;

                case FragmentSearchSubMode.MaxSizeRatio:
                    {
                        indexDesc   = string.Format("Size Ratio below {0:N1}", indexValue);
                        cmdLinePrompt = NoHelperMsgPrompts.NoNotifyMaxSizeCmdLine;
                        cmdLineDesc = "Finding items by maximum size ratio";
                        cmdLineCmd  = string.Format("DSCmd /Find \"{0}\" /MaxSize {1:N1}{2}", scanBase, indexValue, wkWin.IncludeSubfolders ? " /Subdirs" : string.Empty);
                        cmdLineTag  = "DSCmd_FindMaxSize_Tip";
                    }
                    break;

                case FragmentSearchSubMode.MaxQuotaRatio:
                    {
                        indexDesc   = string.Format("Quota Ratio below {0:N1}", indexValue);
                        cmdLinePrompt = NoHelperMsgPrompts.NoNotifyMaxQuotaCmdLine;
                        cmdLineDesc = "Finding items by maximum quota ratio";
                        cmdLineCmd  = string.Format("DSCmd /Find \"{0}\" /MaxQuota {1:N1}{2}", scanBase, indexValue, wkWin.IncludeSubfolders ? " /Subdirs" : string.Empty);
                        cmdLineTag  = "DSCmd_FindMaxQuota_Tip";
                    }
                    break;

                case FragmentSearchSubMode.HasDataStreams:
                    {
                        // Only an exact count of 1 uses the singular, so 1 gives "Alternate Data
                        // Stream" and 3 gives "Alternate Data Streams".
                        indexDesc = string.Format("At least {0:N0} Alternate Data Stream{1}", indexValue, (indexValue == 1) ? string.Empty : "s" );
                        cmdLinePrompt = NoHelperMsgPrompts.NoNotifyStreamsCmdLine;
                        cmdLineDesc = "Finding items by number of alternate data streams";
                        cmdLineCmd  = string.Format("DSCmd /Find \"{0}\" /Streams {1:N0}{2}", scanBase, indexValue, wkWin.IncludeSubfolders ? " /Subdirs" : string.Empty);
                        cmdLineTag  = "DSCmd_FindStreams_Tip";
                    }
                    break;

                case FragmentSearchSubMode.HasHardLinks:
                    {
                        indexDesc = string.Format("At least {0:N0} Hard Link{1}", indexValue, (indexValue == 1) ? string.Empty : "s");
                        cmdLinePrompt = NoHelperMsgPrompts.NoNotifyLinksCmdLine;
                        cmdLineDesc = "Finding items by number of hard links";
                        cmdLineCmd  = string.Format("DSCmd /Find \"{0}\" /Links {1:N0}{2}", scanBase, indexValue, wkWin.IncludeSubfolders ? " /Subdirs" : string.Empty);
                        cmdLineTag  = "DSCmd_FindLinks_Tip";
                    }
                    break;
            }

            // The title names ratio searches only when the advanced size filter feature is
            // available.
            this.FragmentIndexTitle.Text = FileSLink.AppFeatureSupported(AppFeature.AdvancedSizeFilter) ? "Index/Ratio Search" : "Fragment Index Search";
            this.FragmentSearchTitleBlockNoteText.Text = string.Format(" - {0}", indexDesc);
            this.ClearStatusText(StatusMsgType.ItemFolderOperation);
            // The search receives the undivided dialog value, not the tenths value shown to the
            // user.
            wkList.FillFragmentValueList(searchDir, wkWin.IncludeSubfolders, fndIndex, 1048576, this.IndexSearchMode, wkWin.MinFilterClusterUse, true);

            // The notice reuses the description in lower case, so the same text serves both the
            // title and the progress line.
            this.FragmentSearchNotice.Text = string.Format("Searching {0} for {1}...", searchDir.FullName, indexDesc.ToLower());
            this.FragmentSearchNoticePanel.Visibility = System.Windows.Visibility.Visible;

            if (wkWin.IncludeSubfolders)
                this.DirItemsLabel.Text = string.Format("{0} + SubFolders", searchDir.FullName);
            else
                this.DirItemsLabel.Text = searchDir.FullName;

            // Setting the refreshing flag before CheckVolumeOperations lets that check treat the
            // folder data as busy while the search fills the list.
            this.RefreshingDirData = true;
            this.CheckVolumeOperations();

            // The tip is shown only for modes that set a prompt option and only while the user has
            // not turned that option off.
            if ((cmdLinePrompt != NoHelperMsgPrompts.NullPrompt) && !FSUtil.HelperOptionSet(cmdLinePrompt))
            {
                bool disableCmdLineTip = false;

                MessagePrompt.Show(this, string.Format("Note: {1} can also be done using the Disk Spectra command line interface (DSCmd).{0}{0}The current operation you are running would be started with the following command;{0}{0}    {2}{0}{0}Please see the help file for more information.", Environment.NewLine, cmdLineDesc, cmdLineCmd),
                                   "Tip", new MessagePromptButton[] {MessagePromptButton.OK},
                                   MsgIconType.Info, string.Empty, ref disableCmdLineTip, cmdLineTag);

                if (disableCmdLineTip)
                    FSUtil.SetHelperOption(cmdLinePrompt, true);
            }
        }

        // clear overlay when folder frame transition to search is complete
        private void ContentsTransitionToSearch_Completed(object sender, EventArgs e)
        {
            // Once the flip to search ends, the search title is shown and the toggle becomes
            // usable again.
            StopStoryboard("FlipContentsBorderToSearch", false);
            this.FragmentSearchTitleGrid.Visibility = System.Windows.Visibility.Visible;
            this.FragmentSearchToggle.IsEnabled = true;
        }

        // fragment search is off
        private void FragmentSearchToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            // Ignored unless a search is active, which is what makes unchecking after a cancelled
            // dialog harmless.
            if (this.WorkMode != WorkAreaMode.FragmentSearch)
                return;

            // Switching the work mode back to item detail is what leaves the search view.
            this.WorkMode = WorkAreaMode.ItemDetail;
        }

        // restore frame once the search page moves off
        private void ContentsTransitionFromSearch_Completed(object sender, EventArgs e)
        {
            // After the flip back, the search title and its description are cleared, the folder
            // refresh button returns, and volume operations are checked again.
            this.StopStoryboard("FlipContentsBorderFromSearch", false);
            this.FragmentSearchTitleBlockNoteText.Text = string.Empty;
            this.FragmentSearchTitleGrid.Visibility = System.Windows.Visibility.Collapsed;
            this.FragmentSearchToggle.IsEnabled = true;
            this.SelectedFolderRefreshButton.Visibility = System.Windows.Visibility.Visible;
            this.CheckVolumeOperations();
        }
    }
}
