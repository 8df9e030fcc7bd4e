/*
 * Shows a window with a 3D pie chart and legend that break a volume's clusters down by use type,
 * plus an optional scan-progress line. Counts arrive through the constructor or SetClusterInfoData
 * and are merged into m_LatestData. Nothing is drawn until Window_Loaded has built the
 * PieChartDisplay and the PieSeriesDataSet; after that, DisplayLatestData pushes the counts into
 * the data set inside a BeginUpdate/EndUpdate pair. The data set holds one PieSliceData per
 * ClusterType value, and whatever the known types leave of the total is assigned to the unknown
 * type. The border stays hidden from initialization until UpdateWindowLocation runs with data
 * present, and size changes re-snap the window to a screen corner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using com.belrenex.diskspectra.link;
using com.belrenex.diskspectra.forms;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Media3D;
using System.Windows.Controls;
using System.Collections.ObjectModel;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Interaction logic for ClusterUseChartWindow.xaml
    /// </summary>
    public partial class ClusterUseChartWindow : Window
    {
        /// <summary>
        /// Chart item for one ClusterType. DataValue is its cluster count, and both legend strings
        /// are derived from it on each read: one as a share of the volume's total clusters, one as
        /// a byte size.
        /// </summary>
        private class PieSliceData : IPieSliceData
        {
            private string m_DataName;
            private ulong m_DataValue;
            private ulong m_ClusterSizeValue;
            private ClusterType m_Type;
            /// <summary>
            /// Volume-wide cluster count used as the percentage base, fixed at construction.
            /// </summary>
            private ulong m_TotalClusterCount;
            private Style m_TextStyle;
            private Style m_SizeTextStyle;
            private Brush m_ClusterTypeBrush;

            private void OnDataValueChanged()
            {
                // Copying the delegate to a local first means a handler removed between the null
                // check and the call cannot lead to invoking null.
                EventHandler lcl = DataValueChanged;
                if (object.ReferenceEquals(null, lcl))
                {
                    return;
                }
                lcl(this, new EventArgs());
            }
            private void OnLabelChanged()
            {
                EventHandler lcl = LabelChanged;
                if (object.ReferenceEquals(null, lcl))
                {
                    return;
                }
                lcl(this, new EventArgs());
            }

            /// <summary>
            /// The display name, brush and styles are fixed here, and only DataValue changes
            /// afterwards; DataValue starts at zero.
            /// </summary>
            public PieSliceData(ClusterType SetType, ulong TotalClusters, ulong ClusterSize, Style LegendTextStyle, Style LegendSizeTextStyle)
            {
                m_DataName = FSUtil.GetClusterTypeDisplayName(SetType);
                m_Type = SetType;
                m_TotalClusterCount = TotalClusters;
                m_ClusterSizeValue = ClusterSize;
                m_TextStyle = LegendTextStyle;
                m_SizeTextStyle = LegendSizeTextStyle;
                m_ClusterTypeBrush = FSUtil.GetClusterTypeDrawBrush(SetType);
            }

            #region IPieSliceData Members

            public event EventHandler DataValueChanged;

            public event EventHandler LabelChanged;

            public string LabelText
            {
                get
                {
                    // The percentage is of the whole volume. Decimals grow as the share shrinks so
                    // that small slices do not read as zero: 5 of 1,000 clusters is 0.5, shown
                    // with N2; 1 of 10,000 is 0.01, shown with N3; 15 of 1,000,000 is 0.0015,
                    // shown with N4; 1 of 1,000,000 is 0.0001 and prints as 0%.
                    double OverallPercent = m_DataValue;
                    OverallPercent /= m_TotalClusterCount;
                    OverallPercent *= 100;
                    if (OverallPercent <= .002)
                    {
                        if (OverallPercent <= .0001)
                        {
                            return String.Format("{0}     (0%)", m_DataName);
                        }
                        return String.Format("{0}     ({1:N4}%)", m_DataName, OverallPercent);
                    }
                    else if (OverallPercent <= .02)
                    {
                        return String.Format("{0}     ({1:N3}%)", m_DataName, OverallPercent);
                    }
                    return String.Format("{0}     ({1:N2}%)", m_DataName, OverallPercent);
                }
                set
                {
                }
            }
            public string LabelSizeText
            {
                get
                {
                    // The byte total is the cluster count times the cluster size, e.g. 250
                    // clusters of 4096 bytes is 1,024,000 bytes, which FSUtil.GetLargeByteString
                    // then formats.
                    ulong TotalSizeValue = m_ClusterSizeValue * m_DataValue;
                    return String.Format("[{0}]", FSUtil.GetLargeByteString(TotalSizeValue, AppOptions.GetDisplaySizesFormatString("{0} B", new int[1], null), false));
                }
                set
                {
                }
            }
            public Style LabelTextStyle
            {
                get { return m_TextStyle; }
            }
            public Style LabelSizeTextStyle
            {
                get { return m_SizeTextStyle; }
            }
            public Brush DataColorBrush
            {
                get { return m_ClusterTypeBrush; }
            }

            /// <summary>
            /// The chart reads this to leave the unknown slice without a colour swatch in its
            /// legend row.
            /// </summary>
            public bool IsUnknownType
            {
                get
                {
                    return (m_Type == ClusterType.Type_Unknown);
                }
            }

            public ulong DataValue
            {
                get { return m_DataValue; }
                set
                {
                    // Equal values raise nothing, so sending unchanged counts again does not
                    // trigger a chart redraw.
                    if (value == m_DataValue)
                    {
                        return;
                    }
                    m_DataValue = value;
                    OnDataValueChanged();
                    // The unknown slice never raises LabelChanged, so its legend text is rewritten
                    // only by a full layout pass on the chart side.
                    if (m_Type != ClusterType.Type_Unknown)
                    {
                        OnLabelChanged();
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Chart data source with exactly one slice per ClusterType value, in enum order.
        /// m_UpdateList gives keyed access to the same objects that the collection holds.
        /// </summary>
        private class PieSeriesDataSet : ObservableCollection<IPieSliceData>
        {
            private Dictionary<ClusterType, PieSliceData> m_UpdateList = new Dictionary<ClusterType, PieSliceData>();
            public PieSeriesDataSet(ulong TotalClusterCount, ulong ClusterSize, Style LegendTextStyle, Style LegendSizeTextStyle)
            {
                PieSliceData InputData;
                // The unknown slice starts with every cluster, so a fresh chart shows the whole
                // volume as unknown until counts arrive.
                foreach (ClusterType TypeEnum in Enum.GetValues(typeof(ClusterType)))
                {
                    InputData = new PieSliceData(TypeEnum, TotalClusterCount, ClusterSize, LegendTextStyle, LegendSizeTextStyle);
                    if (TypeEnum == ClusterType.Type_Unknown)
                    {
                        InputData.DataValue = TotalClusterCount;
                    }
                    m_UpdateList.Add(TypeEnum, InputData);
                    Add(InputData);
                }
            }

            /// <summary>
            /// Update data slices
            /// </summary>
            public void UpdateClusterCounts(Dictionary<ClusterType, ulong> DistributeData, ulong TotalClusterCount)
            {
                // Unknown receives what the other listed types leave of the total, clamped at
                // zero. For example, a total of 1000 with 300 and 600 for two types leaves 100;
                // once the listed counts reach or pass the total, unknown becomes 0 and stays 0.
                // Any Type_Unknown entry in DistributeData is ignored, and types missing from it
                // keep their previous slice values but are not subtracted.
                ulong UnknownData = TotalClusterCount;
                ulong ItemValue;
                foreach (ClusterType ClTypeEnum in DistributeData.Keys)
                {
                    if (ClTypeEnum != ClusterType.Type_Unknown)
                    {
                        ItemValue = DistributeData[ClTypeEnum];
                        if (ItemValue >= UnknownData)
                        {
                            UnknownData = 0;
                        }
                        else
                        {
                            UnknownData -= ItemValue;
                        }
                        // Each changed assignment raises DataValueChanged, so the caller wraps
                        // this method in the chart's BeginUpdate/EndUpdate to get a single redraw.
                        m_UpdateList[ClTypeEnum].DataValue = ItemValue;
                    }
                }
                m_UpdateList[ClusterType.Type_Unknown].DataValue = UnknownData;
            }
        }

        // member variables
        private ulong m_TotalClusterCount;
        private ulong m_ClusterSize;
        /// <summary>
        /// Merged latest counts. This stays null until the first AssignDistributeData, and
        /// UpdateWindowLocation tests it before showing the border.
        /// </summary>
        private Dictionary<ClusterType, ulong> m_LatestData;
        /// <summary>
        /// Created in Window_Loaded; DisplayLatestData checks IsLoaded before touching it or
        /// m_PieData.
        /// </summary>
        private PieChartDisplay m_Chart;
        private PieSeriesDataSet m_PieData;
        /// <summary>
        /// Non-null while a scan is in progress; it drives the progress text.
        /// </summary>
        private ulong? m_ScannedTotal = null;

        /// <summary>
        /// Creates a cluster use chart window
        /// </summary>
        /// <param name="FullClusterCount">The total number of clusters within the file system.</param>
        /// <param name="ClusterByteSize">The size of a single cluster, in bytes.</param>
        /// <param name="DistributeData">Cluster count per cluster use type. Cannot be null.</param>
        /// <param name="ScannedCount">Current disk scanned cluster count. Leave null if scanning is not complete</param>
        public ClusterUseChartWindow(ulong FullClusterCount, ulong ClusterByteSize, Dictionary<ClusterType, ulong> DistributeData, ulong? ScannedCount)
        {
            // Counts are stored before InitializeComponent; drawing waits for Window_Loaded, which
            // reads them.
            m_TotalClusterCount = FullClusterCount;
            m_ClusterSize = ClusterByteSize;
            AssignDistributeData(DistributeData);
            m_ScannedTotal = ScannedCount;
            InitializeComponent();
        }
        /// <summary>
        /// Merges rather than replaces, so types absent from DistributeData keep their last count.
        /// A null DistributeData throws when its Keys are read.
        /// </summary>
        public void AssignDistributeData(Dictionary<ClusterType, ulong> DistributeData)
        {
            if (object.ReferenceEquals(null, m_LatestData))
            {
                m_LatestData = new Dictionary<ClusterType, ulong>();
            }
            foreach (ClusterType ClIndex in DistributeData.Keys)
            {
                if (m_LatestData.ContainsKey(ClIndex))
                {
                    m_LatestData[ClIndex] = DistributeData[ClIndex];
                }
                else
                {
                    m_LatestData.Add(ClIndex, DistributeData[ClIndex]);
                }
            }
        }

        /// <summary>
        /// Set location on screen of window, based on indicated quadrant
        /// </summary>
        /// <param name="SetRight">When not null, set window on right half of screen. Otherwise, select based on window location</param>
        /// <param name="SetTop">When not null, set window on top half of screen. Otherwise, select based on window location</param>
        public void UpdateWindowLocation(bool? SetRight, bool? SetTop)
        {
            // Automatic placement (either argument null) does nothing while the border is hidden.
            // Explicit placement with both values set goes ahead, and that is how the window first
            // becomes visible.
            if ((SetRight == null) ||
                (SetTop == null))
            {
                if (WindowBorder.Visibility != Visibility.Visible)
                {
                    return;
                }
            }
            System.Drawing.Rectangle ScreenRegion = FormsHelper.ScreenArea;

            // Halving the far edge and comparing it with a quarter of the screen (the shift
            // divides by 4) is the same as asking whether the right edge passes the screen's
            // middle. A 300-wide window at Left 800 on a 1920-wide screen gives (800+300)/2 = 550
            // > 480, so it goes right. TopSuggest likewise holds when the bottom edge is above the
            // middle.
            bool RightSuggest = (SetRight != null) ? (bool)SetRight : ((Left + ActualWidth) / 2) > (ScreenRegion.Width >> 2);
            bool TopSuggest = (SetTop != null) ? (bool)SetTop : ((Top + ActualHeight) / 2) < (ScreenRegion.Height >> 2);
            // Each quadrant snaps the window to its corner with a 5-unit gap from the screen
            // edges.
            if (TopSuggest)
            {
                if (RightSuggest)
                {
                    Left = ScreenRegion.Width - ActualWidth - 5;
                    Top = 5;
                }
                else
                {
                    Left = 5;
                    Top = 5;
                }
            }
            else
            {
                if (RightSuggest)
                {
                    Left = ScreenRegion.Width - ActualWidth - 5;
                    Top = ScreenRegion.Height - ActualHeight - 5;
                }
                else
                {
                    Left = 5;
                    Top = ScreenRegion.Height - ActualHeight - 5;
                }
            }
            WindowBorder.UpdateLayout();
            // The border is revealed only once data exists; placement without data leaves a hidden
            // border hidden.
            if (!object.ReferenceEquals(null, m_LatestData))
            {
                WindowBorder.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Internal method to call to update display. Not recommended to call from outside. Use SetClusterInfoData() to set cluster data for display
        /// </summary>
        private void DisplayLatestData()
        {
            // Drawing is skipped until Window_Loaded has created m_Chart and m_PieData, since
            // SetClusterInfoData may arrive before loading.
            if (!object.ReferenceEquals(null, m_LatestData) &&
                this.IsLoaded)
            {
                // Suspending the chart turns the per-slice change events raised by
                // UpdateClusterCounts into one rebuild at EndUpdate.
                m_Chart.BeginUpdate();
                m_PieData.UpdateClusterCounts(m_LatestData, m_TotalClusterCount);
                m_Chart.EndUpdate();
                if (m_ScannedTotal != null)
                {
                    // Share of the total scanned, capped at 99.99 so that an unfinished scan never
                    // reads 100%; 500 of 1000 clusters shows 50.0%.
                    double ScanPercent = (ulong)m_ScannedTotal;
                    ScanPercent /= m_TotalClusterCount;
                    ScanPercent *= 100;
                    if (ScanPercent >= 99.99)
                    {
                        ScanPercent = 99.99;
                    }
                    InProgressText.Text = String.Format("[Volume Scan {0:N1}% Complete]", ScanPercent);
                    InProgressText.Visibility = Visibility.Visible;
                }
                else
                {
                    InProgressText.Text = String.Empty;
                    InProgressText.Visibility = Visibility.Collapsed;
                }
            }
            DetailGrid.UpdateLayout();
        }

        /// <summary>
        /// Set cluster information, for display with the chart, and update display
        /// </summary>
        /// <param name="DistributeData">Current cluster distribution data to display in chart</param>
        /// <param name="ScannedCount">Current disk scanned cluster count. Leave null if scanning is not complete</param>
        public void SetClusterInfoData(Dictionary<ClusterType, ulong> DistributeData, ulong? ScannedCount)
        {
            // The new counts are merged first so that DisplayLatestData sees them. Before loading,
            // nothing is drawn and Window_Loaded draws them later.
            AssignDistributeData(DistributeData);
            m_ScannedTotal = ScannedCount;
            DisplayLatestData();
        }

        /// <summary>
        /// Manager window size change
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Any resize re-snaps the window to a corner chosen from its current position.
            UpdateWindowLocation(null, null);
        }

        /// <summary>
        /// When Window is loaded, create chart displays, and chart data source
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting DataSource immediately builds one wedge and legend row per cluster type;
            // DisplayLatestData then applies the stored counts.
            m_Chart = new PieChartDisplay(ChartViewPort, LegendBorder);
            m_Chart.DataSource = m_PieData = new PieSeriesDataSet(m_TotalClusterCount, m_ClusterSize,
                (Style)FindResource("ChartLegendTextStyle"),
                (Style)FindResource("ChartLegendSizeTextStyle"));
            DisplayLatestData();
        }

        /// <summary>
        /// When initialized, hide the window
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            // The border stays hidden until UpdateWindowLocation reveals it with data present.
            WindowBorder.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Manage window size change/
        /// </summary>
        private void SetWindowSize()
        {
            // Window size is the grid's rendered size plus its margins, the border thickness on
            // both sides, and a fixed 14 extra units.
            this.Height = 6 + 8 + DetailGrid.ActualHeight + WindowBorder.BorderThickness.Top + WindowBorder.BorderThickness.Bottom +
                DetailGrid.Margin.Top + DetailGrid.Margin.Bottom;
            this.Width = 6 + 8 + DetailGrid.ActualWidth + WindowBorder.BorderThickness.Left + WindowBorder.BorderThickness.Right +
                DetailGrid.Margin.Left + DetailGrid.Margin.Right;
        }

        /// <summary>
        /// Re-adjust the window, when display area changes
        /// </summary>
        private void DetailGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Placement runs first with the old size. Resizing afterwards raises the window's
            // SizeChanged when the size differs, which re-snaps the window with its new
            // dimensions.
            UpdateWindowLocation(null, null);
            SetWindowSize();
        }
    }
}
