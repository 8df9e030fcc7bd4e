using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace com.belrenex.diskspectra
{
	/// <summary>
	/// A manager class for binding an observable collection to display
	/// a legend and pie chart.
	/// </summary>
	class PieChartDisplay
	{
		/// <summary>
		/// Simple data structure containing pie slice display and state info.
		/// </summary>
		private class PieSliceElement
		{
			/// <summary>
			/// Null when the data element has no colour brush; callers check for null before adding
			/// it to the viewport or updating it.
			/// </summary>
			private ModelVisual3D m_Visual;
			private Rectangle m_LegendColorBlock;
			private TextBlock m_LegendTextBlock;
			/// <summary>
			/// Starts at -1 so the first UpdateDataIndex call always differs and places the legend
			/// elements in the grid, even for row 0.
			/// </summary>
			private int m_GridRow = (-1);

			/// <summary>
			/// Get the 2d display element for this pie slice's legend color
			/// </summary>
			public Rectangle LegendColorBlock
			{
				get
				{
					return m_LegendColorBlock;
				}
			} // public Rectangle LegendColorBlock

			/// <summary>
			/// Get the legend index of the current pie slice.
			/// </summary>
			public int LegendIndex
			{
				get
				{
					return m_GridRow;
				}
			} // public int LegendIndex

			/// <summary>
			/// Get the 2d display element for this pie slice's legend item.
			/// </summary>
			public TextBlock LegendTextBlock
			{
				get
				{
					return m_LegendTextBlock;
				}
			} // public TextBlock LegendTextBlock

			/// <summary>
			/// Return the 3d display element for this pie slice.
			/// </summary>
			public ModelVisual3D VisualElement
			{
				get
				{
					return m_Visual;
				}
			} // public ModelVisual3D VisualElement

			/// <summary>
			/// Appends three vertex indices as one triangle. The winding order of the indices
			/// decides which side of the triangle faces the camera.
			/// </summary>
			private static void CreateTriangle(MeshGeometry3D Mesh, int Index0, int Index1, int Index2)
			{
				Mesh.TriangleIndices.Add(Index0);
				Mesh.TriangleIndices.Add(Index1);
				Mesh.TriangleIndices.Add(Index2);
			}

			/// <summary>
			/// Create a mesh for displaying a pie slice with the specified translation transform
			/// </summary>
			/// <param name="Percent"></param>
			/// <param name="CurrentAngle"></param>
			/// <returns></returns>
			private static MeshGeometry3D CreateSliceMesh(double Percent, double CurrentAngle)
			{
				// thickness of the pie
				int Thickness = 3;
				// radius of the outer edge
				double XRadius = 50;
				// Pretend that 400 vertices is a circle, it doesn't really matter
				int ArcGranularity = 400;
				// Number of triangles
				int ArcCount = Convert.ToInt32(Percent * ArcGranularity) + 1;
				// Number of vertices
				int OuterArcVertices = ArcCount + 1;
				// The inner (rim) strip keeps a top and a bottom copy of every arc point, so it
				// needs ArcCount * 2 vertices.
				int InnerArcVertices = ArcCount * 2;
				// Two origin points plus two arc end points for each flat side wall.
				int ArcStartVertices = 4;
				// + 1 for the origin
				int TotalVertices = OuterArcVertices * 2 + InnerArcVertices + ArcStartVertices * 2;
				// Create all of the vertices that make up the mesh
				Point3D[] Vertices = new Point3D[TotalVertices];
				// -- Generate vertices --
				double Step = 1;
				int OuterArcStart = 0;
				int OuterArcEnd = OuterArcVertices;
				// The layout is outer top fan, then outer bottom fan, then rim strip, then start
				// wall, then end wall. Each fan has its own origin vertex at index 0 of its block.
				int InnerArcStart = OuterArcEnd + OuterArcVertices;
				int ArcStart = InnerArcStart + InnerArcVertices;
				int SideArcStart = ArcStart + ArcStartVertices;

				// Step is 1/400 of a full turn, so the angle advances in the same 0-1 fraction
				// units as Percent and CurrentAngle.
				Step /= ArcGranularity; // 400
				MeshGeometry3D Mesh = new MeshGeometry3D();
				// Create all of the vertices that make up the Mesh
				// -- Generate vertices --
				// Generate the two arc edges
				for (int vertex = 0; vertex < ArcCount; vertex++)
				{
					// Get a vertex in angle increments from 0-1 (multiple of PI )
					Vector Vertex = new Vector(XRadius * Math.Cos(CurrentAngle * 2 * Math.PI), XRadius * Math.Sin(CurrentAngle * 2 * Math.PI));
					// Point in a circle calculation

					CurrentAngle += Step;

					// Outer edge top
					Vertices[vertex + OuterArcStart + 1] = new Point3D(Vertex.X, Vertex.Y, 0);
					// Outer edge bottom
					Vertices[vertex + OuterArcEnd + 1] = new Point3D(Vertex.X, Vertex.Y, -Thickness);

					// Inner edge top
					Vertices[vertex + InnerArcStart] = new Point3D(Vertex.X, Vertex.Y, 0);
					// Inner edge bottom
					Vertices[vertex + InnerArcStart + ArcCount] = new Point3D(Vertex.X, Vertex.Y, -Thickness);
				}

				// Origin
				Vertices[OuterArcStart] = new Point3D(0, 0, 0);
				// Fan origins are written after the loop, which fills only indices 1..ArcCount of
				// each fan block.
				Vertices[OuterArcEnd] = new Point3D(0, 0, -Thickness);

				Vertices[ArcStart] = new Point3D(0, 0, 0);
				Vertices[ArcStart + 1] = new Point3D(0, 0, -Thickness);

				Vertices[SideArcStart] = new Point3D(0, 0, 0);
				Vertices[SideArcStart + 1] = new Point3D(0, 0, -Thickness);

				// Copies the first arc point so the start wall has its own vertices and is not
				// joined to the top or bottom faces.
				Vertices[ArcStart + 2] = new Point3D(Vertices[OuterArcStart + 1].X, Vertices[OuterArcStart + 1].Y, Vertices[OuterArcStart + 1].Z);
				Vertices[ArcStart + 3] = new Point3D(Vertices[OuterArcEnd + 1].X, Vertices[OuterArcEnd + 1].Y, Vertices[OuterArcEnd + 1].Z);

				// Index ArcCount is the last point written by the loop, which is where the slice
				// ends.
				Vertices[SideArcStart + 2] = new Point3D(Vertices[OuterArcStart + ArcCount].X, Vertices[OuterArcStart + ArcCount].Y, Vertices[OuterArcStart + ArcCount].Z);
				Vertices[SideArcStart + 3] = new Point3D(Vertices[OuterArcEnd + ArcCount].X, Vertices[OuterArcEnd + ArcCount].Y, Vertices[OuterArcEnd + ArcCount].Z);


				foreach (Point3D vertex in Vertices)
				{
					Mesh.Positions.Add(vertex);
				}

				// Top outer edge arc
				for (int triangleCount = 0; triangleCount < ArcCount - 1; triangleCount++)
				{
					CreateTriangle(Mesh, OuterArcStart, OuterArcStart + triangleCount + 1, OuterArcStart + triangleCount + 2);
				}
				// Bottom outer edge arc
				for (int triangleCount = 0; triangleCount < ArcCount - 1; triangleCount++)
				{
					CreateTriangle(Mesh, OuterArcEnd, OuterArcEnd + triangleCount + 1, OuterArcEnd + triangleCount + 2);
				}
				// Origin wedges
				CreateTriangle(Mesh, ArcStart, ArcStart + 1, ArcStart + 2);
				// Start wall, a quad from the centre axis to the first arc edge. Its winding is
				// opposite to the end wall so both walls face outward.
				CreateTriangle(Mesh, ArcStart + 1, ArcStart + 3, ArcStart + 2);

				// Inner edges
				for (int TriangleCount = 0; TriangleCount < ArcCount - 1; TriangleCount++)
				{
					// Two triangles join each top and bottom rim pair into one quad of the outer
					// wall.
					CreateTriangle(Mesh, TriangleCount + InnerArcStart, TriangleCount + InnerArcStart + ArcCount, TriangleCount + InnerArcStart + 1);
					CreateTriangle(Mesh, TriangleCount + InnerArcStart + ArcCount, TriangleCount + InnerArcStart + ArcCount + 1, TriangleCount + InnerArcStart + 1);
				}

				// Origin wedge
				CreateTriangle(Mesh, SideArcStart + 2, SideArcStart + 3, SideArcStart + 1);
				// End wall. The vertex order is reversed relative to the start wall because it
				// faces the other way.
				CreateTriangle(Mesh, SideArcStart + 2, SideArcStart + 1, SideArcStart);

				return Mesh;
			} // private static MeshGeometry3D CreateSliceMesh()

			/// <summary>
			/// Return a transformation object for moving the slice to it's location in the pie.
			/// </summary>
			/// <param name="Percent">The proportional size of the pie slice.</param>
			/// <param name="CurrentAngle">The pie offset value</param>
			/// <returns>The transform object for the pie slices visual3d element.</returns>
			private static Transform3D GetOffsetTransform(double Percent, double CurrentAngle)
			{
				// Moves each slice 2 units outward along its mid-angle so the slices show small
				// gaps, like an exploded pie.
				double XRadius = 2;
				// Get a vertex in angle increments from 0-1 (multiple of PI)
				Vector Vertex = new Vector(XRadius * Math.Cos((CurrentAngle + (Percent / 2)) * 2 * Math.PI), XRadius * Math.Sin((CurrentAngle + (Percent / 2)) * 2 * Math.PI));	// Point in a circle calculation

				return new TranslateTransform3D(Vertex.X, Vertex.Y, 0);
			} // private static Transform3D GetOffsetTransform(double Percent, double CurrentAngle)

			/// <summary>
			/// Create a visual3d element that represents a pie slice with the specified percentage 
			/// size and starting angle offset.
			/// </summary>
			/// <param name="Percent">The float that determines the size of the pie slice in relation 
			/// to the pie (Ie. .3 is thirty percent of a 360 degree pie circle, or 108 degrees).</param>
			/// <param name="CurrentAngle">A float that determines the starting rotational angle for 
			/// the pie slice (Ie. 108 would be the angle value for a pie slice (with a percentage of 
			/// .25, or 90 degrees) beginning at the 3 o'clock position on the pie circle and ending 
			/// at the 6 o'clock position).</param>
			/// <param name="ColorBrush">The brush</param>
			/// <returns>A visual element that displays the specified pie slice in a 3d perspective.</returns>
			private static ModelVisual3D CreateSlice(double Percent, double CurrentAngle, Brush ColorBrush)
			{
				ModelVisual3D Visual = new ModelVisual3D();
				GeometryModel3D Model = new GeometryModel3D();

				Model.Material = new DiffuseMaterial(ColorBrush);
				Model.Geometry = CreateSliceMesh(Percent, CurrentAngle);

				Visual.Content = Model;
				// The geometry and the offset are built from the same Percent and angle, so the
				// shift points through the middle of the slice.
				Visual.Transform = GetOffsetTransform(Percent, CurrentAngle);

				return Visual;
			} // private static ModelVisual3D CreateSlice(double Percent, double CurrentAngle, Brush ColorBrush)

			/// <summary>
			/// Turns byte counts into 0-1 fractions of the total. With a TotalPieSize of 0 both
			/// fractions are 0.
			/// </summary>
			private static void ComputeDoubleVals(ulong DataValue, ulong TotalPieSize, ulong CurrentPieOffset, out double PiePercent, out double PieOffset)
			{
				PiePercent = (double)DataValue;
				PieOffset = (double)CurrentPieOffset;

                PiePercent = (0 == TotalPieSize) ? 0 : PiePercent / (double)TotalPieSize;
				PieOffset = (0 == TotalPieSize) ? 0 : PieOffset / (double)TotalPieSize;
			} // private static void ComputeDoubleVals(ulong DataValue, out double PiePercent, out double PieOffset)

			/// <summary>
			/// Create a visual element representing the pie slice with the specified value size and 
			/// pie offset.
			/// </summary>
			/// <param name="DataValue">The pie slice data value to use for the slice size.</param>
			/// <param name="TotalPieSize">The total number of bytes displayed as the pie circle.</param>
			/// <param name="CurrentPieOffset">The offset of the current pie slice.</param>
			/// <param name="ColorBrush">The color brush to use for drawing the slice.  This should be 
			/// the same color brush as displayed for the slice's legend entry.</param>
			/// <returns>A visual element that displays the specified pie slice in a 3d perspective.</returns>
			private static ModelVisual3D CreateValueSlice(ulong DataValue, ulong TotalPieSize, ulong CurrentPieOffset, Brush ColorBrush)
			{
				// These initial values are overwritten by the out parameters below.
				double PiePercent = DataValue;
				double	PieOffset = CurrentPieOffset;

				ComputeDoubleVals(DataValue, TotalPieSize, CurrentPieOffset, out PiePercent, out PieOffset);
                
				return CreateSlice(PiePercent, PieOffset, ColorBrush);
			} // private static ModelVisual3D CreatePieSlice(ulong DataValue, ulong TotalPieSize, ulong CurrentPieOffset, Brush ColorBrush)

			/// <summary>
			/// Constructor specifying information for the current pie slice.
			/// Create a new pie slice element with the specified chart data and initial state information.  Since 
			/// the legend is built using a grid layout, the current legend index is also specified.
			/// </summary>
			/// <param name="DataElement">An IPieSliceData instance representing the current data chart slice.  
			/// This object is typically registered as reflecting the data segment size and text display for the 
			/// underlying file system folder item.</param>
			/// <param name="TotalPieSize">The integer value representing the total size of the pie chart given the 
			/// displayed data segment values.</param>
			/// <param name="CurrentPieOffset">The current starting value of the pie chart slice used to determine 
			/// the current angle offset for displaying the chart slice.</param>
			/// <param name="DataIndex">The index value for the chart legend entry for this pie slice's data display.</param>
			public PieSliceElement(IPieSliceData DataElement, ulong TotalPieSize, ulong CurrentPieOffset, int DataIndex)
			{
				m_LegendTextBlock = new TextBlock();
				m_LegendTextBlock.HorizontalAlignment = HorizontalAlignment.Left;
				m_LegendTextBlock.VerticalAlignment = VerticalAlignment.Center;
				m_LegendTextBlock.Style = DataElement.LabelTextStyle;

				// Data without a brush gets only a legend text row; no colour block and no 3D
				// slice are created.
				if (null != DataElement.DataColorBrush)
				{
					m_LegendColorBlock = new Rectangle();
					m_LegendColorBlock.Stroke = Brushes.Black;
					m_LegendColorBlock.Fill = DataElement.DataColorBrush;
					m_LegendColorBlock.Height = 10;
					m_LegendColorBlock.Width = 12;
					m_LegendColorBlock.VerticalAlignment = VerticalAlignment.Center;
					m_LegendColorBlock.HorizontalAlignment = HorizontalAlignment.Center;
					m_LegendColorBlock.Margin = new Thickness(0, 4, 8, 4);

					m_Visual = CreateValueSlice(DataElement.DataValue, TotalPieSize, CurrentPieOffset, DataElement.DataColorBrush);
				} // if (null != DataElement.DataColorBrush)

				// Sets the text and also places the elements in grid row DataIndex, because
				// m_GridRow is still -1 here.
				UpdateText(DataElement.LabelText, DataIndex);
			} // public PieSliceElement(IPieSliceData DataElement, ulong TotalPieSize, ulong CurrentPieOffset, int DataIndex)

			/// <summary>
			/// This is the private implementation of update index to that duplicated layout calculations are 
			/// avoided.  Instead this layout block is restricted to being called from functions that have 
			/// already updated legend text blocks.
			/// </summary>
			/// <param name="NewIndexValue">The new legend index value</param>
			private void UpdateDataIndex(int NewIndexValue)
			{
				// Skipping an unchanged row avoids needless grid layout work.
				if (NewIndexValue == m_GridRow)
					return;

				m_GridRow = NewIndexValue;

				// Update the display grid layout
				Grid.SetRow(m_LegendTextBlock, m_GridRow);
				// Column 0 holds the colour block and column 1 holds the text, matching the two
				// Auto columns set up in the constructor.
				Grid.SetColumn(m_LegendTextBlock, 1);

				if (null != m_LegendColorBlock)
				{
					Grid.SetRow(m_LegendColorBlock, m_GridRow);
					Grid.SetColumn(m_LegendColorBlock, 0);
				} // if (null != m_LegendColorBlock)
			} // private void UpdateDataIndex(int NewIndexValue)

			/// <summary>
			/// Update the display information for this pie slice element.  Since this is a display element
			/// that also reflects its position in the pie chart legend, updates are required to the current 
			/// pie slice as well as the other legend elements.
			/// </summary>
			/// <param name="DataValue">The new data value to be displayed for the pie slice.</param>
			/// <param name="TotalPieSize">The total pie chart data value.</param>
			/// <param name="CurrentPieOffset">The current pie chart offset.</param>
			/// <param name="DataIndex">The current legend index.</param>
			public void UpdateDataDisplay(ulong DataValue, ulong TotalPieSize, ulong CurrentPieOffset, int DataIndex)
			{
				if (null != m_Visual)
				{
					double	PiePercent = DataValue;
					double PieOffset = CurrentPieOffset;

					ComputeDoubleVals(DataValue, TotalPieSize, CurrentPieOffset, out PiePercent, out PieOffset);

					// Update Data Value
					((GeometryModel3D)(m_Visual.Content)).Geometry = CreateSliceMesh(PiePercent, PieOffset);
					// Move the slice
					this.m_Visual.Transform = GetOffsetTransform(PiePercent, PieOffset);
				} // if (null != m_Visual)

				// Moves the legend row too, since an earlier item growing or shrinking does not
				// change its index but insertions may have.
				UpdateDataIndex(DataIndex);
			} // public UpdateDataDisplay(ulong DataValue, ulong TotalPieSize, ulong CurrentPieOffset, int DataIndex)

			/// <summary>
			/// Also updates the grid row, so callers pass the current index even when only the
			/// label changed.
			/// </summary>
			public void UpdateText(string NewText, int DataIndex)
			{
				m_LegendTextBlock.Text = NewText;
				UpdateDataIndex(DataIndex);
			} // public void UpdateText(string Text, int DataIndex)
		} // private class PieSliceElement

		/// <summary>
		/// The current collection of data objects.
		/// </summary>
		private ObservableCollection<IPieSliceData> m_CurrentData = null;
		/// <summary>
		/// The current pie slice element map to avoid regenerating elements if 
		/// the mapped value has not changed.
		/// </summary>
		private Dictionary<IPieSliceData, PieSliceElement> m_DataElements = null;
		/// <summary>
		/// The current total number of items for reflecting 100% of the pie chart size.
		/// </summary>
		private ulong m_DataTotal = 0;
		/// <summary>
		/// The border display object for the pie chart.
		/// </summary>
		private Border m_LegendBorder = null;
		/// <summary>
		/// The grid display for the chart legend.
		/// </summary>
		private Grid m_DisplayGrid = null;
		/// <summary>
		/// The 3d display element for the pie chart.
		/// </summary>
		private Viewport3D m_Viewport = null;

		/// <summary>
		/// Event for notifying display elements that the chart should be updated.
		/// </summary>
		public event EventHandler ChartRendered;
		/// <summary>
		/// Fire the ChartRendered event if registered.
		/// </summary>
		private void OnChartRendered()
		{
			// Copies the delegate to a local first, so a handler removed on another thread between
			// the check and the call cannot cause a null call.
			EventHandler RenderHandler = ChartRendered;

			if (object.ReferenceEquals(null, RenderHandler))
				return;

			RenderHandler(this, new EventArgs());
		} // private void OnChartRendered()

		/// <summary>
		/// Loop through the registered data map and remove the pie chart slices.
		/// </summary>
		private void DeleteSlices()
		{
			// m_DataElements is null until the first DataSourceReset.
			if (object.ReferenceEquals(null, m_DataElements))
				return;

			foreach (PieSliceElement Element in m_DataElements.Values)
			{
				m_Viewport.Children.Remove(Element.VisualElement);
			} // foreach (PieSliceElement Element in m_DataElements.Values)
		} // private void DeleteSlices()

		/// <summary>
		/// Loop through the registered data map and remove the legend elements from the display grid.
		/// </summary>
		private void DeleteLegendItems()
		{
			if (object.ReferenceEquals(null, m_DataElements))
				return;

			if (!object.ReferenceEquals(null, m_DisplayGrid))
			{
				// Clears every child and row at once rather than per element; every legend row is
				// rebuilt in UpdateSlices.
				m_DisplayGrid.Children.Clear();
				m_DisplayGrid.RowDefinitions.Clear();
			} // if (!object.ReferenceEquals(null, m_DisplayGrid))
		} // private void DeleteLegendItems()

		/// <summary>
		/// Rewrites every label with its current index. EndUpdate uses this when label changes were
		/// deferred.
		/// </summary>
		private void UpdateLabels()
		{
			for (int DataIndex = 0; DataIndex < m_CurrentData.Count; DataIndex++)
			{
				IPieSliceData DataObj = m_CurrentData[DataIndex];

				if (m_DataElements.ContainsKey(DataObj))
				{
					PieSliceElement elem = m_DataElements[DataObj];
					elem.UpdateText(DataObj.LabelText, DataIndex);
				} // if (m_DataElements.ContainsKey(DataObj))
			} // for (int DataIndex...)
		} // private void UpdateLabels()

		/// <summary>
		/// Loop through the observable collection of pie chart elements and 
		/// update or generate display elements.  This function should be called 
		/// when the pie chart display requires the addition or removal of slices.
		/// </summary>
		private void UpdateSlices()
		{
			ulong CurrentOffset = 0;

			// The total must be summed completely before any slice is built, because every slice's
			// fraction divides by it.
			m_DataTotal = 0;

			foreach (IPieSliceData Data in m_CurrentData)
			{
				// ulong addition wraps silently on overflow because this is an unchecked context.
				m_DataTotal += Data.DataValue;
			} // foreach (IPieSliceData Data in m_CurrentData)

			for (int DataIndex = 0; DataIndex < m_CurrentData.Count; DataIndex++)
			{
				IPieSliceData DataObj = m_CurrentData[DataIndex];
				PieSliceElement elem = null;

				if (m_DataElements.ContainsKey(DataObj))
				{
					// Check existing slices for updates to the values or sizes to avoid reallocation
					elem = m_DataElements[DataObj];

					// Existing elements without a visual (no brush) are skipped here and keep
					// their old label and row.
					if (null != elem.VisualElement)
					{
						elem.UpdateDataDisplay(DataObj.DataValue, m_DataTotal, CurrentOffset, DataIndex);
						elem.UpdateText(DataObj.LabelText, DataIndex);
					} // if (null != elem.VisualElement)
				} // if (m_DataElements.ContainsKey(DataObj))
				else
				{
					elem = new PieSliceElement(DataObj, m_DataTotal, CurrentOffset, DataIndex);

					if (null != elem.VisualElement)
					{
						m_Viewport.Children.Add(elem.VisualElement);
					} // if (null != elem.VisualElement)

					if (!object.ReferenceEquals(null, m_DisplayGrid))
					{
						RowDefinition Row = new RowDefinition();

						// Adds one Auto-height row for each new element, so the row count follows
						// the order in which elements were added.
						Row.Height = new GridLength(0, GridUnitType.Auto);
						m_DisplayGrid.RowDefinitions.Add(Row);
						m_DisplayGrid.Children.Add(elem.LegendTextBlock);
						if (null != elem.LegendColorBlock)
						{
							m_DisplayGrid.Children.Add(elem.LegendColorBlock);
						} // if (null != elem.LegendColorBlock)
					} // if (!object.ReferenceEquals(null, m_DisplayGrid))

					m_DataElements.Add(DataObj, elem);
					// Subscribes once per new element; a reset unsubscribes these handlers
					// before clearing the map.
					DataObj.DataValueChanged += DataObj_DataValueChanged;
					DataObj.LabelChanged += DataObj_LabelChanged;
				} // else if (m_DataElements.ContainsKey(DataObj)) else

				// The running offset is the sum of all earlier values, so each slice starts where
				// the previous one ends. Example: values 30 and 70 give offsets 0 and 30.
				CurrentOffset += DataObj.DataValue;
			} // foreach (IPieSliceData DataObj in m_CurrentData)

			// Fires even when no slice changed, so listeners redraw after every pass.
			OnChartRendered();
		} // private void UpdateSlices()

		/// <summary>
		/// Loop through the observable collection of pie chart elements and 
		/// update all of the display elements.  This function should be called 
		/// when the pie chart display does not require the additin or removal 
		/// of slices.
		/// </summary>
		private void UpdateSliceValues()
		{
			ulong CurrentOffset = 0;

			m_DataTotal = 0;

			foreach (IPieSliceData Data in m_CurrentData)
			{
				m_DataTotal += Data.DataValue;
			} // foreach (IPieSliceData Data in m_CurrentData)

			for (int DataIndex = 0; DataIndex < m_CurrentData.Count; DataIndex++)
			{
				IPieSliceData DataObj = m_CurrentData[DataIndex];
				PieSliceElement elem = null;

				if (m_DataElements.ContainsKey(DataObj))
				{
					// Check existing slices for updates to the values or sizes to avoid reallocation
					elem = m_DataElements[DataObj];

					if (null != elem.VisualElement)
					{
						elem.UpdateDataDisplay(DataObj.DataValue, m_DataTotal, CurrentOffset, DataIndex);
					} // if (null != elem.VisualElement)
				} // if (m_DataElements.ContainsKey(DataObj))

				CurrentOffset += DataObj.DataValue;
			} // foreach (IPieSliceData DataObj in m_CurrentData)

			OnChartRendered();
		} // private void UpdateSliceValues()

		private void DataObj_LabelChanged(object sender, EventArgs e)
		{
			IPieSliceData Data = sender as IPieSliceData;

			if (object.ReferenceEquals(null, Data))
				return;

			PieSliceElement Element = m_DataElements.ContainsKey(Data) ? m_DataElements[Data] : null;

			if (object.ReferenceEquals(null, Element))
				return;

			// While updates are suspended only a flag is set; EndUpdate calls UpdateLabels once
			// for all pending label changes.
			if (m_UpdatesSuspended)
			{
				m_LabelUpdatesPending = true;
				return;
			} // if (m_UpdatesSuspended)

			// Keeps the element's current row, because a label change does not move an item.
			Element.UpdateText(Data.LabelText, Element.LegendIndex);
		} // private void DataObj_LabelChanged(object sender, EventArgs e)

		/// <summary>
		/// Handle individual data change events for tracked segment items.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void DataObj_DataValueChanged(object sender, EventArgs e)
		{
			IPieSliceData Data = sender as IPieSliceData;

			if (object.ReferenceEquals(null, Data))
				return;

			PieSliceElement Element = m_DataElements.ContainsKey(Data) ? m_DataElements[Data] : null;

			if (object.ReferenceEquals(null, Element))
				return;

			// While suspended, value changes are deferred and EndUpdate rebuilds everything with
			// UpdateSlices.
			if (m_UpdatesSuspended)
			{
				m_DataUpdatesPending = true;
				return;
			} // if (m_UpdatesSuspended)

			// Right now this recalculates everything, some static counters could 
			// allow for basic scaling of the interactions.  But, since most apps 
			// would only modify one or two slices at once, the more complicated 
			// functionality may not be necessary.
			UpdateSliceValues();
		} // private void DataObj_DataValueChanged(object sender, EventArgs e)

		/// <summary>
		/// Constructor without a legend display element.  If this constructor is 
		/// used instead of the constructor specifying a border element, the legend 
		/// colors and text will not be displayed.
		/// </summary>
		/// <param name="Viewport">The Viewport3D element to display the pie chart on.</param>
		public PieChartDisplay(Viewport3D Viewport)
		{
			m_Viewport = Viewport;
		} // public PieChartDisplay(Viewport3D Viewport)

		/// <summary>
		/// Constructor with a legend display element.
		/// </summary>
		/// <param name="Viewport">The Viewport3D element to display the pie chart on.</param>
		/// <param name="LegendBorder">The border element to display the pie chart legend values on.</param>
		public PieChartDisplay(Viewport3D Viewport, Border LegendBorder)
		{
			m_Viewport = Viewport;
			m_LegendBorder = LegendBorder;

			// The legend grid replaces any existing child of the border.
			m_DisplayGrid = new Grid();
			m_LegendBorder.Child = m_DisplayGrid;

			ColumnDefinition coldef = new ColumnDefinition();
			// Both columns are Auto width, sized to the colour block and to the longest label.
			coldef.Width = new GridLength(0, GridUnitType.Auto);
			m_DisplayGrid.ColumnDefinitions.Add(coldef);

			coldef = new ColumnDefinition();
			coldef.Width = new GridLength(0, GridUnitType.Auto);
			m_DisplayGrid.ColumnDefinitions.Add(coldef);

			m_DisplayGrid.Margin = new Thickness(8, 4, 8, 4);
		} // public PieChartDisplay(Viewport3D Viewport, Border LegendBorder)

		/// <summary>
		/// Private function for resetting the source data for the pie chart.  When 
		/// a reset occurs, the current data list is cleared and elements that have 
		/// been registered as observers are cleared as well.
		/// </summary>
		/// <param name="NewDataList">The new data list for displaying on the pie chart.</param>
		private void DataSourceReset(ObservableCollection<IPieSliceData> NewDataList)
		{
			if (!object.ReferenceEquals(null, m_DataElements))
			{
				// Visuals must be removed while the old map still lists them; the map is cleared
				// only after that.
				DeleteSlices();
				DeleteLegendItems();
				foreach (IPieSliceData Data in m_DataElements.Keys)
				{
					Data.DataValueChanged -= DataObj_DataValueChanged;
					Data.LabelChanged -= DataObj_LabelChanged;
				} // foreach (IPieSliceData Data in m_DataElements.Keys)
				m_DataElements.Clear();
			} // if (!object.ReferenceEquals(null, m_DataElements))

			if (!object.ReferenceEquals(null, m_CurrentData))
			{
				// Unsubscribes from the old collection. When the same collection is passed again
				// it is subscribed again below, so only one handler stays attached.
				m_CurrentData.CollectionChanged -= CurrentData_CollectionChanged;
			} // if (!object.ReferenceEquals(null, m_CurrentData))

			m_CurrentData = NewDataList;
			m_DataElements = new Dictionary<IPieSliceData, PieSliceElement>();

			// Doing this last just in case the function happens to get passed the collection 
			// that is also the current collection.
			if (!object.ReferenceEquals(null, m_CurrentData))
			{
				m_CurrentData.CollectionChanged += CurrentData_CollectionChanged;
				UpdateSlices();
			} // if (!object.ReferenceEquals(null, DataSource))
		} // private void DataSourceReset(ObservableCollection<IPieSliceData> NewDataList)

		/// <summary>
		/// Collection changed for handling observable collection updates to the pie chart.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void CurrentData_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (m_UpdatesSuspended)
			{
				// A deferred collection change needs both the slice rebuild and the label pass
				// once EndUpdate runs.
				m_DataUpdatesPending = m_LabelUpdatesPending = true;
				return;
			} // if (m_UpdatesSuspended)

			// Any add, remove, move or reset rebuilds the whole chart from the same collection,
			// rather than patching it for the change.
			DataSourceReset(m_CurrentData);
		} // private void CurrentData_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)

		public bool m_UpdatesSuspended = false;
		public bool m_DataUpdatesPending = false;
		public bool m_LabelUpdatesPending = false;

		/// <summary>
		/// Sets a flag to avoid updates to the underlying display objects until the 
		/// EndUpdate function is called.
		/// </summary>
		public void BeginUpdate()
		{
			m_UpdatesSuspended = true;
		} // public void BeginUpdate()

		/// <summary>
		/// Turns off the update flag and applies all underlying updates required 
		/// for the changes that occurred since BeginUpdate was last called.
		/// </summary>
		public void EndUpdate()
		{
			// The flag is cleared first so the update passes below run fully rather than being
			// deferred again.
			m_UpdatesSuspended = false;

			if (m_DataUpdatesPending)
			{
				// Slices are rebuilt before labels, so UpdateLabels finds every new element in the
				// map.
				DataSourceReset(m_CurrentData);
				m_DataUpdatesPending = false;
			} // if (m_DataUpdatesPending)

			if (m_LabelUpdatesPending)
			{
				UpdateLabels();
				m_LabelUpdatesPending = false;
			} // if (m_LabelUpdatesPending)
		} // public void EndUpdate()
		
		/// <summary>
		/// The current data source collection for the pie chart.  When updating the 
		/// static collection reference information, the function handles removing 
		/// display segment items, initializing the slice element list, and reinitializing 
		/// the display elements.
		/// Accessing this member can provide a direct reference to the initialized source 
		/// data collection.
		/// </summary>
		public ObservableCollection<IPieSliceData> DataSource
		{
			get
			{
				return m_CurrentData;
			}

			set
			{
				// Setting the same collection again is ignored, so the chart is not rebuilt.
				if (object.ReferenceEquals(value, m_CurrentData))
					return;

				// If the function behaves correctly, the key value pair has a reference  
				// to the key object.
				DataSourceReset(value);
			} // set
		} // public ObservableCollection<IPieSliceData> DataSource
	} // class PieChartDisplay
} // namespace com.belrenex.diskspectra
