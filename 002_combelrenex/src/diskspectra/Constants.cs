/*
 * Shared fixed values for drawing sizes, sort and refresh timings, memory limits, stream names and
 * display text; the numbers and strings are compile-time constants, while the TimeSpan values are
 * static fields built when the type is first used.
 */
using System;

namespace com.belrenex.diskspectra
{
	// Constant Values used by the application

	internal class Constants
	{
		// Drawing related values
		public const byte	ClusterLayoutRunGradientBuildGreyLevel		= 56;
		public const int	MaxClusterLayoutRunHeight					= 40;
		public const int	ClusterLayoutFragmentGapSize				= 4;
		public const int	ClusterLayoutCanvasSideGaps					= 8;
		public const int	ClusterLayoutHighlightRectangleBorderWidth	= 3;
		public const int	VolumeImageSize								= 24;
		public const int	ItemImageSize								= 16;
		public const int	MidSmallItemImageSize						= 20;
		public const int	LargerItemImageSize							= 24;
		public const int	MsgImageSize								= 32;
		public const int	MinRatioFilterClusterUseCount				= 4;
		public const int	MaxTreeViewPartialSortCount					= 32;
		public const int	MaxTreeViewPartialSortCheckCount			= 128;
		public const int	MaxTreeViewPartialSortTime					= 600;	// Milliseconds
		public const int	ClusterMapDrawHeight						= 26;
		public const int	FreeSpaceDisplayFontSize					= 10;
		public const int	ClusterLocateCanvasOverflowSize				= 4;
		public const int	ClusterLocateArrowDispWidth					= 5;

		/// <summary>
		/// The five-argument TimeSpan constructor takes days, hours, minutes, seconds and
		/// milliseconds, so these four are 10, 50, 100 and 400 ms; the last uses the hours,
		/// minutes, seconds overload and is one second.
		/// </summary>
		public static TimeSpan TreeViewSortFullFinalSubfolderTimeSpan = new TimeSpan(0, 0, 0, 0, 10);
		public static TimeSpan TreeViewSortPartialMidListTimeSpan = new TimeSpan(0, 0, 0, 0, 50);
		public static TimeSpan TreeViewSortPartialTimeSpan = new TimeSpan(0, 0, 0, 0, 100);
		public static TimeSpan TreeViewSortUpdateTimeSpan = new TimeSpan(0, 0, 0, 0, 400);
		public static TimeSpan LargeTreeViewSortUpdateTimeSpan = new TimeSpan(0, 0, 1);

		/// <summary>
		/// Byte limits split by process bitness: 536870912 is 512 × 1024 × 1024 and 805306368 is
		/// 768 × 1024 × 1024.
		/// </summary>
		public const long TooMuchPrivateMemoryThreshold32 = 536870912;		// e.g., 512 megabytes
		public const long TooMuchPrivateMemoryThreshold64 = 805306368;		// e.g., 768 megabytes

		// Internal application values
		public static TimeSpan MessageUpdateTimeSpan = new TimeSpan(2, 0, 0, 0);
		public static TimeSpan MessagesAllowedTimeSpan = new TimeSpan(2, 0, 0);
		public static TimeSpan MessageReceivedUpdateTimeSpan = new TimeSpan(0, 10, 0);
		public static TimeSpan UpdatesUpdateTimeSpan = new TimeSpan(12, 0, 0);
		public static TimeSpan UpdatesReceivedUpdateTimeSpan = new TimeSpan(0, 5, 0);

		public const string LicenseServiceAddress = "https://www.northwindlabs.example/service/license/v1.0/LicService.svc/LicenseService";
        public const string FileServiceAddress = "https://www.northwindlabs.example/service/files/v1.0/FilesService.svc/FilesService";

        /// <summary>
        /// NTFS stream names kept as plain text; the leading dollar sign belongs to each name.
        /// </summary>
        public const string DirectoryIndexStreamName		= "$I30";
        public const string DirectoryIndexWithDataStreamName	= "$I30Data";
        public const string TransactionFSStreamName			= "$TXF_DATA";
        public const string EncryptionFSStreamName				= "$EFS";

        /// <summary>
        /// Takes two format arguments: {0} sits between the sentences and twice before the trailing
        /// {1}, so the first argument acts as a separator and the second is appended last.
        /// </summary>
        public const string GeneralExceptionFormatString		= "A general processing error has occurred.  We are sorry for the inconvenience.{0}You may wish to stop and restart Disk Spectra before proceeding.{0}If you continue to see this error, please report the problem to Northwind Labs.{0}{0}{1}";
		public const string PendingOperationNumberString		= "...";
		public const char DefaultNonPrintChar = '.';
        /// <summary>
        /// Angle-bracketed placeholder texts shown where a list, value or name is absent.
        /// </summary>
        public const string NoListDisplayText				= "<none>";
        public const string NotSetDisplayText				= "<not set>";
        public const string UnnamedDisplayText				= "<no name>";
        public const string StandardDataLinkDisplayName		= "<standard data>";
        public const string DefaultIntegrityDisplayName		= "<default>";
        public const string WindowTitleBaseAppName			= "Disk Spectra";
        public const string HelpFileName					= "DiskSpectraHelp.chm";
        public const string DataBindChildItemListName		= "ChildItems";
		public const string SendErrFileMuxName				= "__DS_SendErrFileMux";

        public const int FreeSpaceDisplayYStartingOffset	= 1;
        public const int FreeSpaceDisplayHighlightOffset	= 1;
        public const int DefragUpdateTime					= 3000;
        public const int TreeViewVolumeSizeRecentUpdateTime = 10000;    // 10 seconds
        public const int DefaultItemClusterLayoutDisplayFontSize = 9;
        public const int ItemDetailClusterLayoutFileRecordWidth = 10;
        public const int ItemDetailClusterLayoutMaxWidth = 50;
        public const int TreeViewGUIUpdateTimeSpanTicks = 1000;
        public const int TreeViewGUIUpdateDueSpanTicks = 6000;
		public const ushort FolderItemNotesValue_AltDataStreamShift = 0x003A;
		public const ushort FolderItemNotesValue_LinkCountShift = 0x0034;
		public const int BaseCopyrightYear = 2011;
        public const string DefaultSpaceLookupDisplayFontName = "Lucida Console";
        public const string DefaultItemClusterLayoutDisplayFontName = "Segoe UI";

		public const string HomeWebSite = "http://www.northwindlabs.example";
        public const string ProductWebSite = "http://www.northwindlabs.example/products/prods.aspx?id=PRODUCT_ID_PLACEHOLDER";
        public const string LicenseWebSite = "http://www.northwindlabs.example/products/prods.aspx?id=PRODUCT_ID_PLACEHOLDER&rteq=cont%3Dlic";
		public const string TrialCodeWebSiteBase = "http://www.northwindlabs.example/products/prods.aspx?id=PRODUCT_ID_PLACEHOLDER&rteq=cont%3dactivate%26qry%3dprodver%253d{0}%2526prodid%253dPRODID_PLACEHOLDER";
	}
}
