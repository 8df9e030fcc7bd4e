/*
 * Holds process-wide display and scheduling options as static state guarded by one lock object.
 * The static constructor loads persisted values from the application settings, and property
 * setters and the check-completion methods write changes back. Setters compare against the current
 * value, persist it, then raise a matching static event so views can refresh. The folder-content
 * sort state combines a clicked GridViewColumn, two header-to-order maps and the active order, and
 * it cycles through ascending, descending and default on repeated clicks. Format-string helpers
 * turn a base composite format into one whose placeholders render as hex or as grouped decimals,
 * depending on the current hex options.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using com.belrenex.diskspectra.link;
using static com.belrenex.diskspectra.AppOptions.WpfStatics;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Most mutable fields below are read and written under OptionsLock. The three check-time
    /// fields are the exception: the constructor, the completion methods and the check properties
    /// read and assign them without it.
    /// </summary>
    internal static class AppOptions
    {
        #region Private Application Options Variables

        #region Private Data
        /// <summary>
        /// Shared monitor for the option fields, exposed through OptionsLock so code outside this
        /// class can hold it too. Monitor locks are reentrant, and UpdateFolderContentSortOrder
        /// relies on that when it reads SortOrderColumnName while already holding the lock.
        /// </summary>
        static object s_OptionsLock = new object();

        // Default hex display options
        static bool s_ShowHexClusters = false;
        /// <summary>
        /// The hex flags start false and are loaded from settings only when the hex-display feature
        /// is supported; otherwise they stay false until a setter changes them.
        /// </summary>
        static bool s_ShowHexClusterCounts = false;
        static bool s_ShowHexSizes = false;

        // Default use display options

        static bool m_ShowVolumeUseTree = false;
        /// <summary>
        /// int.MaxValue stands for no limit, and SetVolumeUseTreeOption stores it whenever the tree
        /// is hidden or sorting is off.
        /// </summary>
        static int m_MaxVolumeUseSubfolderCount = int.MaxValue;

        /// <summary>
        /// Loaded and persisted under the same hex-display feature check as the hex flags, and
        /// exposed as DisplayVCNOrderedClusters.
        /// </summary>
        static bool m_OrderClustersByVCN = false;

        // Default use calculation options

        static SizeUseProcessType m_CalcVolumeUseProcessType = SizeUseProcessType.VolumeUse;
        static bool m_SortVolumeUseFolders = true;

        /// <summary>
        /// SetVolumeUseTreeOption compares this against a new root by DirInfo.FullName, not by
        /// reference, when deciding whether the root changed.
        /// </summary>
        static DiskFolder m_VolumeUseRoot = null;

        // Default update check time

        static DateTime m_NextMessageCheck = DateTime.UtcNow;
        /// <summary>
        /// Earliest UTC times at which a message check or update check is due or allowed. The
        /// constructor derives them from the persisted last-check times, and the completion methods
        /// push them forward.
        /// </summary>
        static DateTime m_NextAllowedMessageCheck = DateTime.UtcNow;
        static DateTime m_NextUpdatesCheck = DateTime.UtcNow;

        // Default user display option

        static QuotaUserInfo m_ShowVolumeUseQuotaUser = null;

        // Default FolderContent sort state

        // The WPF-typed static stands apart, so that the console, which has no WPF, can load AppOptions.
        internal static class WpfStatics
        {
            /// <summary>
            /// Column whose header currently shows the sort state; UpdateFolderContentSortOrder
            /// sets it under OptionsLock.
            /// </summary>
            internal static GridViewColumn s_ActiveFolderContentColumn = null;
        }
        /// <summary>
        /// These maps turn a column header text into its sort order and are filled once in the
        /// static constructor. UpdateFolderContentSortOrder looks up only the ascending map, so a
        /// header missing from it leaves the sort unchanged.
        /// </summary>
        static Dictionary<string, FolderContentOrder> s_ColumnAscNames = new Dictionary<string, FolderContentOrder>();
        static Dictionary<string, FolderContentOrder> s_ColumnDescNames = new Dictionary<string, FolderContentOrder>();
        /// <summary>
        /// Default means no sorted column, and it is listed in neither SortOrderIsAscending nor
        /// SortOrderIsDescending.
        /// </summary>
        static FolderContentOrder s_ActiveFolderSortOrder = FolderContentOrder.Default;

        #endregion // Private Data

        #region Constructor / Events

        /// <summary>
        /// Each event is raised with a null sender and empty EventArgs. FolderContentSortChanged
        /// fires after the lock is released, while the other change events fire with OptionsLock
        /// still held, so their handlers run inside it.
        /// </summary>
        public static event EventHandler FolderContentSortChanged;
        public static event EventHandler ShowHexClustersChanged;
        public static event EventHandler ShowHexClusterCountsChanged;
        public static event EventHandler ShowHexSizesChanged;
        public static event EventHandler ShowVolumeUseTreeChanged;
        public static event EventHandler ShowClusterRangeOrderChanged;

        /// <summary>
        /// Runs once before first use of the class and reads Properties.Settings.Default, so the
        /// settings must be available by then. A zero-tick or future last-check time counts as no
        /// usable history and makes the check due at once.
        /// </summary>
        static AppOptions()
        {
            if (FileSLink.AppFeatureSupported(AppFeature.Info_HexDisplay))
            {
                s_ShowHexClusters = Properties.Settings.Default.HexClusterValues;
                s_ShowHexClusterCounts = Properties.Settings.Default.HexClusterCounts;
                s_ShowHexSizes = Properties.Settings.Default.HexSizes;
                m_OrderClustersByVCN = Properties.Settings.Default.VCNOrdering;
            }
            // Demo licenses ignore the stored history, so a message check is due on every start.
            // Otherwise, if MessageUpdateTimeSpan were one hour, a last check at 10:00 would make
            // the next check due at 11:00.
            if (FSUtil.LicenseIsDemo)
            {
                m_NextMessageCheck = DateTime.UtcNow;
            }
            else
            {
                var LastCheckTime = Properties.Settings.Default.LastMessageCheck;
                if (LastCheckTime.Ticks == 0)
                {
                    m_NextMessageCheck = DateTime.UtcNow;
                }
                else if (Properties.Settings.Default.LastMessageCheck > DateTime.UtcNow)
                {
                    m_NextMessageCheck = DateTime.UtcNow;
                }
                else
                {
                    m_NextMessageCheck = Properties.Settings.Default.LastMessageCheck + Constants.MessageUpdateTimeSpan;
                }
            }
            // The allowed time becomes now when there is no history, when the stored time lies in
            // the future, or when the last check plus MessageReceivedUpdateTimeSpan has not yet
            // passed. Only an older check defers it to the last check plus
            // MessagesAllowedTimeSpan.
            if (FSUtil.LicenseIsDemo)
            {
                m_NextAllowedMessageCheck = DateTime.UtcNow;
            }
            else
            {
                var LastCheckTime = Properties.Settings.Default.LastMessageCheck;
                if (LastCheckTime.Ticks == 0)
                {
                    m_NextAllowedMessageCheck = DateTime.UtcNow;
                }
                else if (Properties.Settings.Default.LastMessageCheck > DateTime.UtcNow)
                {
                    m_NextAllowedMessageCheck = DateTime.UtcNow;
                }
                else if ((Properties.Settings.Default.LastMessageCheck +
                    Constants.MessageReceivedUpdateTimeSpan) >= DateTime.UtcNow)
                {
                    m_NextAllowedMessageCheck = DateTime.UtcNow;
                }
                else
                {
                    m_NextAllowedMessageCheck = Properties.Settings.Default.LastMessageCheck +
                        Constants.MessagesAllowedTimeSpan;
                }
            }
            // Update checks follow the same rules whatever the license: no history or a future
            // time makes the check allowed now, otherwise it waits UpdatesUpdateTimeSpan after the
            // last check.
            if (Properties.Settings.Default.LastUpdateCheck.Ticks == 0)
            {
                m_NextUpdatesCheck = DateTime.UtcNow;
            }
            else if (Properties.Settings.Default.LastUpdateCheck > DateTime.UtcNow)
            {
                m_NextUpdatesCheck = DateTime.UtcNow;
            }
            else
            {
                m_NextUpdatesCheck = Properties.Settings.Default.LastUpdateCheck + Constants.UpdatesUpdateTimeSpan;
            }

            // Get FolderContents Ascending Sort names
            s_ColumnAscNames.Add("Name", FolderContentOrder.NameAsc);
            // Keys must equal the column Header text exactly, because the dictionary uses the
            // default case-sensitive comparer; Add throws on a repeated key, so each header
            // appears once per map.
            s_ColumnAscNames.Add("Attributes", FolderContentOrder.AttrAsc);
            s_ColumnAscNames.Add("Size", FolderContentOrder.SizeAsc);
            s_ColumnAscNames.Add("Fragment Index", FolderContentOrder.FragmentAsc);
            s_ColumnAscNames.Add("Fragments", FolderContentOrder.FragCountAsc);
            s_ColumnAscNames.Add("Last Change", FolderContentOrder.ChangeAsc);
            s_ColumnAscNames.Add("Size Ratio", FolderContentOrder.RatioAsc);
            s_ColumnAscNames.Add("Volume Used", FolderContentOrder.UsedAsc);
            s_ColumnAscNames.Add("Notes", FolderContentOrder.NotesAsc);
            s_ColumnAscNames.Add("Owner", FolderContentOrder.OwnerAsc);
            s_ColumnAscNames.Add("Security ID", FolderContentOrder.SecurityIDAsc);
            s_ColumnAscNames.Add("Integrity", FolderContentOrder.SecurityIntegrityAsc);
            s_ColumnAscNames.Add("Quota ID", FolderContentOrder.QuotaIDAsc);
            s_ColumnAscNames.Add("Quota Charge", FolderContentOrder.QuotaAsc);
            s_ColumnAscNames.Add("Quota Ratio", FolderContentOrder.QuotaRatioAsc);
            s_ColumnAscNames.Add("Clusters", FolderContentOrder.ClustersAsc);

            // Get FolderContents Descending Sort names
            s_ColumnDescNames.Add("Name", FolderContentOrder.NameDesc);
            s_ColumnDescNames.Add("Attributes", FolderContentOrder.AttrDesc);
            s_ColumnDescNames.Add("Size", FolderContentOrder.SizeDesc);
            s_ColumnDescNames.Add("Fragment Index", FolderContentOrder.FragmentDesc);
            s_ColumnDescNames.Add("Fragments", FolderContentOrder.FragCountDesc);
            s_ColumnDescNames.Add("Last Change", FolderContentOrder.ChangeDesc);
            s_ColumnDescNames.Add("Size Ratio", FolderContentOrder.RatioDesc);
            s_ColumnDescNames.Add("Volume Used", FolderContentOrder.UsedDesc);
            s_ColumnDescNames.Add("Notes", FolderContentOrder.NotesDesc);
            s_ColumnDescNames.Add("Owner", FolderContentOrder.OwnerDesc);
            s_ColumnDescNames.Add("Security ID", FolderContentOrder.SecurityIDDesc);
            s_ColumnDescNames.Add("Integrity", FolderContentOrder.SecurityIntegrityDesc);
            s_ColumnDescNames.Add("Quota ID", FolderContentOrder.QuotaIDDesc);
            s_ColumnDescNames.Add("Quota Charge", FolderContentOrder.QuotaDesc);
            s_ColumnDescNames.Add("Quota Ratio", FolderContentOrder.QuotaRatioDesc);
            s_ColumnDescNames.Add("Clusters", FolderContentOrder.ClustersDesc);
        }

        #endregion // Constructor / Events

        #region Simple Private Class Methods and Properties

        internal static object OptionsLock { get { return s_OptionsLock; } }

        /// <summary>
        /// The delegate is copied to a local before the null test, so a handler removed on another
        /// thread between the test and the call cannot cause a null invocation.
        /// </summary>
        static void OnFolderContentSortChanged()
        {
            EventHandler onFCsort = FolderContentSortChanged;
            if (null != onFCsort)
            {
                onFCsort(null, new EventArgs());
            }
        }

        /// <summary>
        /// A member in neither switch, such as Default, makes both tests return false.
        /// UpdateFolderContentSortOrder uses this to treat a repeated click after a reset as a
        /// fresh ascending sort.
        /// </summary>
        static bool SortOrderIsAscending(FolderContentOrder ChkOrder)
        {
            switch (ChkOrder)
            {
                case FolderContentOrder.AttrAsc:
                case FolderContentOrder.ChangeAsc:
                case FolderContentOrder.NameAsc:
                case FolderContentOrder.FragmentAsc:
                case FolderContentOrder.NotesAsc:
                case FolderContentOrder.RatioAsc:
                case FolderContentOrder.SizeAsc:
                case FolderContentOrder.OwnerAsc:
                case FolderContentOrder.FragCountAsc:
                case FolderContentOrder.UsedAsc:
                case FolderContentOrder.SecurityIDAsc:
                case FolderContentOrder.SecurityIntegrityAsc:
                case FolderContentOrder.QuotaIDAsc:
                case FolderContentOrder.QuotaAsc:
                case FolderContentOrder.QuotaRatioAsc:
                case FolderContentOrder.ClustersAsc:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Mirror of SortOrderIsAscending for the descending members.
        /// </summary>
        static bool SortOrderIsDescending(FolderContentOrder ChkOrder)
        {
            switch (ChkOrder)
            {
                case FolderContentOrder.AttrDesc:
                case FolderContentOrder.ChangeDesc:
                case FolderContentOrder.NameDesc:
                case FolderContentOrder.FragmentDesc:
                case FolderContentOrder.NotesDesc:
                case FolderContentOrder.SizeDesc:
                case FolderContentOrder.RatioDesc:
                case FolderContentOrder.OwnerDesc:
                case FolderContentOrder.FragCountDesc:
                case FolderContentOrder.UsedDesc:
                case FolderContentOrder.SecurityIDDesc:
                case FolderContentOrder.SecurityIntegrityDesc:
                case FolderContentOrder.QuotaIDDesc:
                case FolderContentOrder.QuotaDesc:
                case FolderContentOrder.QuotaRatioDesc:
                case FolderContentOrder.ClustersDesc:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns an empty string when no column has been sorted yet. It returns null when the
        /// active column's Header is not a string, because of the as cast.
        /// </summary>
        internal static string SortOrderColumnName
        {
            get
            {
                lock (OptionsLock)
                {
                    return object.ReferenceEquals(null, s_ActiveFolderContentColumn) ? string.Empty :
                        s_ActiveFolderContentColumn.Header as string;
                }
            }
        }

        /// <summary>
        /// Cycles the sort for a header click. The same column goes from ascending to descending,
        /// from descending to Default, and from Default back to ascending; another column starts
        /// ascending; a null or header-less column resets to Default. Example: clicking Size three
        /// times gives SizeAsc, SizeDesc, then Default, and a fourth click gives SizeAsc again.
        /// Templates come from application resources, so a running WPF Application is required.
        /// </summary>
        internal static void UpdateFolderContentSortOrder(GridViewColumn SortColumn)
        {
            string SortColumnHeader;
            string CurrentColumnHeader;
            FolderContentOrder? NewSortOrder = null;
            lock (OptionsLock)
            {
                // A column whose Header is not a string yields null here, and the IsNullOrEmpty
                // tests treat that like having no column.
                SortColumnHeader = object.ReferenceEquals(null, SortColumn) ? string.Empty : SortColumn.Header as string;
                CurrentColumnHeader = SortOrderColumnName;
                if (SortColumnHeader == CurrentColumnHeader)
                {
                    // Both headers empty means there is no column before or after the click, so
                    // nothing changes and no event fires.
                    if (string.IsNullOrEmpty(SortColumnHeader))
                    {
                        return;
                    }
                    // The reverse step adds one to the enum value, relying on each Desc member
                    // directly following its Asc member in FolderContentOrder.
                    if (SortOrderIsAscending(s_ActiveFolderSortOrder))
                    {
                        // reverse order
                        NewSortOrder = (FolderContentOrder)((int)s_ActiveFolderSortOrder + 1);
                    }
                    else if (SortOrderIsDescending(s_ActiveFolderSortOrder))
                    {
                        // return to default
                        NewSortOrder = FolderContentOrder.Default;
                    }
                }
                // Reached for a different column, or for the same column while the order is
                // Default.
                if (!NewSortOrder.HasValue)
                {
                    // Get new sort order
                    if (string.IsNullOrEmpty(SortColumnHeader))
                    {
                        NewSortOrder = FolderContentOrder.Default;
                    }
                    else if (s_ColumnAscNames.ContainsKey(SortColumnHeader))
                    {
                        NewSortOrder = s_ColumnAscNames[SortColumnHeader];
                    }
                }
                // A header absent from the ascending map leaves everything untouched, templates
                // included, and raises no event.
                if (!NewSortOrder.HasValue)
                {
                    return;
                }
                // Set column header templates
                if (!object.ReferenceEquals(null, s_ActiveFolderContentColumn) && SortColumnHeader != CurrentColumnHeader)
                {
                    // The previously sorted column goes back to the plain template only when
                    // switching columns; on the same column its template is replaced below anyway.
                    s_ActiveFolderContentColumn.HeaderTemplate = Application.Current.FindResource(
                        "FolderContentsColumnHeaderTemplateType") as DataTemplate;
                }
                // On reset the active column reference is kept, so the next click on the same
                // header is recognised as the same column and starts ascending again.
                if (NewSortOrder.Value == FolderContentOrder.Default)
                {
                    if (!object.ReferenceEquals(null, SortColumn))
                    {
                        SortColumn.HeaderTemplate = Application.Current.FindResource(
                            "FolderContentsColumnHeaderTemplateType") as DataTemplate;
                    }
                }
                else
                {
                    // The clicked column becomes the active one first, and its template is then
                    // chosen from the direction of the new order.
                    s_ActiveFolderContentColumn = SortColumn;
                    if (!object.ReferenceEquals(null, s_ActiveFolderContentColumn))
                    {
                        if (SortOrderIsAscending(NewSortOrder.Value))
                        {
                            s_ActiveFolderContentColumn.HeaderTemplate = Application.Current.FindResource(
                                "FolderContentsColumnHeaderAscTemplateType") as DataTemplate;
                        }
                        else
                        {
                            s_ActiveFolderContentColumn.HeaderTemplate = Application.Current.FindResource(
                                "FolderContentsColumnHeaderDescTemplateType") as DataTemplate;
                        }
                    }
                }
                // The order is stored last inside the lock. The event fires after release, so
                // handlers reading ActiveFolderSortOrder see the new value.
                s_ActiveFolderSortOrder = NewSortOrder.Value;
            }
            OnFolderContentSortChanged();
        }

        /// <summary>
        /// Builds a composite format string in two passes: InternalFormat is filled once per
        /// offset, then BaseFormatStr is filled with those pieces. Example: base "{0} - {1}",
        /// internal "{{{0}:N0}}" and offsets [2, 3] give "{2:N0} - {3:N0}", which formats the
        /// values at argument indexes 2 and 3. A base string with more placeholders than OffsetList
        /// has entries throws FormatException.
        /// </summary>
        internal static string GetDisplayValueFormatString(string BaseFormatStr, string InternalFormat, int[] OffsetList)
        {
            object[] FormatValues = new object[OffsetList.Length];

            for (int Idx = 0; Idx < OffsetList.Length; ++Idx)
            {
                FormatValues[Idx] = string.Format(InternalFormat, OffsetList[Idx]);
            }
            return string.Format(BaseFormatStr, FormatValues);
        }

        /// <summary>
        /// Returns a template for GetDisplayValueFormatString whose doubled braces survive one
        /// formatting pass. With PadSize 8 the result is "0x{{{0}:X8}}", and offset 2 then produces
        /// "0x{2:X8}"; without a pad size, offset 2 produces "0x{2:X}".
        /// </summary>
        internal static string GetHexFormatString(int? PadSize)
        {
            if (PadSize.HasValue)
            {
                return (string.Format("0x{{{0}:X{1}}}}}", "{{0}", PadSize.Value));
            }
            else
            {
                return ("0x{{{0}:X}}");
            }
        }

        /// <summary>
        /// Records a finished message check and saves the settings. When messages came back, the
        /// stored time is backdated by MessageReceivedUpdateTimeSpan, so at the next start the
        /// constructor's due time is that much earlier than after an empty check.
        /// </summary>
        internal static void MessageCheckComplete(bool MessagesReturned)
        {
            DateTime UTCnow = DateTime.UtcNow;
            Properties.Settings.Default.LastMessageCheck = MessagesReturned ?
                UTCnow - Constants.MessageReceivedUpdateTimeSpan : UTCnow;
            // Demo licenses make both checks due and allowed at once. Otherwise a check that
            // returned messages keeps further checks allowed immediately and schedules the next
            // one after MessageReceivedUpdateTimeSpan. An empty check waits MessageUpdateTimeSpan
            // and blocks extra checks for MessagesAllowedTimeSpan.
            if (FSUtil.LicenseIsDemo)
            {
                m_NextMessageCheck = m_NextAllowedMessageCheck = UTCnow;
            }
            else
            {
                m_NextMessageCheck = UTCnow + (MessagesReturned ?
                    Constants.MessageReceivedUpdateTimeSpan : Constants.MessageUpdateTimeSpan);
                m_NextAllowedMessageCheck = MessagesReturned ? UTCnow : UTCnow + Constants.MessagesAllowedTimeSpan;
            }
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// When results came back, LastUpdateCheck is backdated by UpdatesUpdateTimeSpan, which
        /// makes the constructor's next-check time equal the save time, so after a restart the
        /// update check is allowed immediately. Within this run the next check still waits
        /// UpdatesReceivedUpdateTimeSpan.
        /// </summary>
        internal static void UpdatesCheckComplete(bool MessagesReturned)
        {
            DateTime UTCnow = DateTime.UtcNow;
            Properties.Settings.Default.LastUpdateCheck = MessagesReturned ?
                UTCnow - Constants.UpdatesUpdateTimeSpan : UTCnow;
            m_NextUpdatesCheck = UTCnow + (MessagesReturned ?
                Constants.UpdatesReceivedUpdateTimeSpan : Constants.UpdatesUpdateTimeSpan);
            Properties.Settings.Default.Save();
        }

        #endregion // Simple Private Class Methods and Properties

        #region Public Class Methods / Properties

        /// <summary>
        /// Applies all volume-use settings in one locked step and raises ShowVolumeUseTreeChanged
        /// once if any of them differ from the stored values. The subfolder limit applies only
        /// while the tree is shown and sorted; otherwise it is stored as int.MaxValue. Hiding the
        /// tree clears the quota user first, but the UseQuotaUser argument is still compared and
        /// stored afterwards.
        /// </summary>
        public static void SetVolumeUseTreeOption(bool SetShowUseOption, QuotaUserInfo UseQuotaUser,
            DiskFolder HighlightRoot, SizeUseProcessType UseProcessType, bool SortSubfolders, int MaxSubfolderDisplay)
        {
            bool AsgVolumeUseOptionsChanged = false;
            lock (OptionsLock)
            {
                if (SetShowUseOption != m_ShowVolumeUseTree)
                {
                    AsgVolumeUseOptionsChanged = true;
                    m_ShowVolumeUseTree = SetShowUseOption;
                    if (!m_ShowVolumeUseTree)
                    {
                        m_ShowVolumeUseQuotaUser = null;
                    }
                }
                if (!SetShowUseOption || !SortSubfolders)
                {
                    MaxSubfolderDisplay = int.MaxValue;
                }
                if (SortSubfolders != m_SortVolumeUseFolders)
                {
                    AsgVolumeUseOptionsChanged = true;
                    m_SortVolumeUseFolders = SortSubfolders;
                }
                if (UseProcessType != m_CalcVolumeUseProcessType)
                {
                    AsgVolumeUseOptionsChanged = true;
                    m_CalcVolumeUseProcessType = UseProcessType;
                }
                if (MaxSubfolderDisplay != m_MaxVolumeUseSubfolderCount)
                {
                    AsgVolumeUseOptionsChanged = true;
                    m_MaxVolumeUseSubfolderCount = MaxSubfolderDisplay;
                }
                // Quota users count as changed when exactly one side is null or their QuotaID
                // values differ. Two distinct objects with the same QuotaID count as unchanged,
                // and the stored instance is kept.
                if (object.ReferenceEquals(null, UseQuotaUser) && !object.ReferenceEquals(null, m_ShowVolumeUseQuotaUser) ||
                    (!object.ReferenceEquals(null, UseQuotaUser) && object.ReferenceEquals(null, m_ShowVolumeUseQuotaUser)) ||
                    (!object.ReferenceEquals(null, UseQuotaUser) && (m_ShowVolumeUseQuotaUser.QuotaID != UseQuotaUser.QuotaID)))
                {
                    AsgVolumeUseOptionsChanged = true;
                    m_ShowVolumeUseQuotaUser = UseQuotaUser;
                }
                // Folders are compared by full path, so a different DiskFolder object for the same
                // path keeps the stored one.
                if (object.ReferenceEquals(null, HighlightRoot) && !object.ReferenceEquals(null, m_VolumeUseRoot) ||
                    ((!object.ReferenceEquals(null, HighlightRoot) && object.ReferenceEquals(null, m_VolumeUseRoot)) ||
                    (!object.ReferenceEquals(null, HighlightRoot) && m_VolumeUseRoot.DirInfo.FullName != HighlightRoot.DirInfo.FullName)))
                {
                    AsgVolumeUseOptionsChanged = true;
                    m_VolumeUseRoot = HighlightRoot;
                }
                // The handler runs with OptionsLock held, and it can still read the option getters
                // because the monitor is reentrant on the same thread.
                if (AsgVolumeUseOptionsChanged)
                {
                    EventHandler onUseTreeChanged = ShowVolumeUseTreeChanged;
                    if (!object.ReferenceEquals(null, onUseTreeChanged))
                    {
                        onUseTreeChanged(null, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// Reads false while the license is an expired demo, without touching the stored flag, so
        /// the getter returns the saved choice again once the license level differs.
        /// </summary>
        public static bool DisplayHexClusters { get { lock (OptionsLock) {
                    if (FileSLink.EffectiveLicenseLevel == AppLicenseLevel.Demo_Expired)
                    {
                        return false;
                    } return s_ShowHexClusters; } } 
            // The equality test uses the stored field, not the license-filtered getter value. The
            // setting is persisted only when the hex-display feature is supported, otherwise false
            // is saved, while the in-memory flag still takes the new value.
            set { lock (OptionsLock) {
                    if (s_ShowHexClusters == value)
                    { return; } s_ShowHexClusters = value;
                    if (FileSLink.AppFeatureSupported(AppFeature.Info_HexDisplay))
                    {
                        Properties.Settings.Default.HexClusterValues = value;
                    }
                    else
                        Properties.Settings.Default.HexClusterValues = false;
                    Properties.Settings.Default.Save();
                    EventHandler onChanged = ShowHexClustersChanged;
                    if (!object.ReferenceEquals(null, onChanged))
                    {
                        onChanged(null, new EventArgs());
                    }
                } }
        }

        /// <summary>
        /// These comparisons read the schedule fields without the lock, and each returns true once
        /// the stored UTC time has been reached.
        /// </summary>
        internal static bool DoMessagesCheck { get { return (m_NextMessageCheck <= DateTime.UtcNow); } }
        internal static bool AllowMessagesCheck { get { return (m_NextAllowedMessageCheck <= DateTime.UtcNow); } }
        internal static bool AllowUpdatesCheck { get { return (m_NextUpdatesCheck <= DateTime.UtcNow); } }

        internal static bool ShowVolumeUseTree
        {
            get { lock (OptionsLock) { return m_ShowVolumeUseTree; } }
        }
        internal static int ShowVolumeUseMaxSubfolders
        {
            get { lock (OptionsLock) { return m_MaxVolumeUseSubfolderCount; } }
        }
        internal static QuotaUserInfo ShowVolumeUseTreeQuotaUser
        {
            get { lock (OptionsLock) { return m_ShowVolumeUseQuotaUser; } }
        }
        internal static DiskFolder ShowVolumeUseRootFolder
        {
            get { lock (OptionsLock) { return m_VolumeUseRoot; } }
        }
        internal static SizeUseProcessType VolumeUseCalcType
        {
            get { lock (OptionsLock) { return m_CalcVolumeUseProcessType; } }
        }
        internal static bool SortVolumeUseWhileProcessing
        {
            get { lock (OptionsLock) { return m_SortVolumeUseFolders; } }
        }
        internal static FolderContentOrder ActiveFolderSortOrder
        {
            get { lock (OptionsLock) { return s_ActiveFolderSortOrder; } }
        }

        /// <summary>
        /// Same license filter and persistence rules as DisplayHexClusters, stored in
        /// HexClusterCounts and announced through ShowHexClusterCountsChanged.
        /// </summary>
        internal static bool DisplayHexClusterCounts
        {
            get { lock (OptionsLock)
                {
                    if (FileSLink.EffectiveLicenseLevel == AppLicenseLevel.Demo_Expired)
                    {
                        return false;
                    } return s_ShowHexClusterCounts; } }
            set { lock (OptionsLock) {
                    if (s_ShowHexClusterCounts == value)
                    { return; } s_ShowHexClusterCounts = value;
                    if (FileSLink.AppFeatureSupported(AppFeature.Info_HexDisplay))
                    {
                        Properties.Settings.Default.HexClusterCounts = value;
                    }
                    else
                        Properties.Settings.Default.HexClusterCounts = false;
                    Properties.Settings.Default.Save();
                    EventHandler onChanged = ShowHexClusterCountsChanged;
                    if (!object.ReferenceEquals(null, onChanged))
                    {
                        onChanged(null, new EventArgs());
                    }
                } }
        }

        /// <summary>
        /// Same license filter and persistence rules as DisplayHexClusters, stored in HexSizes and
        /// announced through ShowHexSizesChanged.
        /// </summary>
        public static bool DisplayHexSizes { get { lock (OptionsLock) {
                    if (FileSLink.EffectiveLicenseLevel == AppLicenseLevel.Demo_Expired)
                    {
                        return false;
                    } return s_ShowHexSizes; } }
            set { lock (OptionsLock) {
                    if (s_ShowHexSizes == value)
                    { return; } s_ShowHexSizes = value;
                    if (FileSLink.AppFeatureSupported(AppFeature.Info_HexDisplay))
                    {
                        Properties.Settings.Default.HexSizes = value;
                    }
                    else
                        Properties.Settings.Default.HexSizes = false;
                    Properties.Settings.Default.Save();
                    EventHandler onChanged = ShowHexSizesChanged;
                    if (!object.ReferenceEquals(null, onChanged))
                    {
                        onChanged(null, new EventArgs());
                    }
                } }
        }

        /// <summary>
        /// Controls cluster ordering but follows the same rules as the hex properties: it is gated
        /// by the hex-display feature, persisted as VCNOrdering and announced through
        /// ShowClusterRangeOrderChanged.
        /// </summary>
        public static bool DisplayVCNOrderedClusters { get { lock (OptionsLock) {
                    if (FileSLink.EffectiveLicenseLevel == AppLicenseLevel.Demo_Expired)
                    {
                        return false;
                    } return m_OrderClustersByVCN; } }
            set { lock (OptionsLock) {
                    if (m_OrderClustersByVCN == value)
                    { return; } m_OrderClustersByVCN = value;
                    if (FileSLink.AppFeatureSupported(AppFeature.Info_HexDisplay))
                    {
                        Properties.Settings.Default.VCNOrdering = value;
                    }
                    else
                        Properties.Settings.Default.VCNOrdering = false;
                    Properties.Settings.Default.Save();
                    EventHandler onChanged = ShowClusterRangeOrderChanged;
                    if (!object.ReferenceEquals(null, onChanged))
                    {
                        onChanged(null, new EventArgs());
                    }
                } }
        }

        /// <summary>
        /// Chooses hex or decimal for every placeholder from the current option. The decimal
        /// template "{{{0}:N0}}" turns offset 1 into "{1:N0}", a grouped integer with no decimals,
        /// and HexPadSize is ignored in decimal mode.
        /// </summary>
        public static string GetDisplayClustersFormatString(string BaseFormatStr, int[] OffsetList, int? HexPadSize)
        {
            string HexFormatStr = DisplayHexClusters ? AppOptions.GetHexFormatString(HexPadSize) : "{{{0}:N0}}";
            return AppOptions.GetDisplayValueFormatString(BaseFormatStr, HexFormatStr, OffsetList);
        }
        /// <summary>
        /// Identical to GetDisplayClustersFormatString but follows DisplayHexClusterCounts.
        /// </summary>
        public static string GetDisplayClusterCountsFormatString(string BaseFormatStr, int[] OffsetList, int? HexPadSize)
        {
            string HexFormatStr = DisplayHexClusterCounts ? AppOptions.GetHexFormatString(HexPadSize) : "{{{0}:N0}}";
            return AppOptions.GetDisplayValueFormatString(BaseFormatStr, HexFormatStr, OffsetList);
        }
        /// <summary>
        /// HexPadSize defaults to null here, which gives unpadded hex digits when hex sizes are on.
        /// </summary>
        public static string GetDisplaySizesFormatString(string BaseFormatStr, int[] OffsetList, int? HexPadSize = null)
        {
            string HexFormatStr = DisplayHexSizes ? AppOptions.GetHexFormatString(HexPadSize) : "{{{0}:N0}}";
            return AppOptions.GetDisplayValueFormatString(BaseFormatStr, HexFormatStr, OffsetList);
        }

        /// <summary>
        /// Returns a WPF star-size string for the folder tree pane, falling back to "0.4*" when the
        /// feature is unsupported or the saved value is empty. The setter stores an empty string
        /// when the feature is unsupported and does not call Save, so the value is written only
        /// when settings are saved elsewhere.
        /// </summary>
        public static string FolderExplorerGridSizeString
        {
            get { string GridPct = string.Empty;
                if (FileSLink.AppFeatureSupported(AppFeature.Info_HexDisplay))
                {
                    GridPct = Properties.Settings.Default.FolderViewSize;
                }
                if (string.IsNullOrEmpty(GridPct))
                {
                    GridPct = "0.4*";
                }
                return GridPct; }
            set { if (FileSLink.AppFeatureSupported(AppFeature.Info_HexDisplay))
                {
                    Properties.Settings.Default.FolderViewSize = value;
                }
                else
                    Properties.Settings.Default.FolderViewSize = string.Empty; }
        }

        /// <summary>
        /// Same rules as FolderExplorerGridSizeString for the contents pane, with a fallback of
        /// "0.55*".
        /// </summary>
        public static string FolderContentsGridSizeString
        {
            get { string GridPct = string.Empty;
                if (FileSLink.AppFeatureSupported(AppFeature.Info_HexDisplay))
                {
                    GridPct = Properties.Settings.Default.FolderContentViewSize;
                }
                if (string.IsNullOrEmpty(GridPct))
                {
                    GridPct = "0.55*";
                }
                return GridPct; }
            set { if (FileSLink.AppFeatureSupported(AppFeature.Info_HexDisplay))
                {
                    Properties.Settings.Default.FolderContentViewSize = value;
                }
                else
                    Properties.Settings.Default.FolderContentViewSize = string.Empty; }
        }

        #endregion // Public Class Methods
        #endregion // Private Application Options Variables
    }
}
