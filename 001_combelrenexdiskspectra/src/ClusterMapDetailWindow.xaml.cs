/*
 * Fills a borderless popup that describes one group of clusters on the cluster map. The
 * constructor stores the group size and the last valid cluster number. SetClusterInfoData then
 * rebuilds the detail grid for one group: a header showing the group's cluster range, one row per
 * cluster type (colour swatch, name and count) and a caption. It then draws a stacked colour bar,
 * shown only if every type gets at least one pixel, and sizes the window to fit the result. The
 * method clears its earlier output first, so it can be called again for another group.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System;
using System.Collections.Generic;

using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    public partial class ClusterMapDetailWindow : Window
    {
        /// <summary>
        /// Multiplied by the group index to get a group's first cluster number, and also passed on
        /// when the bar's pixel lengths are worked out.
        /// </summary>
        private ulong m_ClusterMapClustersPerGroup = 0;
        /// <summary>
        /// This is the highest cluster index on the volume. It is used to trim the range end of the
        /// last group when that group is only partly filled.
        /// </summary>
        private ulong m_MaxClusterNumber = 0;

        public ClusterMapDetailWindow(ulong ClusterMapClustersPerGroup, ulong FullClusterCount)
        {
            m_ClusterMapClustersPerGroup = ClusterMapClustersPerGroup;
            m_MaxClusterNumber = FullClusterCount - 1;

            InitializeComponent();
        }

        public void SetClusterInfoData(int GroupOffset, Dictionary<ClusterType, ulong> GroupData)
        {
            // Example: group 3 with 1000 clusters per group gives BaseOffset 3000 and
            // CurrentOffset 3999, an inclusive range.
            ulong BaseOffset = m_ClusterMapClustersPerGroup * (uint) GroupOffset;
            ulong CurrentOffset = BaseOffset + m_ClusterMapClustersPerGroup - 1;
            TextBlock LegendHeaderLabel = new TextBlock();
            TextBlock LegendCaptionLabel = new TextBlock();
            RowDefinition TmpRowDef = new RowDefinition();
            int RowOffset = 1;

            // If the volume ends at cluster 3499, the header for group 3 reads 3000 - 3499 instead
            // of 3999.
            if (CurrentOffset > m_MaxClusterNumber)
                CurrentOffset = m_MaxClusterNumber;

            // Clear everything out
            DetailGrid.Children.Clear();
            // Rows are cleared as well as children, so a repeated call does not pile new rows
            // under the old ones.
            DetailGrid.RowDefinitions.Clear();
            SampleLineCanvas.Children.Clear();
            // The bar stays hidden until the drawing pass below shows that every section fits.
            SampleLineBorder.Visibility = Visibility.Hidden;

            // Add "Clusters XXXX - YYYYY" label
            TmpRowDef.Height = new GridLength(0, GridUnitType.Auto);
            // Row 0 holds the header, which is why RowOffset starts at 1 for the type rows.
            DetailGrid.RowDefinitions.Add(TmpRowDef);
            LegendHeaderLabel.Text = string.Format(AppOptions.GetDisplayClustersFormatString("Clusters {0} - {1}", new int[] { 0, 1 }, 10), BaseOffset, CurrentOffset);
            LegendHeaderLabel.TextWrapping = TextWrapping.NoWrap;
            LegendHeaderLabel.FontFamily = new FontFamily("Arial Black");
            LegendHeaderLabel.FontSize = 15.0;
            LegendHeaderLabel.Margin = new Thickness(30, 10, 30, 10);
            LegendHeaderLabel.Foreground = Brushes.White;
            LegendHeaderLabel.HorizontalAlignment = HorizontalAlignment.Center;
            LegendHeaderLabel.VerticalAlignment = VerticalAlignment.Center;
            // Spans all three columns: swatch, type name and count.
            Grid.SetColumnSpan(LegendHeaderLabel, 3);
            DetailGrid.Children.Add(LegendHeaderLabel);

            // Walk the cluster types sorted in their enum order
            List<ClusterType> ChkClusterTypes = new List<ClusterType>();
            foreach (ClusterType ChkType in GroupData.Keys)
                ChkClusterTypes.Add(ChkType);
            // Sorting on the enum's underlying values makes the row order independent of
            // dictionary order. The bar below is also stacked in enum order.
            ChkClusterTypes.Sort();
            foreach (ClusterType ChkType in ChkClusterTypes)
            {
                Rectangle TypeRect = new Rectangle();
                TextBlock TypeTitle = new TextBlock(), TypeValue = new TextBlock();
                ulong TypeCount = GroupData[ChkType];
                TmpRowDef = new RowDefinition();

                // Setup the new row
                TmpRowDef.Height = new GridLength(0, GridUnitType.Auto);
                DetailGrid.RowDefinitions.Add(TmpRowDef);

                // Setup the draw rectangle
                TypeRect.Fill = FSUtil.GetClusterTypeDrawBrush(ChkType);
                // Free clusters get no outline, while every other swatch is outlined in black.
                TypeRect.Stroke = (ChkType == ClusterType.Free) ? Brushes.Transparent : Brushes.Black;
                TypeRect.Height = 20.0;
                TypeRect.Width = 40.0;
                TypeRect.Margin = new Thickness(10, 10, 10, 10);
                Grid.SetRow(TypeRect, RowOffset);
                DetailGrid.Children.Add(TypeRect);

                // Setup the two text columns
                TypeValue.VerticalAlignment = TypeTitle.VerticalAlignment = VerticalAlignment.Center;
                TypeValue.HorizontalAlignment = TypeTitle.HorizontalAlignment = HorizontalAlignment.Center;
                TypeValue.TextWrapping = TypeTitle.TextWrapping = TextWrapping.NoWrap;
                TypeValue.Foreground = TypeTitle.Foreground = Brushes.White;
                TypeTitle.FontSize = TypeValue.FontSize = 11.0;
                TypeTitle.Margin = TypeValue.Margin = new Thickness(4, 0, 4, 0);
                Grid.SetRow(TypeTitle, RowOffset);
                Grid.SetRow(TypeValue, RowOffset);
                Grid.SetColumn(TypeTitle, 1);
                Grid.SetColumn(TypeValue, 2);
                // Exactly one cluster reads "1 Cluster". Zero and every larger count use
                // "Clusters".
                TypeValue.Text = string.Format(AppOptions.GetDisplayClusterCountsFormatString("{0}", new int[] { 0 }, 8), TypeCount) + ((TypeCount == 1) ? " Cluster" : " Clusters");
                TypeTitle.Text = FSUtil.GetClusterTypeDisplayName(ChkType);
                DetailGrid.Children.Add(TypeValue);
                DetailGrid.Children.Add(TypeTitle);

                // Next type, increment the row offset
                RowOffset++;
            }

            // Add "(Approximate Cluster Use)" label
            TmpRowDef = new RowDefinition();
            TmpRowDef.Height = new GridLength(0, GridUnitType.Auto);
            DetailGrid.RowDefinitions.Add(TmpRowDef);
            LegendCaptionLabel.Text = "(Approximate Cluster Use)";
            LegendCaptionLabel.TextWrapping = TextWrapping.NoWrap;
            LegendCaptionLabel.FontSize = 9.0;
            LegendCaptionLabel.Foreground = Brushes.White;
            LegendCaptionLabel.HorizontalAlignment = HorizontalAlignment.Center;
            LegendCaptionLabel.VerticalAlignment = VerticalAlignment.Center;
            // The caption takes the row after the last type. With four types that is row 5.
            Grid.SetRow(LegendCaptionLabel, RowOffset);
            Grid.SetColumnSpan(LegendCaptionLabel, 3);
            DetailGrid.Children.Add(LegendCaptionLabel);
            // Children.Clear removed the border along with everything else. It is re-added once
            // per call and spans every row, so it runs alongside the whole legend.
            Grid.SetRowSpan(SampleLineBorder, DetailGrid.RowDefinitions.Count);

            // Add sample line border
            DetailGrid.Children.Add(SampleLineBorder);

            // Force a grid update and see if we have enough room to show the sample line
            DetailGrid.UpdateLayout();
            {
                int CurrentTop = 0, TotalHeight = 0;
                bool HasEnoughRoomForSampleLine = true;
                // The earlier UpdateLayout makes ActualHeight hold the measured height of the
                // grid. These lengths are pixel heights taken from that height, one per type
                // present in GroupData.
                Dictionary<ClusterType, int> GroupDrawLengths = FSUtil.GetClusterGroupDrawLengths(GroupData, Convert.ToInt32(DetailGrid.ActualHeight), m_ClusterMapClustersPerGroup);

                // Figure out how tall the sampleline canvas should be, that is, how many drawing pixels
                foreach (ClusterType ChkType in GroupDrawLengths.Keys)
                    TotalHeight += GroupDrawLengths[ChkType];

                // Setup sample line canvas default
                SampleLineCanvas.Height = TotalHeight;

                // Walk the cluster types in their enum order
                foreach (ClusterType ChkType in Enum.GetValues(typeof(ClusterType)))
                {
                    // Enum values with no entry in GroupData get no section.
                    if (GroupDrawLengths.ContainsKey(ChkType))
                    {
                        int ChkLength = GroupDrawLengths[ChkType];
                        Rectangle DrawSectionRect;

                        // If any one area gets less than 1 pixel height, then we don't have enough room to draw the sample line
                        if (ChkLength < 1)
                        {
                            // The loop stops at the first section under one pixel. Sections
                            // already added stay in the canvas, but the border stays hidden, so
                            // none of them show.
                            HasEnoughRoomForSampleLine = false;
                            break;
                        }

                        // Otherwise setup the section within the sample line
                        DrawSectionRect = new Rectangle();
                        Canvas.SetTop(DrawSectionRect, CurrentTop);
                        Canvas.SetLeft(DrawSectionRect, 0);
                        DrawSectionRect.Height = ChkLength;
                        // Every section uses the width the canvas received in the last layout
                        // pass.
                        DrawSectionRect.Width = SampleLineCanvas.ActualWidth;
                        DrawSectionRect.Fill = FSUtil.GetClusterTypeDrawBrush(ChkType);
                        // Sections are stacked top to bottom. With lengths 30 and 50, the tops are
                        // 0 and 30 and the canvas is 80 pixels tall.
                        CurrentTop += Convert.ToInt32(DrawSectionRect.Height);
                        SampleLineCanvas.Children.Add(DrawSectionRect);
                    }
                }

                // If we have enough room, show the sample line
                if (HasEnoughRoomForSampleLine)
                    SampleLineBorder.Visibility = Visibility.Visible;

                // Force another update
                DetailGrid.UpdateLayout();

                // Resize ourselves to fit
                this.Height = 14 + (DetailGrid.ActualHeight + WindowBorder.BorderThickness.Top + WindowBorder.BorderThickness.Bottom + DetailGrid.Margin.Top + DetailGrid.Margin.Bottom);
                this.Width = 14 + (DetailGrid.ActualWidth + WindowBorder.BorderThickness.Left + WindowBorder.BorderThickness.Right + DetailGrid.Margin.Left + DetailGrid.Margin.Right);
            }
        }
    }
}
