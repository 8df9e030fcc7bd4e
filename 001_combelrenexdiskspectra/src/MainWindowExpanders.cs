/*
 * Handles main-window events for the options, the cluster layout, hard links, deletes and the
 * free-space search controls. The option toggles store hexadecimal display choices. Selecting a
 * file record draws rectangles on cluster layout canvases. Every drawn rectangle is tracked in
 * m_ClusterLayoutHighlights so the next highlight or a cleared selection can remove them. File and
 * folder deletes show a wait cursor and status text, then queue a callback at ContextIdle that
 * asks the user to confirm and then deletes or recycles. Code that changes the disk turns
 * FolderWatcherEnabled off first and turns it back on in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Runtime;
using System.Xml.Serialization;

using com.belrenex.diskspectra;
using com.belrenex.diskspectra.data;
using com.belrenex.diskspectra.link;

using System.Windows.Media.Effects;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ServiceModel;
using Microsoft.Win32;
using System.Windows.Interop;
using System.ServiceModel.Description;
using System.Threading;
using com.belrenex;

namespace com.belrenex.diskspectra
{
	public partial class MainWindow : Window
	{
		#region UI_Methods

      #region OptionsExpander

      /// <summary>
      /// The checked state and AppOptions.DisplayHexClusterCounts stay in step, and the tooltip
      /// always describes what unchecking or checking will switch to.
      /// </summary>
      private void DisplayClusterCountsToggle_Checked(object sender, RoutedEventArgs e)
      {
         DisplayClusterCountsToggle.ToolTip = "Deselect to view cluster counts in decimal";
         AppOptions.DisplayHexClusterCounts = true;
      }

      private void DisplayClusterCountsToggle_Unchecked(object sender, RoutedEventArgs e)
      {
         DisplayClusterCountsToggle.ToolTip = "Select to view cluster counts in hexadecimal";
         AppOptions.DisplayHexClusterCounts = false;
      }

      /// <summary>
      /// Mirrors the cluster-count toggle above, but for AppOptions.DisplayHexClusters, which
      /// controls how the cluster values themselves are shown.
      /// </summary>
      private void DisplayClusterValuesToggle_Checked(object sender, RoutedEventArgs e)
      {
         DisplayClusterValuesToggle.ToolTip = "Deselect to view cluster values in decimal";
         AppOptions.DisplayHexClusters = true;
      }

      private void DisplayClusterValuesToggle_Unchecked(object sender, RoutedEventArgs e)
      {
         DisplayClusterValuesToggle.ToolTip = "Select to view cluster values in hexadecimal";
         AppOptions.DisplayHexClusters = false;
      }

      #endregion

      #region Attribute_UI_Methods

      /// <summary>
      /// Clearing the record selection raises FileRecordIDsList_SelectionChanged when an item was
      /// selected, and that handler removes the record highlights and resets
      /// HighlightedItemClusterGroups. The collapsed expander therefore leaves no stale marks on
      /// the layout.
      /// </summary>
      private void FileRecordsExpander_Collapsed(object sender, RoutedEventArgs e)
      {
         this.FileRecordIDsList.SelectedItem = null;
         this.ItemDetailRecordContentsLayoutGrid.Visibility = Visibility.Collapsed;
      }

      /// <summary>
      /// Shows the record contents grid again, which the collapse handler hid, before passing the
      /// expander on to the shared attribute-expander update.
      /// </summary>
      private void FileRecordsExpander_Expanded(object sender, RoutedEventArgs e)
      {
         this.ItemDetailRecordContentsLayoutGrid.Visibility = Visibility.Visible;
         UpdateAttrExpanders_Expanded(sender as Expander); 
      }

      /// <summary>
      /// Removes every tracked highlight rectangle from whatever canvas holds it, then starts a
      /// fresh list. A rectangle with no parent is skipped, so calling this twice in a row is
      /// harmless. The cast to Canvas relies on HighlightClusterLayoutRectangle adding every
      /// tracked rectangle to a Canvas.
      /// </summary>
      private void ClearClusterLayoutHighlights()
      {
         foreach (Rectangle nextRect in m_ClusterLayoutHighlights)
         {
            if (!object.ReferenceEquals(null, nextRect.Parent))
            {
               ((Canvas)nextRect.Parent).Children.Remove(nextRect);
            }
         }
         // Replacing the list rather than clearing it drops all references to the removed
         // rectangles at once.
         m_ClusterLayoutHighlights = new List<Rectangle>();
      }

      /// <summary>
      /// Draws one highlight rectangle at the given canvas coordinates and records it for
      /// ClearClusterLayoutHighlights. It does nothing when the cluster layout feature is
      /// unavailable.
      /// </summary>
      private void HighlightClusterLayoutRectangle(Canvas OnCanvas, double SetLeft, double SetTop, double SetWidth, double SetHeight, bool WithFill)
      {
         if (!FileSLink.AppFeatureSupported(AppFeature.ClusterLayoutDisplay))
         {
            return;
         }

         Rectangle rectDisplay = new Rectangle();
         rectDisplay.Width = SetWidth;
         rectDisplay.Height = SetHeight;
         // WithFill picks between two style resources: the filled style for a single file record,
         // the outline style for a whole cluster range. FindResource throws if the named style
         // cannot be found.
         rectDisplay.Style = (Style)FindResource(WithFill ? "FillHighlightRectStyle" : "HighlightRectStyle");
         
         Canvas.SetLeft(rectDisplay, SetLeft);
         Canvas.SetTop(rectDisplay, SetTop);
         OnCanvas.Children.Add(rectDisplay);
         
         // Asks the canvas to scroll the new rectangle's area into view, so the highlight is
         // visible even on a long layout.
         OnCanvas.BringIntoView(new Rect(SetLeft, SetTop, SetWidth, SetHeight));
         
         // Tracking the rectangle here is what lets the next highlight call, or a cleared
         // selection, remove it.
         m_ClusterLayoutHighlights.Add(rectDisplay);
      }

      /// <summary>
      /// Outlines the layout area mapped to a cluster range. Old highlights are cleared before the
      /// lookup, so a range missing from m_ClusterLayoutDetailAttrMap leaves the layout with no
      /// highlight at all rather than the previous one.
      /// </summary>
      private void HighlightClusterLayoutRange(ClusterRange Range)
      {
         if (!FileSLink.AppFeatureSupported(AppFeature.ClusterLayoutDisplay))
         {
            return;
         }

         ClearClusterLayoutHighlights();

         if (!m_ClusterLayoutDetailAttrMap.ContainsKey(Range))
         {
            return;
         }
         
         try
         {
            // Each ClusterLayoutLocate holds the canvas and the rectangle on it where the range
            // was drawn, so the highlight can be placed directly without recomputing any layout.
            ClusterLayoutLocate locate = m_ClusterLayoutDetailAttrMap[Range];

            HighlightClusterLayoutRectangle(locate.DisplayCanvas,
                                            locate.DisplayArea.Left, locate.DisplayArea.Top,
                                            locate.DisplayArea.Width, locate.DisplayArea.Height,
                                            false);
         }
         catch (Exception exceptErr)
         {
            MessageBox.Show(string.Format("An error occurred while highlighting the selected cluster range{0}{1}",
                                          Environment.NewLine, exceptErr.Message),
                                          "Error Displaying Highlight",
                                          MessageBoxButton.OK, MessageBoxImage.Error);
         }
      }

      /// <summary>
      /// Fills the slice of each cluster canvas where the given file record sits. Clusters with no
      /// canvas in m_ClusterLayoutRecordIDMap are skipped, so only displayed clusters get a mark.
      /// </summary>
      private void HighlightClusterLayoutRecordNumber(ulong FileID)
      {
         if (!FileSLink.AppFeatureSupported(AppFeature.ClusterLayoutDisplay))
         {
            return;
         }
         
         ClearClusterLayoutHighlights();
         
         // The last argument, false, is passed the same way in FileRecordIDsList_SelectionChanged,
         // so both calls look up the record's clusters with the same setting.
         HashSet<int> clusters = GetFileObjDetailRecordNumClusterNumbers(FileAttrInfo, FileID, false);

         try
         {
            int recordIndex;
            Canvas layoutCanvas;
            double recordWidth;

            foreach (int ClusterNum in clusters)
            {
               if (m_ClusterLayoutRecordIDMap.ContainsKey(ClusterNum))
               {
                  // Each cluster canvas is split into m_FileRecordsPerCluster equal slots, and the
                  // record's slot is its ID modulo that count. For example, with 4 records per
                  // cluster, an 80-wide canvas and FileID 10: index 2, width 20, left edge 40.
                  recordIndex = (int)(FileID % (uint)(m_FileRecordsPerCluster));
                  layoutCanvas = m_ClusterLayoutRecordIDMap[ClusterNum];
                  // The slot width depends only on the canvas and m_FileRecordsPerCluster, so the
                  // highlight spans the full canvas height and one slot's width.
                  recordWidth = layoutCanvas.Width / m_FileRecordsPerCluster;

                  HighlightClusterLayoutRectangle(layoutCanvas, 
                                                  (recordIndex * recordWidth), 0, 
                                                  recordWidth, layoutCanvas.Height, 
                                                  true);
               }
            }
         }
         catch (Exception exceptErr)
         {
            MessageBox.Show(string.Format("An error occurred while highlighting the selected record information{0}{1}",
                                          Environment.NewLine, exceptErr.Message),
                                          "Error Displaying Highlight",
                                          MessageBoxButton.OK, MessageBoxImage.Error);
         }
      }

      /// <summary>
      /// Keeps the layout highlights and HighlightedItemClusterGroups in step with the selected
      /// record. A null or non-ListBoxItem selection clears both.
      /// </summary>
      private void FileRecordIDsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         ListBoxItem recordItem = FileRecordIDsList.SelectedItem as ListBoxItem;

         if (object.ReferenceEquals(null, recordItem))
         {
            HighlightedItemClusterGroups = null;
            ClearClusterLayoutHighlights();
            return;
         }

         // The Tag must hold a boxed ulong record number, because unboxing to ulong fails for any
         // other type.
         ulong FileNum = (ulong)recordItem.Tag;
         
         HighlightClusterLayoutRecordNumber(FileNum);

         // Groups the record's clusters by m_ClusterMapClustersPerGroup, presumably so the cluster
         // map can mark whole groups; the layout canvases were already handled by the call above.
         HighlightedItemClusterGroups = GetFileObjDetailRecordNumClusterGroups(FileAttrInfo,
                                                                               FileNum,
                                                                               m_ClusterMapClustersPerGroup,
                                                                               false);
      }

      #endregion

      /// <summary>
      /// Creates a new hard link to the selected file at a folder and name chosen in AddLinkWindow.
      /// Nothing happens unless the feature is supported and the selection is a FileInfo.
      /// </summary>
      private void AddHardLinkButton_Click(object sender, RoutedEventArgs e)
      {
         if (!FileSLink.AppFeatureSupported(AppFeature.CreateHardLinks))
         {
            return;
         }

         if (object.ReferenceEquals(null, this.SelectedItem))
         {
            return;
         }

         FileInfo FileItem = this.SelectedItem as FileInfo;

         if (object.ReferenceEquals(null, FileItem))
         {
            return;
         }

         AddLinkWindow folderPicker = new AddLinkWindow(String.Format("Add File Hard Link ({0})", FileItem.Name),
                                                        true, "Select the folder location and file name for the new link to " + FileItem.FullName,
                                                        "Folder:", "Name:", FileItem.DirectoryName, string.Empty, "Please select the new link folder");

         // Setting Owner keeps the modal picker tied to and centred on this window.
         folderPicker.Owner = this;

         bool? DialogResult = folderPicker.ShowDialog();

         // ShowDialog returns null or false when the user cancels; only an explicit true
         // continues.
         if (DialogResult.HasValue && DialogResult.Value)
         {
            string ErrorMessages = string.Empty;

            try
            {
               string NewLinkName = System.IO.Path.Combine(folderPicker.SelectedFolder, folderPicker.SelectedName);

               // A link must have a brand-new name, so both an existing file and an existing
               // folder at the combined path are rejected before anything on disk changes.
               if (File.Exists(NewLinkName))
               {
                  MessageBox.Show(string.Format("The file {0} already exists.  Links can only be created to new file names.", NewLinkName),
                                  "Create Link Error - File Exists",
                                  MessageBoxButton.OK, MessageBoxImage.Error);
               }
               else if (Directory.Exists(NewLinkName))
               {
                  MessageBox.Show(string.Format("The new {0} already exists as a folder.  Links can only be created to new file names.", NewLinkName),
                                  "Create Link Error - Folder Exists",
                                  MessageBoxButton.OK, MessageBoxImage.Error);
               }
               else
               {
                  // Turns the folder watcher off while this code changes the folder itself; the
                  // finally block below restores it on every path, including the early return.
                  this.FolderWatcherEnabled = false;
                  if (ActiveVolumeData.CreateFileHardLink(this.SelectedItem.FullName, NewLinkName))
                  {
                     // Reloads the folder contents only when the item detail view is open on the
                     // same folder that received the link. ToUpper makes the path comparison
                     // case-insensitive.
                     if ((this.WorkMode == WorkAreaMode.ItemDetail) &&
                         (this.SelectedFolder.FullPathName.ToUpper().Equals(System.IO.Path.GetDirectoryName(NewLinkName).ToUpper())))
                     {
                        LoadFolderContentsWindow(true);
                     }

                     // Marks the current item to be reloaded with its hard links expanded, so the
                     // new link name shows up in the detail list.
                     ReloadItemAction = ReloadCurrentItemAction.ExpandHardLinks;
                  }
                  else
                  {
                     this.FolderWatcherEnabled = true;
                     MessageBox.Show("Creating the new file link failed due to an unknown error.",
                                     "Create Link Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                     return;
                  }
               }
            }
            catch (Exception exceptErr)
            {
               // The error text is kept and shown after the finally block, so the folder watcher
               // is already back on while the message box is open.
               ErrorMessages = exceptErr.Message;
            }
            finally
            {
               this.FolderWatcherEnabled = true;
            }

            if (!string.IsNullOrEmpty(ErrorMessages))
            {
               MessageBox.Show(ErrorMessages,
                               "Error Creating Link", MessageBoxButton.OK, MessageBoxImage.Error);
            }
         }
      }

      /// <summary>
      /// The delete button is visible only when link deletion is supported and a link name is
      /// selected; every other case collapses it.
      /// </summary>
      private void ItemDetailHardLinkNameList_ShowDeleteButton()
      {
         if (FileSLink.AppFeatureSupported(AppFeature.DeleteHardLinks))
         {
            if (object.ReferenceEquals(null, ItemDetailHardLinkNameList.SelectedItem))
            {
               DelHardLinkButton.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
               DelHardLinkButton.Visibility = System.Windows.Visibility.Visible;
            }
         }
         else
         {
            DelHardLinkButton.Visibility = System.Windows.Visibility.Collapsed;
         }
      }

      private void ItemDetailHardLinkNameList_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         ItemDetailHardLinkNameList_ShowDeleteButton();
      }

      /// <summary>
      /// Runs from the queued dispatcher callback set up by PerformFileDelete. It checks whether
      /// the file is already in the Recycle Bin, releases the wait cursor, asks the user to
      /// confirm, then deletes or recycles. It returns true only when the file or link was removed.
      /// </summary>
      private bool PerformFileDeleteCallback(string DeleteItemName, bool AsLink, long CursorID)
      {
         bool ReturnResult = false;

         try
         {
            // Processes pending Windows Forms messages before the Recycle Bin check, which may
            // take a while.
            System.Windows.Forms.Application.DoEvents();

            FileInfo DelFileInfo = new FileInfo(DeleteItemName);

            bool IsSystem = (DelFileInfo.Attributes & FileAttributes.System) == FileAttributes.System;
            bool IsReadOnly = (DelFileInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;

            // A file with the System attribute gets a warning icon; all other files get a question
            // icon.
            MsgIconType MsgIcon = (MsgIconType)(IsSystem ? MsgIconType.Warning : MsgIconType.Question);

            Dictionary<MessagePromptButton, string> MsgButtons = new Dictionary<MessagePromptButton, string>();

            bool FileInRecycle = false;
            MessagePromptButton PromptResult = MessagePromptButton.Cancel;

            try
            {
               FileInRecycle = ActiveVolumeData.FileInRecycler(DelFileInfo.FullName);
            }
            catch (Exception exceptErr)
            {
               // If the Recycle Bin cannot be queried, the code treats the file as already
               // recycled. That path offers only a permanent delete, never a Recycle button.
               FileInRecycle = true;  // force no intermediate delete button
               System.Windows.MessageBox.Show(string.Format("{0}{1}{1}You will only be given an option to permanently delete this {2} because the Recycle Bin could not be accessed.",
                                                            exceptErr.Message, Environment.NewLine, AsLink ? "link" : "file" ),
                                              "Error Checking Recyle Bin", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // The wait cursor taken in PerformFileDelete is released here, before any prompt, so
            // the user answers with a normal cursor.
            FSUtil.DecMouseOverride(CursorID);

            ClearStatusText(StatusMsgType.ItemCurrent);

            // An item already in the Recycle Bin can only be deleted permanently, so it gets Yes
            // and Cancel. Anything else also gets a No button labelled Recycle.
            if (FileInRecycle)
            {
               string FileDeleteMsg = null;

               if (AsLink)
               {
                  FileDeleteMsg = string.Format("Are you sure you want to permanently delete this link ({2})?{0}{0}{1}Deleting this link could impact the operation of your operating system and/or other applications.",
                                                              Environment.NewLine,
                                                              IsSystem ? string.Format("NOTE: This link file has the System attribute set.{0}{0}", Environment.NewLine) : string.Empty,
                                                              DeleteItemName);

                  PromptResult = MessagePrompt.Show(FileDeleteMsg,
                                                    string.Format("Confirm {0}Link Delete", IsReadOnly ? "Read-Only " : string.Empty),
                                                    new MessagePromptButton[] { MessagePromptButton.Yes, MessagePromptButton.Cancel },
                                                    MsgIcon, MessagePromptButton.Cancel, "Confirm_Link_Delete_Prompt");
               }
               else
               {
                  FileDeleteMsg = string.Format("Are you sure you want to permanently delete this file ({2})?{0}{0}{1}",
                                                              Environment.NewLine,
                                                              IsSystem ? string.Format("NOTE: This file has the System attribute set.{0}{0}", Environment.NewLine) : string.Empty,
                                                              DeleteItemName);

                  PromptResult = MessagePrompt.Show(FileDeleteMsg,
                                                    string.Format("Confirm {0}File Delete", IsReadOnly ? "Read-Only " : string.Empty),
                                                    new MessagePromptButton[] { MessagePromptButton.Yes, MessagePromptButton.Cancel },
                                                    MsgIcon, MessagePromptButton.Cancel);
               }
            }
            else
            {
               string FileDeleteMsg = null;

               if (AsLink)
               {
                  FileDeleteMsg = string.Format("Are you sure you want to delete this link ({2})?{0}{0}{1}Deleting this link could impact the operation of your operating system and/or other applications.",
                                                              Environment.NewLine,
                                                              IsSystem ? string.Format("NOTE: This link file has the System attribute set.{0}{0}", Environment.NewLine) : string.Empty,
                                                              DeleteItemName);
               }
               else
               {
                  FileDeleteMsg = string.Format("Are you sure you want to delete this file ({2})?{0}{0}{1}",
                                                              Environment.NewLine,
                                                              IsSystem ? string.Format("NOTE: This file has the System attribute set.{0}{0}", Environment.NewLine) : string.Empty,
                                                              DeleteItemName);
               }
               // The same text is appended for files and links and explains the two custom button
               // labels set just below.
               FileDeleteMsg += string.Format("{0}Click Delete to permanently delete this {1}.{0}{0}Click Recycle to move the {1} to the Recycle Bin.",
                                                            Environment.NewLine, AsLink ? "link" : "file");

               // The dictionary relabels the standard Yes and No buttons as Delete and Recycle,
               // and Cancel stays the default.
               MsgButtons.Add(MessagePromptButton.Yes, "_Delete");
               MsgButtons.Add(MessagePromptButton.No, "_Recycle");

               if (AsLink)
               {
                  PromptResult = MessagePrompt.Show(FileDeleteMsg,
                                                    string.Format("Confirm {0}Link Delete", IsReadOnly ? "Read-Only " : string.Empty),
                                                    new MessagePromptButton[] { MessagePromptButton.Yes, MessagePromptButton.No, MessagePromptButton.Cancel },
                                                    MsgIcon, MessagePromptButton.Cancel, MsgButtons, "Confirm_Link_Delete_Prompt");
               }
               else
               {
                  PromptResult = MessagePrompt.Show(FileDeleteMsg,
                                                    string.Format("Confirm {0}File Delete", IsReadOnly ? "Read-Only " : string.Empty),
                                                    new MessagePromptButton[] { MessagePromptButton.Yes, MessagePromptButton.No, MessagePromptButton.Cancel },
                                                    MsgIcon, MessagePromptButton.Cancel, MsgButtons);
               }
            }

            if (PromptResult == MessagePromptButton.Yes)
            {
               this.FolderWatcherEnabled = false;

               try
               {
                  // The read-only attribute is cleared first because File.Delete throws
                  // UnauthorizedAccessException on a read-only file.
                  if (IsReadOnly)
                  {
                     File.SetAttributes(DelFileInfo.FullName, DelFileInfo.Attributes & (~FileAttributes.ReadOnly));
                  }

                  if (AsLink)
                  {
                     // Links go through the volume helper with false, while plain files use
                     // File.Delete directly. ReturnResult becomes true only after the removal
                     // succeeds.
                     if (ActiveVolumeData.DeleteFileHardLink(DelFileInfo.FullName, false))
                     {
                        ReturnResult = true;

                        // The folder contents list is asked to recheck the item only when the
                        // deleted file was in the currently selected folder, compared
                        // case-insensitively.
                        if (DelFileInfo.Directory.FullName.ToUpper() == this.m_SelectedFolder.DirInfo.FullName.ToUpper())
                        {
                           FolderContentFSDisplayList dispItemsList = this.FolderContentsDataList;

                           if (!object.ReferenceEquals(null, dispItemsList))
                           {
                              dispItemsList.CheckItemExists(DelFileInfo);
                           }
                        }

                        ReloadItemAction = ReloadCurrentItemAction.ExpandHardLinks;
                     }
                  }
                  else
                  {
                     File.Delete(DelFileInfo.FullName);
                     ReturnResult = true;

                     if (DelFileInfo.Directory.FullName.ToUpper() == this.m_SelectedFolder.DirInfo.FullName.ToUpper())
                     {
                        FolderContentFSDisplayList dispItemsList = this.FolderContentsDataList;

                        if (!object.ReferenceEquals(null, dispItemsList))
                        {
                           dispItemsList.CheckItemExists(DelFileInfo);
                        }
                     }
                  }
               }
               finally
               {
                  this.FolderWatcherEnabled = true;
               }
            }
            else if (PromptResult == MessagePromptButton.No)
            {
               this.FolderWatcherEnabled = false;
               try
               {
                  // The Recycle choice uses the same DeleteFileHardLink call for plain files and
                  // links alike. It passes true, where the permanent-delete link path passes
                  // false.
                  if (ActiveVolumeData.DeleteFileHardLink(DelFileInfo.FullName, true))
                  {
                     ReturnResult = true;

                     if (DelFileInfo.Directory.FullName.ToUpper() == m_SelectedFolder.DirInfo.FullName.ToUpper())
                     {
                        FolderContentFSDisplayList dispItemsList = this.FolderContentsDataList;

                        if (!object.ReferenceEquals(null, dispItemsList))
                        {
                           dispItemsList.CheckItemExists(DelFileInfo);
                        }
                     }

                     // Only a link deletion changes the hard-link list, so only then is the
                     // current item reloaded with links expanded.
                     if (AsLink)
                     {
                        ReloadItemAction = ReloadCurrentItemAction.ExpandHardLinks;
                     }
                  }
               }
               finally
               {
                  this.FolderWatcherEnabled = true;
               }
            }
         }
         catch (Exception exceptErr)
         {
            FSUtil.DecMouseOverride(CursorID);
            System.Windows.MessageBox.Show(exceptErr.Message, string.Format("Error Deleting {0}", AsLink ? "Link" : "File"),
                                           MessageBoxButton.OK, MessageBoxImage.Error);
         }
         finally
         {
            ClearStatusText(StatusMsgType.ItemCurrent);
         }

         return ReturnResult;
      }

      /// <summary>
      /// Shows the wait cursor and a status message, then queues the real work at ContextIdle so
      /// the UI can draw that state first. BeginInvoke returns at once, so this method returns
      /// without waiting for the prompt or the delete.
      /// </summary>
      private bool PerformFileDelete(string DeleteItemName, bool AsLink)
      {
         bool ReturnResult = false;

         long CursorID = 0;

         CursorID = FSUtil.IncMouseOverride(Cursors.Wait);
         SetStatusText(StatusMsgType.ItemCurrent, "Please Wait : Checking Recycle Bin...");

         this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new ThreadStart(() =>
         {
            ReturnResult = PerformFileDeleteCallback(DeleteItemName, AsLink, CursorID);
         }));

         return ReturnResult;
      }

      /// <summary>
      /// Deletes every file in a folder, then every subfolder by calling back into RunFolderDelete.
      /// The two methods recurse to the full depth of the tree. It stops at the first failed
      /// subfolder and returns false. Items deleted before a failure stay deleted.
      /// </summary>
      private bool DeleteFolderContents(string ClearFolderName)
      {
         bool RetResult = true;

         try
         {
            string[] FileList = Directory.GetFiles(ClearFolderName);

            FileInfo DelFile;

            foreach (string DelFileItem in FileList)
            {
               // Directory.GetFiles already returns paths that include the given folder, and
               // Path.Combine returns its second argument unchanged when that argument is rooted.
               DelFile = new FileInfo(System.IO.Path.Combine(ClearFolderName, DelFileItem));

               if ((DelFile.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
               {
                  DelFile.Attributes = DelFile.Attributes & (~FileAttributes.ReadOnly);
               }

               File.Delete(DelFile.FullName);
            }

            string[] DirList = Directory.GetDirectories(ClearFolderName);

            foreach (string SubDirItem in DirList)
            {
               string DelPath = System.IO.Path.Combine(ClearFolderName, SubDirItem);

               // Invoke blocks until RunFolderDelete finishes, so RetResult is set before the
               // check below reads it.
               this.Dispatcher.Invoke(DispatcherPriority.Send, new ThreadStart( () =>
               {
                  RetResult = RunFolderDelete(DelPath);
               }));

               if (!RetResult)
               {
                  break;
               }
            }
         }
         catch (Exception exceptErr)
         {
            System.Windows.MessageBox.Show(exceptErr.Message, string.Format("Error Deleting Folder Contents ({0})", ClearFolderName),
                                           MessageBoxButton.OK, MessageBoxImage.Error);
            RetResult = false;
         }

         return RetResult;
      }


      /// <summary>
      /// Deletes one folder: first its contents through DeleteFolderContents, then the folder
      /// itself, but only if every item inside was removed. For example, folder A holding file f
      /// and subfolder B with file g: f goes, then g and B, then A.
      /// </summary>
      private bool RunFolderDelete(string DeleteFolderName)
      {
         bool RetResult = false;

         try
         {
            DirectoryInfo DelDir = new DirectoryInfo(DeleteFolderName);

            SetStatusText(StatusMsgType.ItemCurrent, string.Format("Deleting Contents From {0}...", DelDir.FullName));

            // The synchronous Invoke guarantees RetResult reflects the contents deletion before
            // Directory.Delete is attempted.
            this.Dispatcher.Invoke(DispatcherPriority.ContextIdle, new ThreadStart( () =>
            {
               RetResult = DeleteFolderContents(DelDir.FullName);
            }));

            // Clears the folder's read-only attribute so the folder itself can be removed once it
            // is empty.
            if ((DelDir.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
               DelDir.Attributes = DelDir.Attributes & (~FileAttributes.ReadOnly);
            }

            if (RetResult)
            {
               // Directory.Delete without the recursive flag removes only an empty folder, which
               // is why the contents must be cleared first.
               Directory.Delete(DelDir.FullName);
            }
         }
         catch (Exception exceptErr)
         {
            System.Windows.MessageBox.Show(exceptErr.Message, string.Format("Error Deleting Folder ({0})", DeleteFolderName),
                                           MessageBoxButton.OK, MessageBoxImage.Error);
            RetResult = false;
         }

         return RetResult;
      }

      /// <summary>
      /// The folder counterpart of PerformFileDeleteCallback. It checks the Recycle Bin, prompts,
      /// then deletes the whole tree or recycles the folder. Afterwards it tells both the volume
      /// tree and the contents list to recheck the folder.
      /// </summary>
      private bool PerformFolderDeleteCallback(string DeleteItemName, bool IsEmpty, long CursorID)
      {
         bool ReturnResult = false;

         try
         {
            System.Windows.Forms.Application.DoEvents();

            DirectoryInfo DelFolderInfo = new DirectoryInfo(DeleteItemName);

            bool IsSystem = (DelFolderInfo.Attributes & FileAttributes.System) == FileAttributes.System;
            bool IsReadOnly = (DelFolderInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;

            MsgIconType MsgIcon = (MsgIconType)(IsSystem ? MsgIconType.Warning : MsgIconType.Question);

            Dictionary<MessagePromptButton, string> MsgButtons = new Dictionary<MessagePromptButton, string>();

            bool FolderInRecycle = false;
            MessagePromptButton PromptResult = MessagePromptButton.Cancel;

            try
            {
               FolderInRecycle = ActiveVolumeData.FileInRecycler(DelFolderInfo.FullName);
            }
            catch (Exception exceptErr)
            {
               FolderInRecycle = true;  // force no intermediate delete button
               System.Windows.MessageBox.Show(string.Format("{0}{1}{1}You will only be given an option to permanently delete this folder because the Recycle Bin could not be accessed.", 
                                                            exceptErr.Message, Environment.NewLine),
                                              "Error Checking Recyle Bin", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            FSUtil.DecMouseOverride(CursorID);
            // CursorID is reset after each release so the catch block works on the current cursor
            // override, not one already released.
            CursorID = 0;

            ClearStatusText(StatusMsgType.ItemCurrent);

            if (FolderInRecycle)
            {
               string FolderDeleteMsg = null;

               FolderDeleteMsg = string.Format("Are you sure you want to permanently delete this folder ({2}) and all of it's contents?{0}{0}{1}",
                                               Environment.NewLine, 
                                               IsSystem ? string.Format("NOTE: This folder has the System attribute set.{0}{0}", Environment.NewLine) : string.Empty, 
                                               DeleteItemName);
                  
               PromptResult = MessagePrompt.Show(FolderDeleteMsg, 
                                                 string.Format("Confirm {0}Folder Delete", IsReadOnly ? "Read-Only " : string.Empty ),
                                                 new MessagePromptButton[] { MessagePromptButton.Yes, MessagePromptButton.Cancel },
                                                 MsgIcon, MessagePromptButton.Cancel); 
            }
            else
            {
               string FolderDeleteMsg = null;

               FolderDeleteMsg = string.Format("Are you sure you want to delete this folder ({2})?{0}{0}{1}",
                                               Environment.NewLine,
                                               IsSystem ? string.Format("NOTE: This folder has the System attribute set.{0}{0}", Environment.NewLine) : string.Empty,
                                               DeleteItemName);

               FolderDeleteMsg += string.Format("{0}Click Delete to permanently delete this folder and all of it's contents.{0}{0}Click Recycle to move the folder to the Recycle Bin.",
                                                Environment.NewLine);

               MsgButtons.Add(MessagePromptButton.Yes, "_Delete");
               MsgButtons.Add(MessagePromptButton.No, "_Recycle");

               PromptResult = MessagePrompt.Show(FolderDeleteMsg,
                                                 string.Format("Confirm {0}Folder Delete", IsReadOnly ? "Read-Only " : string.Empty),
                                                 new MessagePromptButton[] { MessagePromptButton.Yes, MessagePromptButton.No, MessagePromptButton.Cancel },
                                                 MsgIcon, MessagePromptButton.Cancel, MsgButtons);   
            }

            if (PromptResult == MessagePromptButton.Yes)
            {
               FolderWatcherEnabled = false;

               try
               {
                  // A new wait cursor and status message are taken for the delete itself, because
                  // the earlier ones were released before the prompt. The finally block below
                  // releases them again.
                  CursorID = FSUtil.IncMouseOverride(Cursors.Wait);
                  SetStatusText(StatusMsgType.ItemCurrent, "Deleting Folder...");
                  System.Windows.Forms.Application.DoEvents();

                  this.Dispatcher.Invoke(DispatcherPriority.Send, new ThreadStart( () =>
                  {
                     ReturnResult = RunFolderDelete(DelFolderInfo.FullName);
                  }));

                  if (ReturnResult)
                  {
                     FolderContentFSDisplayList dispItemsList = this.FolderContentsDataList;

                     // Wraps the deleted folder in a DiskFolder under the selected folder, so the
                     // volume tree view can find and recheck its matching node.
                     DiskFolder diskItem = new DiskFolder(this.SelectedFolder, DelFolderInfo);

                     this.m_ActiveVolumeTreeView.CheckItemExists(diskItem);

                     if (!object.ReferenceEquals(null, dispItemsList))
                     {
                        dispItemsList.CheckItemExists(DelFolderInfo);
                     }
                  }
               }
               finally
               {
                  FSUtil.DecMouseOverride(CursorID);
                  CursorID = 0;

                  ClearStatusText(StatusMsgType.ItemCurrent);
                  FolderWatcherEnabled = true;
               }
            }
            else if (PromptResult == MessagePromptButton.No)
            {
               FolderWatcherEnabled = false;

               try
               {
                  CursorID = FSUtil.IncMouseOverride(Cursors.Wait);
                  SetStatusText(StatusMsgType.ItemCurrent, "Sending Folder To Recycle Bin...");
                  System.Windows.Forms.Application.DoEvents();

                  // Recycling hands the whole folder to RecycleItem in a single call; only a
                  // permanent delete walks the tree.
                  if (ActiveVolumeData.RecycleItem(DelFolderInfo.FullName))
                  {
                     ReturnResult = true;

                     FolderContentFSDisplayList dispItemsList = this.FolderContentsDataList;

                     DiskFolder diskItem = new DiskFolder(this.SelectedFolder, DelFolderInfo);

                     this.m_ActiveVolumeTreeView.CheckItemExists(diskItem);

                     if (!object.ReferenceEquals(null, dispItemsList))
                     {
                        dispItemsList.CheckItemExists(DelFolderInfo);
                     }
                  }
               }
               finally
               {
                  FSUtil.DecMouseOverride(CursorID);
                  CursorID = 0;

                  ClearStatusText(StatusMsgType.ItemCurrent);
                  FolderWatcherEnabled = true;
               }
            }
         }
         catch (Exception exceptErr)
         {
            FSUtil.DecMouseOverride(CursorID);
            System.Windows.MessageBox.Show(exceptErr.Message, "Error Deleting Folder",
                                           MessageBoxButton.OK, MessageBoxImage.Error);
         }
         finally
         {
            ClearStatusText(StatusMsgType.ItemCurrent);
         }

         return ReturnResult;
      }

      /// <summary>
      /// Queues PerformFolderDeleteCallback the same way PerformFileDelete queues the file
      /// callback, and likewise returns before that callback runs.
      /// </summary>
      private bool PerformFolderDelete(string DeleteItemName, bool IsEmpty)
      {
         bool ReturnResult = false;

         long CursorID = 0;

         CursorID = FSUtil.IncMouseOverride(Cursors.Wait);
         SetStatusText(StatusMsgType.ItemCurrent, "Please Wait : Checking Recycle Bin...");

         this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new ThreadStart(() =>
         {
            ReturnResult = PerformFolderDeleteCallback(DeleteItemName, IsEmpty, CursorID);
         }));

         return ReturnResult;
      }

      /// <summary>
      /// Deletes a hard link only if the item passed in is still the list's current selection. The
      /// link name is either the ListBoxItem's content or the selected item itself, when that item
      /// is a string.
      /// </summary>
      private void PerformHardLinkDelete(object DeleteLinkItem)
      {
         try
         {
            if (object.ReferenceEquals(null, DeleteLinkItem))
            {
               return;
            }

            if (!object.ReferenceEquals(ItemDetailHardLinkNameList.SelectedItem, DeleteLinkItem))
            {
               return;
            }

            ListBoxItem linkTempItem = ItemDetailHardLinkNameList.SelectedItem as ListBoxItem;
            string LinkFileName = ((object.ReferenceEquals(null, linkTempItem)) ?  ItemDetailHardLinkNameList.SelectedItem : linkTempItem.Content) as string;

            if (string.IsNullOrEmpty(LinkFileName))
            {
               return;
            }
            
            // Passing true for AsLink makes the delete prompt and the removal treat the name as a
            // link rather than a plain file.
            PerformFileDelete(LinkFileName, true);
         }
         catch (Exception exceptErr)
         {
            System.Windows.MessageBox.Show(exceptErr.Message, "Error Deleting Link", MessageBoxButton.OK, MessageBoxImage.Error);
         }
         finally
         {
            ClearStatusText(StatusMsgType.ItemCurrent);
         }
      }

      private void DelHardLinkButton_Click(object sender, RoutedEventArgs e)
      {
         if (!FileSLink.AppFeatureSupported(AppFeature.DeleteHardLinks))
         {
            return;
         }

         this.PerformHardLinkDelete(this.ItemDetailHardLinkNameList.SelectedItem);
      }

      /// <summary>
      /// Clearing the selection raises SelectionChanged, which hides the delete button through
      /// ItemDetailHardLinkNameList_ShowDeleteButton.
      /// </summary>
      private void ItemDetailLinks_Collapsed(object sender, RoutedEventArgs e)
      {
         ItemDetailHardLinkNameList.SelectedItem = null;
      }

      /// <summary>
      /// Text search mode enables the text box and its two options at full opacity, then gives the
      /// text box both logical and keyboard focus so typing can start at once.
      /// </summary>
      private void FreeSpaceFindTextRadion_Checked(object sender, RoutedEventArgs e)
      {
         CurrentFreeSpaceSearchMode = FreeSpaceSearchMode.TextString;
         FreeSpaceFindTextInput.IsEnabled = true;
         FreeSpaceCaseSensitiveTextCheck.IsEnabled = true;
         FreeSpaceStringStartTextCheck.IsEnabled = true;
         
         FreeSpaceFindTextInput.Opacity = 
            FreeSpaceCaseSensitiveTextCheck.Opacity = 
            FreeSpaceStringStartTextCheck.Opacity = 1;

         FreeSpaceFindTextInput.Focus();
         Keyboard.Focus(FreeSpaceFindTextInput);
      }

      /// <summary>
      /// Disabled search inputs are dimmed to 0.2 opacity.
      /// </summary>
      private void FreeSpaceFindTextRadion_Unchecked(object sender, RoutedEventArgs e)
      {
         FreeSpaceFindTextInput.IsEnabled = false;
         FreeSpaceCaseSensitiveTextCheck.IsEnabled = false;
         FreeSpaceStringStartTextCheck.IsEnabled = false;

         FreeSpaceFindTextInput.Opacity =
            FreeSpaceCaseSensitiveTextCheck.Opacity =
            FreeSpaceStringStartTextCheck.Opacity = 0.2;

         // The mode is reset only if it still belongs to this radio, so a mode already set by
         // another radio's Checked handler is not overwritten, whatever order the events arrive
         // in.
         if (CurrentFreeSpaceSearchMode == FreeSpaceSearchMode.TextString)
         {
            CurrentFreeSpaceSearchMode = FreeSpaceSearchMode.None;
         }
      }

      /// <summary>
      /// Numeric search mode has a single input, which is enabled, shown at full opacity and
      /// focused.
      /// </summary>
      private void FreeSpaceFindNumberRadio_Checked(object sender, RoutedEventArgs e)
      {
         CurrentFreeSpaceSearchMode = FreeSpaceSearchMode.Numeric;
         FreeSpaceFindNumberInput.IsEnabled = true;
         FreeSpaceFindNumberInput.Opacity = 1;
         FreeSpaceFindNumberInput.Focus();
         Keyboard.Focus(FreeSpaceFindNumberInput);
      }

      private void FreeSpaceFindNumberRadio_Unchecked(object sender, RoutedEventArgs e)
      {
         FreeSpaceFindNumberInput.IsEnabled = false;
         FreeSpaceFindNumberInput.Opacity = 0.2;

         // The same guard as the text radio: only clear the mode if it is still Numeric.
         if (CurrentFreeSpaceSearchMode == FreeSpaceSearchMode.Numeric)
         {
            CurrentFreeSpaceSearchMode = FreeSpaceSearchMode.None;
         }
      }
      
      #endregion
	}
}
