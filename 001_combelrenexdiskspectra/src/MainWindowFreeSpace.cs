/*
 * Drives the free-space view of the main window, which finds, searches, clears and displays free
 * disk clusters. Mode, text, key and button events all lead to UpdateFreeClusterNumber, which
 * starts a background find worker; ClearFreeSpaceCluster starts a background clear worker in the
 * same way. Each completion handler runs on the UI thread and ignores any worker that is no longer
 * the one stored in its field. On success it stores the cluster number, its bytes and any match
 * data; otherwise it shows error text. ActiveFreeSpaceCluster is set to null when an operation
 * starts and set again only on success, so it must be read before a new worker is launched.
 * UpdateFreeSpaceContentsDisplay draws ActiveFreeSpaceData as rows of offset, data and contents
 * text.
 */
using com.belrenex;
using com.belrenex.diskspectra.link;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace com.belrenex.diskspectra {
    public partial class MainWindow : Window {
        #region Free Space - Mode Events

        /// <summary>
        /// Selecting the non-zero radio switches the mode at once, so the next search-driven jump
        /// passes NonZeroData to the worker.
        /// </summary>
        private void FreeSpaceFindNonZeroRadio_Checked(
            object Sender,
            RoutedEventArgs E )
        {
            CurrentFreeSpaceSearchMode = FreeSpaceSearchMode.NonZeroData;
        }

        /// <summary>
        /// Resets the mode only if it is still NonZeroData, so this handler never overwrites a mode
        /// that another control has already set.
        /// </summary>
        private void FreeSpaceFindNonZeroRadio_Unchecked(
            object Sender,
            RoutedEventArgs E )
        {
            // With WPF radio groups, the newly checked button raises Checked before the old one
            // raises Unchecked, and this guard keeps that newer choice.
            if( CurrentFreeSpaceSearchMode == FreeSpaceSearchMode.NonZeroData )
            {
                CurrentFreeSpaceSearchMode = FreeSpaceSearchMode.None;
            }
        }

        /// <summary>
        /// Each edit re-runs CheckFreeSpaceSearchable, so what can be searched follows the typed
        /// text as it changes.
        /// </summary>
        private void FreeSpaceFindTextInput_TextChanged(
            object Sender,
            TextChangedEventArgs E )
        {
            CheckFreeSpaceSearchable();
        }

        /// <summary>
        /// Return starts a forward search, but only when CheckFreeSpaceSearchable reports true for
        /// the current input.
        /// </summary>
        private void FreeSpaceFindTextInput_KeyDown(
            object Sender,
            KeyEventArgs E )
        {
            // The && short-circuits, so a key other than Return never calls
            // CheckFreeSpaceSearchable.
            if( ( E.Key == Key.Return ) && CheckFreeSpaceSearchable() )
            {
                UpdateFreeClusterNumber(
                    true,
                    true );
            }
        }

        /// <summary>
        /// Behaves like the text input handler, but for the numeric search box.
        /// </summary>
        private void FreeSpaceFindNumberInput_TextChanged(
            object Sender,
            TextChangedEventArgs E )
        {
            CheckFreeSpaceSearchable();
        }

        private void FreeSpaceFindNumberInput_KeyDown(
            object Sender,
            KeyEventArgs E )
        {
            // Return triggers a forward search only when the input passes
            // CheckFreeSpaceSearchable, the same rule the text box uses.
            if( ( E.Key == Key.Return ) && CheckFreeSpaceSearchable() )
            {
                UpdateFreeClusterNumber(
                    true,
                    true );
            }
        }
        #endregion

        #region Free Space - General Events

        /// <summary>
        /// Passing true for the second argument makes the worker receive the current search mode
        /// and search value.
        /// </summary>
        private void FreeSpaceFindNextButton_Click(
            object Sender,
            RoutedEventArgs E )
        {
            // Show the next search result data, moving forward
            //      Wait to show data until search items are found

            UpdateFreeClusterNumber(
                true,
                true );
        }

        private void FreeSpaceFindPreviousButton_Click(
            object Sender,
            RoutedEventArgs E )
        {
            // Show the next search result data, moving backward
            //      Wait to show data until search items are found

            UpdateFreeClusterNumber(
                false,
                true );
        }

        /// <summary>
        /// Passing false for the search flag means the worker is given FreeSpaceSearchMode.None and
        /// a null search value.
        /// </summary>
        private void PreviousFreeSpaceBlockButton_Click(
            object Sender,
            RoutedEventArgs E )
        {
            // Show the previous available free-space data, moving backward
            //      No wait, show next available free-space data immediately

            UpdateFreeClusterNumber(
                false,
                false );
        }

        private void NextFreeSpaceBlockButton_Click(
            object Sender,
            RoutedEventArgs E )
        {
            // Show the next available free-space data, moving forward
            //      No wait, show next available free-space data immediately

            UpdateFreeClusterNumber(
                true,
                false );
        }

        /// <summary>
        /// Starts the next find from the cluster now on display; the value of
        /// ActiveFreeSpaceCluster is passed in before JumpToNearestFreeClusterNumber clears it.
        /// </summary>
        private void UpdateFreeClusterNumber(
          bool MoveForward,
          bool WithSearch )
        {
            // Only exceptions raised while starting the worker land in this catch; errors inside
            // the worker arrive later as E.Error in FreeSpaceFindWorker_RunWorkerCompleted.
            try
            {
                // Show the next/previous available free-space data, 
                //      optionally moving forward
                //      optional search for containing data
                //      No wait, show next available free-space data immediately

                JumpToNearestFreeClusterNumber(
                    ActiveFreeSpaceCluster,
                    MoveForward,
                    WithSearch );
            }
            catch( Exception é )
            {
                // MessageBoxImage.Hand shows the standard stop icon, and the exception message is
                // appended after a blank line.
                System.Windows.MessageBox.Show(
                    String.Format(
                        "A general processing error has occurred.  We are sorry for the inconvenience." +
                        "{0}You may wish to stop and restart Disk Spectra before proceeding." +
                        "{0}If you continue to see this error, please report the problem to Example Software." +
                        "{0}{0}{1}",
                        Environment.NewLine,
                        é.Message ),
                    "Processing Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand );
            }
        }

        #endregion

        #region Free Space - Erase

        /// <summary>
        /// A negative ClearClusterCount means "clear every free cluster", with progress bar and
        /// progress notification; zero or a positive count targets ClearClusterNumber alone. The
        /// worker is started before the tip prompt appears, so clearing runs while the prompt is
        /// open.
        /// </summary>
        private void ClearFreeSpaceCluster(
            UInt64 ClearClusterNumber,
            Int64 ClearClusterCount )
        {
            // Clear active free space information before cluster operation
            ActiveFreeSpaceCluster = null;

            // Note current cluster and erase operation type

            m_FreeSpaceClearWorker = new BackgroundWorker();

            // This flag is read again when the worker completes, to pick the plural or singular
            // messages; the completion handler copies it before resetting it.
            m_FreeSpaceClearAllOperation = ( ClearClusterCount < 0 );

            // Wire both handlers before RunWorkerAsync so the completion event cannot be missed.
            m_FreeSpaceClearWorker.DoWork += FreeSpaceClearWorker_DoWork;
            m_FreeSpaceClearWorker.RunWorkerCompleted += FreeSpaceClearWorker_RunWorkerCompleted;
            m_FreeSpaceClearWorker.WorkerSupportsCancellation = true;
            // ActiveVolumeData is captured into the argument now, so the worker keeps using this
            // volume even if the active volume changes during the run.
            m_FreeSpaceClearWorker.RunWorkerAsync( 
                new FreeSpaceClearInfo( 
                    ClearClusterNumber,
                    ClearClusterCount,
                    ActiveVolumeData ) );

            // Only the clear-all case reports progress, so the notifier is set up only for it.
            if( m_FreeSpaceClearAllOperation )
            {
                InitProgressNotify();
            }

            // Called after m_FreeSpaceClearWorker is assigned, so CheckVolumeOperations sees the
            // clear in progress.
            CheckVolumeOperations();

            // Show cancel button
            EraseFreeSpaceCancelButton.Visibility = Visibility.Visible;

            // Show "operation in progress" banner and note we're in a background operation
            FreeSpaceOperationProgressText.Text = "Free Space Clear Operation In Progress...";
            FreeSpaceOperationProgressText.Visibility = Visibility.Visible;
            UpdateFreeSpaceOperationActive( true );

            if( m_FreeSpaceClearAllOperation )
            {
                // Reset the bar to 0 so a previous clear-all run does not leave a stale value
                // showing.
                ClearOpProgressBar.Value = 0.0;
                ClearOpProgressBar.Visibility = Visibility.Visible;
                UpdateClusterClearWorkNumber( 0 );

                // Put user notification of cmd line usage for clearing all free space on the volume
                // Suppress prompt if user selects to suppress
                if( !FSUtil.HelperOptionSet( NoHelperMsgPrompts.NoNotifyClearAllFreeSpaceCmdLine ) )
                {
                    // Set by the prompt through the ref argument when the user asks not to see the
                    // tip again.
                    bool DontShowAgain = false;
                    MessagePrompt.Show(
                        this,
                        String.Format(
                            "Note: Clearing all free space clusters can also be done using the Disk Spectra command line interface (DSCmd).{0}{0}The current operation you are running would be started with the following command;{0}" +
                            "{0}    DSCmd /Clear {1} ALL{0}{0}Please see the help file for more information.",
                            Environment.NewLine,
                            ActiveVolumeData.DriveInfo.RootDirectory.Name.TrimEnd( '\\' ) ),
                        "Tip",
                        new MessagePromptButton[] { MessagePromptButton.OK },
                        MsgIconType.Info,
                        string.Empty,
                        ref DontShowAgain,
                        "DSCmd_ClearAll_Tip" );

                    // Saving the option makes the HelperOptionSet check above skip this prompt on
                    // later clear-all runs.
                    if( DontShowAgain )
                    {
                        FSUtil.SetHelperOption( NoHelperMsgPrompts.NoNotifyClearAllFreeSpaceCmdLine, true );
                    }
                }
            }
            else
            {
                // Show the cluster erase message
                SetStatusText(
                    StatusMsgType.FreeSpaceOperation,
                    String.Format(
                        "Clearing free space in cluster {0}",
                        String.Format( AppOptions.GetDisplayClustersFormatString( "{0}", new int[] { 0 }, 10 ), ClearClusterNumber ) ) );

                // Put user notification of cmd line usage for clearing all free space on the volume
                // Suppress prompt if user selects to suppress
                if( !FSUtil.HelperOptionSet( NoHelperMsgPrompts.NoNotifyClearFreeSpaceClusterCmdLine ) )
                {
                    // Filled in by the prompt through ref, in the same way as the clear-all tip.
                    bool DontShowAgain = false;

                    // strip non-string characters like commas or case strings
                    string ClusterString = String.Format( AppOptions.GetDisplayClustersFormatString( "{0}", new int[] { 0 }, 10 ), ClearClusterNumber ).Replace( ",", String.Empty ).Replace( "0x0", "0x" );
                    ClusterString = ClusterString.Replace( ",", String.Empty );

                    // Replace makes one pass over non-overlapping matches, so a run of leading
                    // zeros needs repeated passes; for example "0x00001A2B" becomes "0x1A2B".
                    while( ClusterString.Contains( "0x0" ) )
                    {
                        ClusterString = ClusterString.Replace( "0x0", "0x" );
                    }

                    // The drive is the root directory name with its trailing backslash trimmed, so
                    // "C:\" shows as "C:".
                    MessagePrompt.Show(
                        this,
                        String.Format(
                            "Note: Clearing specific free space clusters can also be done using the Disk Spectra command line interface (DSCmd).{0}{0}The current operation you are running would be started with the following command;{0}" +
                            "{0}    DSCmd /Clear {1} {2}{0}{0}Please see the help file for more information.",
                            Environment.NewLine,
                            ActiveVolumeData.DriveInfo.RootDirectory.Name.TrimEnd( '\\' ),
                            ClusterString ),
                        "Tip",
                        new MessagePromptButton[] { MessagePromptButton.OK },
                        MsgIconType.Info,
                        string.Empty,
                        ref DontShowAgain,
                        "DSCmd_ClearSector_Tip" );

                    // Stores the suppression under the single-cluster option, which is separate
                    // from the clear-all option.
                    if( DontShowAgain )
                    {
                        FSUtil.SetHelperOption( NoHelperMsgPrompts.NoNotifyClearFreeSpaceClusterCmdLine, true );
                    }
                }
            }
        }

        /// <summary>
        /// Starts or stops the waiting animation shared by the clear and find operations; true
        /// starts it only if it is not already running, and false stops it.
        /// </summary>
        private void UpdateFreeSpaceOperationActive(
            bool IsActive )
        {
            if( IsActive )
            {
                // This check stops a second Begin from restarting the storyboard when an operation
                // starts while another one's animation is still running.
                if( !IsStoryBoardActive( "FreeSpaceWaitWatchStoryboard" ) )
                {
                    const String StoryboardName = "FreeSpaceWaitWatchStoryboard";
                    Storyboard SBoard = ( Storyboard )FindResource( StoryboardName );

                    // Repeats forever; the timed registration below and the later StopStoryboard
                    // call are what end it.
                    SBoard.RepeatBehavior = RepeatBehavior.Forever;

                    SBoard.Begin(
                        this,
                        true );
                    // Registers the storyboard with 60000 as its time value and
                    // FreeSpaceLoadWaitWatch as the last argument.
                    SetTimedRunningStoryboard(
                        StoryboardName,
                        SBoard,
                        60000,
                        FreeSpaceLoadWaitWatch );
                }
            }
            else
            {
                // Passes true here, unlike the find completion handler, which passes false for
                // "FreeSpaceSearchAnimate".
                StopStoryboard(
                    "FreeSpaceWaitWatchStoryboard",
                    true );
            }
        }

        /// <summary>
        /// Runs on the UI thread after the clear worker ends. It checks error, then cancellation,
        /// then the result, in that order. This order matters because BackgroundWorker throws when
        /// Result is read after an error or a cancellation.
        /// </summary>
        private void FreeSpaceClearWorker_RunWorkerCompleted(
            object Sender,
            RunWorkerCompletedEventArgs E )
        {
            BackgroundWorker Worker;
            FreeSpaceDataInfo Result;
            bool WasClearAll;

            Worker = Sender as BackgroundWorker;

            // Results from a superseded worker are dropped, so only the most recently started
            // clear updates the UI.
            if( !object.ReferenceEquals(
                Worker,
                m_FreeSpaceClearWorker ) )
            {
                return;
            }

            // Copied before the field is reset below, because the error and not-found messages
            // still depend on it.
            WasClearAll = m_FreeSpaceClearAllOperation;

            EraseFreeSpaceCancelButton.Visibility = Visibility.Collapsed;
            m_FreeSpaceClearWorker = null;
            m_FreeSpaceClearAllOperation = false;

            CheckVolumeOperations();

            // Hide "operation in progress" banner
            FreeSpaceOperationProgressText.Visibility = Visibility.Collapsed;
            FreeSpaceOperationProgressText.Text = string.Empty;

            UpdateFreeSpaceOperationActive( false );

            ClearOpProgressBar.Value = 0.0;
            ClearOpProgressBar.Visibility = Visibility.Collapsed;

            // Clear the "Clearing free space in sector" message
            ClearStatusText( StatusMsgType.FreeSpaceOperation );

            // On error the progress notifier is set to the error state instead of being set to
            // null as on the other paths.
            if( !object.ReferenceEquals( null, E.Error ) )
            {
                SetProgressState( ProgressNotify.ProgressState.Error );

                if( WasClearAll )
                {
                    FreeSpaceFindErrorText.Text = String.Format(
                        "Error clearing free clusters{0}{1}",
                        Environment.NewLine,
                        E.Error.Message );
                }
                else
                {
                    FreeSpaceFindErrorText.Text = String.Format(
                        "Error clearing free cluster{0}{1}",
                        Environment.NewLine,
                        E.Error.Message );
                }

                // Show combined status message
                SetStatusText(
                    StatusMsgType.FreeSpaceCurrent,
                    "Error clearing free cluster : " + E.Error.Message );

                // Show the error message
                FreeSpaceFindErrorText.Visibility = Visibility.Visible;

                // Hide the free space info
                FreeSpaceFullContentsGrid.Visibility = Visibility.Collapsed;

                // Allow changing search mode
                FreeSpaceSelectDirectionPanel.IsEnabled = true;

                return;
            }
            else if( E.Cancelled )
            {
                // Set progress notifier to eliminate unneccesary errors from being generated
                ProgressNotifier = null;

                // Cancel leaves no cluster on display, because ActiveFreeSpaceCluster was set to
                // null when the clear started.
                FreeSpaceFindErrorText.Text = "Clearing Operation Cancelled";

                // Show combined status message
                SetStatusText( 
                    StatusMsgType.FreeSpaceCurrent, 
                    FreeSpaceFindErrorText.Text );

                // Show the cancel message
                FreeSpaceFindErrorText.Visibility = Visibility.Visible;

                // Hide the free space info
                FreeSpaceFullContentsGrid.Visibility = Visibility.Collapsed;

                // Bring the next cluster into view, so at least we'll display something

                Dispatcher.BeginInvoke(
                    ( ThreadStart )( () =>
                    {
                        // Queued through the dispatcher so it runs after this handler returns. It
                        // starts a plain forward find, with ActiveFreeSpaceCluster still null as
                        // its start point.
                        UpdateFreeClusterNumber(
                            true,
                            false );
                    } ) );

                return;

            }

            // Safe to read only here, after both the error and the cancel paths have returned.
            Result = ( FreeSpaceDataInfo )E.Result;

            // Set progress notifier to eliminate unneccesary errors from being generated
            ProgressNotifier = null;

            // Check if we have free space to display
            if( Result.NextClusterNumber.HasValue )
            {
                // Hide the error message
                FreeSpaceFindErrorText.Visibility = Visibility.Hidden;

                // Show the free space info
                FreeSpaceFullContentsGrid.Visibility = Visibility.Visible;

                // Produce display information for the matching free space

                ActiveFreeSpaceCluster = Result.NextClusterNumber.Value;
                // Storing the cluster and its bytes is what UpdateFreeSpaceContentsDisplay needs
                // before it will render anything.
                ActiveFreeSpaceData = Result.FoundSpaceData;

                // Free space is always marked as "found" because it is a result of a free cluster search

                CurrentFreeSpaceFindInfo = new FreeSpaceFindInfo(
                    ActiveVolumeData );
            }
            else
            {
                // A null NextClusterNumber means the worker found nothing usable, or dropped a
                // result that was not the requested cluster. The wording depends on whether this
                // was a clear-all run.
                if( WasClearAll )
                {
                    FreeSpaceFindErrorText.Text = "Clear all free clusters did not complete - some clusters changed from free to used during the operation." +
                        Environment.NewLine +
                        "Run the clear operation again if sensitive data remains in the free clusters.";
                }
                else
                {
                    FreeSpaceFindErrorText.Text = "Selected cluster number is no longer a free cluster";
                }

                // Show final status message
                SetStatusText( 
                    StatusMsgType.FreeSpaceCurrent, 
                    "Free space clear operation did not complete" );

                // Show the error message
                FreeSpaceFindErrorText.Visibility = Visibility.Visible;

                // Hide the free space info
                FreeSpaceFullContentsGrid.Visibility = Visibility.Collapsed;

                // Allow changing search mode
                FreeSpaceSelectDirectionPanel.IsEnabled = true;

                // Allow changing options panel
                FreeSpaceWorkOptionsPanel.IsEnabled = true;

                // Allow changing search panel -- actively
                FreeSpaceSearchInfoGrid.IsEnabled = true;
                FreeSpaceSearchInfoGrid.Opacity = 1.0;
            }
        }

        /// <summary>
        /// Runs on a pool thread, calls the volume's clear routine once, and returns a
        /// FreeSpaceDataInfo. Cancellation is checked only after that call returns, so a cancel
        /// request takes effect only once the clear call has finished.
        /// </summary>
        private void FreeSpaceClearWorker_DoWork(
            object Sender,
            DoWorkEventArgs E )
        {
            BackgroundWorker Worker;
            FreeSpaceClearInfo FindInfo;
            byte[] FoundData;
            UInt64 ClustersPerGroupLimit = 0;

            Worker = Sender as BackgroundWorker;
            FindInfo = ( FreeSpaceClearInfo )E.Argument;

            FoundData = null;

            // If we are running with a single core as the logical processor count
            //     slow down the background thread somewhat to prevent core-locking
            if( Environment.ProcessorCount < 2 )
            {
                // Lowers only this pool thread's priority, and only on machines with a single
                // logical processor.
                System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;
            }

            // m_ClusterMapClustersPerGroup is read under ClusterDataLock because this code runs
            // off the UI thread.
            lock( ClusterDataLock )
            {
                // A quarter of the cluster-map group size; for example 4096 gives 1024.
                ClustersPerGroupLimit = m_ClusterMapClustersPerGroup >> 2;
            }

            // The third argument is clamped to the range 256 to ClustersPerGroupLimit, based on
            // ClusterCount/256. For example, 1,000,000 clusters gives 3906, raised to at least
            // 256, then capped at 1024 when the limit is 1024.
            UInt64?
            ResultCluster
                = FindInfo.VolumeData.ClearFreeSpaceCluster(
                        FindInfo.ClusterNumber,
                        FindInfo.NumberOfClusters,
                        ( uint )Math.Min( Math.Max( 256UL, FindInfo.VolumeData.ClusterCount >> 8 ), ClustersPerGroupLimit ),
                        out FoundData );

            // Setting Cancel makes the completion handler take its cancelled path, which never
            // reads the Result set below.
            if( Worker.CancellationPending )
            {
                E.Cancel = true;
            }

            // If there is a found cluster that does not match the requested cluster AND not a search for any free cluster
            //      free the found cluster -- it does not match selection, so we can continue to the next selection request
            if( ResultCluster.HasValue
                && ( ResultCluster.Value != FindInfo.ClusterNumber )
                && ( FindInfo.NumberOfClusters > 0 ) )
            {
                // Only a single-cluster request (a positive count) drops a different cluster, so
                // the UI reports that the chosen cluster is no longer free; clear-all keeps
                // whatever cluster comes back.
                ResultCluster = null;
            }

            // FoundData is whatever the clear call returned through its out parameter, or null if
            // it set nothing.
            E.Result = new FreeSpaceDataInfo(
                ResultCluster,
                FoundData );
        }
        #endregion

        #region Free Space - Search (+ General Business Logic)

        /// <summary>
        /// Prepares the UI (animation, search text, banner) and then launches the find worker. A
        /// new worker replaces m_FreeSpaceFindWorker without cancelling the old one; the old
        /// worker's completion is simply ignored.
        /// </summary>
        private void JumpToNearestFreeClusterNumber(
            UInt64? ClusterNumber,
            bool MoveForward,
            bool WithSearch )
        {
            // Show search animation
            if( WithSearch )
            {
                // The search animation runs only for searches, not for plain next or previous
                // moves.
                const String StoryboardName = "FreeSpaceSearchAnimate";
                Storyboard SBoard = ( Storyboard )FindResource( StoryboardName );

                // Update behavior to work for repeated search process
                SBoard.RepeatBehavior = RepeatBehavior.Forever;

                SBoard.Begin(
                    this,
                    true );
                SetRunningStoryboard(
                    StoryboardName,
                    SBoard );
            }

            // Clear active free space information before cluster operation
            ActiveFreeSpaceCluster = null;

            // Assigned before the worker starts, so the identity check in the completion handler
            // matches this instance.
            m_FreeSpaceFindWorker = new BackgroundWorker();

            // If search will be performed, update the search information text
            if( WithSearch
                && ( CurrentFreeSpaceSearchMode != FreeSpaceSearchMode.None ) )
            {
                // Only the status and display text depend on the mode here; the worker receives
                // the raw input text separately.
                switch( CurrentFreeSpaceSearchMode )
                {
                    case FreeSpaceSearchMode.NonZeroData:
                        ActiveSearchInfoText.Text = "Currently searching for cluster containing non-zero data...";
                        ActiveSearchValueText.Text = string.Empty;
                        SetStatusText(
                            StatusMsgType.FreeSpaceOperation,
                            ActiveSearchInfoText.Text );
                        break;

                    case FreeSpaceSearchMode.Numeric:
                        {
                            // The raw text is kept because both the value parse and the
                            // decimal-place count read from it.
                            string NumberString = FreeSpaceFindNumberInput.Text;
                            object ParsedNumber = FSUtil.GetTextNumber( NumberString );
                            string NumberFormatString = "{0:N}";

                            ActiveSearchInfoText.Text = "Currently searching for numeric data...";

                            // Only values parsed as double get a custom precision; other parsed
                            // types keep the "{0:N}" default.
                            if( ParsedNumber is double )
                            {
                                // This is the index of the '.', not the count of digits after it;
                                // the count is worked out from it below.
                                int NumberOfDecimalPlaces = NumberString.IndexOf( '.' );

                                if( NumberOfDecimalPlaces >= 0 )
                                {
                                    // Doubled braces give a literal format; for example "3.250"
                                    // has the '.' at index 1 and length 5, so 5-1-1 = 3 and the
                                    // format is "{0:N3}".
                                    NumberFormatString = String.Format( "{{0:N{0}}}", ( NumberString.Length - NumberOfDecimalPlaces - 1 ) );
                                }
                            }

                            // The inner Format builds "# = {0:N3}" (for example), and the outer
                            // one applies it to the parsed value.
                            ActiveSearchValueText.Text = String.Format(
                                String.Format(
                                    "# = {0}",
                                    NumberFormatString ),
                                ParsedNumber );

                            SetStatusText(
                                StatusMsgType.FreeSpaceOperation,
                                ActiveSearchInfoText.Text + ActiveSearchValueText.Text );
                        }
                        break;

                    // Shows the search text in quotes exactly as typed, with no change for case
                    // settings.
                    case FreeSpaceSearchMode.TextString:
                        ActiveSearchInfoText.Text = "Currently searching for text string...";
                        ActiveSearchValueText.Text = String.Format(
                            "\"{0}\"",
                            FreeSpaceFindTextInput.Text );
                        SetStatusText(
                            StatusMsgType.FreeSpaceOperation,
                            ActiveSearchInfoText.Text + ActiveSearchValueText.Text );
                        break;
                }

                // The toggle stays disabled until the find completion handler turns it back on.
                FreeSpaceSearchActiveGrid.Visibility = Visibility.Visible;
                SearchFreeSpaceToggle.IsEnabled = false;

                FreeSpaceOperationProgressText.Text = "Free Space Search In Progress...";
                FreeSpaceOperationProgressText.Visibility = Visibility.Visible;
                UpdateFreeSpaceOperationActive( true );
            }
            else if( FreeSpaceFindErrorText.Visibility != Visibility.Visible )
            {
                // A plain move shows the "finding" banner only when no error text is on display,
                // so an error message stays visible without this banner.
                FreeSpaceOperationProgressText.Text = "Finding Free Space Cluster...";
                FreeSpaceOperationProgressText.Visibility = Visibility.Visible;
                UpdateFreeSpaceOperationActive( true );
            }

            // Set progress notifier to null since searches can't report progress
            ProgressNotifier = null;

            m_FreeSpaceFindWorker.DoWork += FreeSpaceFindWorker_DoWork;
            m_FreeSpaceFindWorker.RunWorkerCompleted += FreeSpaceFindWorker_RunWorkerCompleted;
            m_FreeSpaceFindWorker.WorkerSupportsCancellation = true;
            // Without a search, the mode is None and both text flags are false. Case sensitivity
            // and start-of-string apply only in TextString mode; the search value is the text box
            // in TextString mode, the number box in Numeric mode, and null otherwise.
            m_FreeSpaceFindWorker.RunWorkerAsync( 
                new FreeSpaceFindInfo( 
                    ClusterNumber,
                    MoveForward,
                    WithSearch ? CurrentFreeSpaceSearchMode : FreeSpaceSearchMode.None,

                    WithSearch
                        ? ( FreeSpaceSearchMode.TextString == CurrentFreeSpaceSearchMode)
                            ? FreeSpaceCaseSensitiveTextCheck.IsChecked.Value
                            : false
                        : false,

                    WithSearch
                        ? ( FreeSpaceSearchMode.TextString == CurrentFreeSpaceSearchMode)
                            ? FreeSpaceStringStartTextCheck.IsChecked.Value
                            : false
                        : false,

                    WithSearch
                        ? ( FreeSpaceSearchMode.TextString == CurrentFreeSpaceSearchMode)
                            ? FreeSpaceFindTextInput.Text
                            : ( FreeSpaceSearchMode.Numeric == CurrentFreeSpaceSearchMode )
                                ? FreeSpaceFindNumberInput.Text
                                : null
                        : null,
                    
                    ActiveVolumeData ) );

            // Runs after the worker is assigned and started, so CheckVolumeOperations sees the
            // find in progress.
            CheckVolumeOperations();
        }

        /// <summary>
        /// UpdateLayout runs first so the ActualWidth values copied to the header columns reflect
        /// the latest canvas widths.
        /// </summary>
        private void SynchFreeSpaceInfoColumnWidths()
        {
            FreeSpaceDataViewGrid.UpdateLayout();

            // Sync column widths - header and item columns
            FreeSpaceDisplayHeaderOffsetColumn.Width = new GridLength( FreeSpaceDisplayOffsetColumn.ActualWidth, GridUnitType.Pixel );
            FreeSpaceDisplayHeaderDataColumn.Width = new GridLength( FreeSpaceDisplayDataColumn.ActualWidth, GridUnitType.Pixel );
            FreeSpaceDisplayHeaderContentsColumn.Width = new GridLength( FreeSpaceDisplayContentsColumn.ActualWidth, GridUnitType.Pixel );
        }

        /// <summary>
        /// Empties only the status line and the three highlight and hover canvases; the text
        /// canvases are cleared elsewhere.
        /// </summary>
        private void ClearFreeSpaceHighlights()
        {
            ClearStatusText( StatusMsgType.FreeSpaceOperation );

            // Clear all data highlighting from the FreeSpaceHighlightDataCanvas
            FreeSpaceHighlightDataCanvas.Children.Clear();

            // Clear all contents highlighting from the FreeSpaceContentsHighlightCanvas
            FreeSpaceContentsHighlightCanvas.Children.Clear();

            // Clear all mouse hover highlighting from the FreeSpaceContentsHoverCanvas
            FreeSpaceContentsHoverCanvas.Children.Clear();
        }

        /// <summary>
        /// Highlights the current match only when its index lies within ClusterSearchMatchData; for
        /// example, -1 or an index equal to Count highlights nothing.
        /// </summary>
        private void DisplayCurrentSearchFreeSpaceHighlights()
        {
            if( ( CurrentFreeSpaceMatchIndex >= 0 )
                && ( CurrentFreeSpaceMatchIndex < ClusterSearchMatchData.Count ) )
            {
                ShowSearchMatchHightlight( ClusterSearchMatchData[ CurrentFreeSpaceMatchIndex ] );
            }
        }

        /// <summary>
        /// Rebuilds the whole hex-style view from ActiveFreeSpaceData. Each row adds three
        /// TextBlocks (offset, data, contents) at the same vertical position. The display metrics
        /// object decides the row count, bytes per row and the text; canvas heights then follow the
        /// total row height.
        /// </summary>
        private void UpdateFreeSpaceContentsDisplay()
        {
            // The calls below would touch UI elements that do not exist yet, so the method returns
            // until the window is initialized.
            if( !IsInitialized )
            {
                return;
            }

            // Make sure we're actually visible
            if( WorkMode != WorkAreaMode.FreeSpace )
            {
                return;
            }

            // Prevent duplicate drawing on multiple event reception
            if( m_UpdatingFreeSpaceDisplay )
            {
                return;
            }

            // Read once into a local so the whole render works from the same array even if the
            // property is reassigned during it.
            byte[] SectorData = ActiveFreeSpaceData;

            try
            {
                // Set inside the try so the finally always resets it, even if rendering throws.
                m_UpdatingFreeSpaceDisplay = true;

                // Clear existing contents from the display
                FreeSpaceOffsetCanvas.Children.Clear();
                FreeSpaceDataCanvas.Children.Clear();
                FreeSpaceContentsCanvas.Children.Clear();

                ClearFreeSpaceHighlights();

                // Clear canvas size to work with free space changes to Width property values
                FreeSpaceOffsetCanvas.Width = FreeSpaceDataCanvas.Width = FreeSpaceContentsCanvas.Width
                    = FreeSpaceHighlightDataCanvas.Width = FreeSpaceContentsHighlightCanvas.Width = 
                    FreeSpaceContentsHoverCanvas.Width 
                    = 0.0;

                // Syncing right after setting widths to zero lets the header columns shrink before
                // the new sizes are applied.
                SynchFreeSpaceInfoColumnWidths();

                // Any one of the three missing means there is nothing valid to draw, so a "..."
                // placeholder is shown instead.
                if( ( SectorData == null )
                    || ( ActiveVolumeData == null )
                    || !ActiveFreeSpaceCluster.HasValue )
                {
                    FreeSpaceClusterNumberText.ToolTip = string.Empty;
                    FreeSpaceClusterNumberText.Text = "...";
                    FreeSpaceFullContentsGrid.Visibility = Visibility.Collapsed;
                }
                else
                {
                    FreeSpaceFullContentsGrid.Visibility = Visibility.Visible;
                    FreeSpaceClusterNumberText.Text = String.Format(
                        AppOptions.GetDisplayClustersFormatString( "{0}", new int[] { 0 }, 10 ),
                        ActiveFreeSpaceCluster.Value );
                    FreeSpaceClusterNumberText.ToolTip = String.Format(
                        "Currently displaying cluster #{0} - Click this to specify a free space cluster to display",
                        FreeSpaceClusterNumberText.Text );

                    // The metrics are built for this cluster and kept in
                    // CurrentFreeSpaceDisplayMetrics, sized by ClusterSize and the offset header
                    // label length.
                    CurrentFreeSpaceDisplayMetrics = new FreeSpaceDisplayMetrics(
                        SectorData,
                        FreeSpaceDataDisplayWidth,
                        FreeSpaceDataDisplayMode,
                        FreeSpaceContentDisplayMode,
                        ( SolidColorBrush )FindResource( "FreeSpaceInfoBrush" ),
                        ActiveVolumeData.ClusterSize,
                        FreeSpaceDisplayHeaderOffsetLabel.Text.Length );

                    // Update display
                    {
                        // The highlight and hover canvases get the same widths as the text
                        // canvases they overlay, so highlights line up with the text.
                        FreeSpaceOffsetCanvas.Width = CurrentFreeSpaceDisplayMetrics.OffsetCanvasWidth;
                        FreeSpaceDataCanvas.Width = FreeSpaceHighlightDataCanvas.Width = CurrentFreeSpaceDisplayMetrics.DataCanvasWidth;
                        FreeSpaceContentsCanvas.Width = FreeSpaceContentsHighlightCanvas.Width = FreeSpaceContentsHoverCanvas.Width = CurrentFreeSpaceDisplayMetrics.ContentCanvasWidth;

                        // A second sync lets the header columns pick up the new canvas widths.
                        SynchFreeSpaceInfoColumnWidths();

                        int CurrentOffset = 0;
                        // Rows start at 1.0 rather than 0, and the final height includes this
                        // margin.
                        double CurrentDisplayPosition = 1.0;

                        // Each row reads its own byte count, so rows of different lengths come
                        // from the metrics rather than from a fixed width.
                        for( int CurGroupLine = 0;
                             CurGroupLine < CurrentFreeSpaceDisplayMetrics.GroupLines;
                             ++CurGroupLine)
                        {
                            int CurrentLineByteCount = CurrentFreeSpaceDisplayMetrics.GetLineByteCount( CurGroupLine );
                            TextBlock OffsetText = new TextBlock();
                            TextBlock DataText = new TextBlock();
                            TextBlock DisplayText = new TextBlock();

                            OffsetText.Text = CurrentFreeSpaceDisplayMetrics.FormatOffsetText( CurrentOffset );

                            string CurrentDataText;
                            string CurrentDisplayText;

                            // CurrentOffset is passed by ref and advanced by the bytes consumed,
                            // so the next row's offset label starts where this row ended.
                            CurrentFreeSpaceDisplayMetrics.GetDisplayStrings(
                                SectorData,
                                CurrentLineByteCount,
                                ref CurrentOffset,
                                out CurrentDataText,
                                out CurrentDisplayText );

                            DataText.Text = CurrentDataText;
                            DisplayText.Text = CurrentDisplayText;

                            OffsetText.FontFamily = DataText.FontFamily = DisplayText.FontFamily = CurrentFreeSpaceDisplayMetrics.DrawFace.FontFamily;
                            OffsetText.FontSize = DataText.FontSize = DisplayText.FontSize = 10.0;

                            OffsetText.Foreground = DataText.Foreground = DisplayText.Foreground = CurrentFreeSpaceDisplayMetrics.DisplayBrush;

                            // All three columns share one top value per row; the horizontal
                            // spacing comes from the grid columns holding each canvas.
                            Canvas.SetLeft( OffsetText, 0.0 );
                            Canvas.SetTop( OffsetText, CurrentDisplayPosition );

                            Canvas.SetLeft( DataText, 0.0 );
                            Canvas.SetTop( DataText, CurrentDisplayPosition );

                            Canvas.SetLeft( DisplayText, 0.0 );
                            Canvas.SetTop( DisplayText, CurrentDisplayPosition );

                            FreeSpaceOffsetCanvas.Children.Add( OffsetText );
                            FreeSpaceDataCanvas.Children.Add( DataText );
                            FreeSpaceContentsCanvas.Children.Add( DisplayText );

                            CurrentDisplayPosition += CurrentFreeSpaceDisplayMetrics.YOffsetInc;
                        }

                        // The height equals 1.0 plus GroupLines times YOffsetInc; for example, 256
                        // rows at 12.0 give 3073.0.
                        FreeSpaceOffsetCanvas.Height = FreeSpaceDataCanvas.Height = FreeSpaceContentsCanvas.Height
                            = FreeSpaceHighlightDataCanvas.Height = FreeSpaceContentsHighlightCanvas.Height 
                                = FreeSpaceContentsHoverCanvas.Height 
                                = CurrentDisplayPosition;

                        // Update highlighting for search data
                        if( CurrentFreeSpaceClusterSource == FreeSpaceClusterSource.Searched )
                        {
                            // Highlight found text
                            DisplayCurrentSearchFreeSpaceHighlights();
                        }
                    }
                }
            }
            finally
            {
                // Forces layout to finish before the reentrancy flag is released.
                FreeSpaceDetailGrid.UpdateLayout();
                m_UpdatingFreeSpaceDisplay = false;
            }
        }

        /// <summary>
        /// Runs on the UI thread when the find worker ends. It resets the search UI in every case,
        /// then branches on error, cancellation, and then the result.
        /// </summary>
        private void FreeSpaceFindWorker_RunWorkerCompleted(
            object Sender,
            RunWorkerCompletedEventArgs E )
        {
            BackgroundWorker Worker;
            FreeSpaceFoundInfo Result;

            // Unlike the clear handler, this uses a direct cast, so a sender that is not a
            // BackgroundWorker throws here instead of returning.
            Worker = ( BackgroundWorker )Sender;

            // A completion from a worker replaced by a later find is ignored, so only the newest
            // request changes the display.
            if( !object.ReferenceEquals(
                Worker,
                m_FreeSpaceFindWorker ) )
            {
                return;
            }

            // Cleared before CheckVolumeOperations so that call no longer counts the find as
            // running.
            m_FreeSpaceFindWorker = null;
            // Any previous highlight groups are dropped as soon as any find finishes, whether it
            // succeeded or not.
            HighlightedItemClusterGroups = null;
            CheckVolumeOperations();

            // Clear the status message text
            ClearStatusText( StatusMsgType.FreeSpaceOperation );

            // Stop the search animation
            StopStoryboard(
                "FreeSpaceSearchAnimate",
                /* Do not disable progress indicator */false );
            FreeSpaceSearchAnimateCanvas.Visibility = Visibility.Collapsed;
            FreeSpaceSearchActiveGrid.Visibility = Visibility.Collapsed;

            // Hide "operation in progress" banner
            FreeSpaceOperationProgressText.Visibility = Visibility.Collapsed;
            FreeSpaceOperationProgressText.Text = string.Empty;

            UpdateFreeSpaceOperationActive( false );

            // Re-enable the search toggle
            SearchFreeSpaceToggle.IsEnabled = true;

            // Check for error
            if( !object.ReferenceEquals( null, E.Error ) )
            {
                FreeSpaceFindErrorText.Text = String.Format(
                    "Error finding free cluster{0}{1}",
                    Environment.NewLine,
                    E.Error.Message );

                // Show combined status message
                SetStatusText(
                    StatusMsgType.FreeSpaceCurrent,
                    "Error finding free cluster : " + E.Error.Message );

                // Show the error message
                FreeSpaceFindErrorText.Visibility = Visibility.Visible;

                // Hide the free space info
                FreeSpaceFullContentsGrid.Visibility = Visibility.Collapsed;

                return;
            }
            else if( E.Cancelled )
            {
                FreeSpaceFindErrorText.Text = "Search Operation Cancelled";

                // Show combined status message
                SetStatusText(
                    StatusMsgType.FreeSpaceCurrent,
                    FreeSpaceFindErrorText.Text );

                // Show the cancel message
                FreeSpaceFindErrorText.Visibility = Visibility.Visible;

                // Hide the free space info
                FreeSpaceFullContentsGrid.Visibility = Visibility.Collapsed;

                // Bring the next cluster into view, so at least we'll display something

                Dispatcher.BeginInvoke(
                    ( ThreadStart )( () =>
                    {
                        // Dispatched for the same reason as in the clear handler: a forward move
                        // from a null start cluster, run after this handler returns.
                        UpdateFreeClusterNumber(
                            true,
                            false );
                    } ) );

                return;
            }

            // Cast only after both the error and cancel paths have returned, because reading
            // Result in those cases would throw.
            Result = ( FreeSpaceFoundInfo )E.Result;

            // Check if we have free space to display
            if( Result.NextClusterNumber.HasValue )
            {
                // Hide the error message
                FreeSpaceFindErrorText.Visibility = Visibility.Hidden;

                // Show the free space info
                FreeSpaceFullContentsGrid.Visibility = Visibility.Visible;

                // Produce display information for the matching free space
                ActiveFreeSpaceCluster = Result.NextClusterNumber.Value;

                // The find info and match data are stored with the bytes so
                // DisplayCurrentSearchFreeSpaceHighlights can index the matches for this cluster.
                CurrentFreeSpaceFindInfo = Result.FindInfo;
                ActiveFreeSpaceData = Result.FoundSpaceData;
                ClusterSearchMatchData = Result.MatchData;
            }
            else
            {
                // Show combined status message
                FreeSpaceFindErrorText.Text = "No free space clusters matching the search criteria could be found";
                // The same message goes to both the inline error text and the status bar.
                SetStatusText( StatusMsgType.FreeSpaceCurrent, FreeSpaceFindErrorText.Text );

                // Show the error message
                FreeSpaceFindErrorText.Visibility = Visibility.Visible;

                // Hide the free space info
                FreeSpaceFullContentsGrid.Visibility = Visibility.Collapsed;

                // Allow changing search mode
                FreeSpaceSelectDirectionPanel.IsEnabled = true;

                // Allow changing options panel
                FreeSpaceWorkOptionsPanel.IsEnabled = true;

                // Allow changing search panel -- actively
                FreeSpaceSearchInfoGrid.IsEnabled = true;
                FreeSpaceSearchInfoGrid.Opacity = 1.0;
            }
        }

        #endregion
    }
}
