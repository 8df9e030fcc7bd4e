/*
 * Handles the main window's toolbar buttons, panel toggles and resize events. Checking the
 * folder-use button opens a parameters dialog and passes its choices to AppOptions, and unchecking
 * it resets those options. The column dialog replaces m_ColumnList, which ArrangeFolderColumns
 * then rebuilds into the grid before the list is saved. Progress and wait-watch handlers size
 * their shapes from the current ActualWidth and ActualHeight of their panels. Focus and state
 * events share one routine that lowers process priority on single-core machines. The remaining
 * handlers edit security or delete the selected item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra {
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window {

		private void DisplayFolderUseButton_Checked(Object sender, RoutedEventArgs e) {
			// These defaults stay in place only until the dialog returns true, which overwrites
			// all four of them.
			com.belrenex.diskspectra.link.QuotaUserInfo selectedQuotaUser = null;
			com.belrenex.diskspectra.link.SizeUseProcessType calculationType = com.belrenex.diskspectra.link.SizeUseProcessType.VolumeUse;
			bool reorderActiveFolders = false;
			int maxSubfolderCount = Int32.MaxValue;
			// check if folder has been selected
			if (Object.ReferenceEquals(this.SelectedFolder, null)) { return; }
			// obtain characteristics of what is to be displayed
			VolumeSizeViewParms dlg = new VolumeSizeViewParms(this.ActiveVolumeData, this.SelectedFolder.DirInfo);
			// Setting the owner ties the modal dialog to this window.
			dlg.Owner = this;
			Nullable<Boolean> dlgResult = dlg.ShowDialog();
			// A null result or false both count as a cancel. Setting IsChecked to false raises the
			// Unchecked event, so DisplayFolderUseButton_Unchecked also clears the volume-use
			// options.
			if (!dlgResult.HasValue || !dlgResult.Value) {
				// return to display of folder items only
				this.DisplayFolderUseButton.IsChecked = false;
				return;
			} else {
				// The last subfolder count is saved to the settings before it is known whether the
				// chosen calculation type uses it.
				selectedQuotaUser = dlg.SelectedUser;
				calculationType = dlg.ProcessCalcType;
				reorderActiveFolders = dlg.SortActiveFolders;
				maxSubfolderCount = dlg.MaxSubfolderCount;
				// remember last subfolder count requested (even if not used)
				Properties.Settings.Default.LastUseSubfolderCount = maxSubfolderCount;
			}
			// show realtime use calculation
			this.DisplayFolderUseButton.ToolTip = "Deselect to display folder items in normal mode";
			// update global settings
			AppOptions.SetVolumeUseTreeOption(true, selectedQuotaUser, this.SelectedFolder, calculationType, reorderActiveFolders, maxSubfolderCount);
			// display size information notice
			switch (calculationType) {
				// Only these four calculation types show the volume-use notice. Any other type
				// skips the switch without prompting.
				case com.belrenex.diskspectra.link.SizeUseProcessType.VolumeUse:
				case com.belrenex.diskspectra.link.SizeUseProcessType.SizeUseWithVolume:
				case com.belrenex.diskspectra.link.SizeUseProcessType.SizeUseWithVolumeWithoutSharedLink:
				case com.belrenex.diskspectra.link.SizeUseProcessType.QuotaUseWithVolumeUse:
					// The notice appears only while this helper option is unset.
					if (!FSUtil.HelperOptionSet(NoHelperMsgPrompts.NoNotifyVolumeUseHighlight)) {
						Boolean cancel = false;
						MessagePrompt.Show(this, "Disk Spectra uses a proprietary method of displaying volume use that more accurately depicts " +
							"how volume space is actually being used which is often not the same as displayed file sizes." + Environment.NewLine +
							Environment.NewLine + "This operation requires a more thorough examination of the structure of every file and folder " +
							"and can take some time." + Environment.NewLine + Environment.NewLine + "Please refer to the help " +
							"information for more details.", "Volume Use Notice", new MessagePromptButton[] { MessagePromptButton.OK }, 
							MsgIconType.Info, String.Empty, ref cancel, "Volume_Use_Highlight_Note");
						// The prompt can set cancel through the ref argument. When it does, the
						// helper option is stored, so the check above suppresses the notice from
						// then on.
						if (cancel) { FSUtil.SetHelperOption(NoHelperMsgPrompts.NoNotifyVolumeUseHighlight, true); }
					}
					break;
			}
		}

		/// <summary>
		/// Restores the tooltip and resets every volume-use setting: no user, no folder, type None,
		/// no reordering and an Int32.MaxValue subfolder count.
		/// </summary>
		private void DisplayFolderUseButton_Unchecked(Object sender, RoutedEventArgs e) {
			this.DisplayFolderUseButton.ToolTip = "Select to display folder items with usage highlighting";
			AppOptions.SetVolumeUseTreeOption(false, null, null, com.belrenex.diskspectra.link.SizeUseProcessType.None,
				false, Int32.MaxValue);
		}

		private void SelectedFolderRefreshButton_Click(Object sender, RoutedEventArgs e) { LoadFolderContentsWindow(true); }

		private void SelectedItemRefreshButton_Click(Object sender, RoutedEventArgs e) {
			this.ReloadItemAction = ReloadCurrentItemAction.NoAction;
		}

		/// <summary>
		/// Before the window has loaded there is nothing to arrange, so the method returns without
		/// changing the grid.
		/// </summary>
		private void ArrangeFolderColumns() {
			if (!this.IsLoaded) {
				return;
			}
			if (!Object.ReferenceEquals(null, m_ColumnList) && m_ColumnList.Count > 0) {
				// The sort column and the current headers are read before the grid is cleared,
				// because clearing it removes the headers the comparison below depends on.
				String currentSortColumn = AppOptions.SortOrderColumnName;
				List<String> displayedColumns = new List<String>();
				foreach (var c in FolderContentsListGrid.Columns) { displayedColumns.Add(c.Header as String); }
				this.FolderContentsListGrid.Columns.Clear();
				this.FolderContentsList.UpdateLayout();
				// Columns are added back in m_ColumnList order, so that list's order decides the
				// grid's column order.
				foreach (var col in m_ColumnList) {
					if (col.IsDisplayable) {
						if (!displayedColumns.Contains(col.HeaderName)) {
							// column not previously displayed
							if (col.Column.Width.Equals(Double.NaN)) {
								if (col.Column.ActualWidth < 10.0) {
									col.Column.Width = 10.0;
								} else {
									col.Column.Width = col.Column.ActualWidth;
								}
							}
						}
						this.FolderContentsListGrid.Columns.Add(col.Column);
					} else {
						// column currently not displayed
						if (currentSortColumn == col.HeaderName) {
							// update sort order to nearest preceding column in list that is displayed
							AppOptions.UpdateFolderContentSortOrder(null);
						}
					}
				}
			}
		}

		/// <summary>
		/// The column list, the grid and the saved settings change only when the dialog returns
		/// true. Rearranging runs before saving.
		/// </summary>
		private void SelectColumnsButton_Click(Object sender, RoutedEventArgs e) {
			SelectColumnsWindow dlg = new SelectColumnsWindow(m_ColumnList);
			Nullable<Boolean> dlgResult = dlg.ShowDialog();
			if (dlgResult.HasValue && dlgResult.Value) {
				m_ColumnList = dlg.Columns;
				ArrangeFolderColumns();
				SaveDisplayColumnList();
			}
		}

		private void DisplayVCNOrderButton_Checked(Object sender, RoutedEventArgs e) {
			// BitmapImage properties have to be set between BeginInit and EndInit.
			// DecodePixelWidth decodes the image at 17 pixels wide.
			System.Windows.Media.Imaging.BitmapImage bi3 = new System.Windows.Media.Imaging.BitmapImage();
			bi3.BeginInit();
			bi3.UriSource = new Uri("/Images/LCNOrdering.png", UriKind.Relative);
			bi3.DecodePixelWidth = 17;
			bi3.EndInit();
			//set image source
			this.DisplayVCNOrderButtonImage.Source = bi3;
			this.DisplayVCNOrderButton.ToolTip = "Deselect to display clusters in file system order";
			// Checking the button sets DisplayVCNOrderedClusters to true, and the Unchecked
			// handler below sets it back to false.
			AppOptions.DisplayVCNOrderedClusters = true;
		}

		private void DisplayVCNOrderButton_Unchecked(Object sender, RoutedEventArgs e) {
			System.Windows.Media.Imaging.BitmapImage bi3 = new System.Windows.Media.Imaging.BitmapImage();
			bi3.BeginInit();
			bi3.UriSource = new Uri("/Images/VCNOrdering.png", UriKind.Relative);
			bi3.DecodePixelWidth = 17;
			bi3.EndInit();
			//set image source
			this.DisplayVCNOrderButtonImage.Source = bi3;
			this.DisplayVCNOrderButton.ToolTip = "Select to display clusters in item access order";
			AppOptions.DisplayVCNOrderedClusters = false;
		}

		/// <summary>
		/// A null processor hides the bar at zero width.
		/// </summary>
		private void UpdateTreeViewDataProcessingProgress(ProcessVolumeSizes VolumeSizeProcessor) {
			if (Object.ReferenceEquals(null, VolumeSizeProcessor)) {
				this.TreeVolumeUseProgressBar.Width = 0.0;
				this.TreeVolumeUseProgressBar.Visibility = System.Windows.Visibility.Hidden;
				return;
			}
			double progress = VolumeSizeProcessor.ProcessingProgress;
			// A NaN progress, or one at or below zero, also hides the bar.
			if (Double.IsNaN(progress) || progress <= 0.0) {
				this.TreeVolumeUseProgressBar.Width = 0.0;
				this.TreeVolumeUseProgressBar.Visibility = System.Windows.Visibility.Hidden;
			} else {
				// calculate current location for progress indicator (cannot exceed available space)
				double displayWidth = (progress >= 1.0 ? 1.0 : progress) * this.TreeVolumeUsePanel.ActualWidth;
				this.TreeVolumeUseProgressBar.Width = displayWidth;
				this.TreeVolumeUseProgressBar.Visibility = System.Windows.Visibility.Visible;
			}
		}

		/// <summary>
		/// The bar width depends on the panel's ActualWidth, so it is recomputed whenever the panel
		/// resizes.
		/// </summary>
		private void TreeVolumeUsePanel_SizeChanged(Object sender, SizeChangedEventArgs e) { UpdateTreeViewDataProcessingProgress(DiskFolder.FolderDataUpdater); }

		/// <summary>
		/// The hand is 35% of the watch's height and 1% of its width, never narrower than 2. Its
		/// bottom sits at the canvas centre, horizontally centred. For a 200x200 watch in a 200x200
		/// canvas: height 70, width 2, left 99, top 30. The four handlers below repeat this for
		/// their own watches.
		/// </summary>
		private void ItemLoadWaitWatchHandCanvas_SizeChanged(Object sender, SizeChangedEventArgs e) {
			ItemLoadWaitWatchHand.Height = ItemLoadWaitWatch.ActualHeight * 0.35d;
			ItemLoadWaitWatchHand.Width = Math.Max(2, ItemLoadWaitWatch.ActualWidth * 0.01d);
			Canvas.SetLeft(ItemLoadWaitWatchHand, (ItemLoadWaitWatchHandCanvas.ActualWidth / 2d) - (ItemLoadWaitWatchHand.Width / 2d));
			Canvas.SetTop(ItemLoadWaitWatchHand, (ItemLoadWaitWatchHandCanvas.ActualHeight / 2d) - ItemLoadWaitWatchHand.Height);
		}

		private void FolderLoadWaitWatchHandCanvas_SizeChanged(Object sender, SizeChangedEventArgs e) {
			FolderLoadWaitWatchHand.Height = FolderLoadWaitWatch.ActualHeight * 0.35d;
			FolderLoadWaitWatchHand.Width = Math.Max(2, FolderLoadWaitWatch.ActualWidth * 0.01d);
			Canvas.SetLeft(FolderLoadWaitWatchHand, (FolderLoadWaitWatchHandCanvas.ActualWidth / 2d) - (FolderLoadWaitWatchHand.Width / 2d));
			Canvas.SetTop(FolderLoadWaitWatchHand, (FolderLoadWaitWatchHandCanvas.ActualHeight / 2d) - FolderLoadWaitWatchHand.Height);
		}

		private void TreeLoadWaitWatchHandCanvas_SizeChanged(Object sender, SizeChangedEventArgs e) {
			TreeLoadWaitWatchHand.Height = TreeLoadWaitWatch.ActualHeight * 0.35d;
			TreeLoadWaitWatchHand.Width = Math.Max(2, TreeLoadWaitWatch.ActualWidth * 0.01d);
			Canvas.SetLeft(TreeLoadWaitWatchHand, (TreeLoadWaitWatchHandCanvas.ActualWidth / 2d) - (TreeLoadWaitWatchHand.Width / 2d));
			Canvas.SetTop(TreeLoadWaitWatchHand, (TreeLoadWaitWatchHandCanvas.ActualHeight / 2d) - TreeLoadWaitWatchHand.Height);
		}

		private void VolumeLoadWaitWatchHandCanvas_SizeChanged(Object sender, SizeChangedEventArgs e) {
			VolumeLoadWaitWatchHand.Height = VolumeLoadWaitWatch.ActualHeight * 0.35d;
			VolumeLoadWaitWatchHand.Width = Math.Max(2, VolumeLoadWaitWatch.ActualWidth * 0.01d);
			Canvas.SetLeft(VolumeLoadWaitWatchHand, (VolumeLoadWaitWatchHandCanvas.ActualWidth / 2d) - (VolumeLoadWaitWatchHand.Width / 2d));
			Canvas.SetTop(VolumeLoadWaitWatchHand, (VolumeLoadWaitWatchHandCanvas.ActualHeight / 2d) - VolumeLoadWaitWatchHand.Height);
		}

		private void FreeSpaceLoadWaitWatchHandCanvas_SizeChanged(Object sender, SizeChangedEventArgs e) {
			FreeSpaceLoadWaitWatchHand.Height = FreeSpaceLoadWaitWatch.ActualHeight * 0.35d;
			FreeSpaceLoadWaitWatchHand.Width = Math.Max(2, FreeSpaceLoadWaitWatch.ActualWidth * 0.01d);
			Canvas.SetLeft(FreeSpaceLoadWaitWatchHand, (FreeSpaceLoadWaitWatchHandCanvas.ActualWidth / 2d) - (FreeSpaceLoadWaitWatchHand.Width / 2d));
			Canvas.SetTop(FreeSpaceLoadWaitWatchHand, (FreeSpaceLoadWaitWatchHandCanvas.ActualHeight / 2d) - FreeSpaceLoadWaitWatchHand.Height);
		}

		/// <summary>
		/// All four window state and focus events route to the same priority check.
		/// </summary>
		private void Window_StateChanged(Object sender, EventArgs e) { this.CheckWindowActivePriority(); }

		private void Window_LostFocus(Object sender, RoutedEventArgs e) { this.CheckWindowActivePriority(); }

		private void Window_GotFocus(Object sender, RoutedEventArgs e) { this.CheckWindowActivePriority(); }

		private void Window_Activated(Object sender, EventArgs e) { this.CheckWindowActivePriority(); }

		private void CheckWindowActivePriority() {
			// only adjust priority on single core machines
			if (Environment.ProcessorCount > 1) { return; }
			Boolean isWindowActive = false;
			if (this.WindowState != System.Windows.WindowState.Minimized) {
				isWindowActive = true;
			}
			// Only a minimized window counts as inactive and lowers the process to BelowNormal.
			// Any other state restores Normal.
			System.Diagnostics.Process.GetCurrentProcess().PriorityClass = (isWindowActive ? System.Diagnostics.ProcessPriorityClass.Normal :
				System.Diagnostics.ProcessPriorityClass.BelowNormal);
		}

		/// <summary>
		/// Switches to the small grid and shows the expand button.
		/// VolumeListSummaryExpandPanelButton_Click reverses this.
		/// </summary>
		private void VolumeListInfoCollapsePanelButton_Click(Object sender, RoutedEventArgs e) {
			this.VolumeListSmallGrid.Visibility = System.Windows.Visibility.Visible;
			// reverse opacity modification that may occur if displayed before load complete
			this.VolumeListSmallGrid.Opacity = 1d;
			this.VolumeListMainGrid.Visibility = System.Windows.Visibility.Collapsed;
			this.VolumeListSummaryExpandPanelButton.Visibility = System.Windows.Visibility.Visible;
		}

		private void VolumeListSummaryExpandPanelButton_Click(Object sender, RoutedEventArgs e) {
			this.VolumeListSmallGrid.Visibility = System.Windows.Visibility.Collapsed;
			this.VolumeListMainGrid.Visibility = System.Windows.Visibility.Visible;
			this.VolumeListInfoCollapsePanelButton.Visibility = System.Windows.Visibility.Visible;
		}

		private void SecurityIDButton_Click(Object sender, RoutedEventArgs e) {
			// The security controls are dimmed to 0.4 opacity while the edit runs. The finally
			// block restores full opacity whether EditSecurity returns or throws.
			try {
				// disable any further changes
				this.SecurityIDButton.IsEnabled = false;
				this.OwnerIDText.IsEnabled = false;
				this.SecurityIDButton.Opacity = this.OwnerIDText.Opacity = this.OwnerIDLabel.Opacity = this.SecurityIDLabel.Opacity =
					this.SecurityIntegrityLabel.Opacity = this.SecurityIntegrityText.Opacity = 0.4d;

				// The edit receives the item's path, whether the item is a DirectoryInfo, and the
				// security ID from the current file attribute details.
				if (this.ActiveVolumeData.EditSecurity(this, this.SelectedItem.FullName, this.SelectedItem is DirectoryInfo,
						this.FileAttrInfo.ObjDetail.SecurityID)) {
					// ReloadItemAction is set only when EditSecurity returns true.
					this.ReloadItemAction = ReloadCurrentItemAction.NoAction;
				}
			} catch (Exception ex) {
				// Any exception from the edit is shown as a message box instead of being
				// propagated.
				MessageBox.Show(ex.Message, "Error Editing Item Security", MessageBoxButton.OK, MessageBoxImage.Error);
			} finally {
				// enable changes again
				this.SecurityIDButton.IsEnabled = true;
				this.OwnerIDText.IsEnabled = false;
				this.SecurityIDButton.Opacity = this.OwnerIDText.Opacity = this.OwnerIDLabel.Opacity = this.SecurityIDLabel.Opacity =
					this.SecurityIntegrityLabel.Opacity = this.SecurityIntegrityText.Opacity = 1.0d;
			}
		}

		// delete currently selected item
		private void DeleteItem_Click(Object sender, RoutedEventArgs e) {
			// Nothing happens when no item is selected.
			if (object.ReferenceEquals(null, this.SelectedItem)) { return; }
			if (this.SelectedItem is FileInfo) {
				// Files go to PerformFileDelete with false as the second argument. Anything that
				// is not a FileInfo is treated as a folder.
				if (this.PerformFileDelete(this.SelectedItem.FullName, false)) {
					this.SelectedItem = null;
				}
			} else {
				// For folders, the second argument is true only when FolderHasAnyChildObj finds no
				// child objects. SelectedItem is cleared only when the delete reports success.
				if (this.PerformFolderDelete(this.SelectedItem.FullName, !FileSLink.FolderHasAnyChildObj(this.SelectedItem.FullName))) {
					// reset item if successfully deleted
					this.SelectedItem = null;
				}
			}
		}
	}
}
