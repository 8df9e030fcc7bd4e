/*
 * Builds the visual overlays and detail panels of the main window: highlight rectangles over the
 * free-space byte view, the item detail attribute list, the per-cluster layout grid, and the size
 * and quota readouts. The two free-space highlight paths turn a byte offset into a row and a
 * column group using CurrentFreeSpaceDisplayMetrics, split the bytes across display lines, and
 * hand a data list and a content list to ShowFreeSpaceHighlights before updating the status bar.
 * DisplayItemDetailLayout shares the m_ClusterLayout* maps with DisplayItemDetailLayoutError, and
 * once it fails it sets m_SelectItemLayoutError, which makes later calls return at once.
 * SetItemDetailAttrValues and SetItemDetailSizes both read FileAttrInfo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

using com.belrenex.diskspectra.link;
using com.belrenex.diskspectra.data;

namespace com.belrenex.diskspectra
{
  // MainWindow: A wrapper to the UI WPF Code
  public partial class MainWindow : Window
  {
    /// <summary>
    /// Produces exactly one content rectangle at the given position, whose tooltips list the
    /// selected bytes read as 1, 2, 4 and 8 byte values. Only the interpretations whose size fits
    /// in ShowByteCount are listed. Its visible text is non-empty only when the content display
    /// mode is Byte or AnsiChars; in any other mode the rectangle shows empty text but still
    /// carries the tooltips.
    /// </summary>
    private void LoadDetailContentFreeSpaceHighlightInfo(int ByteOffset,int ShowByteCount,double XOffset,double YOffset,out List<HighlightTextRect> ContentHighlights)
    {
      ContentHighlights = new List<HighlightTextRect>();
      string HighlightValue = String.Empty;
      List<string> ToolTips = new List<string>();
      // The width doubles on each pass (1, 2, 4, 8, ...), so ShowByteCount 4 runs the cases for 1,
      // 2 and 4 and adds six tooltips, while ShowByteCount 3 stops after 2; widths above 8 match
      // no case and add nothing.
      for (int showByteInc = 1;showByteInc <= ShowByteCount;showByteInc = showByteInc << 1)
      {
        string byteText;
        switch (showByteInc)
        {
          case 1:
            CurrentFreeSpaceDisplayMetrics.GetContentDisplayString(ActiveFreeSpaceData,DisplayContentFormat.Byte,true,showByteInc,ByteOffset,out byteText);
            ToolTips.Add(String.Format("Single Byte #: {0}",byteText.Trim()));
            if (CurrentFreeSpaceDisplayMetrics.ContentDisplayMode == DisplayContentFormat.Byte)
            {
              // The single-byte number becomes the visible text only in Byte mode; in AnsiChars
              // mode it is overwritten just below by the letter.
              HighlightValue = byteText.TrimEnd();
            }
            CurrentFreeSpaceDisplayMetrics.GetContentDisplayString(ActiveFreeSpaceData,DisplayContentFormat.AnsiChars,false,showByteInc,ByteOffset,out byteText);
            // Drops the final character of the returned content string before it is quoted; the
            // Unicode text at the next width is trimmed in the same way.
            byteText = byteText.Substring(0,byteText.Length - 1);
            ToolTips.Add(String.Format("ASCII Letter: '{0}'",byteText));
            if (CurrentFreeSpaceDisplayMetrics.ContentDisplayMode == DisplayContentFormat.AnsiChars)
            {
              HighlightValue = byteText;
            }
            break;
          case 2:
            CurrentFreeSpaceDisplayMetrics.GetContentDisplayString(ActiveFreeSpaceData,DisplayContentFormat.Short,true,showByteInc,ByteOffset,out byteText);
            ToolTips.Add(String.Format("Two Byte #: {0}",byteText.Trim()));
            CurrentFreeSpaceDisplayMetrics.GetContentDisplayString(ActiveFreeSpaceData,DisplayContentFormat.Unicode,false,showByteInc,ByteOffset,out byteText);
            ToolTips.Add(String.Format("Unicode Letter: '{0}'",byteText.Substring(0,byteText.Length - 1)));
            break;
          case 4:
            CurrentFreeSpaceDisplayMetrics.GetContentDisplayString(ActiveFreeSpaceData,DisplayContentFormat.Word,true,showByteInc,ByteOffset,out byteText);
            ToolTips.Add(String.Format("Four Byte #: {0}",byteText.Trim()));
            CurrentFreeSpaceDisplayMetrics.GetContentDisplayString(ActiveFreeSpaceData,DisplayContentFormat.Float,false,showByteInc,ByteOffset,out byteText);
            ToolTips.Add(String.Format("Single Prec. Real #: {0}",byteText.Trim()));
            break;
          case 8:
            CurrentFreeSpaceDisplayMetrics.GetContentDisplayString(ActiveFreeSpaceData,DisplayContentFormat.Long,true,showByteInc,ByteOffset,out byteText);
            ToolTips.Add(String.Format("Eight Byte #: {0}",byteText.Trim()));
            CurrentFreeSpaceDisplayMetrics.GetContentDisplayString(ActiveFreeSpaceData,DisplayContentFormat.Double,false,showByteInc,ByteOffset,out byteText);
            ToolTips.Add(String.Format("Double Prec. Real #: {0}",byteText.Trim()));
            break;
        }
      }
      ContentHighlights.Add(new HighlightTextRect(XOffset,YOffset,HighlightValue,ToolTips));
      return;
    }

    /// <summary>
    /// Highlights the value that starts at ByteOffset in the free-space view, or clears the
    /// highlights and status when there is no data or the offset is outside it. Position example:
    /// BytesPerLine 16, BytesPerGroup 4, ByteOffset 37 gives lineOffset 5 and rowCount 2; integer
    /// division 5/4 = 1 puts x at one group width, and y at 2 × YOffsetInc + 1.
    /// </summary>
    private void DisplayFreeFindHighlights(int ByteOffset)
    {
      // Old highlights are removed first, so every exit path, including invalid input, leaves no
      // stale rectangles.
      ClearFreeSpaceHighlights();
      // check for valid data
      if (Object.ReferenceEquals(null,ActiveFreeSpaceData))
      {
        ClearStatusText(StatusMsgType.FreeSpaceCurrent);
      }
      else if ((ByteOffset >= 0) && (ByteOffset < ActiveFreeSpaceData.Length))
      {
        List<HighlightTextRect> dataList = new List<HighlightTextRect>();
        List<HighlightTextRect> contentList = null;
        int startByteOffset = ByteOffset;
        int lineOffset = ByteOffset % CurrentFreeSpaceDisplayMetrics.BytesPerLine;
        // ByteOffset is non-negative here, so the floor is plain integer division of the offset by
        // the line width.
        int rowCount = Convert.ToInt32(Math.Floor((double)ByteOffset / CurrentFreeSpaceDisplayMetrics.BytesPerLine));
        double xOffset = CurrentFreeSpaceDisplayMetrics.DataGroupDisplayOffset * (lineOffset / CurrentFreeSpaceDisplayMetrics.BytesPerGroup);
        double xContentOffset = CurrentFreeSpaceDisplayMetrics.ContentGroupDisplayOffset * (lineOffset / CurrentFreeSpaceDisplayMetrics.BytesPerGroup);
        double yOffset = (CurrentFreeSpaceDisplayMetrics.YOffsetInc * rowCount) + 1d;
        if (CurrentFreeSpaceDisplayMetrics.DataDisplayMode == DisplayDataWidthMode.One)
        {
          int firstLineBytes = CurrentFreeSpaceDisplayMetrics.BytesPerLine - lineOffset;
          double rowYOffset = yOffset;
          // Picks how many bytes to interpret, always 8, 4, 2 or 1 so that it matches a case of
          // LoadDetailContentFreeSpaceHighlightInfo: 8 when enough data remains, otherwise 5 to 7
          // left become 4, 3 left becomes 2, and 1 or 2 stay as they are.
          int columnCount = Math.Min(8,ActiveFreeSpaceData.Length - ByteOffset);
          if (columnCount < 8)
          {
            if (columnCount >= 4)
            {
              columnCount = 4;
            }
            else if (columnCount > 2)
            {
              columnCount = 2;
            }
          }
          int bytesLeft = columnCount;
          // Splits the bytes across display lines: the first chunk is limited to the room left on
          // the starting line, later chunks start at column 0 on the next row. Example: line width
          // 16, lineOffset 12, 8 bytes gives 4 bytes on the first row and 4 bytes at x 0 on the
          // next.
          while (bytesLeft > 0)
          {
            int showByteCount = Math.Min(bytesLeft,(firstLineBytes <= 0) ? CurrentFreeSpaceDisplayMetrics.BytesPerLine : firstLineBytes);
            // DISPLAY: Calls are based on the computed (or default number0
            string valueText;
            // ByteOffset is advanced after each chunk, so each call formats the bytes that belong
            // to that row.
            CurrentFreeSpaceDisplayMetrics.GetDataDisplayString(ActiveFreeSpaceData,showByteCount,ByteOffset,out valueText);
            dataList.Add(new HighlightTextRect(xOffset,rowYOffset,valueText.Trim()));
            ByteOffset += showByteCount;
            bytesLeft -= showByteCount;
            firstLineBytes = 0;
            rowCount += 1;
            xOffset = 0;
            rowYOffset += CurrentFreeSpaceDisplayMetrics.YOffsetInc;
          }
          // The content side gets one rectangle at the starting position only, even when the data
          // highlight wraps to a second row.
          LoadDetailContentFreeSpaceHighlightInfo(startByteOffset,columnCount,xContentOffset,yOffset,out contentList);
        }
        else
        {
          // In any width mode other than One, one whole group of BytesPerGroup bytes is
          // highlighted as formatted together by GetDisplayStrings, with no wrapping and no
          // interpretation tooltips.
          int tempIndex = startByteOffset;
          string valueText;
          string valueContent;
          contentList = new List<HighlightTextRect>();
          CurrentFreeSpaceDisplayMetrics.GetDisplayStrings(ActiveFreeSpaceData,CurrentFreeSpaceDisplayMetrics.BytesPerGroup,ref tempIndex,out valueText,out valueContent);
          dataList.Add(new HighlightTextRect(xOffset,yOffset,valueText.Trim()));
          // Drops the last character of the content string, matching the trimming used for the
          // other content rectangles.
          contentList.Add(new HighlightTextRect(xContentOffset,yOffset,valueContent.Substring(0,valueContent.Length - 1)));
        }
        ShowFreeSpaceHighlights(dataList,contentList);
        // Uses startByteOffset because ByteOffset was moved past the highlighted bytes inside the
        // loop.
        string msg = String.Format("Highlighting free space data @ offset {0} in cluster {1}",
          String.Format(AppOptions.GetDisplaySizesFormatString("{0}",new int[] { 0 },4),startByteOffset),
          String.Format(AppOptions.GetDisplayClustersFormatString("{0}",new int[] { 0 },10),ActiveFreeSpaceCluster.Value));
        SetStatusText(StatusMsgType.FreeSpaceCurrent,msg);
      }
      else
      {
        // An offset outside the data only clears the status; the highlights were already cleared
        // at entry.
        ClearStatusText(StatusMsgType.FreeSpaceCurrent);
      }
      return;
    }

    /// <summary>
    /// Highlights a search match that may span several display lines, accepting it only when the
    /// whole range MatchOffset to MatchOffset + MatchLength lies inside ActiveFreeSpaceData.
    /// </summary>
    private void ShowSearchMatchHightlight(FreeSpaceMatch MatchInfo)
    {
      // clear old highlights
      ClearFreeSpaceHighlights();
      // check for valid data
      if (Object.ReferenceEquals(null,ActiveFreeSpaceData))
      {
        ClearStatusText(StatusMsgType.FreeSpaceCurrent);
      }
      else if ((MatchInfo.MatchOffset >= 0) && ((MatchInfo.MatchOffset + MatchInfo.MatchLength) <= (ulong)ActiveFreeSpaceData.Length))
      {
        List<HighlightTextRect> dataList = new List<HighlightTextRect>();
        List<HighlightTextRect> contentList = null;
        // The range check above keeps both values within the data length, so they fit these int
        // casts.
        int startByteOffset = (int)MatchInfo.MatchOffset;
        int lineOffset = (int)MatchInfo.MatchOffset % CurrentFreeSpaceDisplayMetrics.BytesPerLine;
        int rowCount = Convert.ToInt32(Math.Floor((double)MatchInfo.MatchOffset / CurrentFreeSpaceDisplayMetrics.BytesPerLine));
        double xOffset = CurrentFreeSpaceDisplayMetrics.DataGroupDisplayOffset * (lineOffset / CurrentFreeSpaceDisplayMetrics.BytesPerGroup);
        double xContentOffset = CurrentFreeSpaceDisplayMetrics.ContentGroupDisplayOffset * (lineOffset / CurrentFreeSpaceDisplayMetrics.BytesPerGroup);
        double yOffset = (CurrentFreeSpaceDisplayMetrics.YOffsetInc * rowCount) + 1d;
        int firstLineBytes = CurrentFreeSpaceDisplayMetrics.BytesPerLine - lineOffset;
        int bytesLeft = (int)MatchInfo.MatchLength;
        // For a Numeric search the content side shows the single interpretation rectangle from
        // LoadDetailContentFreeSpaceHighlightInfo, with the match length as its byte count, so a
        // 3-byte match lists only the 1 and 2 byte readings; for other searches one ANSI text
        // rectangle is added per line in the loop.
        bool isHexMode = (CurrentFreeSpaceFindInfo.UseSearch == FreeSpaceSearchMode.Numeric);
        if (isHexMode)
        {
          LoadDetailContentFreeSpaceHighlightInfo(startByteOffset,bytesLeft,xContentOffset,yOffset,out contentList);
        }
        else
        {
          contentList = new List<HighlightTextRect>();
        }
        while (bytesLeft > 0)
        {
          // Same line splitting as in DisplayFreeFindHighlights: the first chunk fills the rest of
          // the starting line, later chunks take up to a full line.
          int showByteCount = Math.Min(bytesLeft,(firstLineBytes <= 0) ? CurrentFreeSpaceDisplayMetrics.BytesPerLine : firstLineBytes);
          // DISPLAY: Calls are based on the searched bytes
          string matchText;
          string contentText;
          CurrentFreeSpaceDisplayMetrics.GetDataDisplayString(ActiveFreeSpaceData,showByteCount,startByteOffset,out matchText);
          CurrentFreeSpaceDisplayMetrics.GetContentDisplayString(ActiveFreeSpaceData,DisplayContentFormat.AnsiChars,false,showByteCount,1,startByteOffset,out contentText);
          dataList.Add(new HighlightTextRect(xOffset,yOffset,matchText.Trim()));
          if (!isHexMode)
          {
            contentList.Add(new HighlightTextRect(xContentOffset,yOffset,contentText.Substring(0,contentText.Length - 1)));
            // Later ANSI rows start at the left edge of the content column; in Numeric mode
            // xContentOffset is no longer used after the interpretation rectangle was built.
            xContentOffset = 0;
          }
          // startByteOffset now walks through the match, which is why the status text below reads
          // the offset back from ClusterSearchMatchData.
          startByteOffset += showByteCount;
          bytesLeft -= showByteCount;
          firstLineBytes = 0;
          rowCount += 1;
          xOffset = 0;
          yOffset += CurrentFreeSpaceDisplayMetrics.YOffsetInc;
        }
        ShowFreeSpaceHighlights(dataList,contentList);
        // The match position is reported only when a match is current and the cluster came from a
        // search; in every other case the status is cleared even though the highlights stay drawn.
        if (m_CurrentFreeSpaceMatchIndex >= 0)
        {
          if (CurrentFreeSpaceClusterSource == FreeSpaceClusterSource.Searched)
          {
            string msg = String.Format("Highlighting search match {0} of {1} @ offset {2} in cluster {3}",CurrentFreeSpaceMatchIndex + 1,
              ClusterSearchMatchData.Count,
              String.Format(AppOptions.GetDisplaySizesFormatString("{0}",new int[] { 0 },4),ClusterSearchMatchData[CurrentFreeSpaceMatchIndex].MatchOffset),
              String.Format(AppOptions.GetDisplayClustersFormatString("{0}",new int[] { 0 },10),ActiveFreeSpaceCluster.Value));
            SetStatusText(StatusMsgType.FreeSpaceCurrent,msg);
            return;
          }
        }
        ClearStatusText(StatusMsgType.FreeSpaceCurrent);
      }
      else
      {
        ClearStatusText(StatusMsgType.FreeSpaceCurrent);
      }
      return;
    }

    /// <summary>
    /// With UpdateOnly the existing Border children are refreshed in place: TextBlocks get new
    /// resident data text, and Expanders get a new header and, when NewSort is set, a ListView
    /// rebound to the current cluster range list. Otherwise the grid is rebuilt from FileAttrInfo.
    /// </summary>
    private void SetItemDetailAttrValues(bool UpdateOnly,bool NewSort)
    {
      if (UpdateOnly)
      {
        foreach (object contentElement in ItemDetailContentsGrid.Children)
        {
          // Children that are not Borders are skipped; only Borders carry a FileAttributeInfo in
          // their Tag.
          Border contentBorder = contentElement as Border;
          if (Object.ReferenceEquals(null,contentBorder))
          {
            continue;
          }
          if (contentBorder.Child is TextBlock)
          {
            ((TextBlock)contentBorder.Child).Text = ItemDetailAttrResidentDataText(contentBorder.Tag as FileAttributeInfo);
          }
          else if (contentBorder.Child is Expander)
          {
            Expander expanderObject = (Expander)contentBorder.Child;
            FileAttributeInfo attrInfo = contentBorder.Tag as FileAttributeInfo;
            if (Object.ReferenceEquals(null,attrInfo))
            {
              // This returns from the whole method, not just this child, so Borders after it are
              // not visited.
              return;
            }
            expanderObject.Header = ItemDetailAttrHeaderDataText(attrInfo);
            if (NewSort)
            {
              Grid headerData = expanderObject.Content as Grid;
              ListView rangeView = null;
              if (ReferenceEquals(null,headerData))
              {
                return;
              }
              foreach (UIElement gridChild in headerData.Children)
              {
                if (gridChild is ListView)
                {
                  rangeView = (ListView)gridChild;
                  break;
                }
              }
              if (ReferenceEquals(null,rangeView))
              {
                return;
              }
              // Rebinding ItemsSource is what makes a new sort order show; an expanded range list
              // then has its selected cluster range highlighted again because the rebind replaced
              // the list items.
              rangeView.ItemsSource = attrInfo.ClusterRangesDisplayList;
              if (expanderObject.IsExpanded)
              {
                HighlightSelectedClusterRange(rangeView);
              }
            }
          }
        }
      }
      else
      {
        // The rebuild runs in two passes over all attribute types and names: first attributes with
        // no clusters, then attributes with clusters, so non-resident entries always follow the
        // cluster-free ones.
        ItemDetailContentsGrid.Children.Clear();
        if (!Object.ReferenceEquals(null,FileAttrInfo))
        {
          foreach (NTFSAttrType attrType in FileAttrInfo.AttrTypes)
          {
            foreach (string attrName in FileAttrInfo.GetAttrNames(attrType))
            {
              FileAttributeInfo attrData = FileAttrInfo.GetAttrData(attrType,attrName);
              if (attrData.ClusterCount == 0)
              {
                // The second argument is true only for a cluster-free attribute that has resident
                // data; every attribute with clusters gets false.
                DisplayAttrContentInstance(attrData,(attrData.ResidentDataSize != 0));
              }
            }
          }
          foreach (NTFSAttrType attrType in FileAttrInfo.AttrTypes)
          {
            foreach (string attrName in FileAttrInfo.GetAttrNames(attrType))
            {
              FileAttributeInfo attrData = FileAttrInfo.GetAttrData(attrType,attrName);
              if (attrData.ClusterCount > 0)
              {
                DisplayAttrContentInstance(attrData,false);
              }
            }
          }
        }
      }
      return;
    }

    /// <summary>
    /// Rebuilds, or with ForUpdate refreshes, the cluster layout for one file: one labelled row per
    /// cluster number, whose canvas is then drawn on by CreateClusterLayoutImages. Any exception,
    /// including a stored setup error, is shown through DisplayItemDetailLayoutError and latches
    /// m_SelectItemLayoutError, which stops later calls at the first check.
    /// </summary>
    private void DisplayItemDetailLayout(FileAttrContents FileDetail,bool ForUpdate)
    {
      if (m_SelectItemLayoutError)
      {
        return;
      }
      if (!FileSLink.AppFeatureSupported(AppFeature.AppFeatureItemDetailDataLayout))
      {
        return; // not an error
      }

      bool commitingError = false;
      try
      {
        if ((!ReferenceEquals(null,m_ClusterLayoutSetupError)))
        {
          // A setup error saved earlier is rethrown here so it reaches the same catch and error
          // display as a failure during this call.
          throw (m_ClusterLayoutSetupError);
        }
        // measure text height
        FormattedText textParams = new FormattedText(new string('X',100),
          CultureInfo.CurrentUICulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),9.0d,(SolidColorBrush)(this.FindResource("ClusterLayoutTextForegroundBrush")));

        // extreme situations really just require thinks to get out the way
        GC.Collect();

        // clear containing information
        ClearClusterLayoutHighlights();
        if (!ForUpdate)
        {
          ItemDetailRecordContentsLayoutGrid.Children.Clear();
          ItemDetailRecordContentsLayoutGrid.RowDefinitions.Clear();
          m_ClusterLayoutRecordIDMap = new Dictionary<int,Canvas>();
        }
        // The range-to-locate map is replaced on every call, while the record ID map survives a
        // ForUpdate call along with its canvases.
        m_ClusterLayoutDetailAttrMap = new Dictionary<ClusterRange,ClusterLayoutLocate>();

        // compute canvas width
        m_LayoutCanvasWidth = m_FileRecordsPerCluster * 10;
        while (m_LayoutCanvasWidth < 50)
        {
          m_LayoutCanvasWidth = m_LayoutCanvasWidth + m_FileRecordsPerCluster;
        }
        // clean up left over layout canvas
        while ((m_LayoutCanvasWidth > 50) && (m_LayoutCanvasWidth > m_FileRecordsPerCluster))
        {
          m_LayoutCanvasWidth = m_LayoutCanvasWidth - m_FileRecordsPerCluster;
        }

        if (!ForUpdate)
        {
          ItemDetailContentsLayoutGrid.Children.Clear();
          ItemDetailContentsLayoutGrid.RowDefinitions.Clear();
          m_ClusterLayoutDisplayedCanvasMap = new Dictionary<FileAttributeInfo,Canvas>();
          // The cluster numbers come back as a set, so they are copied to a list and sorted to lay
          // out rows in ascending cluster order.
          HashSet<int> clusterIDMap = GetFileObjDetailRecordNumClusters(FileDetail,false);
          List<int> clusterList = new List<int>();
          int rowInc = 0;
          RowDefinition layoutRow;
          Style labelStyle = (Style)this.FindResource("FileRecordClusterLayoutTextStyle");
          foreach (int clusterNum in clusterIDMap)
          {
            clusterList.Add(clusterNum);
          }
          clusterList.Sort();
          foreach (int clustNum in clusterList)
          {
            TextBlock clusterText = new TextBlock();
            Canvas clusterCanvas = new Canvas();
            System.Windows.Shapes.Rectangle clusterRect = new System.Windows.Shapes.Rectangle();
            layoutRow = new RowDefinition();

            // Each row is auto-sized, with the cluster number label in column 0 and a canvas in
            // column 1 filled with the detail cluster brush; the canvas is one unit shorter than
            // the measured text line and has a margin of 1 above and below.
            layoutRow.Height = new GridLength(0,GridUnitType.Auto);
            clusterText.Text = String.Format(AppOptions.GetDisplayClustersFormatString("{0}",new int[] { 0 },10),clustNum);
            clusterText.Style = labelStyle;
            clusterRect.Fill = (SolidColorBrush)FSUtil.GetClusterTypeDrawBrush(ClusterType.FileObjectDetail);
            clusterRect.StrokeThickness = 0;
            clusterCanvas.Width = clusterRect.Width = m_LayoutCanvasWidth;
            clusterCanvas.Height = clusterRect.Height = textParams.Height - 1;
            clusterCanvas.Margin = new Thickness(0,1,0,1);
            clusterCanvas.Children.Add(clusterRect);
            clusterCanvas.VerticalAlignment = VerticalAlignment.Center;
            Canvas.SetTop(clusterRect,0);
            Canvas.SetLeft(clusterRect,0);
            Grid.SetRow(clusterText,rowInc);
            Grid.SetRow(clusterCanvas,rowInc);
            Grid.SetColumn(clusterCanvas,1);
            // Later drawing finds a cluster's canvas through this map; Add throws on a duplicate
            // key, but the numbers come from a set and so are unique.
            m_ClusterLayoutRecordIDMap.Add(clustNum,clusterCanvas);
            ItemDetailRecordContentsLayoutGrid.RowDefinitions.Add(layoutRow);
            ItemDetailRecordContentsLayoutGrid.Children.Add(clusterText);
            ItemDetailRecordContentsLayoutGrid.Children.Add(clusterCanvas);
            rowInc = rowInc + 1;
          }
        }
        // extreme situations really just require thinks to get out the way
        if (FSUtil.HighMemUse)  // We have a high memory situation before starting a new operation
        {
          GC.Collect();
          if (FSUtil.HighMemUse)
          {
            throw (new OutOfMemoryException("Item Detail Layout requires too much memory for display"));
          }
        }
        // look for clusters in use
        CreateClusterLayoutImages(FileDetail,Convert.ToInt32(Math.Ceiling(textParams.Height)),ForUpdate);
        // Reached only on success, so any earlier error message is hidden.
        ItemDetailContentsErrorText.Visibility = Visibility.Collapsed;
        ItemDetailContentsErrorText.Text = String.Empty;
      }
      catch (System.Exception ExecError)
      {
        commitingError = true;
        DisplayItemDetailLayoutError(ExecError);
      }
      // Runs on both paths, so the display info and the stored setup error are consumed by this
      // call whether or not it failed.
      m_ClusterLayoutDisplayInfo = null;
      m_ClusterLayoutSetupError = null;

      if (commitingError)
      {
        m_SelectItemLayoutError = true;
        GC.Collect();
      }
      return;
    }

    /// <summary>
    /// Empties every layout map and both layout grids so nothing partial stays on screen, then
    /// shows the error text; an out-of-memory failure gets a fixed message instead of the exception
    /// text.
    /// </summary>
    private void DisplayItemDetailLayoutError(Exception ErrorExc)
    {
      m_ClusterLayoutRecordIDMap.Clear();
      m_ClusterLayoutDetailAttrMap.Clear();
      m_ClusterLayoutHighlights.Clear();
      m_ClusterLayoutDisplayedCanvasMap = new Dictionary<FileAttributeInfo,Canvas>();
      ItemDetailContentsLayoutGrid.Children.Clear();
      ItemDetailContentsLayoutGrid.RowDefinitions.Clear();
      ItemDetailRecordContentsLayoutGrid.Children.Clear();
      ItemDetailRecordContentsLayoutGrid.RowDefinitions.Clear();
      if (ErrorExc is OutOfMemoryException)
      {
        ItemDetailContentsErrorText.Text = String.Format("Item Detail Layout Error:{0}Insufficient Memory",Environment.NewLine);
      }
      else
      {
        ItemDetailContentsErrorText.Text = String.Format("Item Detail Layout Error:{0}{1}",Environment.NewLine,ErrorExc.Message);
      }
      ItemDetailContentsErrorText.Visibility = Visibility.Visible;
      return;
    }

    /// <summary>
    /// Always does a full rebuild for the current FileAttrInfo, never an in-place update.
    /// </summary>
    private void SetItemDetailLayout()
    {
      DisplayItemDetailLayout(FileAttrInfo,false);
      return;
    }

    /// <summary>
    /// Fills the size panel for the selected item, and clears and collapses every quota field when
    /// there is no attribute data or quotas do not apply.
    /// </summary>
    private void SetItemDetailSizes()
    {
      if (ReferenceEquals(null,FileAttrInfo))
      {
        VolumeUsedText.Text = string.Empty;
        SizeRatioText.Text = string.Empty;
        QuotaIDText.Text = string.Empty;
        QuotaChgText.Text = string.Empty;
        QuotaRatioText.Text = string.Empty;
        QuotaIDLabel.Visibility = QuotaChgLabel.Visibility = QuotaRatioLabel.Visibility = System.Windows.Visibility.Collapsed;
        QuotaIDText.Visibility = QuotaChgText.Visibility = QuotaRatioText.Visibility = System.Windows.Visibility.Collapsed;
      }
      else
      {
        // general volume use
        UInt64 volUsed = FileAttrInfo.VolumeUsedSpace;
        // When no used-space figure is given, it is estimated as used file records times record
        // size plus clusters times cluster size, e.g. 2 × 1024 + 3 × 4096 = 14336 bytes.
        if (volUsed == 0)
        {
          volUsed = (UInt64)(FileAttrInfo.UsedFileIDs.Count * ActiveVolumeData.FileSystemRecordSize) + (FileAttrInfo.ClustersUsed * ActiveVolumeData.ClusterSize);
        }
        double sizeRatio = FileAttrInfo.ObjDetail.SizeRatio;
        VolumeUsedText.Text = FSUtil.GetLargeByteString(volUsed,AppOptions.GetDisplaySizesFormatString("{0} bytes",new int[] { 0 }),true);
        // A ratio of 0 is shown as 1.000 and, by the condition below, is never coloured.
        SizeRatioText.Text = String.Format("{0:N3}",(sizeRatio == 0.0d) ? 1.0d : sizeRatio);
        if (FileSLink.AppFeatureSupported(AppFeature.AppFeatureItemDetailSizeRatioHighlight) && (sizeRatio != 0.0d))
        {
          SizeRatioText.Foreground = System.Windows.Media.Brushes.Black;
          SizeRatioText.Background = (FileAttrInfo.ObjDetail.IsDirectory) ?
            FSUtil.GetSizeRatioBackgroundBrush(sizeRatio,FileAttrInfo.ObjDetail.DirEntriesSize,true):
            FSUtil.GetSizeRatioBackgroundBrush(sizeRatio,FileAttrInfo.ObjDetail.FileSize,false);
          SizeRatioText.Padding = new System.Windows.Thickness(2,0,2,0);
        }
        else
        {
          SizeRatioText.Foreground = (SolidColorBrush)(this.FindResource("ItemDetailInfoBrush"));
          SizeRatioText.Background = null;
          SizeRatioText.Padding = new System.Windows.Thickness(0);
        }
        // Quota fields appear only when the feature is supported, the volume reports the quota
        // flag, and the item has a positive quota ID or charge.
        if (FileSLink.AppFeatureSupported(AppFeature.QuotaUsageInfo) && ActiveVolumeData.FileSystemFlagSet(FileSystemFlags.FILE_VOLUME_QUOTAS))
        {
          if ((FileAttrInfo.ObjDetail.QuotaID > 0) || (FileAttrInfo.ObjDetail.QuotaCharge > 0))
          {
            // A quota name is preferred when owner notes are supported and the name is non-empty;
            // otherwise the numeric ID is shown, for example #1,024.
            if (FileSLink.AppFeatureSupported(AppFeature.QuotaOwnerNotes) && (!string.IsNullOrEmpty(FileAttrInfo.ObjDetail.QuotaName)))
            {
              QuotaIDText.Text = FileAttrInfo.ObjDetail.QuotaName;
            }
            else
            {
              QuotaIDText.Text = String.Format("#{0:N0}",FileAttrInfo.ObjDetail.QuotaID);
            }
            QuotaChgText.Text = FSUtil.GetLargeByteString(FileAttrInfo.ObjDetail.QuotaCharge,AppOptions.GetDisplaySizesFormatString("{0}",new int[] { 0 }),true);
            // A zero charge would make the ratio a division by zero, so the ratio row is hidden
            // instead.
            if (FileAttrInfo.ObjDetail.QuotaCharge == 0)
            {
              // handle zero division
              QuotaRatioText.Text = string.Empty;
              QuotaRatioLabel.Visibility = System.Windows.Visibility.Collapsed;
              QuotaRatioText.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
              // Volume use over quota charge, e.g. 8192 used against a 4096 charge shows 2.000.
              double volChgRatio = (double)FileAttrInfo.ObjDetail.VolumeUsed / FileAttrInfo.ObjDetail.QuotaCharge;
              QuotaRatioText.Text = string.Format("{0:N3}",volChgRatio);
              QuotaRatioLabel.Visibility = System.Windows.Visibility.Visible;
              QuotaRatioText.Visibility = System.Windows.Visibility.Visible;
              // Equal values (a ratio of exactly 1) or an unsupported ratio feature get the plain
              // info style; any other ratio is coloured, with directories judged by their entries
              // size.
              if ((FileAttrInfo.ObjDetail.QuotaCharge == FileAttrInfo.ObjDetail.VolumeUsed) || (!FileSLink.AppFeatureSupported(AppFeature.AppFeatureItemDetailSizeQuotaRatio)))
              {
                QuotaRatioText.Foreground = (SolidColorBrush)(this.FindResource("ItemDetailInfoBrush"));
                QuotaRatioText.Background = null;
                QuotaRatioText.Padding = new System.Windows.Thickness(0);
              }
              else
              {
                QuotaRatioText.Foreground = System.Windows.Media.Brushes.Black;
                QuotaRatioText.Background = (FileAttrInfo.ObjDetail.IsDirectory)?
                  FSUtil.GetQuotaRatioBackgroundBrush(volChgRatio,FileAttrInfo.ObjDetail.DirEntriesSize,true):
                  FSUtil.GetQuotaRatioBackgroundBrush(volChgRatio,FileAttrInfo.ObjDetail.VolumeUsed,false);
                QuotaRatioText.Padding = new System.Windows.Thickness(2,0,2,0);
              }
            }
            QuotaIDLabel.Visibility = QuotaChgLabel.Visibility = System.Windows.Visibility.Visible;
            QuotaIDText.Visibility = QuotaChgText.Visibility = System.Windows.Visibility.Visible;
          }
          else
          {
            QuotaIDText.Text = string.Empty;
            QuotaChgText.Text = string.Empty;
            QuotaRatioText.Text = string.Empty;
            QuotaIDLabel.Visibility = QuotaChgLabel.Visibility = QuotaRatioLabel.Visibility = System.Windows.Visibility.Collapsed;
            QuotaIDText.Visibility = QuotaChgText.Visibility = QuotaRatioText.Visibility = System.Windows.Visibility.Collapsed;
          }
        }
        else
        {
          QuotaIDText.Text = string.Empty;
          QuotaChgText.Text = string.Empty;
          QuotaRatioText.Text = string.Empty;
          QuotaIDLabel.Visibility = QuotaChgLabel.Visibility = QuotaRatioLabel.Visibility = System.Windows.Visibility.Collapsed;
          QuotaIDText.Visibility = QuotaChgText.Visibility = QuotaRatioText.Visibility = System.Windows.Visibility.Collapsed;
        }
      }

      // Directories show no displayed size; any other selected item is cast to FileInfo and its
      // length is shown.
      if (ReferenceEquals(null,SelectedItem))
      {
        DisplayedSizeText.Text = string.Empty;
      }
      else
      {
        DisplayedSizeText.Text = (SelectedItem is DirectoryInfo) ? string.Empty :
          FSUtil.GetLargeByteString((UInt64)((FileInfo)SelectedItem).Length,AppOptions.GetDisplaySizesFormatString("{0} bytes",new int[] { 0 }),true);
      }
      return;
    }

  }
}
