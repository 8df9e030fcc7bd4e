using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;

namespace com.belrenex.diskspectra
{
//------------------------ CLASS MainWindow  -------------------------

    public partial class MainWindow : Window
    {
        #region named layout elements
        // window and intro branding
        internal MainWindow Window;
        internal Grid MainGrid;
        internal Grid IntroGrid;
        internal Viewbox IconIntroView;
        internal Canvas IconDrawCanvas;
        internal Viewbox IconGlassView;
        internal Viewbox IconImgView;
        internal Viewbox LogoView;
        internal Canvas DrawCanvas;
        internal Path ZLeftPath;
        internal Path ZRightPath;
        internal Path LogoArrows;
        internal Viewbox LogoImgView;
        internal Image BelreNexLogo;
        internal Viewbox LogoGlowView;
        internal Image BelreNexGlowLogo;

        // main toolbar
        internal Grid WorkGrid;
        internal ToolBar MainToolbar;
        /// <summary>
        /// These two RadioButtons attach only Checked and no Unchecked. A mode switch depends
        /// entirely on the Checked handler of the button the user newly selects.
        /// </summary>
        internal RadioButton DisplayItemDetailToggle;
        internal RadioButton DisplayFreeSpaceToggle;
        internal Separator FragmentSearchSeparator;
        internal Button SelectColumnsButton;
        /// <summary>
        /// Each display ToggleButton in this group attaches both Checked and Unchecked. Both states
        /// must be handled to restore the view when the toggle is turned off.
        /// </summary>
        internal ToggleButton FragmentSearchToggle;
        internal ToggleButton DisplayHexSizesToggle;
        internal ToggleButton DisplayClusterCountsToggle;
        internal ToggleButton DisplayClusterValuesToggle;
        internal Button ToolbarHelpIndexButton;
        internal Button ToolbarHelpContentsButton;
        internal Button ToolbarHelpSearchButton;
        internal Separator HelpAboutSeparator;
        internal Button ToolbarHelpAboutButton;
        internal Button ToolbarHelpWebSiteButton;

        // volume list and summary
        internal Grid VolumeListTopViewGrid;
        internal Border VolumeListMainBorder;
        internal Grid VolumeListMainGrid;
        /// <summary>
        /// Its Click handler is also attached to CollapseClusterMapPanelButton. A change to that
        /// handler affects both buttons.
        /// </summary>
        internal Button VolumeListInfoCollapsePanelButton;
        internal TextBlock ComputerNameText;
        internal Label VolumeNameLabel;
        internal TextBlock VolumeNameText;
        internal TextBlock VolumeDeviceNameText;
        internal Label SerialNumberLabel;
        internal TextBlock SerialNumberText;
        internal Label SectorSizeLabel;
        internal TextBlock SectorSizeText;
        internal Label ClusterSizeLabel;
        internal TextBlock ClusterSizeText;
        internal Label ClusterCountLabel;
        internal TextBlock CluserCountText;
        internal Label FreeClusterLabel;
        internal TextBlock FreeClustersText;
        internal Label LoadingInfoVolumeLabel;
        internal ScrollViewer VolumeInfoDisplay;
        internal Grid VolumeSummaryGrid;
        internal Grid VolumeAttributesPanel;
        internal TextBlock VolumeAttributesList;
        internal Grid VolumeListSmallGrid;
        internal Button VolumeListSummaryExpandPanelButton;
        internal TextBlock VolumeSummaryComputerNameText;
        internal Label VolumeSummaryNameLabel;
        internal TextBlock VolumeSummaryNameText;
        internal TextBlock VolumeSummaryDeviceNameText;
        internal TextBlock VolumeSummaryUsedText;

        // side toolbar
        internal StackPanel SideToolBar;
        internal Button SideBarHelpContentsButton;
        internal Button SideBarAboutButton;
        internal Button SideBarHelpWebSiteButton;
        /// <summary>
        /// The watch hand canvases each attach SizeChanged, so the hand layout is recomputed
        /// whenever the canvas is resized. The tree, folder, item and free space canvases follow
        /// the same pattern.
        /// </summary>
        internal Canvas VolumeLoadWaitWatchHandCanvas;
        internal Rectangle VolumeLoadWaitWatchHand;
        internal Image VolumeLoadWaitWatch;
        internal Label SelectVolumeLabel;
        internal TextBlock SelectVolumeErrorText;

        // volume scan and cluster map
        internal Grid VolumeDetailWorkGrid;
        internal Border VolumeScanInfoBorder;
        internal Grid VolumeScanInfoGrid;
        /// <summary>
        /// This button is wired to VolumeListInfoCollapsePanelButton_Click, the same handler as the
        /// volume list's collapse button. Both buttons therefore run the same collapse logic.
        /// </summary>
        internal Button CollapseClusterMapPanelButton;
        internal Button VolumeScanRefreshButton;
        internal StackPanel ScanTimesPanel;
        internal TextBlock VolumeScanStartText;
        internal TextBlock VolumeScanEndText;
        internal Grid VolumeScanClusterMapGrid;
        internal ScrollViewer VolumeScanClusterMapViewer;
        internal Grid ClusterLocateCanvasGrid;
        internal Canvas ClusterLocateCanvas;
        internal Canvas ClusterLocateHighlightCanvas;
        internal Border ClusterMapImageBorder;
        /// <summary>
        /// The mouse handlers are attached to this canvas rather than to ClusterMapImage. Hit
        /// testing follows the canvas bounds, not the bitmap's.
        /// </summary>
        internal Canvas ClusterMapImageCanvas;
        internal Image ClusterMapImage;
        internal Grid VolumeScanProgressGrid;
        internal ProgressBar ClusterMapScanProgress;

        // folder tree
        internal Grid ItemDetailWorkGrid;
        internal ColumnDefinition FolderExplorerGridColumn;
        internal Border VolumeFolderTreeBorder;
        internal Grid VolumeTreeWorkGrid;
        internal Button VolumeFolderTreeRefreshButton;
        internal ToggleButton DisplayFolderUseButton;
        internal Border TreeVolumeUseTextBorder;
        internal Grid TreeVolumeUsePanel;
        internal TextBlock TreeVolumeUseText;
        internal TextBlock TreeVolumeUseNoteText;
        internal TextBlock TreeVolumeUseStatusText;
        /// <summary>
        /// This is a Border, not a ProgressBar. Any progress it shows has to come from its size or
        /// appearance.
        /// </summary>
        internal Border TreeVolumeUseProgressBar;
        internal TextBlock TreeVolumeUseInverseStatusText;
        internal Border TreeViewContainerBorder;
        internal Grid TreeViewContainer;
        internal Canvas TreeLoadWaitWatchHandCanvas;
        internal Rectangle TreeLoadWaitWatchHand;
        internal Image TreeLoadWaitWatch;
        internal GridSplitter VerticalPaneSplitter;

        // folder contents
        internal Grid FolderItemContentDetailGrid;
        internal RowDefinition FolderContentsGridRow;
        internal Border FolderContentsBorder;
        internal Grid FragmentSearchTitleGrid;
        internal TextBlock FragmentIndexTitle;
        internal TextBlock FragmentSearchTitleBlockNoteText;
        internal TextBlock DirItemsLabel;
        internal TextBlock DirItemsCountLabel;
        internal Button SelectedFolderRefreshButton;
        internal Image LoadingDirItemsImage;
        internal Canvas FolderLoadWaitWatchHandCanvas;
        internal Rectangle FolderLoadWaitWatchHand;
        internal Image FolderLoadWaitWatch;
        /// <summary>
        /// A ButtonBase.ClickEvent handler on the list receives every bubbling button click inside
        /// it. That includes column header clicks, which is what FolderContentsColumnHeaderClicked
        /// handles. Any button later placed in a row template would reach that handler too.
        /// </summary>
        internal ListView FolderContentsList;
        internal GridView FolderContentsListGrid;
        /// <summary>
        /// The order of the Columns.Add calls sets the left-to-right column order in the folder
        /// list. Reordering those calls moves the columns on screen.
        /// </summary>
        internal GridViewColumn FolderContentsNameColumn;
        internal GridViewColumn FolderContentsAttrsColumn;
        internal GridViewColumn FolderContentsSizeColumn;
        internal GridViewColumn FolderContentsLastChangeColumn;
        internal GridViewColumn FolderContentsFragmentColumn;
        internal GridViewColumn FolderContentsFragmentCountColumn;
        internal GridViewColumn FolderContentsSizeRatioColumn;
        internal GridViewColumn FolderContentsVolumeUsedColumn;
        internal GridViewColumn FolderContentsNotesColumn;
        internal GridViewColumn FolderContentsOwnerColumn;
        internal GridViewColumn FolderContentsSecurityIDColumn;
        internal GridViewColumn FolderContentsSecurityIntegrityColumn;
        internal GridViewColumn FolderContentsQuotaChargeColumn;
        internal GridViewColumn FolderContentsQuotaRatioColumn;
        internal GridViewColumn FolderContentsClusterCountColumn;
        internal TextBlock FolderListLoadErrorText;
        internal TextBlock FolderListInstructText;

        // item detail
        internal Canvas ItemLoadWaitWatchHandCanvas;
        internal Rectangle ItemLoadWaitWatchHand;
        internal Image ItemLoadWaitWatch;
        internal Grid ItemDetailTitleGrid;
        internal Image DetailItemTypeImage;
        internal Border DetailItemLabelBorder;
        internal TextBox DetailItemLabel;
        internal TextBlock DetailItemAttrsLabel;
        internal Button SelectedItemRefreshButton;
        internal Image LoadingFSObjDetailImage;
        internal Button DeleteItemButton;
        internal ScrollViewer ItemDetailInfoViewer;
        internal Grid ItemDetailInfoGrid;
        internal Grid ItemDetailStdInfoGrid;
        internal ScrollViewer ItemDetailAttributesScroller;
        internal ScrollViewer ItemDetailDataScroller;
        internal Grid ItemDetailDataGrid;
        internal Grid ItemDetailBaseInfoGrid;
        internal TextBlock DisplayedSizeText;
        internal TextBlock VolumeUsedText;
        internal TextBlock SizeRatioText;
        internal TextBlock CreateTimeText;
        internal TextBlock CreateTimeSpanText;
        internal TextBlock WriteTimeText;
        internal TextBlock WriteTimeSpanText;
        internal TextBlock AccessTimeText;
        internal TextBlock AccessTimeSpanText;
        internal Label OwnerIDLabel;
        internal TextBlock OwnerIDText;
        internal Label SecurityIDLabel;
        internal TextBlock SecurityIDText;
        internal Button SecurityIDButton;
        internal Label SecurityIntegrityLabel;
        internal TextBlock SecurityIntegrityText;
        internal Label FragmentCountLabel;
        internal StackPanel FragmentCountLabelPanel;
        internal TextBlock FragmentCountText;
        internal TextBlock FragmentIndexLabel;
        internal TextBlock FragmentIndexText;
        internal Label QuotaIDLabel;
        internal TextBlock QuotaIDText;
        internal Label QuotaChgLabel;
        internal TextBlock QuotaChgText;
        internal Label QuotaRatioLabel;
        internal TextBlock QuotaRatioText;
        internal StackPanel FileObjIDLabelPanel;
        internal Button AddFileObjIDButton;
        internal Label FileObjIDLabel;
        internal TextBlock FileObjIDText;
        internal StackPanel FileLinkLablePanel;
        internal Button AddHardLinkButton;
        internal Button DelHardLinkButton;
        internal Label FileLinkLabel;
        internal TextBlock ItemDetailLinkNotice;
        internal Expander ItemDetailLinks;
        internal ListBox ItemDetailHardLinkNameList;
        internal StackPanel ReparseNamesLabelPanel;
        internal Button AddReparseButton;
        internal Button DelReparseButton;
        internal Label ReparseNamesLabel;
        internal TextBlock ReparseNameText;
        internal Expander ReparseNameDrop;
        internal ListBox ReparseNameList;
        internal StackPanel StreamNamesPanel;
        internal Button ExtractStreamButton;
        internal Button AddStreamButton;
        internal Button DelStreamButton;
        internal Label StreamNamesLabel;
        internal TextBlock ItemDetailStreamsNotice;
        internal Expander ItemDetailStreams;
        internal ListBox ItemDetailStreamNameList;
        /// <summary>
        /// This is the only Expander here that handles Expanded as well as Collapsed.
        /// ItemDetailLinks, ReparseNameDrop and ItemDetailStreams react only when collapsed.
        /// </summary>
        internal Expander FileRecordsExpander;
        internal ListBox FileRecordIDsList;
        internal ToggleButton DisplayVCNOrderButton;
        internal Image DisplayVCNOrderButtonImage;
        internal Button DefragItemButton;
        internal StackPanel ItemDetailContentsGrid;

        // defragment progress
        internal Grid ItemDetailDefragInfoGrid;
        internal TextBlock DefragmentingItemInfoText;
        internal Button CancelDefragItemButton;
        internal TextBlock DefragOpErrorText;
        internal TextBlock DefragOpNoticeText;
        internal Canvas DefragAnimateBase;
        /// <summary>
        /// Like the rectangles that follow, this has a generic name and no handlers attached here.
        /// It is only created in this method.
        /// </summary>
        internal Canvas canvas;
        internal Canvas canvas1;
        internal Rectangle rectangle;
        internal Rectangle rectangle2;
        internal Rectangle rectangle1;
        internal Rectangle rectangle3;
        internal StackPanel DefragFragmentIndexPanel;
        internal TextBlock DefragProgressFragIndexLabel;
        internal TextBlock DefragProgressFragIndexText;
        internal TextBlock DefragProgressBaseText;
        internal ProgressBar DefragUnfragProgressBar;
        internal ScrollViewer ItemDetailMapScroller;
        internal Grid ItemDetailRecordContentsLayoutGrid;
        internal Grid ItemDetailContentsLayoutGrid;
        internal TextBlock ItemDetailContentsErrorText;
        internal TextBlock ItemDetailLoadWaitText;
        internal TextBlock ItemDetailLoadErrorText;

        // free space detail
        internal Grid FreeSpaceDetailGrid;
        internal StackPanel FreeSpaceSelectDirectionPanel;
        internal Button PreviousFreeSpaceBlockButton;
        internal Button NextFreeSpaceBlockButton;
        /// <summary>
        /// A left mouse press on this text block has its own handler, separate from the input box
        /// declared after it.
        /// </summary>
        internal TextBlock FreeSpaceClusterNumberText;
        /// <summary>
        /// This text box handles TextChanged for input and KeyDown for keys. Which keys act is
        /// decided by that handler.
        /// </summary>
        internal TextBox FreeSpaceClusterNumberInputText;
        internal Button GotoFreeSpaceBlockButton;
        internal StackPanel FreeSpaceWorkOptionsPanel;
        internal Button EraseFreeSpaceButton;
        internal Button EraseAllFreeSpaceButton;
        internal Button EraseFreeSpaceCancelButton;
        internal ScrollViewer FreeSpaceFreeFindOptionsViewer;
        internal StackPanel FreeSpaceFreeFindOptions;
        /// <summary>
        /// Each data width and content type radio attaches only Checked. Leaving one option is
        /// observed through the Checked of the option that replaces it.
        /// </summary>
        internal RadioButton FreeSpaceData1ByteRadio;
        internal RadioButton FreeSpaceData2ByteRadio;
        internal RadioButton FreeSpaceData4ByteRadio;
        internal RadioButton FreeSpaceData8ByteRadio;
        internal RadioButton FreeSpaceContentANSICharactersRadio;
        internal RadioButton FreeSpaceContentUnicodeCharactersRadio;
        internal RadioButton FreeSpaceContentByteRadio;
        internal RadioButton FreeSpaceContentShortRadio;
        internal RadioButton FreeSpaceContentWordRadio;
        internal RadioButton FreeSpaceContentLongRadio;
        internal RadioButton FreeSpaceContentFloatRadio;
        internal RadioButton FreeSpaceContentDoubleRadio;
        /// <summary>
        /// Checking this toggle and unchecking it run separate handlers, so both handlers must
        /// agree on the search state.
        /// </summary>
        internal ToggleButton SearchFreeSpaceToggle;
        internal Border FreeSpaceDataDisplayBorder;
        internal Grid FreeSpaceFullContentsGrid;
        internal Grid FreeSpaceInfoDisplayGrid;
        internal ColumnDefinition FreeSpaceDisplayHeaderOffsetColumn;
        internal ColumnDefinition FreeSpaceDisplayHeaderDataColumn;
        internal ColumnDefinition FreeSpaceDisplayHeaderContentsColumn;
        internal TextBlock FreeSpaceDisplayHeaderOffsetLabel;
        internal TextBlock FreeSpaceDisplayHeaderDataLabel;
        internal TextBlock FreeSpaceDisplayHeaderContentsLabel;
        internal Grid FreeSpaceDataViewGrid;
        internal ColumnDefinition FreeSpaceDisplayOffsetColumn;
        internal ColumnDefinition FreeSpaceDisplayDataColumn;
        internal ColumnDefinition FreeSpaceDisplayContentsColumn;
        internal Rectangle FreeSpaceDataBackground;
        internal Canvas FreeSpaceOffsetCanvas;
        internal Canvas FreeSpaceHighlightDataCanvas;
        /// <summary>
        /// The data and contents canvases each have their own enter, leave and move handlers. The
        /// highlight and hover canvases declared beside them attach no handlers here.
        /// </summary>
        internal Canvas FreeSpaceDataCanvas;
        internal Canvas FreeSpaceContentsHighlightCanvas;
        internal Canvas FreeSpaceContentsCanvas;
        internal Canvas FreeSpaceContentsHoverCanvas;
        internal Canvas FreeSpaceLoadWaitWatchHandCanvas;
        internal Rectangle FreeSpaceLoadWaitWatchHand;
        internal Image FreeSpaceLoadWaitWatch;
        internal TextBlock FreeSpaceFindErrorText;
        internal TextBlock FreeSpaceOperationProgressText;
        internal ProgressBar ClearOpProgressBar;

        // free space search options
        internal Border FreeSpaceOptionsBorder;
        internal StackPanel FreeSpaceSearchFindOptions;
        internal Button PrevFreeSpaceSearchMatchButton;
        internal Button NextFreeSpaceSearchMatchButton;
        internal Border FreeSpaceSearchOptionsBorder;
        internal Grid FreeSpaceSearchGroupGrid;
        internal Grid FreeSpaceSearchInfoGrid;
        internal Button FreeSpaceFindPreviousButton;
        internal Button FreeSpaceFindNextButton;
        /// <summary>
        /// The three search mode radios attach both Checked and Unchecked. Switching mode therefore
        /// raises one handler for the option being left and one for the option being entered.
        /// </summary>
        internal RadioButton FreeSpaceFindTextRadion;
        internal TextBox FreeSpaceFindTextInput;
        /// <summary>
        /// Neither check box attaches a handler here. Their IsChecked values matter only where
        /// other code reads them.
        /// </summary>
        internal CheckBox FreeSpaceCaseSensitiveTextCheck;
        internal CheckBox FreeSpaceStringStartTextCheck;
        internal RadioButton FreeSpaceFindNumberRadio;
        internal TextBox FreeSpaceFindNumberInput;
        internal Border FreeSpaceSearchBadNumberError;
        internal RadioButton FreeSpaceFindNonZeroRadio;
        internal Grid FreeSpaceSearchActiveGrid;
        internal TextBlock ActiveSearchInfoText;
        internal TextBlock ActiveSearchValueText;
        internal Button FreeSpaceSearchCancelButton;
        internal Canvas FreeSpaceSearchAnimateCanvas;
        internal Image image;

        // status line
        internal TextBlock OutputStatus;
        internal StackPanel FragmentSearchNoticePanel;
        internal TextBlock FragmentSearchNotice;
        internal TextBlock FragmentSearchUpdateStatus;
        internal Label WorkModeLabel;
        internal TextBlock ClusterMapScanStatus;
        #endregion

        #region layout creation and event wiring
        /// <summary>
        /// Builds every named element in code and attaches its handlers right after creating it.
        /// Only MainGrid is placed in the visual tree here, as the window's Content. The other
        /// elements stay unparented until they are added elsewhere. WPF raises no Checked, Click or
        /// SizeChanged while elements are only being constructed, so the handlers cannot run before
        /// every field below has been assigned.
        /// </summary>
        public void InitializeComponent()
        {
            // window and intro branding
            Window = this;
            Window.Loaded += Window_Loaded;
            Window.Closed += Window_Closed;
            Window.Closing += Window_Closing;
            Window.Deactivated += Window_Deactivated;
            Window.Initialized += Window_Initialized;
            Window.StateChanged += Window_StateChanged;
            Window.LostFocus += Window_LostFocus;
            Window.GotFocus += Window_GotFocus;
            Window.Activated += Window_Activated;

            MainGrid = new Grid();
            Content = MainGrid;
            IntroGrid = new Grid();
            IconIntroView = new Viewbox();
            IconDrawCanvas = new Canvas();
            IconGlassView = new Viewbox();
            IconImgView = new Viewbox();
            LogoView = new Viewbox();
            DrawCanvas = new Canvas();
            ZLeftPath = new Path();
            ZRightPath = new Path();
            LogoArrows = new Path();
            LogoImgView = new Viewbox();
            BelreNexLogo = new Image();
            LogoGlowView = new Viewbox();
            BelreNexGlowLogo = new Image();

            // main toolbar
            WorkGrid = new Grid();
            MainToolbar = new ToolBar();
            DisplayItemDetailToggle = new RadioButton();
            DisplayItemDetailToggle.Checked += DisplayItemDetailToggle_Checked;
            DisplayFreeSpaceToggle = new RadioButton();
            DisplayFreeSpaceToggle.Checked += DisplayFreeSpaceToggle_Checked;
            FragmentSearchSeparator = new Separator();
            SelectColumnsButton = new Button();
            SelectColumnsButton.Click += SelectColumnsButton_Click;
            FragmentSearchToggle = new ToggleButton();
            FragmentSearchToggle.Checked += FragmentSearchToggle_Checked;
            FragmentSearchToggle.Unchecked += FragmentSearchToggle_Unchecked;
            DisplayHexSizesToggle = new ToggleButton();
            DisplayHexSizesToggle.Checked += DisplayHexSizesToggle_Checked;
            DisplayHexSizesToggle.Unchecked += DisplayHexSizesToggle_Unchecked;
            DisplayClusterCountsToggle = new ToggleButton();
            DisplayClusterCountsToggle.Checked += DisplayClusterCountsToggle_Checked;
            DisplayClusterCountsToggle.Unchecked += DisplayClusterCountsToggle_Unchecked;
            DisplayClusterValuesToggle = new ToggleButton();
            DisplayClusterValuesToggle.Checked += DisplayClusterValuesToggle_Checked;
            DisplayClusterValuesToggle.Unchecked += DisplayClusterValuesToggle_Unchecked;
            ToolbarHelpIndexButton = new Button();
            ToolbarHelpIndexButton.Click += ToolbarHelpIndexButton_Click;
            ToolbarHelpContentsButton = new Button();
            ToolbarHelpContentsButton.Click += ToolbarHelpContentsButton_Click;
            ToolbarHelpSearchButton = new Button();
            ToolbarHelpSearchButton.Click += ToolbarHelpSearchButton_Click;
            HelpAboutSeparator = new Separator();
            ToolbarHelpAboutButton = new Button();
            ToolbarHelpAboutButton.Click += ToolbarHelpAboutButton_Click;
            ToolbarHelpWebSiteButton = new Button();
            ToolbarHelpWebSiteButton.Click += ToolbarHelpWebSiteButton_Click;

            // volume list and summary
            VolumeListTopViewGrid = new Grid();
            VolumeListMainBorder = new Border();
            VolumeListMainGrid = new Grid();
            VolumeListInfoCollapsePanelButton = new Button();
            VolumeListInfoCollapsePanelButton.Click += VolumeListInfoCollapsePanelButton_Click;
            ComputerNameText = new TextBlock();
            VolumeNameLabel = new Label();
            VolumeNameText = new TextBlock();
            VolumeDeviceNameText = new TextBlock();
            SerialNumberLabel = new Label();
            SerialNumberText = new TextBlock();
            SectorSizeLabel = new Label();
            SectorSizeText = new TextBlock();
            ClusterSizeLabel = new Label();
            ClusterSizeText = new TextBlock();
            ClusterCountLabel = new Label();
            CluserCountText = new TextBlock();
            FreeClusterLabel = new Label();
            FreeClustersText = new TextBlock();
            LoadingInfoVolumeLabel = new Label();
            VolumeInfoDisplay = new ScrollViewer();
            VolumeInfoDisplay.SizeChanged += VolumeInfoDisplay_SizeChanged;
            VolumeSummaryGrid = new Grid();
            VolumeAttributesPanel = new Grid();
            VolumeAttributesList = new TextBlock();
            VolumeListSmallGrid = new Grid();
            VolumeListSummaryExpandPanelButton = new Button();
            VolumeListSummaryExpandPanelButton.Click += VolumeListSummaryExpandPanelButton_Click;
            VolumeSummaryComputerNameText = new TextBlock();
            VolumeSummaryNameLabel = new Label();
            VolumeSummaryNameText = new TextBlock();
            VolumeSummaryDeviceNameText = new TextBlock();
            VolumeSummaryUsedText = new TextBlock();

            // side toolbar
            SideToolBar = new StackPanel();
            SideBarHelpContentsButton = new Button();
            SideBarHelpContentsButton.Click += SideBarHelpContentsButton_Click;
            SideBarAboutButton = new Button();
            SideBarAboutButton.Click += SideBarAboutButton_Click;
            SideBarHelpWebSiteButton = new Button();
            SideBarHelpWebSiteButton.Click += SideBarHelpWebSiteButton_Click;
            VolumeLoadWaitWatchHandCanvas = new Canvas();
            VolumeLoadWaitWatchHandCanvas.SizeChanged += VolumeLoadWaitWatchHandCanvas_SizeChanged;
            VolumeLoadWaitWatchHand = new Rectangle();
            VolumeLoadWaitWatch = new Image();
            SelectVolumeLabel = new Label();
            SelectVolumeErrorText = new TextBlock();

            // volume scan and cluster map
            VolumeDetailWorkGrid = new Grid();
            VolumeScanInfoBorder = new Border();
            VolumeScanInfoGrid = new Grid();
            CollapseClusterMapPanelButton = new Button();
            CollapseClusterMapPanelButton.Click += VolumeListInfoCollapsePanelButton_Click;
            VolumeScanRefreshButton = new Button();
            VolumeScanRefreshButton.Click += VolumeScanRefreshButton_Click;
            ScanTimesPanel = new StackPanel();
            VolumeScanStartText = new TextBlock();
            VolumeScanEndText = new TextBlock();
            VolumeScanClusterMapGrid = new Grid();
            VolumeScanClusterMapViewer = new ScrollViewer();
            ClusterLocateCanvasGrid = new Grid();
            ClusterLocateCanvas = new Canvas();
            ClusterLocateHighlightCanvas = new Canvas();
            ClusterMapImageBorder = new Border();
            ClusterMapImageCanvas = new Canvas();
            ClusterMapImageCanvas.MouseEnter += ClusterMapCanvas_MouseEnter;
            ClusterMapImageCanvas.MouseLeave += ClusterMapCanvas_MouseLeave;
            ClusterMapImageCanvas.MouseMove += ClusterMapCanvas_MouseMove;
            ClusterMapImage = new Image();
            VolumeScanProgressGrid = new Grid();
            ClusterMapScanProgress = new ProgressBar();

            // folder tree
            ItemDetailWorkGrid = new Grid();
            FolderExplorerGridColumn = new ColumnDefinition();
            VolumeFolderTreeBorder = new Border();
            VolumeTreeWorkGrid = new Grid();
            VolumeFolderTreeRefreshButton = new Button();
            VolumeFolderTreeRefreshButton.Click += VolumeFolderTreeRefreshButton_Click;
            DisplayFolderUseButton = new ToggleButton();
            DisplayFolderUseButton.Checked += DisplayFolderUseButton_Checked;
            DisplayFolderUseButton.Unchecked += DisplayFolderUseButton_Unchecked;
            TreeVolumeUseTextBorder = new Border();
            TreeVolumeUsePanel = new Grid();
            TreeVolumeUsePanel.SizeChanged += TreeVolumeUsePanel_SizeChanged;
            TreeVolumeUseText = new TextBlock();
            TreeVolumeUseNoteText = new TextBlock();
            TreeVolumeUseStatusText = new TextBlock();
            TreeVolumeUseProgressBar = new Border();
            TreeVolumeUseInverseStatusText = new TextBlock();
            TreeViewContainerBorder = new Border();
            TreeViewContainer = new Grid();
            TreeLoadWaitWatchHandCanvas = new Canvas();
            TreeLoadWaitWatchHandCanvas.SizeChanged += TreeLoadWaitWatchHandCanvas_SizeChanged;
            TreeLoadWaitWatchHand = new Rectangle();
            TreeLoadWaitWatch = new Image();
            VerticalPaneSplitter = new GridSplitter();

            // folder contents
            FolderItemContentDetailGrid = new Grid();
            FolderContentsGridRow = new RowDefinition();
            FolderContentsBorder = new Border();
            FragmentSearchTitleGrid = new Grid();
            FragmentIndexTitle = new TextBlock();
            FragmentSearchTitleBlockNoteText = new TextBlock();
            DirItemsLabel = new TextBlock();
            DirItemsCountLabel = new TextBlock();
            SelectedFolderRefreshButton = new Button();
            SelectedFolderRefreshButton.Click += SelectedFolderRefreshButton_Click;
            LoadingDirItemsImage = new Image();
            FolderLoadWaitWatchHandCanvas = new Canvas();
            FolderLoadWaitWatchHandCanvas.SizeChanged += FolderLoadWaitWatchHandCanvas_SizeChanged;
            FolderLoadWaitWatchHand = new Rectangle();
            FolderLoadWaitWatch = new Image();
            FolderContentsList = new ListView();
            FolderContentsList.SelectionChanged += FolderContentsList_SelectionChanged;
            FolderContentsList.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(FolderContentsColumnHeaderClicked));
            FolderContentsListGrid = new GridView();
            FolderContentsList.View = FolderContentsListGrid;
            FolderContentsNameColumn = new GridViewColumn();
            FolderContentsAttrsColumn = new GridViewColumn();
            FolderContentsSizeColumn = new GridViewColumn();
            FolderContentsLastChangeColumn = new GridViewColumn();
            FolderContentsFragmentColumn = new GridViewColumn();
            FolderContentsFragmentCountColumn = new GridViewColumn();
            FolderContentsSizeRatioColumn = new GridViewColumn();
            FolderContentsVolumeUsedColumn = new GridViewColumn();
            FolderContentsNotesColumn = new GridViewColumn();
            FolderContentsOwnerColumn = new GridViewColumn();
            FolderContentsSecurityIDColumn = new GridViewColumn();
            FolderContentsSecurityIntegrityColumn = new GridViewColumn();
            FolderContentsQuotaChargeColumn = new GridViewColumn();
            FolderContentsQuotaRatioColumn = new GridViewColumn();
            FolderContentsClusterCountColumn = new GridViewColumn();
            FolderContentsListGrid.Columns.Add(FolderContentsNameColumn);
            FolderContentsListGrid.Columns.Add(FolderContentsAttrsColumn);
            FolderContentsListGrid.Columns.Add(FolderContentsSizeColumn);
            FolderContentsListGrid.Columns.Add(FolderContentsLastChangeColumn);
            FolderContentsListGrid.Columns.Add(FolderContentsFragmentColumn);
            FolderContentsListGrid.Columns.Add(FolderContentsFragmentCountColumn);
            FolderContentsListGrid.Columns.Add(FolderContentsSizeRatioColumn);
            FolderContentsListGrid.Columns.Add(FolderContentsVolumeUsedColumn);
            FolderContentsListGrid.Columns.Add(FolderContentsNotesColumn);
            FolderContentsListGrid.Columns.Add(FolderContentsOwnerColumn);
            FolderContentsListGrid.Columns.Add(FolderContentsSecurityIDColumn);
            FolderContentsListGrid.Columns.Add(FolderContentsSecurityIntegrityColumn);
            FolderContentsListGrid.Columns.Add(FolderContentsQuotaChargeColumn);
            FolderContentsListGrid.Columns.Add(FolderContentsQuotaRatioColumn);
            FolderContentsListGrid.Columns.Add(FolderContentsClusterCountColumn);
            FolderListLoadErrorText = new TextBlock();
            FolderListInstructText = new TextBlock();

            // item detail
            ItemLoadWaitWatchHandCanvas = new Canvas();
            ItemLoadWaitWatchHandCanvas.SizeChanged += ItemLoadWaitWatchHandCanvas_SizeChanged;
            ItemLoadWaitWatchHand = new Rectangle();
            ItemLoadWaitWatch = new Image();
            ItemDetailTitleGrid = new Grid();
            DetailItemTypeImage = new Image();
            DetailItemLabelBorder = new Border();
            DetailItemLabel = new TextBox();
            DetailItemAttrsLabel = new TextBlock();
            SelectedItemRefreshButton = new Button();
            SelectedItemRefreshButton.Click += SelectedItemRefreshButton_Click;
            LoadingFSObjDetailImage = new Image();
            DeleteItemButton = new Button();
            DeleteItemButton.Click += DeleteItem_Click;
            ItemDetailInfoViewer = new ScrollViewer();
            ItemDetailInfoGrid = new Grid();
            ItemDetailStdInfoGrid = new Grid();
            ItemDetailAttributesScroller = new ScrollViewer();
            ItemDetailDataScroller = new ScrollViewer();
            ItemDetailDataGrid = new Grid();
            ItemDetailBaseInfoGrid = new Grid();
            DisplayedSizeText = new TextBlock();
            VolumeUsedText = new TextBlock();
            SizeRatioText = new TextBlock();
            CreateTimeText = new TextBlock();
            CreateTimeSpanText = new TextBlock();
            WriteTimeText = new TextBlock();
            WriteTimeSpanText = new TextBlock();
            AccessTimeText = new TextBlock();
            AccessTimeSpanText = new TextBlock();
            OwnerIDLabel = new Label();
            OwnerIDText = new TextBlock();
            SecurityIDLabel = new Label();
            SecurityIDText = new TextBlock();
            SecurityIDButton = new Button();
            SecurityIDButton.Click += SecurityIDButton_Click;
            SecurityIntegrityLabel = new Label();
            SecurityIntegrityText = new TextBlock();
            FragmentCountLabel = new Label();
            FragmentCountLabelPanel = new StackPanel();
            FragmentCountText = new TextBlock();
            FragmentIndexLabel = new TextBlock();
            FragmentIndexText = new TextBlock();
            QuotaIDLabel = new Label();
            QuotaIDText = new TextBlock();
            QuotaChgLabel = new Label();
            QuotaChgText = new TextBlock();
            QuotaRatioLabel = new Label();
            QuotaRatioText = new TextBlock();
            FileObjIDLabelPanel = new StackPanel();
            AddFileObjIDButton = new Button();
            AddFileObjIDButton.Click += AddFileObjIDButton_Click;
            FileObjIDLabel = new Label();
            FileObjIDText = new TextBlock();
            FileLinkLablePanel = new StackPanel();
            AddHardLinkButton = new Button();
            AddHardLinkButton.Click += AddHardLinkButton_Click;
            DelHardLinkButton = new Button();
            DelHardLinkButton.Click += DelHardLinkButton_Click;
            FileLinkLabel = new Label();
            ItemDetailLinkNotice = new TextBlock();
            ItemDetailLinks = new Expander();
            ItemDetailLinks.Collapsed += ItemDetailLinks_Collapsed;
            ItemDetailHardLinkNameList = new ListBox();
            ItemDetailHardLinkNameList.SelectionChanged += ItemDetailHardLinkNameList_SelectionChanged;
            ReparseNamesLabelPanel = new StackPanel();
            AddReparseButton = new Button();
            AddReparseButton.Click += AddReparseButton_Click;
            DelReparseButton = new Button();
            DelReparseButton.Click += DelReparseButton_Click;
            ReparseNamesLabel = new Label();
            ReparseNameText = new TextBlock();
            ReparseNameDrop = new Expander();
            ReparseNameDrop.Collapsed += ReparseNameDrop_Collapsed;
            ReparseNameList = new ListBox();
            ReparseNameList.SelectionChanged += ReparseNameList_SelectionChanged;
            StreamNamesPanel = new StackPanel();
            ExtractStreamButton = new Button();
            ExtractStreamButton.Click += ExtractStreamButton_Click;
            AddStreamButton = new Button();
            AddStreamButton.Click += AddStreamButton_Click;
            DelStreamButton = new Button();
            DelStreamButton.Click += DelStreamButton_Click;
            StreamNamesLabel = new Label();
            ItemDetailStreamsNotice = new TextBlock();
            ItemDetailStreams = new Expander();
            ItemDetailStreams.Collapsed += ItemDetailStreams_Collapsed;
            ItemDetailStreamNameList = new ListBox();
            ItemDetailStreamNameList.SelectionChanged += ItemDetailStreamNameList_SelectionChanged;
            FileRecordsExpander = new Expander();
            FileRecordsExpander.Collapsed += FileRecordsExpander_Collapsed;
            FileRecordsExpander.Expanded += FileRecordsExpander_Expanded;
            FileRecordIDsList = new ListBox();
            FileRecordIDsList.SelectionChanged += FileRecordIDsList_SelectionChanged;
            DisplayVCNOrderButton = new ToggleButton();
            DisplayVCNOrderButton.Checked += DisplayVCNOrderButton_Checked;
            DisplayVCNOrderButton.Unchecked += DisplayVCNOrderButton_Unchecked;
            DisplayVCNOrderButtonImage = new Image();
            DefragItemButton = new Button();
            DefragItemButton.Click += DefragItemButton_Click;
            ItemDetailContentsGrid = new StackPanel();

            // defragment progress
            ItemDetailDefragInfoGrid = new Grid();
            DefragmentingItemInfoText = new TextBlock();
            CancelDefragItemButton = new Button();
            CancelDefragItemButton.Click += CancelDefragItemButton_Click;
            DefragOpErrorText = new TextBlock();
            DefragOpNoticeText = new TextBlock();
            DefragAnimateBase = new Canvas();
            canvas = new Canvas();
            canvas1 = new Canvas();
            rectangle = new Rectangle();
            rectangle2 = new Rectangle();
            rectangle1 = new Rectangle();
            rectangle3 = new Rectangle();
            DefragFragmentIndexPanel = new StackPanel();
            DefragProgressFragIndexLabel = new TextBlock();
            DefragProgressFragIndexText = new TextBlock();
            DefragProgressBaseText = new TextBlock();
            DefragUnfragProgressBar = new ProgressBar();
            ItemDetailMapScroller = new ScrollViewer();
            ItemDetailRecordContentsLayoutGrid = new Grid();
            ItemDetailContentsLayoutGrid = new Grid();
            ItemDetailContentsErrorText = new TextBlock();
            ItemDetailLoadWaitText = new TextBlock();
            ItemDetailLoadErrorText = new TextBlock();

            // free space detail
            FreeSpaceDetailGrid = new Grid();
            FreeSpaceSelectDirectionPanel = new StackPanel();
            PreviousFreeSpaceBlockButton = new Button();
            PreviousFreeSpaceBlockButton.Click += PreviousFreeSpaceBlockButton_Click;
            NextFreeSpaceBlockButton = new Button();
            NextFreeSpaceBlockButton.Click += NextFreeSpaceBlockButton_Click;
            FreeSpaceClusterNumberText = new TextBlock();
            FreeSpaceClusterNumberText.MouseLeftButtonDown += FreeSpaceClusterNumberText_MouseLeftButtonDown;
            FreeSpaceClusterNumberInputText = new TextBox();
            FreeSpaceClusterNumberInputText.TextChanged += FreeSpaceClusterNumberInputText_TextChanged;
            FreeSpaceClusterNumberInputText.KeyDown += FreeSpaceClusterNumberInputText_KeyDown;
            GotoFreeSpaceBlockButton = new Button();
            GotoFreeSpaceBlockButton.Click += GotoFreeSpaceBlockButton_Click;
            FreeSpaceWorkOptionsPanel = new StackPanel();
            EraseFreeSpaceButton = new Button();
            EraseFreeSpaceButton.Click += EraseFreeSpaceButton_Click;
            EraseAllFreeSpaceButton = new Button();
            EraseAllFreeSpaceButton.Click += EraseAllFreeSpaceButton_Click;
            EraseFreeSpaceCancelButton = new Button();
            EraseFreeSpaceCancelButton.Click += EraseFreeSpaceCancelButton_Click;
            FreeSpaceFreeFindOptionsViewer = new ScrollViewer();
            FreeSpaceFreeFindOptions = new StackPanel();
            FreeSpaceData1ByteRadio = new RadioButton();
            FreeSpaceData1ByteRadio.Checked += FreeSpaceData1ByteRadio_Checked;
            FreeSpaceData2ByteRadio = new RadioButton();
            FreeSpaceData2ByteRadio.Checked += FreeSpaceData2ByteRadio_Checked;
            FreeSpaceData4ByteRadio = new RadioButton();
            FreeSpaceData4ByteRadio.Checked += FreeSpaceData4ByteRadio_Checked;
            FreeSpaceData8ByteRadio = new RadioButton();
            FreeSpaceData8ByteRadio.Checked += FreeSpaceData8ByteRadio_Checked;
            FreeSpaceContentANSICharactersRadio = new RadioButton();
            FreeSpaceContentANSICharactersRadio.Checked += FreeSpaceContentANSICharactersRadio_Checked;
            FreeSpaceContentUnicodeCharactersRadio = new RadioButton();
            FreeSpaceContentUnicodeCharactersRadio.Checked += FreeSpaceContentUnicodeCharactersRadio_Checked;
            FreeSpaceContentByteRadio = new RadioButton();
            FreeSpaceContentByteRadio.Checked += FreeSpaceContentByteRadio_Checked;
            FreeSpaceContentShortRadio = new RadioButton();
            FreeSpaceContentShortRadio.Checked += FreeSpaceContentShortRadio_Checked;
            FreeSpaceContentWordRadio = new RadioButton();
            FreeSpaceContentWordRadio.Checked += FreeSpaceContentWordRadio_Checked;
            FreeSpaceContentLongRadio = new RadioButton();
            FreeSpaceContentLongRadio.Checked += FreeSpaceContentLongRadio_Checked;
            FreeSpaceContentFloatRadio = new RadioButton();
            FreeSpaceContentFloatRadio.Checked += FreeSpaceContentFloatRadio_Checked;
            FreeSpaceContentDoubleRadio = new RadioButton();
            FreeSpaceContentDoubleRadio.Checked += FreeSpaceContentDoubleRadio_Checked;
            SearchFreeSpaceToggle = new ToggleButton();
            SearchFreeSpaceToggle.Checked += SearchFreeSpaceToggle_Checked;
            SearchFreeSpaceToggle.Unchecked += SearchFreeSpaceToggle_Unchecked;
            FreeSpaceDataDisplayBorder = new Border();
            FreeSpaceFullContentsGrid = new Grid();
            FreeSpaceInfoDisplayGrid = new Grid();
            FreeSpaceDisplayHeaderOffsetColumn = new ColumnDefinition();
            FreeSpaceDisplayHeaderDataColumn = new ColumnDefinition();
            FreeSpaceDisplayHeaderContentsColumn = new ColumnDefinition();
            FreeSpaceDisplayHeaderOffsetLabel = new TextBlock();
            FreeSpaceDisplayHeaderDataLabel = new TextBlock();
            FreeSpaceDisplayHeaderContentsLabel = new TextBlock();
            FreeSpaceDataViewGrid = new Grid();
            FreeSpaceDataViewGrid.SizeChanged += FreeSpaceDataViewGrid_SizeChanged;
            FreeSpaceDisplayOffsetColumn = new ColumnDefinition();
            FreeSpaceDisplayDataColumn = new ColumnDefinition();
            FreeSpaceDisplayContentsColumn = new ColumnDefinition();
            FreeSpaceDataBackground = new Rectangle();
            FreeSpaceOffsetCanvas = new Canvas();
            FreeSpaceHighlightDataCanvas = new Canvas();
            FreeSpaceDataCanvas = new Canvas();
            FreeSpaceDataCanvas.MouseEnter += FreeSpaceDataCanvas_MouseEnter;
            FreeSpaceDataCanvas.MouseLeave += FreeSpaceDataCanvas_MouseLeave;
            FreeSpaceDataCanvas.MouseMove += FreeSpaceDataCanvas_MouseMove;
            FreeSpaceContentsHighlightCanvas = new Canvas();
            FreeSpaceContentsCanvas = new Canvas();
            FreeSpaceContentsCanvas.MouseEnter += FreeSpaceContentsCanvas_MouseEnter;
            FreeSpaceContentsCanvas.MouseLeave += FreeSpaceContentsCanvas_MouseLeave;
            FreeSpaceContentsCanvas.MouseMove += FreeSpaceContentsCanvas_MouseMove;
            FreeSpaceContentsHoverCanvas = new Canvas();
            FreeSpaceLoadWaitWatchHandCanvas = new Canvas();
            FreeSpaceLoadWaitWatchHandCanvas.SizeChanged += FreeSpaceLoadWaitWatchHandCanvas_SizeChanged;
            FreeSpaceLoadWaitWatchHand = new Rectangle();
            FreeSpaceLoadWaitWatch = new Image();
            FreeSpaceFindErrorText = new TextBlock();
            FreeSpaceOperationProgressText = new TextBlock();
            ClearOpProgressBar = new ProgressBar();

            // free space search options
            FreeSpaceOptionsBorder = new Border();
            FreeSpaceSearchFindOptions = new StackPanel();
            PrevFreeSpaceSearchMatchButton = new Button();
            PrevFreeSpaceSearchMatchButton.Click += PrevFreeSpaceSearchMatchButton_Click;
            NextFreeSpaceSearchMatchButton = new Button();
            NextFreeSpaceSearchMatchButton.Click += NextFreeSpaceSearchMatchButton_Click;
            FreeSpaceSearchOptionsBorder = new Border();
            FreeSpaceSearchGroupGrid = new Grid();
            FreeSpaceSearchInfoGrid = new Grid();
            FreeSpaceFindPreviousButton = new Button();
            FreeSpaceFindPreviousButton.Click += FreeSpaceFindPreviousButton_Click;
            FreeSpaceFindNextButton = new Button();
            FreeSpaceFindNextButton.Click += FreeSpaceFindNextButton_Click;
            FreeSpaceFindTextRadion = new RadioButton();
            FreeSpaceFindTextRadion.Checked += FreeSpaceFindTextRadion_Checked;
            FreeSpaceFindTextRadion.Unchecked += FreeSpaceFindTextRadion_Unchecked;
            FreeSpaceFindTextInput = new TextBox();
            FreeSpaceFindTextInput.TextChanged += FreeSpaceFindTextInput_TextChanged;
            FreeSpaceFindTextInput.KeyDown += FreeSpaceFindTextInput_KeyDown;
            FreeSpaceCaseSensitiveTextCheck = new CheckBox();
            FreeSpaceStringStartTextCheck = new CheckBox();
            FreeSpaceFindNumberRadio = new RadioButton();
            FreeSpaceFindNumberRadio.Checked += FreeSpaceFindNumberRadio_Checked;
            FreeSpaceFindNumberRadio.Unchecked += FreeSpaceFindNumberRadio_Unchecked;
            FreeSpaceFindNumberInput = new TextBox();
            FreeSpaceFindNumberInput.TextChanged += FreeSpaceFindNumberInput_TextChanged;
            FreeSpaceFindNumberInput.KeyDown += FreeSpaceFindNumberInput_KeyDown;
            FreeSpaceSearchBadNumberError = new Border();
            FreeSpaceFindNonZeroRadio = new RadioButton();
            FreeSpaceFindNonZeroRadio.Checked += FreeSpaceFindNonZeroRadio_Checked;
            FreeSpaceFindNonZeroRadio.Unchecked += FreeSpaceFindNonZeroRadio_Unchecked;
            FreeSpaceSearchActiveGrid = new Grid();
            ActiveSearchInfoText = new TextBlock();
            ActiveSearchValueText = new TextBlock();
            FreeSpaceSearchCancelButton = new Button();
            FreeSpaceSearchCancelButton.Click += FreeSpaceSearchCancelButton_Click;
            FreeSpaceSearchAnimateCanvas = new Canvas();
            image = new Image();

            // status line
            OutputStatus = new TextBlock();
            FragmentSearchNoticePanel = new StackPanel();
            FragmentSearchNotice = new TextBlock();
            FragmentSearchUpdateStatus = new TextBlock();
            WorkModeLabel = new Label();
            ClusterMapScanStatus = new TextBlock();
        }

        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) { }
        #endregion
    }
}
