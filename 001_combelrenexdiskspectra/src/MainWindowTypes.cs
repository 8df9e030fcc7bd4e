/*
 * Declares the main window's private helper types: small enums and records that carry state
 * between its operations, such as volume display rows, defrag items, free-space search requests
 * and results, and cluster layout bitmaps. StatusMsg ranks status messages by a per-type priority,
 * then by type, then by case-insensitive text. FreeSpaceDisplayMetrics does most of the work for a
 * hex view. It measures sample strings in Lucida Console to fit data and content groups into a
 * given width. It then renders byte runs as hex groups plus a decoded column of characters or
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.ServiceModel.Channels;
using com.belrenex.diskspectra.data;
using com.belrenex.diskspectra.forms;
using com.belrenex.diskspectra.link;
using Microsoft.Win32;

namespace com.belrenex.diskspectra
{
   public partial class MainWindow : Window
   {
      /// <summary>
      /// Picks the bytes per hex group; the metrics constructor maps One, Two, Four and Eight to 1,
      /// 2, 4 and 8 bytes.
      /// </summary>
      private enum DisplayDataWidthMode
      {
         One,
            Two,
            Four,
            Eight
      }

      /// <summary>
      /// In GetDisplayStrings the group size picks the branch, so Byte matters only for 1-byte
      /// groups, Short for 2, Word for 4 and Long for 8. Any other value falls to the character or
      /// floating-point branch of that size.
      /// </summary>
      private enum DisplayContentFormat
      {
         AnsiChars,
            Unicode,
            Byte,
            Short,
            Word,
            Long,
            Float,
            Double
      }

      private enum DetailItemCollectState
      {
          SetItemClusterGroupList,
          SetAttrMap
      }

      private enum ReloadCurrentItemAction
      {
          None,
          NoAction,
          ExpandHardLinks,
          ExpandDataStreams,
          PostDefrag,
      }

       private enum FreeSpaceClusterSource
       {
           None,
           FreeSelect,
           Searched,
       }
       
       /// <summary>
       /// Holds the UI elements of one volume's row together with its drive info and grid row
       /// index.
       /// </summary>
       private class VolumeDisplayElements:IDisposable
      {
         public DispDriveInfo DriveInfo;
         public Border HighlightBorder;
         public Image Icon;
         public TextBlock NameText;
         public TextBlock FmtText;
         public TextBlock LabelText;
         public TextBlock SizeText;
         public Grid FreeSpaceGrid;
         public Rectangle FullSpaceBar;
         public Rectangle FreeSpaceBar;
         public TextBlock FreeSpaceText;
         public int RowIndex;
         private bool m_Disposed;

         public VolumeDisplayElements(DispDriveInfo NewDriveInfo, int NewRowIndex)
         {
            this.DriveInfo = NewDriveInfo;
            this.RowIndex = NewRowIndex;
         }

         ~VolumeDisplayElements()
         {
            this.Dispose(false);
         }

         /// <summary>
         /// The finalizer and Dispose both just drop the element references and set the flag, so
         /// later calls do nothing. The Disposing argument does not change what happens, and
         /// DriveInfo is kept.
         /// </summary>
         private void Dispose(bool Disposing)
         {
            if(!this.m_Disposed)
            {
               this.HighlightBorder = null;
               this.FreeSpaceGrid = null;
               this.Icon = null;
               this.NameText = this.FmtText = this.LabelText = this.SizeText = this.FreeSpaceText = null;
               this.FullSpaceBar = this.FreeSpaceBar = null;

               this.m_Disposed = true;
            }
         }

         public void Dispose()
         {
            this.Dispose(true);
            // Once released explicitly, the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
         }
      }

       /// <summary>
       /// Ties the three text blocks of one detail row to the cluster range they show and its row
       /// number.
       /// </summary>
       private class DetailDataTextGroup
       {
           public TextBlock CountBlock;
           public TextBlock RangeBlock;
           public TextBlock SizeBlock;
           public ClusterRange RangeInfo;
           public int RowNumber;

           public DetailDataTextGroup(TextBlock AddCountBlock, TextBlock AddRangeBlock,
               TextBlock AddSizeBlock, ClusterRange AddRangeInfo, int AddRowNumber)
           {
               CountBlock = AddCountBlock;
               RangeBlock = AddRangeBlock;
               SizeBlock = AddSizeBlock;
               RangeInfo = AddRangeInfo;
               RowNumber = AddRowNumber;
           }
       }

       /// <summary>
       /// Pairs a handle built from the file system item with its volume and detail, plus the last
       /// fragment count a caller stored.
       /// </summary>
       private class DefragItemInfo
       {
          private DefragItemHandle m_DefragItemHandle;
          private FileVolumeData m_Volume;
          private FileObjDetail m_FileDetail;
          private uint m_LastUpdatedFragmentCount;

          public DefragItemInfo(FileSystemInfo DefragItem, FileObjDetail ObjDetail,
             FileVolumeData Volume)
          {
             m_DefragItemHandle = new DefragItemHandle(DefragItem);
             m_Volume = Volume;
             m_FileDetail = ObjDetail;
             // Holds uint.MaxValue until a caller sets UpdatedFragmentCount.
             m_LastUpdatedFragmentCount = uint.MaxValue;
          }

          /// <summary>
          /// The stop request is forwarded to the handle created in the constructor.
          /// </summary>
          public void SetStopEvent()
          {
             m_DefragItemHandle.SetStopEvent();
          }

          public FileObjDetail ObjDetail
          {
             get
             {
                return m_FileDetail;
             }
          }

          public DefragItemHandle ItemHandle
          {
             get
             {
                return m_DefragItemHandle;
             }
          }

          public FileSystemInfo DefragItem
          {
             get
             {
                return m_DefragItemHandle.DefragItem;
             }
          }

          public FileVolumeData Volume
          {
             get
             {
                return m_Volume;
             }
          }

          /// <summary>
          /// Read and written only by callers; nothing in this class updates it.
          /// </summary>
          public uint UpdatedFragmentCount
          {
             get
             {
                return m_LastUpdatedFragmentCount;
             }

             set
             {
                m_LastUpdatedFragmentCount = value;
             }
          }
       }

      /// <summary>
      /// Bundles a file, its volume and a clusters-per-group count into one value.
      /// </summary>
      private struct DetailItemCollectInfo
      {
         public FileSystemInfo FileInfo;
         public FileVolumeData VolumeInfo;
         public ulong VolumeClustersPerGroup;

         public DetailItemCollectInfo(FileSystemInfo GetFileInfo, FileVolumeData GetVolumeInfo, ulong UseClustersPerGroup)
         {
            FileInfo = GetFileInfo;
            VolumeInfo = GetVolumeInfo;
            VolumeClustersPerGroup = UseClustersPerGroup;
         }
      }

       /// <summary>
       /// Describes a span of clusters on one volume: start cluster as ulong and count as long.
       /// </summary>
       private struct FreeSpaceClearInfo
       {
           public ulong ClusterNumber;
           public long NumberOfClusters;
           public FileVolumeData VolumeData;

           public FreeSpaceClearInfo(ulong ClearClusterNumber, long ClearClusterCount, FileVolumeData UseVolume)
           {
               ClusterNumber = ClearClusterNumber;
               NumberOfClusters = ClearClusterCount;
               VolumeData = UseVolume;
           }
       }
       
        /// <summary>
        /// Keeps everything BitmapSource.Create needs, plus the canvas height and the map of
        /// cluster ranges to highlight rectangles, so the bitmap can be built later from stored
        /// pixels.
        /// </summary>
        private class ClusterLayoutCanvasInfo
        {
            private int m_SetCanvasHeight;
            private Dictionary<ClusterRange, Rect> m_LayoutHighlightList;

            int m_PixelWidth;
            int m_PixelHeight;
            int m_Stride;
            double m_DPI_X;
            double m_DPI_Y;
            PixelFormat m_PixFmt;
            BitmapPalette m_Palette;
            Array m_Pixels;
            
            public ClusterLayoutCanvasInfo(int pixelWidth, int pixelHeight, double dpiX, double dpiY,
                PixelFormat pixelFormat, BitmapPalette palette, Array pixels, int stride,
                int CanvasHeight, Dictionary<ClusterRange, Rect> LayoutLocateList)
            {
                m_SetCanvasHeight = CanvasHeight;
                m_LayoutHighlightList = LayoutLocateList;
                m_PixelWidth = pixelWidth;
                m_PixelHeight = pixelHeight;
                m_DPI_X = dpiX;
                m_DPI_Y = dpiY;
                m_PixFmt = pixelFormat;
                m_Palette = palette;
                m_Stride = stride;
                m_Pixels = pixels;
            }

            public ImageSource ImageSrc
            {
                get
                {
                    // Builds a new BitmapSource on every read. The stride must cover one full row
                    // of pixelWidth pixels in the stored format and the array must hold
                    // pixelHeight rows, or Create throws.
                    return BitmapSource.Create(m_PixelWidth, m_PixelHeight,
                        m_DPI_X, m_DPI_Y, m_PixFmt, m_Palette, m_Pixels, m_Stride);
                }
            }

            public Dictionary<ClusterRange, Rect> LayoutHighlightList
            {
                get
                {
                    return m_LayoutHighlightList;
                }
            }

            public int SetCanvasHeight
            {
                get
                {
                    return m_SetCanvasHeight;
                }
            }
        }

      /// <summary>
      /// Carries one free-space search request: start cluster, direction, mode and text options. In
      /// numeric mode it also holds the parsed float and integer forms of the search text.
      /// </summary>
      private struct FreeSpaceFindInfo
      {
         public Nullable<ulong> StartingCluster;
         public bool MoveForward;
         public FreeSpaceSearchMode UseSearch;
         public bool CaseSensitive;
         public bool MatchStartString;
         public string SearchText;
         public double SearchFloat;
         public long SearchInt;
         public bool FloatDoublePrecision;
         public bool IntUnsigned;
         public bool IntSigned;
         public FileVolumeData VolumeData;

         /// <summary>
         /// Defaults: no start cluster, forward, Continue mode, empty text and no numeric forms.
         /// </summary>
         public FreeSpaceFindInfo(FileVolumeData UseVolume)
         {
             StartingCluster = null;
             MoveForward = true;
             UseSearch = FreeSpaceSearchMode.Continue;
             CaseSensitive = false;
             MatchStartString = false;
             SearchText = string.Empty;
             SearchFloat = 0;
             SearchInt = 0;
             FloatDoublePrecision = false;
             IntUnsigned = IntSigned = false;
             VolumeData = UseVolume;
         }

         public FreeSpaceFindInfo(Nullable<ulong> FindStart, bool Forward, FreeSpaceSearchMode SearchMode,
            bool CaseSensitiveText, bool StringStartText, string FindText,
            FileVolumeData UseVolume)
         {
             SearchFloat = 0;
             SearchInt = 0;
             FloatDoublePrecision = false;
             IntUnsigned = IntSigned = false;
             StartingCluster = FindStart;
             MoveForward = Forward;
             UseSearch = SearchMode;
             CaseSensitive = CaseSensitiveText;
             MatchStartString = StringStartText;
             SearchText = FindText;
             // Only Numeric mode parses SearchText; in other modes the numeric fields keep the
             // zero and false values set above.
             if(UseSearch == FreeSpaceSearchMode.Numeric)
             {
                 double setFloat;
                 long setInt;
                 ulong fromUInt;
                 
                 setFloat = 0;
                 setInt = 0;
                 // double.Parse follows the current culture; text it rejects, including null,
                 // leaves SearchFloat at 0.
                 try
                 {
                     setFloat = double.Parse(SearchText);
                 }
                 catch
                 {
                     setFloat = 0;
                 }

                 // Integer parsing tries signed first: "-5" gives SearchInt -5 with only IntSigned
                 // set, while "5" sets both flags.
                 try
                 {
                     setInt = long.Parse(SearchText);
                     IntSigned = true;
                     if(setInt >= 0)
                     {
                         IntUnsigned = true;
                     }
                 }
                 catch
                 {
                     // Values above long.MaxValue but within ulong keep their bits:
                     // "18446744073709551615" becomes SearchInt -1 with only IntUnsigned set. Text
                     // fitting neither type leaves both flags false and SearchInt 0.
                     try
                     {
                         fromUInt = ulong.Parse(SearchText);
                         setInt = BitConverter.ToInt64(BitConverter.GetBytes(fromUInt), 0);
                         IntUnsigned = true;
                     }
                     catch
                     {
                         setInt = 0;
                     }
                 }

                 // Flags values outside float's range: 1e39 sets it while 1.5 does not, and a
                 // value exactly at plus or minus float.MaxValue also counts.
                 FloatDoublePrecision = (setFloat >= float.MaxValue || setFloat <= float.MinValue);
                 SearchFloat = setFloat;
                 SearchInt = setInt;
             }
             
             VolumeData = UseVolume;
         }
      }
       
        /// <summary>
        /// Pairs a canvas with the rectangle on it that shows a cluster range.
        /// </summary>
        private struct ClusterLayoutLocate
        {
            public Canvas DisplayCanvas;
            public Rect DisplayArea;

            public ClusterLayoutLocate(Canvas ShowCanvas, Rect RangeArea)
            {
                DisplayCanvas = ShowCanvas;
                DisplayArea = RangeArea;
            }
        }
      
      /// <summary>
      /// Cluster bytes read from free space plus the nullable number of the next cluster.
      /// </summary>
      private class FreeSpaceDataInfo
      {
          public Nullable<ulong> NextClusterNumber;
          public byte[] FoundSpaceData;

          public FreeSpaceDataInfo(Nullable<ulong> ClusterNumber, byte[] ClusterContentData)
          {
              NextClusterNumber = ClusterNumber;
              FoundSpaceData = ClusterContentData;
          }
      }

       /// <summary>
       /// Extends the read data with the request that produced it and the matches found in it.
       /// </summary>
       private class FreeSpaceFoundInfo :FreeSpaceDataInfo
       {
           public FreeSpaceFindInfo FindInfo;
           public List<FreeSpaceMatch> MatchData;

           public FreeSpaceFoundInfo(FreeSpaceFindInfo FindData, Nullable<ulong> ClusterNumber, byte[] ClusterContentData, List<FreeSpaceMatch> ClusterMatchData) :
               base(ClusterNumber, ClusterContentData)
           {
               this.FindInfo = FindData;
               this.MatchData = ClusterMatchData;
           }
       }
       
      /// <summary>
      /// Lower priority numbers rank first. CompareTo, Equals and the comparison operators all rank
      /// by priority, then by the type's enum value, then by message text ignoring case.
      /// </summary>
      private class StatusMsg :IComparable
      {
         private string m_Message;
         private StatusMsgType m_Type;
         private uint m_Priority;

         /// <summary>
         /// Free space and item select operations get 100, folder and folder tree operations 300,
         /// current-state messages 500 and any other type 5000.
         /// </summary>
         private static uint GetPriority(StatusMsgType ChkType)
         {
            switch(ChkType)
            {
               // higher priority = lower number
               
               case StatusMsgType.FreeSpaceOperation:
                  return 100;

               case StatusMsgType.FreeSpaceCurrent:
                  return 500;

               case StatusMsgType.ItemSelectOperation:
                  return 100;

               case StatusMsgType.ItemFolderOperation:
                  return 300;

               case StatusMsgType.ItemCurrent:
                  return 500;

               case StatusMsgType.ItemFolderTreeOperation:
                  return 300;

               default:
                  return 5000;
            }
         }

         public StatusMsg(StatusMsgType MsgType, string Message)
         {
            this.m_Message = Message;
            this.m_Type = MsgType;
            m_Priority = GetPriority(MsgType);
         }

         public StatusMsgType MsgType
         {
            get
            {
               return m_Type;
            }
         }

         public string Message
         {
            get
            {
               return m_Message;
            }
         }

         #region IComparable Members

         public int CompareTo(object obj)
         {
            // A null argument ranks below this message, so the result is 1; a non-StatusMsg object
            // ranks above it.
            if(ReferenceEquals(null, obj))
            {
               return 1;
            }

            StatusMsg ChkObj = obj as StatusMsg;

            if(ReferenceEquals(null, ChkObj))
            {
               return -1;
            }

            if(m_Priority < ChkObj.m_Priority)
            {
               return -1;
            }

            if(m_Priority > ChkObj.m_Priority)
            {
               return 1;
            }

            if(m_Type < ChkObj.m_Type)
            {
               return -1;
            }

            if(m_Type > ChkObj.m_Type)
            {
               return 1;
            }

            // Upper-casing follows the current culture; messages differing only in letter case
            // compare equal, so Equals treats them as the same.
            return this.m_Message.ToUpper().CompareTo(ChkObj.m_Message.ToUpper());
         }

         #endregion

         public override bool Equals(object obj)
         {
            return (this.CompareTo(obj) == 0);
         }

         public override int GetHashCode()
         {
            return this.m_Type.GetHashCode() ^ this.m_Message.GetHashCode();
         }

         /// <summary>
         /// Two nulls are equal and one null never equals a message; otherwise Equals decides.
         /// </summary>
         public static bool operator == (StatusMsg Op1, StatusMsg Op2)
         {
            if(ReferenceEquals(Op1, Op2))
            {
               return true;
            }

            if(ReferenceEquals(Op1, null) || ReferenceEquals(Op2, null))
            {
               return false;
            }

            return Op1.Equals(Op2);
         }

         public static bool operator != (StatusMsg Op1, StatusMsg Op2)
         {
            return !(Op1 == Op2);
         }

         /// <summary>
         /// In each ordering operator a null left operand counts as smallest: null &lt; message is
         /// true and null &gt; message is false. A non-null left with a null right goes to
         /// CompareTo, which ranks the message above null.
         /// </summary>
         public static bool operator < (StatusMsg Op1, StatusMsg Op2)
         {
            if(ReferenceEquals(Op1, Op2))
            {
               return false;
            }

            if(ReferenceEquals(Op1, null))
            {
               return true;
            }

            if(Op1.CompareTo(Op2) >= 0)
            {
               return false;
            }

            return true;
         }

         public static bool operator > (StatusMsg Op1, StatusMsg Op2)
         {
            if(ReferenceEquals(Op1, Op2))
            {
               return false;
            }

            if(ReferenceEquals(Op1, null))
            {
               return false;
            }

            if(Op1.CompareTo(Op2) <= 0)
            {
               return false;
            }

            return true;
         }

         public static bool operator <= (StatusMsg Op1, StatusMsg Op2)
         {
            if(ReferenceEquals(Op1, Op2))
            {
               return true;
            }

            if(ReferenceEquals(Op1, null))
            {
               return true;
            }

            if(Op1.CompareTo(Op2) > 0)
            {
               return false;
            }

            return true;
         }

         public static bool operator >= (StatusMsg Op1, StatusMsg Op2)
         {
            if(ReferenceEquals(Op1, Op2))
            {
               return true;
            }

            if(ReferenceEquals(Op1, null))
            {
               return false;
            }

            if(Op1.CompareTo(Op2) < 0)
            {
               return false;
            }

            return true;
         }
      }

      /// <summary>
      /// Position and text for a highlight label, as a single string, a list or both. The
      /// single-string form leaves TextList null, and the list form sets Text to empty.
      /// </summary>
      private struct HighlightTextRect
      {
         public double LeftPos;
         public double TopPos;
         public string Text;

         public List<string> TextList;

         public HighlightTextRect(double AtLeft, double AtTop, string DisplayString)
         {
            this.LeftPos = AtLeft;
            this.TopPos = AtTop;
            this.Text = DisplayString;
            this.TextList = null;
         }

         public HighlightTextRect(double AtLeft, double AtTop, List<string> DisplayStrings)
         {
            this.LeftPos = AtLeft;
            this.TopPos = AtTop;
            this.Text = String.Empty;
            this.TextList = DisplayStrings;
         }

         public HighlightTextRect(double AtLeft, double AtTop, string DisplayString, List<string> DisplayStrings)
         {
            this.LeftPos = AtLeft;
            this.TopPos = AtTop;
            this.Text = DisplayString;
            this.TextList = DisplayStrings;
         }
      }

      /// <summary>
      /// Measures a hex view layout for a byte buffer at a given width and turns byte runs into a
      /// hex data string and a matching decoded content string.
      /// </summary>
      private class FreeSpaceDisplayMetrics
      {
         /// <summary>
         /// Walks ByteCount bytes from ByteOffset in groups of UseBytesPerGroup, appending each
         /// group's hex and decoded form followed by a space. A trailing partial group uses the
         /// remaining count as its size: 6 bytes in groups of 4 give a 4-byte group then a 2-byte
         /// group. A remainder of 3 matches no case and adds no text, but the offset still moves
         /// past it.
         /// </summary>
         private void GetDisplayStrings(byte[] ByteData, int ByteCount,
             int UseBytesPerGroup, DisplayContentFormat UseContentDisplayMode, bool CommaFormat,
             ref int ByteOffset, out string DataString, out string ContentString)
         {
             StringBuilder DataSB;
             StringBuilder ContentSB;
             int StrPad;
             int UseCount;
             
             DataSB = new StringBuilder();
             ContentSB = new StringBuilder();

             StrPad = 0;
             // Only the pad length is used: the width of the largest value for the format, so
             // numbers line up right-aligned.
             GetContentSampleString(UseContentDisplayMode, CommaFormat, out StrPad);

            while(ByteCount > 0)
            {
                UseCount = (ByteCount >= UseBytesPerGroup) ? UseBytesPerGroup : ByteCount;
                switch(UseCount)
                {
                    case 1:
                        DataSB.Append(String.Format("{0:X2} ", ByteData[ByteOffset]));
                        if(UseContentDisplayMode == DisplayContentFormat.Byte)
                        {
                            // Byte mode right-aligns the decimal value: 7 with a pad of 3 becomes
                            // two spaces then 7.
                            ref byte nextByte = ref ByteData[ByteOffset];
                            string setStr = nextByte.ToString(CommaFormat ? "N0" : "G");
                            ContentSB.Append(String.Format("{0}{1} ", new string(' ', StrPad - setStr.Length), setStr));
                        }
                        else
                        {
                            // Other formats decode this single byte as UTF-8 and pass the
                            // character through the font glyph set before display.
                            char[] ShowChar = Encoding.UTF8.GetChars(ByteData, ByteOffset, 1);
                            char DisplayChar = DisplayGlyphInfo.DisplayChar(ShowChar[0]);
                            ContentSB.Append(String.Format("{0} ", DisplayChar));
                        }
                        break;

                    case 2:
                        // BitConverter reads in machine byte order, so on little-endian systems
                        // the bytes 01 02 show as 0201.
                        DataSB.Append(String.Format("{0:X4} ", BitConverter.ToInt16(ByteData, ByteOffset)));
                        if (UseContentDisplayMode == DisplayContentFormat.Short)
                        {
                            ushort nextShort = BitConverter.ToUInt16(ByteData, ByteOffset);
                            string setStr = nextShort.ToString(CommaFormat ? "N0" : "G");
                            ContentSB.Append(String.Format("{0}{1} ", new string(' ', StrPad - setStr.Length), setStr));
                        }
                        else
                        {
                            // Outside Short mode, two bytes decode as one UTF-16 little-endian
                            // character.
                            char[] ShowChar = Encoding.Unicode.GetChars(ByteData, ByteOffset, 2);
                            char DisplayChar = DisplayGlyphInfo.TypeDisplayChar(ShowChar[0]);
                            ContentSB.Append(String.Format("{0} ", DisplayChar));
                        }
                        break;

                    case 4:
                        DataSB.Append(String.Format("{0:X8} ", BitConverter.ToInt32(ByteData, ByteOffset)));
                        string setFormattedNumber;
                        // Four-byte groups show as unsigned in Word mode and as a float in any
                        // other mode, with NaN written as the current UI culture's NaN symbol.
                        if (UseContentDisplayMode == DisplayContentFormat.Word)
                        {
                            uint nextWord = BitConverter.ToUInt32(ByteData, ByteOffset);
                            setFormattedNumber = nextWord.ToString(CommaFormat ? "N0" : "G");
                        }
                        else
                        {
                            float nextFloat = BitConverter.ToSingle(ByteData, ByteOffset);
                            if(Single.IsNaN(nextFloat))
                            {
                                setFormattedNumber = CultureInfo.CurrentUICulture.NumberFormat.NaNSymbol;
                            }
                            else
                            {
                                setFormattedNumber = String.Format("{0:G}", nextFloat);
                            }
                        }

                        ContentSB.Append(String.Format("{0}{1} ", new string(' ', StrPad - setFormattedNumber.Length), setFormattedNumber));
                        break;

                    case 8:
                        DataSB.Append(String.Format("{0:X16} ", BitConverter.ToInt64(ByteData, ByteOffset)));

                        // Eight-byte groups follow the same pattern: unsigned in Long mode, double
                        // otherwise.
                        if (UseContentDisplayMode == DisplayContentFormat.Long)
                        {
                            ulong nextLong = BitConverter.ToUInt64(ByteData, ByteOffset);
                            setFormattedNumber = nextLong.ToString(CommaFormat ? "N0" : "G");
                        }
                        else
                        {
                            double nextDouble = BitConverter.ToDouble(ByteData, ByteOffset);
                            if(Double.IsNaN(nextDouble))
                            {
                                setFormattedNumber = CultureInfo.CurrentUICulture.NumberFormat.NaNSymbol;
                            }
                            else
                            {
                                setFormattedNumber = String.Format("{0:G}", nextDouble);
                            }
                        }

                        ContentSB.Append(String.Format("{0}{1} ", new string(' ', StrPad - setFormattedNumber.Length), setFormattedNumber));
                        break;

                    default:
                        break;
                }

                ByteOffset += UseCount;
                ByteCount -= UseCount;
            }

            DataString = DataSB.ToString();
            ContentString = ContentSB.ToString();
         }

         /// <summary>
         /// Returns the widest sample value for a format plus a trailing space, and sets PadLength
         /// to that value's width. Short without commas gives "65535 " and 5, and the character
         /// formats give "X " and 1. Float and Double take their widths from FSUtil, and unlisted
         /// formats get an empty sample and 0.
         /// </summary>
         static private string GetContentSampleString(DisplayContentFormat ContentFormat, bool CommaFormat, out int PadLength)
         {
             string sample = String.Empty;

             switch(ContentFormat)
             {
                 case DisplayContentFormat.AnsiChars:
                     sample = "X ";
                     PadLength = sample.Length - 1;
                     break;

                 case DisplayContentFormat.Byte:
                     sample = String.Format(CommaFormat ? "{0:N0} " : "{0} ", (byte)255);
                     PadLength = sample.Length - 1;
                     break;

                 case DisplayContentFormat.Unicode:
                     sample = "X ";
                     PadLength = sample.Length - 1;
                     break;

                 case DisplayContentFormat.Short:
                     sample = String.Format(CommaFormat ? "{0:N0} " : "{0} ", ushort.MaxValue);
                     PadLength = sample.Length - 1;
                     break;

                 case DisplayContentFormat.Word:
                     sample = String.Format(CommaFormat ? "{0:N0} " : "{0} ", uint.MaxValue);
                     PadLength = sample.Length - 1;
                     break;

                 case DisplayContentFormat.Float:
                     sample = new string('X', FSUtil.SinglePrecisionPadLen) + " ";
                     PadLength = FSUtil.SinglePrecisionPadLen;
                     break;

                 case DisplayContentFormat.Long:
                     sample = String.Format(CommaFormat ? "{0:N0} " : "{0} ", ulong.MaxValue);
                     PadLength = sample.Length - 1;
                     break;

                 case DisplayContentFormat.Double:
                     sample = new string('X', FSUtil.DoublePrecisionPadLen) + " ";
                     PadLength = FSUtil.DoublePrecisionPadLen;
                     break;

                 default:
                     PadLength = 0;
                     break;
             }
             
             return sample;
         }

         /// <summary>
         /// All measurements use this monospaced typeface at size 10.
         /// </summary>
         public Typeface DrawFace = new Typeface("Lucida Console");
         public FontGlyphSet DisplayGlyphInfo = FSUtil.GetFontGlyphInfo("Lucida Console");

         /// <summary>
         /// Constructor results: group size, groups and bytes per line, line count including a
         /// partial last line, and that partial line's byte count.
         /// </summary>
         public int BytesPerGroup;
         public int GroupsPerLine;
         public int BytesPerLine;
         public int GroupLines;
         public int LastLineBytes;
         /// <summary>
         /// Width of 100 sample characters, from which CharWidth gives one character's width.
         /// </summary>
         public double WidthPer100;

         public double OffsetCanvasWidth;
         public double DataCanvasWidth;
         public double ContentCanvasWidth;

         public double TextHeight;
         /// <summary>
         /// Line step is the tallest measured text plus 2.
         /// </summary>
         public double YOffsetInc;

         /// <summary>
         /// Offsets include each group's trailing space and give the step between groups; sizes
         /// exclude it and give the drawn width.
         /// </summary>
         public double DataGroupDisplayOffset;
         public double DataGroupDisplaySize;
         public double ContentGroupDisplayOffset;
         public double ContentGroupDisplaySize;
         public SolidColorBrush DisplayBrush;
         public DisplayDataWidthMode DataDisplayMode;
         public DisplayContentFormat ContentDisplayMode;

         /// <summary>
         /// Fits as many data-plus-content group pairs as the width left after the offset column
         /// allows, then splits ShowData into lines of that many bytes.
         /// </summary>
         public FreeSpaceDisplayMetrics(byte[] ShowData, double WorkSpace, DisplayDataWidthMode DisplayMode,
            DisplayContentFormat SetContentDisplayMode, SolidColorBrush SpaceDisplayBrush,
            uint ClusterSize, int MinClusterOffsetShowCharLen
            )
         {
            FormattedText TestStrInfo;
            FormattedText TestOffsetStrInfo;
            FormattedText TestDataGroupStrInfo;
            FormattedText TestContentGroupStrInfo;
            double SpaceLeft;
            string FmtStr;
            string ClusterSizeSample;
            string SampleStr;
            string SampleDataGroupStr;
            string SampleContentGroupStr;
            int ContentGroupPadLen;
            
            this.DataDisplayMode = DisplayMode;
            this.ContentDisplayMode = SetContentDisplayMode;
            this.DisplayBrush = SpaceDisplayBrush;
            
            // The offset column is sized from the cluster size in this format, or from
            // MinClusterOffsetShowCharLen X characters if that text is shorter.
            FmtStr = AppOptions.GetDisplaySizesFormatString(@"{0}", new int[] { 0 }, 4);
            ClusterSizeSample = String.Format(FmtStr, ClusterSize);

            SampleStr = new string('X', 100);
            SampleDataGroupStr = String.Empty;
            SampleContentGroupStr = String.Empty;
            ContentGroupPadLen = 0;
            switch(DisplayMode)
            {
               case DisplayDataWidthMode.One:
                  this.BytesPerGroup = 1;
                  SampleDataGroupStr = "00 ";
                  break;

               case DisplayDataWidthMode.Two:
                  this.BytesPerGroup = 2;
                  SampleDataGroupStr = "0000 ";
                  break;

               case DisplayDataWidthMode.Four:
                  this.BytesPerGroup = 4;
                  SampleDataGroupStr = "00000000 ";
                  break;

               case DisplayDataWidthMode.Eight:
                  this.BytesPerGroup = 8;
                  SampleDataGroupStr = "0000000000000000 ";
                  break;
                }

                // The content sample is measured without comma grouping.
                SampleContentGroupStr = GetContentSampleString(ContentDisplayMode, false, out ContentGroupPadLen);
            if (ClusterSizeSample.Length < MinClusterOffsetShowCharLen)
                { 
                    ClusterSizeSample = new string('X', MinClusterOffsetShowCharLen);
                } 
               
            TestStrInfo = new FormattedText(SampleStr, CultureInfo.CurrentUICulture,
               FlowDirection.LeftToRight, DrawFace, 10.0, DisplayBrush);

            TestOffsetStrInfo = new FormattedText(ClusterSizeSample, CultureInfo.CurrentUICulture,
               FlowDirection.LeftToRight, DrawFace, 10.0, DisplayBrush);

            TestDataGroupStrInfo = new FormattedText(SampleDataGroupStr, CultureInfo.CurrentUICulture,
               FlowDirection.LeftToRight, DrawFace, 10.0, DisplayBrush);

            TestContentGroupStrInfo = new FormattedText(SampleContentGroupStr, CultureInfo.CurrentUICulture,
               FlowDirection.LeftToRight, DrawFace, 10.0, DisplayBrush);

            this.OffsetCanvasWidth = TestOffsetStrInfo.Width;
            this.WidthPer100 = TestStrInfo.Width;
            // Width remaining for groups once the offset column is taken out.
            SpaceLeft = WorkSpace - TestOffsetStrInfo.Width;
            this.DataGroupDisplayOffset = TestDataGroupStrInfo.WidthIncludingTrailingWhitespace;
            this.DataGroupDisplaySize = TestDataGroupStrInfo.Width;
            this.ContentGroupDisplayOffset = TestContentGroupStrInfo.WidthIncludingTrailingWhitespace;
            this.ContentGroupDisplaySize = TestContentGroupStrInfo.Width;
            // Example: 600 units left, a data group of 54 and a content group of 21, both with
            // spaces, give floor(600 / 75) = 8 groups. With 4-byte groups that is 32 bytes per
            // line.
            this.GroupsPerLine = System.Convert.ToInt32(Math.Floor(SpaceLeft / (TestDataGroupStrInfo.WidthIncludingTrailingWhitespace
               + TestContentGroupStrInfo.WidthIncludingTrailingWhitespace)));
            // A width too narrow for one group still gets one, so a line can be wider than
            // WorkSpace.
            if(this.GroupsPerLine == 0)
            {
               this.GroupsPerLine = 1;
            }

            this.DataCanvasWidth = TestDataGroupStrInfo.WidthIncludingTrailingWhitespace * this.GroupsPerLine;
            this.ContentCanvasWidth = TestContentGroupStrInfo.WidthIncludingTrailingWhitespace * this.GroupsPerLine;
            this.BytesPerLine = this.GroupsPerLine * this.BytesPerGroup;

            // At 32 bytes per line, 100 bytes give 3 full lines and 4 left over, so GroupLines
            // ends at 4 and LastLineBytes at 4. An exact multiple leaves LastLineBytes 0 and adds
            // no line.
            this.GroupLines = (ShowData.Length / this.BytesPerLine);
            this.LastLineBytes = ShowData.Length - (this.GroupLines * this.BytesPerLine);
            this.TextHeight = Math.Max(TestContentGroupStrInfo.Height, Math.Max(TestOffsetStrInfo.Height, TestDataGroupStrInfo.Height));
            this.YOffsetInc = this.TextHeight + 2;
            if(this.LastLineBytes > 0)
            {
               this.GroupLines++;
            }
         }

         public double CharWidth
         {
            get
            {
               return this.WidthPer100 / 100.0;
            }
         }

         /// <summary>
         /// Uses the same format string as the cluster size sample that set the offset column
         /// width.
         /// </summary>
         public string FormatOffsetText(int ByteOffset)
         {
            string FmtStr;
            
            FmtStr = AppOptions.GetDisplaySizesFormatString(@"{0}", new int[] { 0 }, 4);
            return String.Format(FmtStr, ByteOffset);
         }

         public bool IsLastLineNumber(int LineNumber)
         {
            return (LineNumber == (this.GroupLines - 1) ? true : false);
         }

         /// <summary>
         /// A partial last line returns LastLineBytes, e.g. 4 for 100 bytes at 32 per line. Every
         /// other line, and a full last line, returns BytesPerLine.
         /// </summary>
         public int GetLineByteCount(int LineNumber)
         {
            if(!this.IsLastLineNumber(LineNumber))
            {
               return this.BytesPerLine;
            }
            if(this.LastLineBytes <= 0)
            {
               return this.BytesPerLine;
            }
            return this.LastLineBytes;
         }

         /// <summary>
         /// Uses this layout's group size and content format without comma grouping, and advances
         /// the caller's ByteOffset.
         /// </summary>
         public void GetDisplayStrings(byte[] ByteData, int ByteCount, ref int ByteOffset, out string DataString,
            out string ContentString)
         {
            GetDisplayStrings(ByteData, ByteCount, this.BytesPerGroup, this.ContentDisplayMode, false, ref ByteOffset, out DataString, out ContentString);
         }

         /// <summary>
         /// ByteOffset is taken by value, so the caller's offset does not move; only the hex string
         /// is returned.
         /// </summary>
         public void GetDataDisplayString(byte[] ByteData,
            int ByteCount, int ByteOffset, out string DataString)
         {
            string ContentString;

            this.GetDisplayStrings(ByteData, ByteCount, this.BytesPerGroup, this.ContentDisplayMode,
                false, ref ByteOffset, out DataString, out ContentString);
         }

         /// <summary>
         /// Content only, with a caller-chosen group size, format and comma grouping; the caller's
         /// offset is not changed.
         /// </summary>
         public void GetContentDisplayString(byte[] ByteData, DisplayContentFormat UseContentDisplayMode, bool CommaFormat,
            int ByteCount, int UseBytesPerGroup, int ByteOffset, out string ContentString)
         {
            string DataString;

            this.GetDisplayStrings(ByteData, ByteCount, UseBytesPerGroup, UseContentDisplayMode, CommaFormat,
                ref ByteOffset, out DataString, out ContentString);
         }

         /// <summary>
         /// Passes ByteCount as the group size, so the whole run is one group and text appears only
         /// when ByteCount is 1, 2, 4 or 8. For example, 4 bytes in Word mode give one unsigned
         /// number.
         /// </summary>
         public void GetContentDisplayString(byte[] ByteData, DisplayContentFormat UseContentDisplayMode, bool CommaFormat,
            int ByteCount, int ByteOffset, out string ContentString)
         {
            string DataString;

            this.GetDisplayStrings(ByteData, ByteCount, ByteCount, UseContentDisplayMode, CommaFormat,
                ref ByteOffset, out DataString, out ContentString);
         }
      }

      /// <summary>
      /// Groups a storyboard name with a timer and an image; the type only stores them.
      /// </summary>
      private class TimedStoryboard
      {
         public string BoardName
         {
            get;
            private set;
         }

         public System.Timers.Timer TimeoutTimer
         {
            get;
            private set;
         }

         public Image BoardReplaceImage
         {
            get;
            private set;
         }

         public TimedStoryboard(string StoryboardName, System.Timers.Timer ReplaceTimer, Image ReplaceImage)
         {
            this.BoardName = StoryboardName;
            this.TimeoutTimer = ReplaceTimer;
            this.BoardReplaceImage = ReplaceImage;
         }
      }
   }
}
