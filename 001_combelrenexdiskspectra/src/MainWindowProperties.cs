#if !DEBUG
#define UseCEH
#else
#if TestCEH
#define UseCEH
#endif
#endif

using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Threading;
using System.ServiceModel;
using com.belrenex.diskspectra.data;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    public partial class MainWindow : Window
    {
        #region CallbackLimitedSubfolderMessage() Method
        void CallbackLimitedSubfolderMessage()
        {
            if( !FSUtil.HelperOptionSet( NoHelperMsgPrompts.NoNotifyLimitedUseSubfolders ) )
            {
                bool PromptOut = false;
                MessagePrompt.Show( this, string.Format( "Limiting the number of subfolders can help performance while calculations are performed, however this causes the folders that are displayed to change often during the calculation process.{0}{0}For this reason, expanding subfolder lists on folders being highlighted will be disabled until all the calculations are complete.", Environment.NewLine ), "Volume Use Subfolder Notice", new MessagePromptButton[1], MsgIconType.Info, string.Empty, ref PromptOut, "Limited_Subfolder_List_Notice" );

                if( PromptOut )
                {
                    FSUtil.SetHelperOption( NoHelperMsgPrompts.NoNotifyLimitedUseSubfolders, true );
                }
            }
        }
        #endregion

        #region CallbackExpandingHighlightedSubfolderMessage() Method
        void CallbackExpandingHighlightedSubfolderMessage()
        {
            if( !FSUtil.HelperOptionSet( NoHelperMsgPrompts.NoNotifyExpandHighlightedSubfolders ) )
            {
                bool PromptOut = false;
                MessagePrompt.Show( this, string.Format( "Volume Use highlighted folders that are expanded are checked for new descendent folders.  While the calculated size for existing folders is stored, all the subfolders are checked to determine if new folders exist since the stored calculations were done.{0}{0}This is done to keep the percent use values and the relative size color ranking current.  For deep subfolder trees, this will cause a small delay in the updated information being displayed.", Environment.NewLine ), "Volume Use Expanded Subfolder Notice", new MessagePromptButton[1], MsgIconType.Info, string.Empty, ref PromptOut, "Highlighted_Subfolder_Expanded_Notice" );

                if( PromptOut )
                {
                    FSUtil.SetHelperOption( NoHelperMsgPrompts.NoNotifyExpandHighlightedSubfolders, true );
                }
            }
        }
        #endregion

        #region ActiveVolumeTreeView_ProcessorCreated() Method
        void ActiveVolumeTreeView_ProcessorCreated( object sender, ItemListView.DataProcessorCreatedEventArgs args )
        {
            ProcessVolumeSizes ActiveProcessor = args.ProcessorInstance as ProcessVolumeSizes;

            if( ReferenceEquals( null, ActiveProcessor ) )
            {
                return;
            }

            ActiveProcessor.ProcessingStateChanged += VolumeSizeProcessor_ProcessingStateChanged;
            ActiveProcessor.ProcessingItemsGUIUpdated += VolumeSizeProcessor_ProcessingItemsUpdated;

            ActiveProcessor.ProcessingError += VolumeSizeProcessor_ProcessingError;

            if( ActiveProcessor.LimitSubfolderDisplay )
            {
                Dispatcher.BeginInvoke( new ThreadStart( delegate
                {
                    CallbackLimitedSubfolderMessage();
                }
                ) );
            }
        }

        void HandleVolumeSizeProcessorError( ProcessVolumeSizes Processor, ErrorEventArgs args )
        {
            MessageBox.Show( args.Error.Message, "Error Processing Volume Sizes", MessageBoxButton.OK, MessageBoxImage.Error );

            DisplayFolderUseButton.IsChecked = false;
        }

        void VolumeSizeProcessor_ProcessingError( object sender, ErrorEventArgs args )
        {
            this.Dispatcher.BeginInvoke( new ThreadStart( delegate  
            {
                this.HandleVolumeSizeProcessorError( sender as ProcessVolumeSizes, args );
            }
            ) );
        }
        #endregion

        #region SetVolumeProcessingStateProgress() Methods
        void SetVolumeProcessingStateProgress( ProcessVolumeSizes VolumeSizeProcessor )
        {
            UpdateTreeViewDataProcessingProgress( VolumeSizeProcessor );
        }

        void SetVolumeProcessingStateText( ProcessVolumeSizes VolumeSizeProcessor )
        {
            string DisplayText = string.Empty;
            string ActiveSortMode = ReferenceEquals( null, VolumeSizeProcessor ) ? string.Empty : VolumeSizeProcessor.ActiveFolderSorting ? "(active folder sorting)" : "(delayed folder sorting)";
            bool ActiveProcessing = true;
            bool CheckedOut = ReferenceEquals( null, VolumeSizeProcessor );

            if( CheckedOut )
            {
                CheckedOut = ( m_ActiveVolumeTreeViewRefreshCursorID == 0 );
            }
            else
            {
                switch( VolumeSizeProcessor.ProcessingState )
                {
                    case ProcessVolumeSizes.VolumeProcessingState.Created:
                        DisplayText = string.Format( "Initializing {0}...", ActiveSortMode );
                        break;

                    case ProcessVolumeSizes.VolumeProcessingState.Initializing:
                        DisplayText = string.Format( "Initializing {0}...", ActiveSortMode );
                        break;

                    case ProcessVolumeSizes.VolumeProcessingState.Calculating:
                        DisplayText = string.Format( "Calculating {0}...", ActiveSortMode );
                        break;

                    case ProcessVolumeSizes.VolumeProcessingState.Sorting:
                        DisplayText = "Sorting...";
                        break;

                    case ProcessVolumeSizes.VolumeProcessingState.Updating:
                        DisplayText = string.Format( "Updating {0}...", ActiveSortMode );
                        break;

                    case ProcessVolumeSizes.VolumeProcessingState.ShuttingDown:
                        DisplayText = "Closing...";
                        ActiveProcessing = false;
                        CheckedOut = true;
                        break;

                    case ProcessVolumeSizes.VolumeProcessingState.Done:
                        CheckedOut = true;
                        ActiveProcessing = false;
                        break;

                    default:
                        CheckedOut = ( m_ActiveVolumeTreeViewRefreshCursorID == 0 );
                        break;
                }

                TreeVolumeUseStatusText.Text = TreeVolumeUseInverseStatusText.Text = DisplayText;
                TreeVolumeUseTextBorder.UpdateLayout();
            }

            VolumeFolderTreeRefreshButton.IsEnabled = CheckedOut;

            IsVolumeSizeProcessorActive = ( CheckedOut ? false : ActiveProcessing );
            
            UpdateTreeViewDataProcessingProgress( VolumeSizeProcessor );
        }
        #endregion

        #region VolumeSizeProcessor_ProcessingItemsUpdated() Method
        void VolumeSizeProcessor_ProcessingItemsUpdated( object sender, EventArgs args )
        {
            ProcessVolumeSizes VolumeSizeProcessor = sender as ProcessVolumeSizes;

            if( ReferenceEquals( null, VolumeSizeProcessor ) )
            {
                return;
            }

            if( Dispatcher.CheckAccess() )
            {
                SetVolumeProcessingStateProgress( VolumeSizeProcessor );
            }
            else
            {
                Dispatcher.BeginInvoke( new ThreadStart( delegate
                {
                    SetVolumeProcessingStateProgress( VolumeSizeProcessor );
                }
                ) );
            }
        }
        #endregion

        #region VolumeSizeProcessor_ProcessingStateChanged() Method
        void VolumeSizeProcessor_ProcessingStateChanged( object sender, ProcessVolumeSizes.ProcessStateChangeEventArgs args )
        {
            ProcessVolumeSizes VolumeSizeProcessor = sender as ProcessVolumeSizes;

            if( ReferenceEquals( null, VolumeSizeProcessor ) )
            {
                return;
            }

            if( Dispatcher.CheckAccess() )
            {
                SetVolumeProcessingStateText( VolumeSizeProcessor );
            }
            else
            {
                Dispatcher.BeginInvoke( DispatcherPriority.Send, new ThreadStart( delegate
                {
                    SetVolumeProcessingStateText( VolumeSizeProcessor );
                }
                ) );
            }
        }
        #endregion

        #region UpdateExpandersActive() Method
        void UpdateExpandersActive( bool ExpandersActive )
        {
            DisplayFolderUseButton.IsEnabled = ( !ExpandersActive );

            if( ExpandersActive )
            {
                VolumeFolderTreeRefreshButton.IsEnabled = false;
            }
            else
            {
                if( ReferenceEquals( null, DiskFolder.FolderDataUpdater ) )
                {
                    VolumeFolderTreeRefreshButton.IsEnabled = ( m_ActiveVolumeTreeViewRefreshCursorID == 0 );
                }
                else
                {
                    SetVolumeProcessingStateText( DiskFolder.FolderDataUpdater );
                }
            }
        }
        #endregion

        #region VolumeTreeView_ActiveExpandersStateChanged() Method
        void VolumeTreeView_ActiveExpandersStateChanged( object sender, EventArgs e )
        {
            AreExpandersActive = FolderExpander.ExpandersActive;

            if( Dispatcher.CheckAccess() )
            {
                UpdateExpandersActive( AreExpandersActive );
            }
            else
            {
                Dispatcher.BeginInvoke( new ThreadStart( delegate
                {
                    UpdateExpandersActive( AreExpandersActive );
                }
                ) );
            }
        }

        #endregion

        #region ActiveVolumeTreeView_SelectedItemRefreshComplete() Method
        void ActiveVolumeTreeView_SelectedItemRefreshComplete( object sender, EventArgs e )
        {
            if( !ReferenceEquals( m_ActiveVolumeTreeView, sender ) )
            {
                return;
            }

            FSUtil.DecMouseOverride( m_ActiveVolumeTreeViewRefreshCursorID );

            m_ActiveVolumeTreeViewRefreshCursorID = 0;
            ProcessVolumeSizes VolumeSizeProcessor = DiskFolder.FolderDataUpdater;

            if( ReferenceEquals( null, VolumeSizeProcessor ) )
            {
                VolumeFolderTreeRefreshButton.IsEnabled = true;
                return;
            }

            SetVolumeProcessingStateText( VolumeSizeProcessor );
        }
        #endregion

        #region ActiveFreeSpaceCluster Property
        /// <summary>
        /// Data Member used by the ActiveFreeSpaceCluster Property
        /// </summary>
        ulong? m_SelectedFreeSpaceCluster = null;

        /// <summary>
        /// The currently selected free space cluster number
        /// </summary>
        ulong? ActiveFreeSpaceCluster
        {
            get
            {
                return ( m_SelectedFreeSpaceCluster );
            }

            set
            {
                m_SelectedFreeSpaceCluster = value;
                GotoFreeSpaceBlockButton.IsEnabled = false;
                GotoFreeSpaceBlockButton.Visibility = Visibility.Collapsed;
                FreeSpaceClusterNumberInputText.Visibility = Visibility.Collapsed;
                FreeSpaceClusterNumberText.Visibility = Visibility.Visible;

                FreeSpaceOffsetCanvas.Children.Clear();
                FreeSpaceDataCanvas.Children.Clear();
                FreeSpaceContentsCanvas.Children.Clear();

                ClearFreeSpaceHighlights();

                if( value.HasValue )
                {
                    FreeSpaceSelectDirectionPanel.IsEnabled = true;
                    FreeSpaceWorkOptionsPanel.IsEnabled = true;
                    FreeSpaceSearchInfoGrid.IsEnabled = true;
                    FreeSpaceSearchInfoGrid.Opacity = 1.0;

                    HashSet<int> ClusterGroups = new HashSet<int>();
                    ClusterGroups.Add( ( int )( m_SelectedFreeSpaceCluster.Value / m_ClusterMapClustersPerGroup ) );
                    HighlightedItemClusterGroups = ClusterGroups;
                }
                else
                {
                    FreeSpaceClusterNumberText.ToolTip = string.Empty;
                    FreeSpaceClusterNumberText.Text = "...";
                    FreeSpaceSelectDirectionPanel.IsEnabled = false;
                    FreeSpaceWorkOptionsPanel.IsEnabled = false;
                    FreeSpaceSearchInfoGrid.IsEnabled = false;
                    FreeSpaceSearchInfoGrid.Opacity = 0.5;

                    HighlightedItemClusterGroups = null;
                    ActiveFreeSpaceData = null;
                    ClusterSearchMatchData = null;
                }
            }
        }
        #endregion

        #region ActiveFreeSpaceData Property
        /// <summary>
        /// Data Member used by the ActiveFreeSpaceData Property
        /// </summary>
        byte[] m_FreeSpaceData = null;

        /// <summary>
        /// Stored data for the selected free space cluster
        /// </summary>
        byte[] ActiveFreeSpaceData
        {
            get
            {
                return ( m_FreeSpaceData );
            }

            set
            {
                if( ReferenceEquals( m_FreeSpaceData, value ) )
                {
                    return;
                }

                m_FreeSpaceData = value;

                if( ReferenceEquals( null, m_FreeSpaceData ) )
                {
                    CurrentFreeSpaceFindInfo = new FreeSpaceFindInfo();
                    CurrentFreeSpaceDisplayMetrics = null;
                    CurrentFreeFindSpaceByteOffset = -1;
                    
                    ClearStatusText( StatusMsgType.FreeSpaceCurrent );
                }

                UpdateFreeSpaceContentsDisplay();
            }
        }
        #endregion

        #region CurrentFreeSpaceFindInfo Property
        /// <summary>
        /// Data Member used by the CurrentFreeSpaceFindInfo Property
        /// </summary>
        FreeSpaceFindInfo m_FreeSpaceFindInfo = new FreeSpaceFindInfo();

        FreeSpaceFindInfo CurrentFreeSpaceFindInfo
        {
            get
            {
                return ( m_FreeSpaceFindInfo );
            }

            set
            {
                m_FreeSpaceFindInfo = value;

                if( ReferenceEquals( null, m_FreeSpaceFindInfo.VolumeData ) )
                {
                    CurrentFreeSpaceClusterSource = FreeSpaceClusterSource.None;
                }
                else if( m_FreeSpaceFindInfo.UseSearch == FreeSpaceSearchMode.None )
                {
                    CurrentFreeSpaceClusterSource = FreeSpaceClusterSource.FreeSelect;
                }
                else
                {
                    CurrentFreeSpaceClusterSource = FreeSpaceClusterSource.Searched;
                }
            }
        }
        #endregion

        #region CurrentFreeSpaceDisplayMetrics Property
        /// <summary>
        /// Data Member used by the CurrentFreeSpaceDisplayMetrics Property
        /// </summary>
        FreeSpaceDisplayMetrics m_CurrentFreeSpaceDisplayMetrics = null;

        /// <summary>
        /// Contains the display metric information for the active free space display cluster
        /// </summary>
        FreeSpaceDisplayMetrics CurrentFreeSpaceDisplayMetrics
        {
            get
            {
                return ( m_CurrentFreeSpaceDisplayMetrics );
            }

            set
            {
                m_CurrentFreeSpaceDisplayMetrics = value;
            }
        }
        #endregion

        #region ClusterSearchMatchData Property
        /// <summary>
        /// Data Member used by the ClusterSearchMatchData Property
        /// </summary>
        List<FreeSpaceMatch> m_FreeSpaceFindMatchInfo = new List<FreeSpaceMatch>();

        List<FreeSpaceMatch> ClusterSearchMatchData
        {
            get
            {
                return ( m_FreeSpaceFindMatchInfo );
            }

            set
            {
                if( ReferenceEquals( m_FreeSpaceFindMatchInfo, value ) )
                {
                    return;
                }

                m_FreeSpaceFindMatchInfo = value;

                if( ReferenceEquals( null, m_FreeSpaceFindMatchInfo ) )
                {
                    m_FreeSpaceFindMatchInfo = new List<FreeSpaceMatch>();
                }

                FreeSpaceOptionsBorder.Visibility = ( m_FreeSpaceFindMatchInfo.Count > 1 ? Visibility.Visible : Visibility.Collapsed );

                CurrentFreeSpaceMatchIndex = ( m_FreeSpaceFindMatchInfo.Count > 0 ? 0 : -1 );
            }
        }
        #endregion

        #region CurrentFreeSpaceMatchIndex Property
        /// <summary>
        /// Data Member used by the CurrentFreeSpaceMatchIndex Property
        /// </summary>
        int m_CurrentFreeSpaceMatchIndex = -1;

        int CurrentFreeSpaceMatchIndex
        {
            get
            {
                return ( m_CurrentFreeSpaceMatchIndex );
            }

            set 
            {  
                if( m_CurrentFreeSpaceMatchIndex == value )
                {
                    return;
                }

                m_CurrentFreeSpaceMatchIndex = value;

                ClearFreeSpaceHighlights();

                DisplayCurrentSearchFreeSpaceHighlights();
            }
        }
        #endregion

        #region CurrentFreeFindSpaceByteOffset Property
        /// <summary>
        /// Data Member used by the CurrentFreeFindSpaceByteOffset Property
        /// </summary>
        int m_CurrentFreeFindSpaceByteOffset = -1;

        /// <summary>
        /// Contains the byte offset to the display string search text.  The byte offset is the cluster position relative to the cluster based on the current selected encoding.
        /// </summary>
        int CurrentFreeFindSpaceByteOffset
        {
            get
            {
                return ( m_CurrentFreeFindSpaceByteOffset );
            }
            set
            {
                if( m_CurrentFreeFindSpaceByteOffset != value )
                {
                    m_CurrentFreeFindSpaceByteOffset = value;
                    DisplayFreeFindHighlights( m_CurrentFreeFindSpaceByteOffset );
                }
            }
        }
        #endregion

        #region Handle Property
        /// <summary>
        /// Property method to return the current window handle
        /// </summary>
        IntPtr Handle
        {
            get
            {
                return ( new WindowInteropHelper( this ).Handle );
            }
        }
        #endregion

        #region ReloadItemAction Property
        ReloadCurrentItemAction ReloadItemAction
        {
            get
            {
                return ( m_CurrentReloadItemAction );
            }

            set
            {
                m_CurrentReloadItemAction = value;

                if( m_CurrentReloadItemAction == ReloadCurrentItemAction.None )
                {
                    return;
                }

                if( ReferenceEquals( null, SelectedItem ) )
                {
                    m_CurrentReloadItemAction = ReloadCurrentItemAction.None;
                    return;
                }

                if( m_CurrentReloadItemAction == ReloadCurrentItemAction.NoAction )
                {
                    m_CurrentReloadItemAction = ReloadCurrentItemAction.None;
                }

                if( ReferenceEquals( null, FolderContentsList.SelectedItem ) )
                {
                    SelectedItem = null;
                    return;
                }

                if( !( FolderContentsList.SelectedItem is FolderContentFSDisplayItem ) )
                {
                    SelectedItem = null;
                    return;
                }

                FSInfoObject ItemObject = ( ( FolderContentFSDisplayItem )FolderContentsList.SelectedItem ).SrcObj;

                FileSystemInfo PassItem = null;

                if( ReferenceEquals( null, ItemObject ) )
                {
                    SelectedItem = null;
                    return;
                }

                if( ItemObject is FolderInfoObject )
                {
                    FileVolumeData ItemVolume = ActiveVolumeData;

                    if (!ReferenceEquals(null, ItemVolume))
                    {
                        SelectedItem = new DirectoryInfo(((FolderInfoObject)ItemObject).DirectoryInfo.FullName);
                        PassItem = SelectedItem;

                        this.Dispatcher.BeginInvoke( new ThreadStart( delegate
                        {
                            CheckFolderUpdateItemCallback( ItemVolume.GetFileObjDetail( PassItem ), ItemVolume );
                        }
                        ) , DispatcherPriority.Background );
                    }
                }
                else if( ItemObject is FileInfoObject )
                {
                    FileVolumeData ItemVolume = ActiveVolumeData;

                    if( !ReferenceEquals( null, ItemVolume ) )
                    {
                        SelectedItem = new FileInfo( ( ( FileInfoObject )ItemObject ).FileInfo.FullName );
                        PassItem = SelectedItem;

                        this.Dispatcher.BeginInvoke( new ThreadStart( delegate
                        {
                            CheckFolderUpdateItemCallback( ItemVolume.GetFileObjDetail( PassItem ), ItemVolume );
                        }
                        ) , DispatcherPriority.Background );
                    }
                }
                else
                {
                    SelectedItem = null;
                }
            }
        }
        #endregion

        #region SelectedReparseName Property
        /// <summary>
        /// Returns the current reparse name to be used in an operatuion
        /// </summary>
        string SelectedReparseName
        {
            get
            {
                if( ReparseNameDrop.Visibility == Visibility )
                {
                    return ( ( ReparseNameList.SelectedItem is string ? ( string )ReparseNameList.SelectedItem : null ) );
                }
                else
                {
                    return ( ReparseNameText.Visibility == Visibility.Visible ? ReparseNameText.Text : null );
                }
            }
        }
        #endregion

        #region ReparseCanBeDeleted Property
        /// <summary>
        /// Returns true if a reparse point can be removed from a file system object
        /// </summary>
        bool ReparseCanBeDeleted
        {
            get
            {
                if( !FileSLink.AppFeatureSupported( AppFeature.RemoveReparse ) )
                {
                    return ( false );
                }

                if( ReferenceEquals( null, FileAttrInfo ) )
                {
                    return ( false );
                }

                if( !FileAttrInfo.ReparseDeleteable )
                {
                    return ( false );
                }

                string ReparseName = SelectedReparseName;

                if( string.IsNullOrEmpty( ReparseName ) )
                {
                    return ( false );
                }

                if( FSUtil.SpecialFolders.Contains( FileAttrInfo.ObjDetail.FullName.ToUpper() ) )
                {
                    return ( false );
                }

                return ( true );
            }
        }
        #endregion

        #region CurrentFreeSpaceClusterSource Property
        /// <summary>
        /// Data Member storage used by the CurrentFreeSpaceClusterSource Property
        /// </summary>
        FreeSpaceClusterSource m_FreeSpaceClusterSource = FreeSpaceClusterSource.None;

        /// <summary>
        /// Property holding the flag determining where the free space cluster information comes from
        /// </summary>
        FreeSpaceClusterSource CurrentFreeSpaceClusterSource
        {
            get
            {
                return ( m_FreeSpaceClusterSource );
            }

            set
            {
                if( m_FreeSpaceClusterSource == value )
                {
                    return;
                }

                m_FreeSpaceClusterSource = value;

                ClearStatusText( StatusMsgType.FreeSpaceOperation );
                ClearStatusText( StatusMsgType.FreeSpaceCurrent );

                switch( m_FreeSpaceClusterSource )
                {
                    case FreeSpaceClusterSource.None:
                        FreeSpaceFreeFindOptionsViewer.Visibility = Visibility.Collapsed;
                        FreeSpaceSearchFindOptions.Visibility = Visibility.Collapsed;
                        FreeSpaceOptionsBorder.Visibility = Visibility.Collapsed;
                        FreeSpaceWorkOptionsPanel.Visibility = Visibility.Collapsed;
                        break;

                    case FreeSpaceClusterSource.FreeSelect:
                        FreeSpaceFreeFindOptionsViewer.Visibility = Visibility.Visible;
                        FreeSpaceFreeFindOptions.IsEnabled = true;
                        FreeSpaceSearchFindOptions.Visibility = Visibility.Collapsed;
                        FreeSpaceOptionsBorder.Visibility = Visibility.Collapsed;
                        FreeSpaceWorkOptionsPanel.Visibility = Visibility.Visible;
                        break;

                    case FreeSpaceClusterSource.Searched:
                        FreeSpaceFreeFindOptionsViewer.Visibility = Visibility.Visible;
                        FreeSpaceFreeFindOptions.IsEnabled = false;
                        FreeSpaceSearchFindOptions.Visibility = Visibility.Visible;
                        FreeSpaceWorkOptionsPanel.Visibility = Visibility.Visible;
                        break;
                }
            }
        }
        #endregion

        #region FreeSpaceDataDisplayWidth Property
        /// <summary>
        /// Gets the allowable parent grid width for free space cluster contents space.
        /// </summary>
        double FreeSpaceDataDisplayWidth
        {
            get
            {
                FreeSpaceInfoDisplayGrid.UpdateLayout();
                return ( Math.Floor( FreeSpaceDataViewGrid.ActualWidth - 10.0 - FreeSpaceOffsetCanvas.Margin.Left - FreeSpaceOffsetCanvas.Margin.Right - FreeSpaceDataCanvas.Margin.Left - FreeSpaceDataCanvas.Margin.Right - FreeSpaceContentsCanvas.Margin.Left - FreeSpaceContentsCanvas.Margin.Right ) );
            }
        }
        #endregion

        #region FolderTreePaneVisible Property
        /// <summary>
        /// Data Member used by the FolderTreePaneVisible Property
        /// </summary>
        bool m_FolderTreePaneVisible = true;

        /// <summary>
        /// Returns the flag indicating if the folder tree pane should be visible, or not
        /// </summary>
        bool FolderTreePaneVisible
        {
            get
            {
                return ( m_FolderTreePaneVisible );
            }

            set
            {
                if( value == m_FolderTreePaneVisible )
                {
                    return;
                }

                m_FolderTreePaneVisible = value;

                if( m_FolderTreePaneVisible && !ItemOperationInProgress  )
                {
                    TreeViewContainer.Opacity = 1.0;
                    VolumeTreeWorkGrid.IsEnabled = true;
                }
                else
                {
                    m_FolderTreePaneVisible = false;
                    VolumeTreeWorkGrid.IsEnabled = false;
                    TreeViewContainer.Opacity = 0.4;
                }
            }
        }
        #endregion

        #region FreeSpaceDataDisplayMode Property
        /// <summary>
        /// Indicates the amount of data used to display from the cluster contents
        /// </summary>
        DisplayDataWidthMode FreeSpaceDataDisplayMode
        {
            get
            {
                return ( CurrentFreeSpaceClusterSource == FreeSpaceClusterSource.Searched ? DisplayDataWidthMode.One : m_FreeSpaceDisplayWidthMode );
            }

            set 
            {
                if( m_FreeSpaceDisplayWidthMode == value )
                {
                    return;
                }

                m_FreeSpaceDisplayWidthMode = value;

                switch( m_FreeSpaceDisplayWidthMode )
                {
                    case DisplayDataWidthMode.One:
                        FreeSpaceData1ByteRadio.IsChecked = true;
                        FreeSpaceContentANSICharactersRadio.IsEnabled = true;
                        FreeSpaceContentUnicodeCharactersRadio.IsEnabled = false;
                        FreeSpaceContentByteRadio.IsEnabled = true;
                        FreeSpaceContentShortRadio.IsEnabled = false;
                        FreeSpaceContentWordRadio.IsEnabled = false;
                        FreeSpaceContentLongRadio.IsEnabled = false;
                        FreeSpaceContentFloatRadio.IsEnabled = false;
                        FreeSpaceContentDoubleRadio.IsEnabled = false;

                        if( FreeSpaceContentDisplayMode != DisplayContentFormat.AnsiChars && FreeSpaceContentDisplayMode != DisplayContentFormat.Byte )
                        {
                            FreeSpaceContentDisplayMode = ( FreeSpaceContentDisplayMode == DisplayContentFormat.Unicode ? DisplayContentFormat.AnsiChars : DisplayContentFormat.Byte );
                        }
                        break;

                    case DisplayDataWidthMode.Two:
                        FreeSpaceData2ByteRadio.IsChecked = true;
                        FreeSpaceContentANSICharactersRadio.IsEnabled = false;
                        FreeSpaceContentUnicodeCharactersRadio.IsEnabled = true;
                        FreeSpaceContentByteRadio.IsEnabled = false;
                        FreeSpaceContentShortRadio.IsEnabled = true;
                        FreeSpaceContentWordRadio.IsEnabled = false;
                        FreeSpaceContentLongRadio.IsEnabled = false;
                        FreeSpaceContentFloatRadio.IsEnabled = false;
                        FreeSpaceContentDoubleRadio.IsEnabled = false;

                        if( FreeSpaceContentDisplayMode != DisplayContentFormat.Unicode && FreeSpaceContentDisplayMode != DisplayContentFormat.Short )
                        {
                            FreeSpaceContentDisplayMode = ( FreeSpaceContentDisplayMode == DisplayContentFormat.AnsiChars ? DisplayContentFormat.Unicode : DisplayContentFormat.Short );
                        }
                        break;

                    case DisplayDataWidthMode.Four:
                        FreeSpaceData4ByteRadio.IsChecked = true;
                        FreeSpaceContentANSICharactersRadio.IsEnabled = false;
                        FreeSpaceContentUnicodeCharactersRadio.IsEnabled = false;
                        FreeSpaceContentByteRadio.IsEnabled = false;
                        FreeSpaceContentShortRadio.IsEnabled = false;
                        FreeSpaceContentWordRadio.IsEnabled = true;
                        FreeSpaceContentLongRadio.IsEnabled = false;
                        FreeSpaceContentFloatRadio.IsEnabled = true;
                        FreeSpaceContentDoubleRadio.IsEnabled = false;

                        if( FreeSpaceContentDisplayMode != DisplayContentFormat.Word && FreeSpaceContentDisplayMode != DisplayContentFormat.Float )
                        {
                            FreeSpaceContentDisplayMode = ( FreeSpaceContentDisplayMode == DisplayContentFormat.Double ? DisplayContentFormat.Float : DisplayContentFormat.Word );
                        }
                        break;

                    case DisplayDataWidthMode.Eight:
                        FreeSpaceData8ByteRadio.IsChecked = true;
                        FreeSpaceContentANSICharactersRadio.IsEnabled = false;
                        FreeSpaceContentUnicodeCharactersRadio.IsEnabled = false;
                        FreeSpaceContentByteRadio.IsEnabled = false;
                        FreeSpaceContentShortRadio.IsEnabled = false;
                        FreeSpaceContentWordRadio.IsEnabled = false;
                        FreeSpaceContentLongRadio.IsEnabled = true;
                        FreeSpaceContentFloatRadio.IsEnabled = false;
                        FreeSpaceContentDoubleRadio.IsEnabled = true;

                        if( FreeSpaceContentDisplayMode != DisplayContentFormat.Long && FreeSpaceContentDisplayMode != DisplayContentFormat.Double )
                        {
                            FreeSpaceContentDisplayMode = ( FreeSpaceContentDisplayMode == DisplayContentFormat.Float ? DisplayContentFormat.Double : DisplayContentFormat.Long );
                        }
                        break;
                }

                UpdateFreeSpaceContentsDisplay();
            }
        }
        #endregion

        #region FreeSpaceContentDisplayMode Property
        /// <summary>
        /// Indicates the content display choice for free space data
        /// </summary>
        DisplayContentFormat FreeSpaceContentDisplayMode
        {
            get
            {
                return ( CurrentFreeSpaceClusterSource == FreeSpaceClusterSource.Searched ? DisplayContentFormat.AnsiChars : m_FreeSpaceDisplayContentMode );
            }

            set
            {
                if( m_FreeSpaceDisplayContentMode == value )
                {
                    return;
                }

                m_FreeSpaceDisplayContentMode = value;

                switch( m_FreeSpaceDisplayContentMode )
                {
                    case DisplayContentFormat.AnsiChars:
                        FreeSpaceContentANSICharactersRadio.IsChecked = true;
                        FreeSpaceDataDisplayMode = DisplayDataWidthMode.One;
                        break;

                    case DisplayContentFormat.Unicode:
                        FreeSpaceContentUnicodeCharactersRadio.IsChecked = true;
                        FreeSpaceDataDisplayMode = DisplayDataWidthMode.Two;
                        break;

                    case DisplayContentFormat.Byte:
                        FreeSpaceContentByteRadio.IsChecked = true;
                        FreeSpaceDataDisplayMode = DisplayDataWidthMode.One;
                        break;

                    case DisplayContentFormat.Short:
                        FreeSpaceContentShortRadio.IsChecked = true;
                        FreeSpaceDataDisplayMode = DisplayDataWidthMode.Two;
                        break;

                    case DisplayContentFormat.Word:
                        FreeSpaceContentWordRadio.IsChecked = true;
                        FreeSpaceDataDisplayMode = DisplayDataWidthMode.Four;
                        break;

                    case DisplayContentFormat.Long:
                        FreeSpaceContentLongRadio.IsChecked = true;
                        FreeSpaceDataDisplayMode = DisplayDataWidthMode.Eight;
                        break;

                    case DisplayContentFormat.Float:
                        FreeSpaceContentFloatRadio.IsChecked = true;
                        FreeSpaceDataDisplayMode = DisplayDataWidthMode.Four;
                        break;

                    case DisplayContentFormat.Double:
                        FreeSpaceContentDoubleRadio.IsChecked = true;
                        FreeSpaceDataDisplayMode = DisplayDataWidthMode.Eight;
                        break;
                }

                UpdateFreeSpaceContentsDisplay();
            }
        }
        #endregion

        #region FreeSpaceSearchActive Property
        /// <summary>
        /// Data Member used by the FreeSpaceSearchActive Property
        /// </summary>
        bool m_FreeSpaceSearchActive = false;

        /// <summary>
        /// Property method used to hold the flag for showing the free space search options, or not.
        /// </summary>
        bool FreeSpaceSearchActive
        {
            get
            {
                return ( m_FreeSpaceSearchActive );
            }

            set 
            {  
                if( m_FreeSpaceSearchActive == value )
                {
                    return;
                }

                m_FreeSpaceSearchActive = value;
                SearchFreeSpaceToggle.IsChecked = value;

                if( m_FreeSpaceSearchActive )
                {
                    FreeSpaceSearchOptionsBorder.Visibility = Visibility.Visible;
                    SearchFreeSpaceToggle.ToolTip = "Click to close the free space search options";

                    if( CurrentFreeSpaceSearchMode == FreeSpaceSearchMode.None )
                    {
                        FreeSpaceFindTextRadion.IsChecked = true;
                    }
                }
                else
                {
                    FreeSpaceSearchOptionsBorder.Visibility = Visibility.Collapsed;
                    SearchFreeSpaceToggle.ToolTip = "Select to open the free space search options window";

                    if( CurrentFreeSpaceClusterSource == FreeSpaceClusterSource.Searched )
                    {
                        CurrentFreeSpaceClusterSource = FreeSpaceClusterSource.FreeSelect;
                    }
                }
            }
        }
        #endregion

        #region CurrentFreeSpaceSearchMode Property
        /// <summary>
        /// Data Member used by the CurrentFreeSpaceSearchMode Property
        /// </summary>
        FreeSpaceSearchMode m_CurrentFreeSpaceSearchMode = FreeSpaceSearchMode.None;

        /// <summary>
        /// Contains the current search mode
        /// </summary>
        FreeSpaceSearchMode CurrentFreeSpaceSearchMode
        {
            get
            {
                return ( FreeSpaceSearchActive ? m_CurrentFreeSpaceSearchMode : FreeSpaceSearchMode.None );
            }

            set
            {
                m_CurrentFreeSpaceSearchMode = value;
                CheckFreeSpaceSearchable();
            }
        }
        #endregion
    }
}
