/*
 * Event handlers and helpers for the main window: option-change handlers refresh the affected
 * displays, closing is split into stages, the cluster map shows hover windows, and the free-space
 * and display toggles switch modes. Closing runs through TryCloseWindow and CheckWindowClose. Each
 * CheckWindowClose call releases at most one busy resource and returns false until nothing is
 * left, and a one-second timer retries until it succeeds. The cluster map hover uses a 600 ms
 * delay timer. m_ClusterUseMapCanvas and m_ClusterUseMapMouseEvents carry the latest pointer
 * position from MouseEnter and MouseMove to Setup_ClusterUseMapWindows, which builds the detail
 * and chart windows.
 */
namespace com.belrenex.diskspectra
{
	using System;
	using System.IO;
	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Markup;
	using System.Windows.Threading;
	using System.Windows.Media.TextFormatting;
	using System.Threading;
	using System.Windows.Media.Animation;
	using System.Windows.Shapes;
	using System.ServiceModel;
	using System.Windows.Interop;
	using Microsoft.Win32;
	using System.Windows.Media.Media3D;

	using System.ServiceModel.Description;
using com.belrenex.diskspectra.link;
using com.belrenex.diskspectra.data;
using com.belrenex.diskspectra.forms;

	public partial class MainWindow: Window, System.Windows.Markup.IComponentConnector
	{
		/// <summary>
		/// With a null Processor nothing happens. Otherwise the volume tree grid is disabled and
		/// dimmed at once, and ShutdownDataProcessor is queued at ApplicationIdle priority, so it
		/// runs only after the dispatcher's higher-priority work, including rendering, is done.
		/// </summary>
		void DataProcessorCleanup(ProcessVolumeSizes Processor)
		{
			if (ReferenceEquals(null, Processor)) return;
			VolumeTreeWorkGrid.IsEnabled = false;
			VolumeTreeWorkGrid.Opacity = 0.4;
			Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new ThreadStart(() =>
				{
					ShutdownDataProcessor(Processor);
				}
			));
		}

		/// <summary>
		/// Opens the given topic in the DiskSpectraHelp.chm help file through HelpHelper.
		/// </summary>
		void MessagePromptHelpCallback(string HelpTopicName)
		{
			HelpHelper.ShowHelpContextTopic("DiskSpectraHelp.chm", HelpTopicName);
		}

		/// <summary>
		/// The layout is rebuilt first so that the attribute values are then written into the new
		/// arrangement.
		/// </summary>
		void AppOptions_ShowClusterRangeOrderChanged(object sender, EventArgs e)
		{
			SetItemDetailLayout();
			SetItemDetailAttrValues(true, true);
		}

		void AppOptions_ShowVolumeUseTreeChanged(object sender, EventArgs e)
		{
			// The button is written only when it disagrees with the option or is indeterminate
			// (null), so it ends up matching AppOptions.ShowVolumeUseTree.
			bool? ButtonChecked = DisplayFolderUseButton.IsChecked;
			if ((ButtonChecked != AppOptions.ShowVolumeUseTree) || !ButtonChecked.HasValue) DisplayFolderUseButton.IsChecked = AppOptions.ShowVolumeUseTree;

			if (AppOptions.ShowVolumeUseTree)
			{
				TreeVolumeUseStatusText.Text = string.Empty;
				TreeVolumeUseInverseStatusText.Text = string.Empty;
				// Builds the banner from the calculation type and the root folder's full path; a
				// type with no case here, such as None, leaves the previous banner text in place.
				switch (AppOptions.VolumeUseCalcType)
				{
					case SizeUseProcessType.VolumeUse:
						TreeVolumeUseText.Text = string.Format("Highlighting folders based on Volume Use starting at {0}", AppOptions.ShowVolumeUseRootFolder.DirInfo.FullName);
						break;
					case SizeUseProcessType.FileUse:
						TreeVolumeUseText.Text = string.Format("Highlighting folders based on File Size starting at {0}", AppOptions.ShowVolumeUseRootFolder.DirInfo.FullName);
						break;
					case SizeUseProcessType.SizeUseWithVolume:
					    TreeVolumeUseText.Text = string.Format("Highlighting folders based on File Size (w/Volume Use) starting at {0}", AppOptions.ShowVolumeUseRootFolder.DirInfo.FullName);
					    break;
					case SizeUseProcessType.FileUseWithoutSharedLink:
						TreeVolumeUseText.Text = string.Format("Highlighting folders based on File Size (wo/Shared Link calculations) starting at {0}", AppOptions.ShowVolumeUseRootFolder.DirInfo.FullName);
						break;
					case SizeUseProcessType.SizeUseWithVolumeWithoutSharedLink:
						TreeVolumeUseText.Text = string.Format("Highlighting folders based on File Size (wo/Shared Link calculations + w/Volume Use) starting at {0}", AppOptions.ShowVolumeUseRootFolder.DirInfo.FullName);
						break;
					case SizeUseProcessType.QuotaUse:
						// Each quota case has three forms: no quota user gives a generic text, a
						// user with a null UserName shows the quota ID with group separators (ID
						// 1500 prints as "#1,500" under en-US), and otherwise the user name is
						// shown.
						if (ReferenceEquals(null, AppOptions.ShowVolumeUseTreeQuotaUser))
						TreeVolumeUseText.Text = string.Format("Highlighting folders based on Quota Use starting at {0}", AppOptions.ShowVolumeUseRootFolder.DirInfo.FullName);
						else if (ReferenceEquals(null, AppOptions.ShowVolumeUseTreeQuotaUser.UserName))
						TreeVolumeUseText.Text = string.Format("Highlighting folders based on Quota Use for ID #{0:N0} starting at {1}", AppOptions.ShowVolumeUseTreeQuotaUser.QuotaID, AppOptions.ShowVolumeUseRootFolder.DirInfo.FullName);
						else
						TreeVolumeUseText.Text = string.Format("Highlighting folders based on Quota Use for user {0} starting at {1}", AppOptions.ShowVolumeUseTreeQuotaUser.UserName, AppOptions.ShowVolumeUseRootFolder.DirInfo.FullName);
						break;
					case SizeUseProcessType.QuotaUseWithVolumeUse:
						if (ReferenceEquals(null, AppOptions.ShowVolumeUseTreeQuotaUser))
						TreeVolumeUseText.Text = string.Format("Highlighting folders based on Quota Use (w/Volume Use) starting at {0}", AppOptions.ShowVolumeUseRootFolder.DirInfo.FullName);
						else if (ReferenceEquals(null, AppOptions.ShowVolumeUseTreeQuotaUser.UserName))
						TreeVolumeUseText.Text = string.Format("Highlighting folders based on Quota Use (w/Volume Use) for ID #{0:N0} starting at {1}", AppOptions.ShowVolumeUseTreeQuotaUser.QuotaID, AppOptions.ShowVolumeUseRootFolder.DirInfo.FullName);
						else
						TreeVolumeUseText.Text = string.Format("Highlighting folders based on Quota Use (w/Volume Use) for user {0} starting at {1}", AppOptions.ShowVolumeUseTreeQuotaUser.UserName, AppOptions.ShowVolumeUseRootFolder.DirInfo.FullName);
						break;
				}

				int MaxSubFolders = AppOptions.ShowVolumeUseMaxSubfolders;
				// int.MaxValue means there is no subfolder limit, so the note is hidden.
				// Otherwise, for example, 1 gives "top 1 subfolder" and 25 gives "top 25
				// subfolders".
				if (MaxSubFolders == int.MaxValue)
				{
					TreeVolumeUseNoteText.Text = string.Empty;
					TreeVolumeUseNoteText.Visibility = Visibility.Hidden;
				}
				else
				{
					TreeVolumeUseNoteText.Text = string.Format("Highlighted folders displaying only the top {0:N0} subfolder{1}", MaxSubFolders, (MaxSubFolders == 1) ? string.Empty : "s");
					TreeVolumeUseNoteText.Visibility = Visibility.Visible;
				}

				TreeVolumeUseTextBorder.Visibility = System.Windows.Visibility.Visible;
				// The cast throws if the resource is not a LinearGradientBrush.
				TreeViewContainer.Background = (LinearGradientBrush)FindResource("WorkWindowHighlightBackgroundBrush");
			}
			else
			{
				// When the option is off, all four texts are cleared, the border and note are
				// hidden, and the highlight background is removed.
				TreeVolumeUseText.Text = TreeVolumeUseStatusText.Text = TreeVolumeUseInverseStatusText.Text = TreeVolumeUseNoteText.Text = string.Empty;
				TreeVolumeUseTextBorder.Visibility = System.Windows.Visibility.Hidden;
				TreeVolumeUseNoteText.Visibility = System.Windows.Visibility.Hidden;
				TreeViewContainer.Background = null;
			}
		}

		/// <summary>
		/// Runs from the dispatcher queue. It sorts the current list in place and then scrolls the
		/// selection back into view. The finally block releases the cursor override taken by
		/// AppOptions_FolderContentSortChanged, even if no list exists or the sort throws.
		/// </summary>
		void UpdateSort(long SortWaitCursorID)
		{
			try
			{
				// The property is read once into a local so the null check and the sort act on the
				// same list.
				FolderContentFSDisplayList ActiveList = FolderContentsDataList;
				if (ReferenceEquals(null, ActiveList)) return;

				ActiveList.SortList();

				FolderContentFSDisplayItem CurrentSelection = FolderContentsList.SelectedItem as FolderContentFSDisplayItem;
				if (!ReferenceEquals(null, CurrentSelection))
				{
					FolderContentsList.ScrollIntoView(CurrentSelection);
				}
			}
			finally { FSUtil.DecMouseOverride(SortWaitCursorID); }
		}

		void AppOptions_FolderContentSortChanged(object sender, EventArgs e)
		{
			// The AppStarting cursor is pushed before the sort is queued at ContextIdle priority,
			// so the cursor is in effect while the sort waits and runs. The lambda captures the ID
			// for UpdateSort to release.
			long CursorID = FSUtil.IncMouseOverride(System.Windows.Input.Cursors.AppStarting);
			this.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new ThreadStart(() =>
				{
					UpdateSort(CursorID);
				})
			);
		}

		void ManageLicenseChanged()
		{
			// Reapplies the license setup, drops any pending reload, and resets every displayed
			// item and the list itself so they redraw under the new license state.
			SetLicenseSetup(false);
			ReloadItemAction = ReloadCurrentItemAction.NoAction;
			FolderContentFSDisplayList FList = FolderContentsDataList;
			foreach (FolderContentFSDisplayItem ListItem in FolderContentsList.Items) ListItem.ResetDisplay();
			if (!ReferenceEquals(null, FList)) FList.ResetDisplay();
		}

		void FileSLink_LicenseChanged(object sender, EventArgs e)
		{
			// BeginInvoke queues the work on this window's dispatcher, so ManageLicenseChanged
			// runs on the UI thread whichever thread raises the event.
			Dispatcher.BeginInvoke(new ThreadStart(() => { ManageLicenseChanged(); }));
		}

		void Window_Initialized(object sender, EventArgs e) { }

		private bool TryCloseWindow(bool DoClose)
		{
			try
			{
				// False means a worker or data set is still being released.
				bool Shutdown = CheckWindowClose();
				if (!Shutdown)
				{
					// The counter is never reset here. The 101st failing attempt, about 100
					// seconds of one-second timer ticks, forces Application.Current.Shutdown.
					if (++m_ShutdownTries > 100) Application.Current.Shutdown();
					// Only one retry timer is created. It keeps ticking at idle priority and
					// calling TryCloseWindow(true) until CheckWindowClose succeeds.
					if (ReferenceEquals(null, m_ShutdownTimer))
					{
						m_ShutdownTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle);
						m_ShutdownTimer.Interval = new TimeSpan(0, 0, 1);
						m_ShutdownTimer.Tick += new EventHandler(ShutdownTimer_Fire);
						m_ShutdownTimer.Start();
					}
				}
				else
				{
					if (!ReferenceEquals(null, m_ShutdownTimer))
					{
						m_ShutdownTimer.Stop();
						m_ShutdownTimer = null;
					}
					// Close raises Window_Closing again. Because the window is hidden by then, the
					// settings block is skipped, and TryCloseWindow(false) now returns true, so
					// the close goes through.
					if (DoClose) Close();
				}

				return Shutdown;
			}
			catch (Exception Err)
			{
				MessageBox.Show(string.Format("A general processing error has occurred.  We are sorry for the inconvenience.{0}You may wish to stop and restart Disk Spectra before proceeding.{0}If you continue to see this error, please report the problem to Example Software.{0}{0}{1}", Environment.NewLine,Err.Message), "Processing Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}

			// After an error the method reports success, so Window_Closing does not cancel the
			// close.
			return true;
		}

		void ShutdownTimer_Fire(object sender, EventArgs e) { TryCloseWindow(true); }

		bool CheckWindowClose()
		{
			// Each stage checks Shutdown first, so one call acts on at most the first busy item
			// and returns false. Repeated calls step through the list in order, and only a call
			// that finds nothing left returns true.
			bool Shutdown = true;

			if (Shutdown && !ReferenceEquals(null, m_DefragItemWorker))
			{
				// Cancellation is only requested when the worker allows it. A worker counts as
				// busy as long as its field is non-null, and this method never clears those
				// fields.
				if (m_DefragItemWorker.WorkerSupportsCancellation) m_DefragItemWorker.CancelAsync();
				// The defrag stage also signals the stop event held by m_DefragInfo.
				m_DefragInfo.SetStopEvent();
				Shutdown = false;
			}

			if (Shutdown && !ReferenceEquals(null, m_FreeSpaceFindWorker))
			{
				if (m_FreeSpaceFindWorker.WorkerSupportsCancellation) m_FreeSpaceFindWorker.CancelAsync();
				Shutdown = false;
			}

			if (Shutdown && !ReferenceEquals(null, m_FreeSpaceClearWorker))
			{
				if (m_FreeSpaceClearWorker.WorkerSupportsCancellation) m_FreeSpaceClearWorker.CancelAsync();
				Shutdown = false;
			}

			if (Shutdown && !ReferenceEquals(null, m_SelectedItemDetailCollector))
			{
				if (m_SelectedItemDetailCollector.WorkerSupportsCancellation) m_SelectedItemDetailCollector.CancelAsync();
				Shutdown = false;
			}

			if (Shutdown && !ReferenceEquals(null, m_VolumeDataLoadWorker))
			{
				if (m_VolumeDataLoadWorker.WorkerSupportsCancellation) m_VolumeDataLoadWorker.CancelAsync();
				Shutdown = false;
			}

			// The folder list keeps blocking until its CheckShutdown returns true; then it is
			// dropped. This pass returns false either way.
			if (Shutdown && !ReferenceEquals(null, FolderContentsDataList))
			{
				Shutdown = false;
				if (FolderContentsDataList.CheckShutdown()) FolderContentsDataList = null;
			}

			if (Shutdown && !ReferenceEquals(null, ActiveVolumeData))
			{
				// The active volume is marked inactive and released in one pass; the next pass
				// moves on to the cached volumes.
				ActiveVolumeData.IsActive = false;
				Shutdown = false;
				ActiveVolumeData = null;
			}

			if (Shutdown && m_VolumeDataList.Count > 0)
			{
				Shutdown = false;
				// Every cached volume is disposed, and the dictionary is replaced with an empty
				// one so the next call sees Count 0 and can report success.
				foreach (FileVolumeData VData in m_VolumeDataList.Values) VData.Dispose();
				m_VolumeDataList = new Dictionary<string, FileVolumeData>();
			}

			return Shutdown;
		}

		void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
				// Settings are saved only while the window is still visible. After the first
				// cancelled close hides the window, later closing attempts skip this block.
				if (Visibility == Visibility.Visible)
				{
					AppOptions.SetVolumeUseTreeOption(false, null, null, SizeUseProcessType.None, false, int.MaxValue);
					// Each splitter position is stored as a string built from the actual sizes of
					// the two panes it divides.
					AppOptions.FolderExplorerGridSizeString = WndCommon.GetGridLengthString(FolderExplorerGridColumn.ActualWidth, ItemDetailWorkGrid.ActualWidth);
					AppOptions.FolderContentsGridSizeString = WndCommon.GetGridLengthString(FolderContentsGridRow.ActualHeight, FolderItemContentDetailGrid.ActualHeight);
					Properties.Settings.Default.Save();
					SaveDisplayColumnList();
					// Signals shutdown to FSUtil once the settings are stored.
					FSUtil.ShutdownStarted = true;
				}

				if (!TryCloseWindow(false))
				{
					// If resources are still busy, the close is cancelled and the window is
					// hidden. The retry timer started in TryCloseWindow finishes the close later.
					e.Cancel = true;
					Hide();
				}
			}
			catch { }
		}
		
		void AppOptions_ShowHexSizesChanged(object sender, EventArgs e) 
		{ 
			// Hex sizes affect the volume sizes, item detail sizes, volume info, free-space
			// contents and detail attribute values, so all of them are refreshed.
			SetVolumeSizes(); 
			SetItemDetailSizes(); 
			UpdateVolumeInfoDisplay(); 
			UpdateFreeSpaceContentsDisplay();  
			SetItemDetailAttrValues(true, false); 
		}
		
		void AppOptions_ShowHexClustersChanged(object sender, EventArgs e) 
		{ 
			// Hex cluster numbers only appear in the volume sizes and the free-space contents.
			SetVolumeSizes(); 
			UpdateFreeSpaceContentsDisplay(); 
		}
		
		void AppOptions_ShowHexClusterCountsChanged(object sender, EventArgs e) 
		{ 
			SetVolumeSizes(); 
			UpdateFreeSpaceContentsDisplay(); 
		}
			
		void IconIntro_Completed(object sender, EventArgs e)
		{
			// When the intro icon animation ends, the fade into the work area starts.
			StartProcessing();
		}

		void StartVolumeListLoad()
		{
			// Volume information is collected on a named background thread. IsBackground means the
			// thread does not keep the process alive at exit.
			m_VolumeInfoLoadThread = new Thread(VolumeInfoThreadRun);
			m_VolumeInfoLoadThread.Name = "VolumeInfoCollectionThread";
			m_VolumeInfoLoadThread.IsBackground = true;
			m_VolumeInfoLoadThread.Start();
		}

		void ActivateProcessing()
		{
			string AnimationName = "FadeToWork";
			Storyboard sb = (Storyboard)this.FindResource(AnimationName);
			sb.Completed += new EventHandler(WorkTransition_Completed); 
			// The storyboard is started as controllable (the second argument), which
			// Storyboard.Stop needs. It is registered by name so StopIntroAnimation can stop it.
			sb.Begin(this, true);
			SetRunningStoryboard(AnimationName, sb);
		}

		void StartProcessing() { ActivateProcessing(); }

		void StopAllStartupAnimations() { StopIconAnimation(); StopIntroAnimation(); }
		void StopIconAnimation() { StopStoryboard("IconSlideInIntro", false); }
		void StopIntroAnimation() { StopStoryboard("FadeToWork", false); IntroGrid.Visibility = System.Windows.Visibility.Collapsed; }

		/// <summary>
		/// When the fade finishes, both startup storyboards are stopped and the intro grid is
		/// collapsed.
		/// </summary>
		void WorkTransition_Completed(object sender, EventArgs e)
		{ StopAllStartupAnimations(); }

		void UpdateSummaryGridWidth()
		{
			// The summary grid fills the width of VolumeInfoDisplay, minus the scroll bar
			// width plus 2 when the scroll bar shows. It never shrinks below the widest volume bar
			// plus every column except the last. For example, a 300 bar with columns of 40 and 60
			// gives a minimum of 400.
			double ExpectedWidth = VolumeInfoDisplay.ActualWidth - (VolumeInfoDisplay.ComputedVerticalScrollBarVisibility == System.Windows.Visibility.Visible ? (SystemParameters.VerticalScrollBarWidth + 2) : 0);
			double MinWidth = 0;
			if (!ReferenceEquals(null, m_DriveVolumes))
			{
				VolumeDisplayElements ElementItem;
				foreach (DispDriveInfo DriveInfo in m_DriveVolumes)
				{
					// The dictionary indexer throws if a listed drive has no display entry.
					ElementItem = m_DisplayVolumes[DriveInfo.Name];
					if (!ReferenceEquals(null, ElementItem.FullSpaceBar) && (ElementItem.FullSpaceBar.MinWidth > MinWidth)) MinWidth = ElementItem.FullSpaceBar.MinWidth;
				}
			}
			for (int GridColumn = 0; GridColumn < (VolumeSummaryGrid.ColumnDefinitions.Count - 1); GridColumn++) MinWidth += VolumeSummaryGrid.ColumnDefinitions[GridColumn].ActualWidth;
			// Example: with an expected width of 350 and a minimum of 400, the grid is set to 400
			// and scrolls instead of squeezing the bar.
			VolumeSummaryGrid.Width = Math.Max(MinWidth, ExpectedWidth);
		}

		private void VolumeInfoDisplay_SizeChanged(object sender, SizeChangedEventArgs e) { UpdateSummaryGridWidth(); }
		private void Window_Closed(object sender, EventArgs e)
		{
		}
		
		/// <summary>
		/// Maps the pointer's X position on the canvas to one cluster group and shows that group in
		/// the detail window. The window is placed beside the pointer, on the side facing the
		/// larger part of the screen.
		/// </summary>
		private void UpdateClusterMapCanvasMouseOver(object sender, System.Windows.Input.MouseEventArgs e)
		{
			Canvas TheCanvas = sender as Canvas;
			if (ReferenceEquals(null, TheCanvas)) return;

			Point CanvasPoint = e.GetPosition(TheCanvas);

			System.Windows.Media.PointHitTestResult TResult = System.Windows.Media.VisualTreeHelper.HitTest((Visual)TheCanvas, CanvasPoint) as System.Windows.Media.PointHitTestResult;
			// Only acts when the hit test finds something on the canvas and the detail window
			// exists.
			if (TResult != null)
			{
				Point MouseInWindow = e.GetPosition(this);

				if (!ReferenceEquals(null, m_MapDetailWindow))
				{
					try
					{
						// X is floored to whole pixels, so X = 37.8 asks for group offset 37, one
						// group at a time. An empty result hides the window.
						int GroupOffset = Convert.ToInt32(Math.Floor(CanvasPoint.X));
						List<Dictionary<ClusterType, UInt64>> Results = GetClusterGroups(GroupOffset, 1);
						if (Results.Count == 0) { m_MapDetailWindow.Hide(); return; }

						m_MapDetailWindow.Show();
						m_MapDetailWindow.SetClusterInfoData(m_MapDetailWindowActiveGroupOffset = GroupOffset, Results[0]);

						System.Drawing.Rectangle ScreenArea = FormsHelper.ScreenArea;
						double ScreenX = MouseInWindow.X;
						double ScreenY = MouseInWindow.Y;
						double AbsLeft = ScreenX + Left;
						double AbsTop = ScreenY + Top;
						// The two flags compare the pointer's screen position with half the screen
						// height and half the screen width. In the upper half, the window goes
						// below the canvas; in the left half, it goes to the right of the pointer.
						bool BottomRight = AbsTop < (ScreenArea.Height >> 1);
						bool BottomLeft = AbsLeft < (ScreenArea.Width >> 1);
						if (BottomLeft)
						{
							// The window is shifted back by a share of its width equal to the
							// pointer's share of the screen. At AbsLeft 480 on a 1920-wide screen,
							// it moves left by 25% of its width.
							m_MapDetailWindow.Left = Left + (SystemParameters.BorderWidth) + SystemParameters.FixedFrameVerticalBorderWidth + MouseInWindow.X + 2 - (m_MapDetailWindow.ActualWidth * (AbsLeft / ScreenArea.Width));
						}
						else
						{
							m_MapDetailWindow.Left = Left + (SystemParameters.BorderWidth) + SystemParameters.FixedFrameVerticalBorderWidth + MouseInWindow.X - m_MapDetailWindow.ActualWidth - 2 + (m_MapDetailWindow.ActualWidth * ((ScreenArea.Width - AbsLeft) / ScreenArea.Width));
						}

						if (BottomRight)
						{
							// MouseInWindow.Y minus CanvasPoint.Y is the canvas top within the
							// window, so adding the canvas height places the window 2 units below
							// the canvas bottom. The frame sizes convert this to screen
							// coordinates.
							m_MapDetailWindow.Top = Top + SystemParameters.WindowCaptionHeight + SystemParameters.BorderWidth + SystemParameters.FixedFrameHorizontalBorderHeight + MouseInWindow.Y - CanvasPoint.Y + TheCanvas.ActualHeight + 2;
						}
						else
						{
							m_MapDetailWindow.Top = Top + SystemParameters.WindowCaptionHeight + SystemParameters.BorderWidth + SystemParameters.FixedFrameHorizontalBorderHeight + MouseInWindow.Y - CanvasPoint.Y - m_MapDetailWindow.ActualHeight - 2;
						}

						// The chart window gets the same horizontal choice and the inverted
						// vertical flag.
						if (!ReferenceEquals(null, m_MapChartWindow)) m_MapChartWindow.UpdateWindowLocation(BottomLeft, !BottomRight);
					}
					catch (Exception ChartErrors){ MessageBox.Show(ChartErrors.Message, "Cluster Map Use Window Display Error", MessageBoxButton.OK, MessageBoxImage.Error); }
				}
			}
		}

		/// <summary>
		/// Cancels any pending hover delay, closes both map windows and resets the active group
		/// offset to -1. The main window is re-activated only if it was active when the call began.
		/// </summary>
		private void CloseClusterMapWindows()
		{
			bool DoActivate = IsActive;
			if (!ReferenceEquals(null, m_ClusterUseDisplayTimer))
			{
				m_ClusterUseDisplayTimer.Stop();
				m_ClusterUseDisplayTimer = null;
			}
			if (!ReferenceEquals(null, m_MapChartWindow))
			{
				m_MapChartWindow.Close();
				m_MapChartWindow = null;
			}
			if (!ReferenceEquals(null, m_MapDetailWindow))
			{
				m_MapDetailWindow.Close();
				m_MapDetailWindow = null;
				m_MapDetailWindowActiveGroupOffset = -1;
			}
			
			if (DoActivate) Activate();
		}

		private void Setup_ClusterUseMapWindows()
		{
			try
			{
				// The detail window is created once per hover and owned by this window; its group
				// size and cluster count come from the active volume.
				if (ReferenceEquals(null, m_MapDetailWindow))
				{
					m_MapDetailWindow = new ClusterMapDetailWindow(m_ClusterMapClustersPerGroup, ActiveVolumeData.ClusterCount);
					m_MapDetailWindow.Owner = this;
				}

				if (ReferenceEquals(null, m_MapChartWindow)) // no duplicates - system seems to not like creating more than one...
				{
					if (FileSLink.AppFeatureSupported(AppFeature.ShowVisualMapUseChart))
					{
						// The scanned-cluster count is passed only while a scan is active and is
						// null otherwise. It and the distribution data are read under
						// ClusterDataLock so they stay consistent with each other.
						UInt64? ClustersScanned = null;
						lock (ClusterDataLock) // Using this as we are dealing with the distribution data...
						{
							if (VolumeScanActive) ClustersScanned = (UInt64)m_TotalScannedClusters;
							m_MapChartWindow = new ClusterUseChartWindow(ActiveVolumeData.ClusterCount, ActiveVolumeData.ClusterSize, m_ClusterDistribution, ClustersScanned);
						}
						m_MapChartWindow.Owner = this;
						m_MapChartWindow.Show();
					}
				}

				Activate();
				// Replays the pointer position stored by MouseEnter or the latest MouseMove so the
				// new detail window opens in place.
				UpdateClusterMapCanvasMouseOver(m_ClusterUseMapCanvas, m_ClusterUseMapMouseEvents);
			}
			catch (Exception ChartErrors) { MessageBox.Show(ChartErrors.Message, "Cluster Map Usage Display Error", MessageBoxButton.OK, MessageBoxImage.Error); }

			// The stored canvas and event are cleared whether setup worked or failed.
			m_ClusterUseMapCanvas = null;
			m_ClusterUseMapMouseEvents = null;
		}

		private void ClusterMapCanvas_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (!IsActive) return;
			if (VolumeOperationInProgress) return;
			// Hovering is ignored while the window is inactive, while a volume operation runs, or
			// while a delay is already pending.
			if (!ReferenceEquals(null, m_ClusterUseDisplayTimer)) return;  // Already active

			Canvas TheCanvas = sender as Canvas;
			if (ReferenceEquals(null, TheCanvas)) return;
				
			m_ClusterUseMapCanvas = TheCanvas;
			m_ClusterUseMapMouseEvents = e;

			// The windows appear only if the pointer stays on the map for 600 ms. MouseLeave
			// clears the timer through CloseClusterMapWindows before it can fire.
			m_ClusterUseDisplayTimer = new DispatcherTimer(DispatcherPriority.Normal);
			m_ClusterUseDisplayTimer.Interval = new TimeSpan(0, 0, 0, 0, 600);
			m_ClusterUseDisplayTimer.Tick += new EventHandler(ClusterUseDisplayTimer_Tick);
			m_ClusterUseDisplayTimer.Start();
		}

		private void ClusterUseDisplayTimer_Tick(object sender, EventArgs e)
		{
			if (ReferenceEquals(null, m_ClusterUseDisplayTimer)) return;
			// Ticks from a timer that has been replaced or cleared are ignored. The current timer
			// is stopped and cleared, so it fires only once.
			if (!ReferenceEquals(m_ClusterUseDisplayTimer, sender)) return;

			m_ClusterUseDisplayTimer.Stop();
			m_ClusterUseDisplayTimer = null;

			Setup_ClusterUseMapWindows();
		}

		private void ClusterMapCanvas_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{ CloseClusterMapWindows(); }

		private void ClusterMapCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			// Once the detail window is open, it follows the pointer directly.
			if (!ReferenceEquals(null, m_MapDetailWindow))
			{
				UpdateClusterMapCanvasMouseOver(sender, e);
				return; 
			}

			// we haven't displayed details yet, but as we were called, update the mouse location
			if (!ReferenceEquals(null, m_ClusterUseDisplayTimer))
			{
				// During the delay, only the latest position is recorded, for
				// Setup_ClusterUseMapWindows to use.
				Canvas TheCanvas = sender as Canvas;
				if (!ReferenceEquals(null, TheCanvas))
				{
					m_ClusterUseMapCanvas = sender as Canvas;
					m_ClusterUseMapMouseEvents = e;
				}
			}
		}

		private void FolderContentsColumnHeaderClicked(object sender, RoutedEventArgs e)
		{
			GridViewColumnHeader columnHeader = e.OriginalSource as GridViewColumnHeader;
			// The padding header, the blank area after the last column, does not change the sort.
			if (!ReferenceEquals(null, columnHeader)) if (columnHeader.Role != GridViewColumnHeaderRole.Padding) AppOptions.UpdateFolderContentSortOrder(columnHeader.Column);
		}
	
		private void FolderContentsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Note, at application shutdown we could still receive the event, so verify we are working here...
			if (!ReferenceEquals(sender, FolderContentsList)) return;

			FolderContentFSDisplayItem Item = FolderContentsList.SelectedItem as FolderContentFSDisplayItem;
			// The reload action is reset on every selection change, before the new item is
			// examined.
			ReloadItemAction = ReloadCurrentItemAction.None;
			if (ReferenceEquals(null, Item)) { SelectedItem = null; return; }
			FSInfoObject SObj = Item.SrcObj;
			if (ReferenceEquals(null, SObj)) { SelectedItem = null; return; }
			// A folder selects its DirectoryInfo and a file selects its FileInfo; any other source
			// object clears the selection.
			if (SObj is FolderInfoObject) SelectedItem = ((FolderInfoObject)SObj).DirectoryInfo;
			else if (SObj is FileInfoObject) SelectedItem = ((FileInfoObject)SObj).FileInfo;
			else SelectedItem = null;
		}

		void RestartIsVolumeActive()
		{
			if (!ReferenceEquals(null, ActiveVolumeData))
			{
				bool DirectRestartVolumeScanning = false;
				// The flag is cleared before the lock. Under ObjLock, the current volume becomes
				// the pending one, is marked inactive, the map timer stops, the map is rebuilt,
				// and the method records whether a scan is still running.
				VolumeScanActive = false;
				lock (ObjLock)
				{
					m_PendingActiveVolumeData = ActiveVolumeData;
					ActiveVolumeData.IsActive = false;
					m_MapUpdateTimer.IsEnabled = false;
					SetupVolumeClusterMap();
					DirectRestartVolumeScanning = !m_VolumeScanRunning;
				}

				VolumeScanStartText.Text = "Pending...";
				VolumeScanEndText.Text = string.Empty;
				ClusterMapScanStatus.Text = string.Empty;
				// Clearing the flag with no scan running makes its setter activate the pending
				// volume, which starts the new scan.
				if (DirectRestartVolumeScanning) VolumeScanActive = false;
			}
		}

		private void VolumeScanRefreshButton_Click(object sender, RoutedEventArgs e)
		{
			VolumeScanRefreshButton.IsEnabled = false;
			RestartIsVolumeActive();
		}

		private void VolumeFolderTreeRefreshButton_Click(object sender, RoutedEventArgs e)
		{
			// The wait cursor ID is kept in a field, not released here, so the refresh can end it
			// later.
			m_ActiveVolumeTreeViewRefreshCursorID = FSUtil.IncMouseOverride(System.Windows.Input.Cursors.Wait);
			VolumeFolderTreeRefreshButton.IsEnabled = false;
			m_ActiveVolumeTreeView.RefreshSelectedItem();
		}

		private void DisplayFreeSpaceToggle_Checked(object sender, RoutedEventArgs e)
		{
			WorkMode = WorkAreaMode.FreeSpace;
			DisplayFreeSpaceToggle.ToolTip = "Volume Free Space mode is active";
			DisplayItemDetailToggle.ToolTip = "Select to manage item detail";
		}

		private void DisplayItemDetailToggle_Checked(object sender, RoutedEventArgs e)
		{
			// Checking Item Detail goes to FragmentSearch mode when the fragment toggle is
			// checked; a null or false toggle gives plain ItemDetail.
			int WorkModeValue = ((FragmentSearchToggle.IsChecked.HasValue) && FragmentSearchToggle.IsChecked.Value) ? (int)WorkAreaMode.FragmentSearch : (int)WorkAreaMode.ItemDetail;
			WorkMode = (WorkAreaMode)WorkModeValue;
			DisplayItemDetailToggle.ToolTip = "Item Detail mode is active";
			DisplayFreeSpaceToggle.ToolTip = "Select to manage volume free space";
		}

		/// <summary>
		/// NonZeroData can always be searched. Numeric needs the trimmed text to parse through
		/// FSUtil.GetTextNumber, and TextString needs any non-empty text, spaces included. Both
		/// find buttons are enabled to match, and the result is returned.
		/// </summary>
		private bool CheckFreeSpaceSearchable()
		{
			bool CanSearch = false;
			Visibility DisplayWarning = Visibility.Collapsed;

			object SearchNumber;
			FreeSpaceSearchMode SearchType = CurrentFreeSpaceSearchMode;
			switch (SearchType)
			{
				case FreeSpaceSearchMode.NonZeroData:
					CanSearch = true;
					break;
				case FreeSpaceSearchMode.Numeric:
					// verify the entry is a valid number 
					SearchNumber = FSUtil.GetTextNumber(FreeSpaceFindNumberInput.Text.Trim());
					CanSearch = !ReferenceEquals(null, SearchNumber);
					break;
				case FreeSpaceSearchMode.TextString:
					CanSearch = !string.IsNullOrEmpty(FreeSpaceFindTextInput.Text);
					break;
			}
			if (DisplayWarning == System.Windows.Visibility.Visible) CanSearch = false;
			FreeSpaceSearchBadNumberError.Visibility = DisplayWarning;
			FreeSpaceFindNextButton.IsEnabled = FreeSpaceFindPreviousButton.IsEnabled = CanSearch;

			return CanSearch;
		}
		
		private void SearchFreeSpaceToggle_Checked(object sender, RoutedEventArgs e)
		{ FreeSpaceSearchActive = true; }

		private void SearchFreeSpaceToggle_Unchecked(object sender, RoutedEventArgs e)
		{
			// If the displayed clusters came from a search, the content view is reset to the
			// format that suits the search: bytes for non-zero and numeric searches, ANSI
			// characters for text searches. The search flag is cleared afterward.
			if ((CurrentFreeSpaceClusterSource == FreeSpaceClusterSource.Searched))
			{
				switch (CurrentFreeSpaceSearchMode)
				{
					case FreeSpaceSearchMode.NonZeroData:
						FreeSpaceContentDisplayMode = DisplayContentFormat.Byte;
						break;
					case FreeSpaceSearchMode.Numeric:
						FreeSpaceContentDisplayMode = DisplayContentFormat.Byte;
						break;
					case FreeSpaceSearchMode.TextString:
						FreeSpaceContentDisplayMode = DisplayContentFormat.AnsiChars;
						break;
				}
			}
			FreeSpaceSearchActive = false;
		}
		
		private void DisplayHexSizesToggle_Checked(object sender, RoutedEventArgs e)
		{
			// The tooltip describes what unchecking will do. The option setter records the choice.
			DisplayHexSizesToggle.ToolTip = "Deselect to view size values in decimal";
			AppOptions.DisplayHexSizes = true;
		}

		private void DisplayHexSizesToggle_Unchecked(object sender, RoutedEventArgs e)
		{
			DisplayHexSizesToggle.ToolTip = "Select to view size values in hexadecimal";
			AppOptions.DisplayHexSizes = false;
		}
	}
}
