/*
 * Draws a collection of IPieSliceData as an exploded 3D pie in a Viewport3D, with an optional
 * three-column legend grid inside a Border. PieChartDisplay keeps one PieSliceElement per data
 * item, and each element owns a wedge mesh plus its legend text blocks and swatch. Assigning
 * DataSource builds everything through DataSourceReset and UpdateSlices. After that, a changed
 * value re-lays out every wedge, a changed label refreshes that item's text, and any collection
 * change rebuilds from scratch. Between BeginUpdate and EndUpdate these reactions are only
 * flagged, and EndUpdate performs each pending kind of work once.
 */
using System;
using System.Windows;
using com.belrenex.diskspectra.link;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Controls;

namespace com.belrenex.diskspectra
{
    public partial class ClusterUseChartWindow : Window
    {
        internal class PieChartDisplay
        {
            /// <summary>
            /// Visual and legend parts for one data item. The wedge and legend controls are created
            /// once; later updates change only geometry, transform, text and grid row.
            /// </summary>
            private class PieSliceElement
            {
                private ModelVisual3D m_Visual;
                private Rectangle m_LegendColorBlock;
                private TextBlock m_LegendTextBlock;
                private TextBlock m_LegendSizeTextBlock;

                /// <summary>
                /// Appends one triangle by vertex index; in WPF the winding order of the three
                /// indices decides which side is the front face.
                /// </summary>
                private static void CreateTriangle(MeshGeometry3D Mesh, int Index0, int Index1, int Index2)
                {
                    Mesh.TriangleIndices.Add(Index0);
                    Mesh.TriangleIndices.Add(Index1);
                    Mesh.TriangleIndices.Add(Index2);
                }
                /// <summary>
                /// Builds a wedge of radius 50 that extends 7 units below z = 0. Percent is a
                /// fraction of a full turn (0 to 1), and CurrentAngle is the start angle in turns;
                /// both are turned into radians by multiplying by 2π. The arc uses 400 steps per
                /// turn, so Percent 0.25 gives 101 arc points spanning 100 steps, a quarter circle.
                /// Convert.ToInt32 rounds the step count to the nearest integer.
                /// </summary>
                private static MeshGeometry3D CreateSliceMesh(double Percent, double CurrentAngle)
                {
                    int ThickNess = 7;
                    double Radius = 50;
                    int Step = 400;
                    int CurveSegments = Convert.ToInt32((Percent * Step)) + 1;
                    int MaxLimit = CurveSegments + 1;
                    int PolygonSize = CurveSegments * 2;
                    int LengthSize = 4;
                    // Vertex blocks, in order: the top fan (centre plus arc points), the bottom
                    // fan, the curved side wall (top arc then bottom arc), and four points each
                    // for the start and end flat faces. The side and face points are separate
                    // copies of the fan points. For 0.25 that is 102 + 102 + 202 + 8 = 414
                    // vertices.
                    Point3D[] Vertices = new Point3D[MaxLimit * 2 + PolygonSize + LengthSize * 2];

                    // One arc step as a fraction of a turn: 360 / 360 / 400 = 1/400.
                    double NormalStep = 360;
                    NormalStep /= 360;
                    NormalStep /= Step;

                    int IndexTop = 0;
                    int IndexBot = MaxLimit;
                    int PolygonIndex = IndexBot + MaxLimit;
                    int LengthIndex = PolygonIndex + PolygonSize;
                    int EndIndex = LengthIndex + LengthSize;

                    MeshGeometry3D Slice = new MeshGeometry3D();

                    for (int lcv = 0; lcv < CurveSegments; ++lcv)
                    {
                        Point TopPosition = new Point(Radius * Math.Cos(CurrentAngle * 2 * Math.PI), Radius * Math.Sin(CurrentAngle * 2 * Math.PI));
                        CurrentAngle += NormalStep;
                        Vertices[lcv + IndexTop + 1] = new Point3D(TopPosition.X, TopPosition.Y, 0.0);
                        Vertices[lcv + IndexBot + 1] = new Point3D(TopPosition.X, TopPosition.Y, -ThickNess);
                        Vertices[lcv + PolygonIndex] = new Point3D(TopPosition.X, TopPosition.Y, 0.0);
                        Vertices[lcv + PolygonIndex + CurveSegments] = new Point3D(TopPosition.X, TopPosition.Y, -ThickNess);
                    }
                    // These are the centre points of both fans and the inner edge of both flat
                    // faces.
                    Vertices[IndexTop] = new Point3D(0.0, 0.0, 0);
                    Vertices[IndexBot] = new Point3D(0.0, 0.0, -ThickNess);
                    Vertices[LengthIndex] = new Point3D(0.0, 0.0, 0.0);
                    Vertices[LengthIndex + 1] = new Point3D(0.0, 0.0, -ThickNess);
                    Vertices[EndIndex] = new Point3D(0.0, 0.0, 0.0);
                    Vertices[EndIndex + 1] = new Point3D(0.0, 0.0, -ThickNess);
                    // The start face reuses the first arc point and the end face reuses the last
                    // one, each at top and bottom depth.
                    Vertices[LengthIndex + 2] = new Point3D(Vertices[IndexTop + 1].X, Vertices[IndexTop + 1].Y, Vertices[IndexTop + 1].Z);
                    Vertices[LengthIndex + 3] = new Point3D(Vertices[IndexBot + 1].X, Vertices[IndexBot + 1].Y, Vertices[IndexBot + 1].Z);
                    Vertices[EndIndex + 2] = new Point3D(Vertices[IndexTop + CurveSegments].X, Vertices[IndexTop + CurveSegments].Y, Vertices[IndexTop + CurveSegments].Z);
                    Vertices[EndIndex + 3] = new Point3D(Vertices[IndexBot + CurveSegments].X, Vertices[IndexBot + CurveSegments].Y, Vertices[IndexBot + CurveSegments].Z);
                    foreach (Point3D ipoint in Vertices)
                    {
                        Slice.Positions.Add(ipoint);
                    }
                    // Top and bottom are fans from the centre over consecutive arc points, so a
                    // wedge with n arc points gets n - 1 triangles on each.
                    for (int lcv = 0; lcv < CurveSegments - 1; ++lcv)
                    {
                        CreateTriangle(Slice, IndexTop, IndexTop + lcv + 1, IndexTop + lcv + 2);
                    }
                    for (int lcv = 0; lcv < CurveSegments - 1; ++lcv)
                    {
                        CreateTriangle(Slice, IndexBot, IndexBot + lcv + 1, IndexBot + lcv + 2);
                    }
                    // Two triangles close the flat face at the start angle.
                    CreateTriangle(Slice, LengthIndex, LengthIndex + 1, LengthIndex + 2);
                    CreateTriangle(Slice, LengthIndex + 1, LengthIndex + 3, LengthIndex + 2);
                    // Each side-wall quad between neighbouring arc points, spanning top to bottom,
                    // is split into two triangles.
                    for (int lcv = 0; lcv < CurveSegments - 1; ++lcv)
                    {
                        CreateTriangle(Slice, lcv + PolygonIndex, lcv + PolygonIndex + CurveSegments, lcv + PolygonIndex + 1);
                        CreateTriangle(Slice, lcv + PolygonIndex + CurveSegments, lcv + PolygonIndex + CurveSegments + 1, lcv + PolygonIndex + 1);
                    }
                    // Two triangles close the flat face at the end angle.
                    CreateTriangle(Slice, EndIndex + 2, EndIndex + 3, EndIndex + 1);
                    CreateTriangle(Slice, EndIndex + 2, EndIndex + 1, EndIndex);
                    return Slice;
                }

                /// <summary>
                /// Moves the wedge 4 units outward along its middle angle, leaving gaps between
                /// slices. A slice starting at 0 and covering 0.25 has its middle at 0.125 turn
                /// (45°), which gives an offset of about (2.83, 2.83).
                /// </summary>
                private static Transform3D GetOffsetTransform(double Percent, double CurrentAngle)
                {
                    int Radius = 4;
                    Point OffsetCoords = new Point(Radius * Math.Cos((CurrentAngle + Percent / 2) * 2 * Math.PI), Radius * Math.Sin((CurrentAngle + Percent / 2) * 2 * Math.PI));
                    return new TranslateTransform3D(OffsetCoords.X, OffsetCoords.Y, 0.0);
                }
                /// <summary>
                /// A zero-value item still gets a visual, with an empty mesh, so that
                /// UpdateDataDisplay can later give it geometry in place.
                /// </summary>
                private static ModelVisual3D CreateSlice(double Percent, double CurrentAngle, Brush ColorBrush, bool CreateEmptySlice)
                {
                    ModelVisual3D slice = new ModelVisual3D();
                    GeometryModel3D model = new GeometryModel3D();
                    model.Material = new DiffuseMaterial(ColorBrush);
                    model.Geometry = CreateEmptySlice ? (Geometry3D)(new MeshGeometry3D()) : CreateSliceMesh(Percent, CurrentAngle);
                    slice.Content = model;
                    slice.Transform = GetOffsetTransform(Percent, CurrentAngle);
                    return slice;
                }

                /// <summary>
                /// Converts counts to fractions of the pie total: a value of 300 at offset 600 out
                /// of 1000 gives 0.3 and 0.6.
                /// </summary>
                private static void ComputeDoubleVals(ulong DataValue, ulong TotalPieSize, ulong CurrentPieOffset,
                    out double PiePercent, out double PieOffset)
                {
                    PiePercent = DataValue;
                    PieOffset = CurrentPieOffset;
                    PiePercent /= TotalPieSize;
                    PieOffset /= TotalPieSize;
                }

                private static ModelVisual3D CreateValueSlice(ulong DataValue, ulong TotalPieSize, ulong CurrentPieOffset, Brush ColorBrush)
                {
                    double PiePercent = DataValue;
                    double PieOffset = CurrentPieOffset;
                    ComputeDoubleVals(DataValue, TotalPieSize, CurrentPieOffset, out PiePercent, out PieOffset);
                    return CreateSlice(PiePercent, PieOffset, ColorBrush, DataValue == 0);
                }

                /// <summary>
                /// The text and size blocks are created only if their strings are non-empty at this
                /// point. The swatch also needs a brush, a text block and a known type, while the
                /// wedge needs only a brush. Parts not created here are never added later, so an
                /// item whose label starts empty stays without that block.
                /// </summary>
                public PieSliceElement(IPieSliceData DataElement, ulong TotalPieSize, ulong CurrentPieOffset, int DataIndex)
                {

                    if (!String.IsNullOrEmpty(DataElement.LabelText))
                    {
                        m_LegendTextBlock = new TextBlock();
                        m_LegendTextBlock.HorizontalAlignment = HorizontalAlignment.Left;
                        m_LegendTextBlock.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        m_LegendTextBlock.Style = DataElement.LabelTextStyle;
                    }
                    if (!String.IsNullOrEmpty(DataElement.LabelSizeText))
                    {
                        m_LegendSizeTextBlock = new TextBlock();
                        m_LegendSizeTextBlock.HorizontalAlignment = HorizontalAlignment.Center;
                        m_LegendSizeTextBlock.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        m_LegendSizeTextBlock.Margin = new Thickness(20, 0, 0, 0);
                        m_LegendSizeTextBlock.Style = DataElement.LabelSizeTextStyle;
                    }

                    if (!object.ReferenceEquals(null, DataElement.DataColorBrush))
                    {
                        if (!object.ReferenceEquals(null, m_LegendTextBlock) &&
                            !DataElement.IsUnknownType)
                        {
                            m_LegendColorBlock = new Rectangle();
                            m_LegendColorBlock.Stroke = Brushes.Black;
                            m_LegendColorBlock.Fill = DataElement.DataColorBrush;
                            m_LegendColorBlock.Height = 10;
                            m_LegendColorBlock.Width = 12;
                            m_LegendColorBlock.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                            m_LegendColorBlock.HorizontalAlignment = HorizontalAlignment.Center;
                            m_LegendColorBlock.Margin = new Thickness(0, 4, 8, 4);
                        }

                        m_Visual = CreateValueSlice(DataElement.DataValue, TotalPieSize, CurrentPieOffset,
                            DataElement.DataColorBrush);
                    }
                    UpdateText(DataElement.LabelText, DataElement.LabelSizeText, DataIndex);
                }

                /// <summary>
                /// -1 means no row has been assigned yet, so the first UpdateDataIndex with row 0
                /// still positions the legend parts.
                /// </summary>
                private int m_GridRow = -1;
                /// <summary>
                /// Places the legend parts in row NewIndexValue: swatch in column 0, text in column
                /// 1, size in column 2. Calls with an unchanged row do nothing.
                /// </summary>
                private void UpdateDataIndex(int NewIndexValue)
                {
                    if (NewIndexValue == m_GridRow)
                    {
                        return;
                    }
                    m_GridRow = NewIndexValue;
                    if (!object.ReferenceEquals(null, m_LegendTextBlock))
                    {
                        Grid.SetRow(m_LegendTextBlock, m_GridRow);
                        Grid.SetColumn(m_LegendTextBlock, 1);
                    }
                    if (!object.ReferenceEquals(null, m_LegendSizeTextBlock))
                    {
                        Grid.SetRow(m_LegendSizeTextBlock, m_GridRow);
                        Grid.SetColumn(m_LegendSizeTextBlock, 2);
                    }
                    if (!object.ReferenceEquals(null, m_LegendColorBlock))
                    {
                        Grid.SetRow(m_LegendColorBlock, m_GridRow);
                        Grid.SetColumn(m_LegendColorBlock, 0);
                    }
                }

                /// <summary>
                /// Method to update slice background colors, and changes the data range
                /// without having to update location in display grid
                /// </summary>
                public void UpdateDataDisplay(ulong DataValue, ulong TotalPieSize, ulong CurrentPieOffset, int DataIndex)
                {
                    // Replaces only the geometry and transform on the existing visual, so it stays
                    // in the viewport without being removed and re-added. A zero value gets an
                    // empty mesh and disappears from the pie.
                    if (!object.ReferenceEquals(null, m_Visual))
                    {
                        double PiePercent = DataValue;
                        double PieOffset = CurrentPieOffset;
                        ComputeDoubleVals(DataValue, TotalPieSize, CurrentPieOffset, out PiePercent, out PieOffset);

                        ((GeometryModel3D)m_Visual.Content).Geometry = (Geometry3D)((DataValue == 0) ? new MeshGeometry3D() : CreateSliceMesh(PiePercent, PieOffset));
                        m_Visual.Transform = GetOffsetTransform(PiePercent, PieOffset);
                    }
                    UpdateDataIndex(DataIndex);
                }

                /// <summary>
                /// Method to update legend text, and location in display grid
                /// </summary>
                public void UpdateText(string NewText, string NewSizeText, int DataIndex)
                {
                    if (!object.ReferenceEquals(null, m_LegendTextBlock))
                    {
                        m_LegendTextBlock.Text = NewText;
                    }
                    if (!object.ReferenceEquals(null, m_LegendSizeTextBlock))
                    {
                        m_LegendSizeTextBlock.Text = NewSizeText;
                    }
                    // The row is set only if at least one text block exists; a swatch never exists
                    // without the text block, because the constructor requires it.
                    if (!object.ReferenceEquals(null, m_LegendTextBlock) ||
                        !object.ReferenceEquals(null, m_LegendSizeTextBlock))
                    {
                        UpdateDataIndex(DataIndex);
                    }
                }
                public Rectangle LegendColorBlock
                {
                    get { return m_LegendColorBlock; }
                }
                public int LegendIndex
                {
                    get { return m_GridRow; }
                }
                public TextBlock LegendTextBlock
                {
                    get { return m_LegendTextBlock; }
                }
                public TextBlock LegendSizeTextBlock
                {
                    get { return m_LegendSizeTextBlock; }
                }
                public ModelVisual3D VisualElement
                {
                    get { return m_Visual; }
                }
            }

            /// <summary>
            /// The collection being drawn; its CollectionChanged stays subscribed for as long as it
            /// is the source.
            /// </summary>
            private ObservableCollection<IPieSliceData> m_CurrentData;
            /// <summary>
            /// Maps each item object to its element. If the same object appears twice in the
            /// collection, it shares one element, which ends up at the later row and offset.
            /// </summary>
            private Dictionary<IPieSliceData, PieSliceElement> m_DataElements;
            /// <summary>
            /// Sum of all item values from the last layout pass, used as the denominator for every
            /// wedge.
            /// </summary>
            private ulong m_DataTotal;
            private Border m_LegendBorder;
            private Grid m_DisplayGrid;
            private Viewport3D m_Viewport;
            /// <summary>
            /// Set between BeginUpdate and EndUpdate; the three pending flags record which kinds of
            /// work were deferred.
            /// </summary>
            public bool m_UpdatesSuspended;
            public bool m_DataUpdatesPending;
            public bool m_LabelUpdatesPending;
            private bool m_CollectionResetPending;

            /// <summary>
            /// Raised after every full or value-only layout pass.
            /// </summary>
            public event EventHandler ChartRendered;

            private void OnChartRendered()
            {
                EventHandler lcl = ChartRendered;
                if (object.ReferenceEquals(null, lcl))
                {
                    return;
                }
                lcl(this, new EventArgs());
            }

            /// <summary>
            /// Removes the wedges from the viewport but leaves m_DataElements and the subscriptions
            /// for DataSourceReset to clear.
            /// </summary>
            private void DeleteSlices()
            {
                if (object.ReferenceEquals(null, m_DataElements))
                {
                    return;
                }
                foreach (PieSliceElement curEnum in m_DataElements.Values)
                {
                    if (!object.ReferenceEquals(null, curEnum.VisualElement))
                    {
                        m_Viewport.Children.Remove(curEnum.VisualElement);
                    }
                }
            }
            /// <summary>
            /// Clears all legend rows and controls; the three column definitions created by the
            /// constructor remain.
            /// </summary>
            private void DeleteLegendItems()
            {
                if (object.ReferenceEquals(null, m_DataElements))
                {
                    return;
                }
                if (!object.ReferenceEquals(null, m_DisplayGrid))
                {
                    m_DisplayGrid.Children.Clear();
                    m_DisplayGrid.RowDefinitions.Clear();
                }
            }

            /// <summary>
            /// Refreshes legend text only, using each item's position in the collection as its row;
            /// items without an element are skipped.
            /// </summary>
            private void UpdateLabels()
            {
                for (int lcv = 0; lcv < m_CurrentData.Count; lcv++)
                {
                    IPieSliceData DataObj = m_CurrentData[lcv];
                    if (m_DataElements.ContainsKey(DataObj))
                    {
                        PieSliceElement DataSlice = m_DataElements[DataObj];
                        DataSlice.UpdateText(DataObj.LabelText, DataObj.LabelSizeText, lcv);
                    }
                }
            }

            /// <summary>
            /// Full layout pass. The total is summed first so each wedge's fraction is known. Items
            /// are then walked in collection order with a running offset, so each wedge starts
            /// where the previous one ended: values 300, 600 and 100 give fractions 0.3, 0.6 and
            /// 0.1, starting at 0, 0.3 and 0.9. Items without an element get one, together with its
            /// visual, a new auto-height legend row and event subscriptions.
            /// </summary>
            private void UpdateSlices()
            {
                ulong CurPieOffset = 0;
                m_DataTotal = 0;
                foreach (IPieSliceData ipie in m_CurrentData)
                {
                    m_DataTotal += ipie.DataValue;
                }
                for (int lcv = 0; lcv < m_CurrentData.Count; lcv++)
                {
                    IPieSliceData DataObj = m_CurrentData[lcv];
                    if (m_DataElements.ContainsKey(DataObj))
                    {
                        PieSliceElement DataSlice = m_DataElements[DataObj];
                        if (!object.ReferenceEquals(null, DataSlice.VisualElement))
                        {
                            DataSlice.UpdateDataDisplay(DataObj.DataValue, m_DataTotal, CurPieOffset, lcv);
                        }
                        DataSlice.UpdateText(DataObj.LabelText, DataObj.LabelSizeText, lcv);
                    }
                    else
                    {
                        PieSliceElement DataSlice = new PieSliceElement(DataObj, m_DataTotal, CurPieOffset, lcv);
                        if (!object.ReferenceEquals(null, DataSlice.VisualElement))
                        {
                            m_Viewport.Children.Add(DataSlice.VisualElement);
                        }
                        if (!object.ReferenceEquals(null, m_DisplayGrid))
                        {
                            // One row definition is added per new element, which keeps the rows in
                            // step with collection positions after a reset.
                            RowDefinition RowDef = new RowDefinition();
                            RowDef.Height = new GridLength(0.0, GridUnitType.Auto);
                            m_DisplayGrid.RowDefinitions.Add(RowDef);
                            if (!object.ReferenceEquals(null, DataSlice.LegendTextBlock))
                            {
                                m_DisplayGrid.Children.Add(DataSlice.LegendTextBlock);
                            }
                            if (!object.ReferenceEquals(null, DataSlice.LegendSizeTextBlock))
                            {
                                m_DisplayGrid.Children.Add(DataSlice.LegendSizeTextBlock);
                            }
                            if (!object.ReferenceEquals(null, DataSlice.LegendColorBlock))
                            {
                                m_DisplayGrid.Children.Add(DataSlice.LegendColorBlock);
                            }
                        }
                        m_DataElements.Add(DataObj, DataSlice);
                        DataObj.DataValueChanged += new EventHandler(DataObj_DataValueChanged);
                        DataObj.LabelChanged += new EventHandler(DataObj_LabelChanged);
                    }
                    // The offset advances for every item; zero values add nothing, so the next
                    // wedge starts at the same point.
                    CurPieOffset += DataObj.DataValue;
                }
                OnChartRendered();
            }

            /// <summary>
            /// Same layout as UpdateSlices, but it only reshapes existing wedges. It creates
            /// nothing and leaves legend text alone, which is enough when only values have changed.
            /// </summary>
            private void UpdateSliceValues()
            {
                ulong CurPieOffset = 0;
                m_DataTotal = 0;
                foreach (IPieSliceData ipie in m_CurrentData)
                {
                    m_DataTotal += ipie.DataValue;
                }
                for (int lcv = 0; lcv < m_CurrentData.Count; lcv++)
                {
                    IPieSliceData DataObj = m_CurrentData[lcv];
                    if (m_DataElements.ContainsKey(DataObj))
                    {
                        PieSliceElement DataSlice = m_DataElements[DataObj];
                        if (!object.ReferenceEquals(null, DataSlice.VisualElement))
                        {
                            DataSlice.UpdateDataDisplay(DataObj.DataValue, m_DataTotal, CurPieOffset, lcv);
                        }
                    }
                    CurPieOffset += DataObj.DataValue;
                }
                OnChartRendered();
            }

            private void DataObj_LabelChanged(object sender, EventArgs e)
            {
                // Senders that are not IPieSliceData, or that have no element, are ignored.
                IPieSliceData DataObj = sender as IPieSliceData;
                if (object.ReferenceEquals(null, DataObj))
                {
                    return;
                }
                PieSliceElement DataSlice = m_DataElements.ContainsKey(DataObj) ? m_DataElements[DataObj] : null;
                if (object.ReferenceEquals(null, DataSlice))
                {
                    return;
                }
                if (m_UpdatesSuspended)
                {
                    m_LabelUpdatesPending = true;
                    return;
                }
                // The element keeps its current row.
                DataSlice.UpdateText(DataObj.LabelText, DataObj.LabelSizeText, DataSlice.LegendIndex);
            }

            private void DataObj_DataValueChanged(object sender, EventArgs e)
            {
                IPieSliceData DataObj = sender as IPieSliceData;
                if (object.ReferenceEquals(null, DataObj))
                {
                    return;
                }
                PieSliceElement DataSlice = m_DataElements.ContainsKey(DataObj) ? m_DataElements[DataObj] : null;
                if (object.ReferenceEquals(null, DataSlice))
                {
                    return;
                }
                if (m_UpdatesSuspended)
                {
                    m_DataUpdatesPending = true;
                    return;
                }
                // One value change alters the total and every later offset, so all wedges are
                // recomputed, not only the sender's.
                UpdateSliceValues();
            }

            /// <summary>
            /// Without a legend border, m_DisplayGrid stays null and every legend step is skipped,
            /// so only wedges are drawn.
            /// </summary>
            public PieChartDisplay(Viewport3D Viewport)
            {
                m_Viewport = Viewport;
            }

            /// <summary>
            /// Replaces the border's child with a grid of three auto-width columns: swatch, name
            /// text and size text.
            /// </summary>
            public PieChartDisplay(Viewport3D Viewport, Border LegendBorder)
            {
                m_Viewport = Viewport;
                m_LegendBorder = LegendBorder;
                m_DisplayGrid = new Grid();
                m_LegendBorder.Child = m_DisplayGrid;
                // create columns to contain display values
                ColumnDefinition LegendColor = new ColumnDefinition();
                LegendColor.Width = new GridLength(0, GridUnitType.Auto);
                m_DisplayGrid.ColumnDefinitions.Add(LegendColor);
                ColumnDefinition LegendText = new ColumnDefinition();
                LegendText.Width = new GridLength(0, GridUnitType.Auto);
                m_DisplayGrid.ColumnDefinitions.Add(LegendText);
                ColumnDefinition LegendSizeText = new ColumnDefinition();
                LegendSizeText.Width = new GridLength(0, GridUnitType.Auto);
                m_DisplayGrid.ColumnDefinitions.Add(LegendSizeText);
                m_DisplayGrid.Margin = new Thickness(8, 4, 8, 4);
            }

            /// <summary>
            /// Tears down everything tied to the old source before switching: wedges, legend rows,
            /// item subscriptions and the collection subscription. Removing a freshly created
            /// delegate works because delegates compare equal by target and method. A null
            /// NewDataList leaves an empty chart with no subscriptions.
            /// </summary>
            private void DataSourceReset(ObservableCollection<IPieSliceData> NewDataList)
            {
                if (!object.ReferenceEquals(null, m_DataElements))
                {
                    DeleteSlices();
                    DeleteLegendItems();
                    foreach (IPieSliceData OldDataObj in m_DataElements.Keys)
                    {
                        OldDataObj.DataValueChanged -= new EventHandler(DataObj_DataValueChanged);
                        OldDataObj.LabelChanged -= new EventHandler(DataObj_LabelChanged);
                    }
                    m_DataElements.Clear();
                }
                if (!object.ReferenceEquals(null, m_CurrentData))
                {
                    m_CurrentData.CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(CurrentData_CollectionChanged);
                }
                m_CurrentData = NewDataList;
                m_DataElements = new Dictionary<IPieSliceData, PieSliceElement>();
                if (!object.ReferenceEquals(null, m_CurrentData))
                {
                    m_CurrentData.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(CurrentData_CollectionChanged);
                    UpdateSlices();
                }
            }

            /// <summary>
            /// Any add, remove, move or replace rebuilds the whole chart from the current
            /// collection. While updates are suspended, it only marks all three kinds of work as
            /// pending.
            /// </summary>
            private void CurrentData_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            {
                if (m_UpdatesSuspended)
                {
                    m_DataUpdatesPending = m_LabelUpdatesPending = m_CollectionResetPending = true;
                    return;
                }
                DataSourceReset(m_CurrentData);
            }

            public void BeginUpdate()
            {
                m_UpdatesSuspended = true;
            }

            /// <summary>
            /// Order matters here. A pending reset rebuilds everything and clears the other flags,
            /// because its UpdateSlices already covers values and text. Otherwise a pending value
            /// update runs UpdateSlices, which also rewrites text, and then any pending label
            /// refresh runs. Calls do not nest: one EndUpdate resumes updates however many
            /// BeginUpdate calls came before it.
            /// </summary>
            public void EndUpdate()
            {
                m_UpdatesSuspended = false;
                if (m_CollectionResetPending)
                {
                    m_CollectionResetPending = m_DataUpdatesPending = m_LabelUpdatesPending = false;
                    DataSourceReset(m_CurrentData);
                }
                if (m_DataUpdatesPending)
                {
                    UpdateSlices();
                    m_DataUpdatesPending = false;
                }
                if (m_LabelUpdatesPending)
                {
                    UpdateLabels();
                    m_LabelUpdatesPending = false;
                }
            }

            public ObservableCollection<IPieSliceData> DataSource
            {
                get { return m_CurrentData; }
                set
                {
                    // Assigning the collection that is already set does nothing. Assigning null
                    // clears the chart.
                    if (object.ReferenceEquals(value, m_CurrentData))
                    {
                        return;
                    }
                    DataSourceReset(value);
                }
            }
        }
    }
}
