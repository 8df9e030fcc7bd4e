/*
 * Holds fixed values read across the program: cluster-layout and image sizes, limits and intervals
 * for tree-view sorting and refresh, memory thresholds, NTFS stream names, placeholder display
 * text, fonts, and service and web addresses. No member has instance state or behaviour, so
 * nothing depends on the order of calls.
 */
using System;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Every member is const or static, so callers reach them through the class name and never need
    /// an instance.
    /// </summary>
    class Constants
    {
        public const Byte ClusterLayoutRunGradientBuildGreyLevel = 0x38;
        public const Int32 MaxClusterLayoutRunHeight = 40;
        public const Int32 ClusterLayoutFragmentGapSize = 4;
        public const Int32 ClusterLayoutCanvasSideGaps = 8;
        /// <summary>
        /// A const string is copied into each assembly that reads it at compile time, so changing
        /// an address takes a rebuild of those assemblies as well as this one.
        /// </summary>
        public const String LicenseServiceAddress = "https://www.diskvendor.example/service/license/v1.0/LicService.svc/LicenseService";
        public const String FileServiceAddress = "https://www.diskvendor.example/service/files/v1.0/FilesService.svc/FilesService";
        public const Int32 ClusterLayoutHighlightRectangleBorderWidth = 3;
        public const Int32 VolumeImageSize = 24;
        public const Int32 ItemImageSize = 16;
        public const Int32 MidSmallItemImageSize = 20;
        public const Int32 LargerItemImageSize = 24;
        public const Int32 MsgImageSize = 32;
        public const Int32 MinRatioFilterClusterUseCount = 4;
        public const Int32 MaxTreeViewPartialSortCount = 32;
        public const Int32 MaxTreeViewPartialSortCheckCount = 128;
        public const Int32 MaxTreeViewPartialSortTime = 600;
        /// <summary>
        /// TimeSpan cannot be const, so these are static fields; the five-argument constructor
        /// takes days, hours, minutes, seconds and milliseconds, giving 10 ms here and 50 ms and
        /// 100 ms on the next two lines.
        /// </summary>
        public static TimeSpan TreeViewSortFullFinalSubfolderTimeSpan = new TimeSpan( 0, 0, 0, 0, 10 );
        public static TimeSpan TreeViewSortPartialMidListTimeSpan = new TimeSpan( 0, 0, 0, 0, 50 );
        public static TimeSpan TreeViewSortPartialTimeSpan = new TimeSpan( 0, 0, 0, 0, 100 );
        /// <summary>
        /// 400 ms here; the three-argument form on the next line takes hours, minutes and seconds,
        /// giving one second.
        /// </summary>
        public static TimeSpan TreeViewSortUpdateTimeSpan = new TimeSpan( 0, 0, 0, 0, 400 );
        public static TimeSpan LargeTreeViewSortUpdateTimeSpan = new TimeSpan( 0, 0, 1 );
        public const Int32 ClusterMapDrawHeight = 26;
        public const Int32 FreeSpaceDisplayFontSize = 10;
        public const Int32 ClusterLocateCanvasOverflowSize = 4;
        public const Int32 ClusterLocateArrowDispWidth = 5;
        public const Int64 TooMuchPrivateMemoryThreshold32 = 0x20000000;
        /// <summary>
        /// Twice the size of the 32 threshold's half again: 0x30000000 is 1.5 times 0x20000000.
        /// </summary>
        public const Int64 TooMuchPrivateMemoryThreshold64 = 0x30000000;
        /// <summary>
        /// NTFS attribute names: $I30 is the name NTFS gives a directory's index, $TXF_DATA belongs
        /// to transactional NTFS and $EFS holds encryption metadata.
        /// </summary>
        public const String DirectoryIndexStreamName = "$I30";
        public const String DirectoryIndexWithDataStreamName = "$I30Data";
        public const String TransactionFSStreamName = "$TXF_DATA";
        public const String EncryptionFSStreamName = "$EFS";
        /// <summary>
        /// {0} appears four times, after each of the first two closing sentences and twice before
        /// {1}, so a caller passing a line break for {0} gets a blank line before the detail in
        /// {1}; String.Format needs both arguments.
        /// </summary>
        public const String GeneralExceptionFormatString = "A general processing error has occurred.  We" +
                " are sorry for the inconvenience.{0}You may wish to stop and restart Disk Spectra before proceeding.{0}" +
                "If you continue to see this error, please report the problem to MITEVIO Systems." +
                "{0}{0}{1}";
        public const String PendingOperationNumberString = "...";
        public const Char DefaultNonPrintChar = '.';
        public const Int32 FreeSpaceDisplayYStartingOffset = 1;
        public const Int32 FreeSpaceDisplayHighlightOffset = 1;
        public const String NoListDisplayText = "<none>";
        public const String NotSetDisplayText = "<not set>";
        public const String UnnamedDisplayText = "<no name>";
        public const String StandardDataLinkDisplayName = "<standard data>";
        public const String DefaultIntegrityDisplayName = "<default>";
        public const String WindowTitleBaseAppName = "Disk Spectra";
        public const String HelpFileName = "DiskSpectraHelp.chm";
        public const String DataBindChildItemListName = "ChildItems";
        public const String SendErrFileMuxName = "__DS_SendErrFileMux";
        public const String HomeWebSite = "http://www.diskvendor.example";
        public const String ProductWebSite = "http://www.diskvendor.example/products/prods.aspx?id=E1BAA194-1316-44bc-A226-F2E2287DEA35";
        public const String LicenseWebSite = "http://www.diskvendor.example/products/prods.aspx?id=E1BAA194-1316-44bc-A226-F2E2287DEA35"
          + "&rteq=cont%3Dlic";
        /// <summary>
        /// Carries one {0} placeholder, so it must pass through String.Format; any literal brace
        /// added to it would have to be doubled.
        /// </summary>
        public const String TrialCodeWebSiteBase = "http://www.diskvendor.example/products/prods.aspx?id=E1BAA194-1316-44bc-A2" +
          "26-F2E2287DEA35&rteq=cont%3dactivate%26qry%3dprodver%253d{0}%2526prodid%253dD14505C2-D92C-47a2-84D1-" +
          "F263E39FCF9F";
        public const String DefaultSpaceLookupDisplayFontName = "Lucida Console";
        public const String DefaultItemClusterLayoutDisplayFontName = "Segoe UI";
        public const UInt16 FolderItemNotesValue_AltDataStreamShift = 58;
        public const UInt16 FolderItemNotesValue_LinkCountShift = 52;
        public const Int32 DefragUpdateTime = 3000;
        public const Int32 TreeViewVolumeSizeRecentUpdateTime = 10000;
        public const Int32 DefaultItemClusterLayoutDisplayFontSize = 9;
        public const Int32 ItemDetailClusterLayoutFileRecordWidth = 10;
        public const Int32 ItemDetailClusterLayoutMaxWidth = 50;
        public const Int32 TreeViewGUIUpdateTimeSpanTicks = 1000;
        public const Int32 TreeViewGUIUpdateDueSpanTicks = 6000;
        /// <summary>
        /// With four arguments the constructor takes days, hours, minutes and seconds, so this is
        /// two days; the three-argument lines below give two hours, ten minutes, twelve hours and
        /// five minutes.
        /// </summary>
        public static TimeSpan MessageUpdateTimeSpan = new TimeSpan(2, 0, 0, 0);
        public static TimeSpan MessagesAllowedTimeSpan = new TimeSpan(2, 0, 0);
        public static TimeSpan MessageReceivedUpdateTimeSpan = new TimeSpan(0, 10, 0);
        public static TimeSpan UpdatesUpdateTimeSpan = new TimeSpan(12, 0, 0);
        public static TimeSpan UpdatesReceivedUpdateTimeSpan = new TimeSpan(0, 5, 0);
        public const Int32 BaseCopyrightYear = 2011;
    }
}
