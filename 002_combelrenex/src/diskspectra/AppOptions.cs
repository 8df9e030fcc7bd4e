using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
	// App Options

	internal static class AppOptions
	{
		private static object s_OptionsLock = new object();
		private static bool s_ShowHexClusters = false;
		private static bool s_ShowHexClusterCounts = false;
		private static bool s_ShowHexSizes = false;
		private static bool m_ShowVolumeUseTree = false;
		private static int m_MaxVolumeUseSubfolderCount = Int32.MaxValue;
		private static bool m_OrderClustersByVCN = false;
		private static SizeUseProcessType m_CalcVolumeUseProcessType = SizeUseProcessType.Normal;
		private static bool m_SortVolumeUseFolders = true;
		private static DiskFolder m_VolumeUseRoot = null;
		private static DateTime m_NextMessageCheck = DateTime.UtcNow;
		private static DateTime m_NextAllowedMessageCheck = DateTime.UtcNow;
		private static DateTime m_NextUpdatesCheck = DateTime.UtcNow;
		private static QuotaUserInfo m_ShowVolumeUseQuotaUser = null;

		public static event EventHandler FolderContentSortChanged;
		public static event EventHandler ShowHexClustersChanged;
		public static event EventHandler ShowHexClusterCountsChanged;
		public static event EventHandler ShowHexSizesChanged;
		public static event EventHandler ShowVolumeUseTreeChanged;
		public static event EventHandler ShowClusterRangeOrderChanged;

		private static GridViewColumn s_ActiveFolderContentColumn = null;
		private static Dictionary<string, FolderContentOrder> s_ColumnAscNames = new Dictionary<string, FolderContentOrder>();
		private static Dictionary<string ,FolderContentOrder> s_ColumnDescNames = new Dictionary<string, FolderContentOrder>();
		private static FolderContentOrder s_ActiveFolderSortOrder = FolderContentOrder.Default;

		static AppOptions()
		{
			s_ColumnAscNames.Add("Name", FolderContentOrder.NameAsc);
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

		internal static object OptionsLock
		{
			get { return s_OptionsLock; }
		}

		#region cluster display options

		#region hex cluster display options
		#region hex display properties

		public static string FolderExplorerGridSizeString
		{
			get
			{
                string colStr = String.Empty;
				return colStr;
			}
			set
			{
			}
		}

		public static string FolderContentsGridSizeString
		{
			get
			{
                string colStr = String.Empty;
				return colStr;
			}
			set
			{
			}
		}

		#endregion hex display properties
		#region hex display property management

		/// <summary>
		/// Runs on every click of a folder contents column header and cycles that column through
		/// ascending, then descending, then back to the default order. Clicking another column
		/// always starts it at ascending.
		/// </summary>
		internal static void UpdateFolderContentSortOrder(GridViewColumn SortColumn)
		{
            String ColName;
			String currentName;
			FolderContentOrder? newOrder;

            lock (OptionsLock)
            {
				// A column whose header is not a string gives a null name. That name matches no
				// key, so the method returns without any change.
				ColName = (null == SortColumn) ? String.Empty : SortColumn.Header as String;
				currentName = SortOrderColumnName;
				newOrder = null;
				if (ColName == currentName)
				{
					// A null column with no active column has nothing to toggle. The method leaves
					// the state alone and raises no event.
					if (String.IsNullOrEmpty(ColName)) { return; }
					if (SortOrderIsAscending(s_ActiveFolderSortOrder))
					{
						// This relies on each Desc value of FolderContentOrder coming right after
						// its Asc value. Reordering the enum would break the toggle.
						newOrder = s_ActiveFolderSortOrder + 1;
					}
					else if (SortOrderIsDescending(s_ActiveFolderSortOrder))
					{
						// The third click on the same column drops its sort and returns to the
						// default order.
						newOrder = FolderContentOrder.Default;
					}
				}
				if (!newOrder.HasValue)
				{
					if (String.IsNullOrEmpty(ColName))
					{
						newOrder = FolderContentOrder.Default;
					}
					else if (s_ColumnAscNames.ContainsKey(ColName))
					{
						newOrder = s_ColumnAscNames[ColName];
					}
				}
				// An unknown header name, one not in s_ColumnAscNames, changes nothing and raises
				// no event.
				if (!newOrder.HasValue) { return; }

				// Resets the arrow on the previously sorted column only when the sort moves to a
				// different column. On a toggle, the same header gets its new template below.
				if ((null != s_ActiveFolderContentColumn) && (ColName != currentName))
				{
					s_ActiveFolderContentColumn.HeaderTemplate = (DataTemplate)App.Current.FindResource("FolderContentsColumnHeaderTemplateType");
				}
				if (FolderContentOrder.Default == newOrder.Value)
				{
					if (null != SortColumn)
					{
						SortColumn.HeaderTemplate = (DataTemplate)App.Current.FindResource("FolderContentsColumnHeaderTemplateType");
					}
				}
				else
				{
					// The active column is kept only for a real sort order. After a reset to
					// Default, s_ActiveFolderContentColumn still points at the old column, and its
					// header text stays the name compared on the next click.
					s_ActiveFolderContentColumn = SortColumn;
					if (null != s_ActiveFolderContentColumn)
					{
						if (SortOrderIsAscending(newOrder.Value))
						{
							s_ActiveFolderContentColumn.HeaderTemplate = (DataTemplate)App.Current.FindResource("FolderContentsColumnHeaderAscTemplateType");
						}
						else
						{
							s_ActiveFolderContentColumn.HeaderTemplate = (DataTemplate)App.Current.FindResource("FolderContentsColumnHeaderDescTemplateType");
						}
					}
				}
				s_ActiveFolderSortOrder = newOrder.Value;

            }
			// Raised outside the lock, so handlers can read the options without running while
			// OptionsLock is held.
			OnFolderContentSortChanged();
		}

		private static void OnFolderContentSortChanged()
		{
			EventHandler tmp = FolderContentSortChanged;
			if (object.ReferenceEquals(null, tmp))
			{
				return;
			}
			tmp(null, new EventArgs());
		}

		private static bool SortOrderIsAscending(FolderContentOrder ChkOrder)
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
			default:
				return false;
			}
		}

		private static bool SortOrderIsDescending(FolderContentOrder ChkOrder)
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
			default:
				return false;
			}
		}

		internal static string SortOrderColumnName
		{
			get
			{
				string retVal;
				lock (OptionsLock)
				{
					// The header must be a string for its name to match the dictionary keys. Any
					// other header yields null here.
					retVal = (null == s_ActiveFolderContentColumn) ? String.Empty : s_ActiveFolderContentColumn.Header as string;
				}
				return retVal;
			}
		}

		#endregion hex display property management
		#region hex display formatting helpers

		/// <summary>
		/// Builds a format string in two passes. Each offset is first turned into a placeholder by
		/// InternalFormat, then these are substituted into BaseFormatStr. For example, base "{0} -
		/// {1}" with offsets {0, 1} and InternalFormat "{{{0}:N0}}" gives "{0:N0} - {1:N0}".
		/// </summary>
		internal static string GetDisplayValueFormatString(string BaseFormatStr, string InternalFormat, int[] OffsetList)
		{
			// OffsetList must not be null. An empty list leaves BaseFormatStr to be formatted with
			// no arguments, so it must contain no placeholders.
			object[] formatList = new Object[OffsetList.Length];
			for (int i = 0; i < OffsetList.Length; i++)
			{
				formatList[i] = String.Format(InternalFormat, OffsetList[i]);
			}
			return String.Format(BaseFormatStr, formatList);
		}

		internal static string GetHexFormatString(int? PadSize)
		{
			if (PadSize.HasValue)
			{
				// The braces are escaped twice because the result is formatted once more in
				// GetDisplayValueFormatString. PadSize 8 gives "0x{{{0}:X8}}", which becomes
				// "0x{2:X8}" for offset 2.
				return String.Format("0x{{{0}:X{1}}}}}", "{{0}", PadSize.Value);
			}
			else
			{
				return "0x{{{0}:X}}";
			}
		}

		#endregion hex display formatting helpers

		#endregion hex cluster display options

		/// <summary>
		///		Apply the option for displaying clusters in hexadecimal format
		/// </summary>
		public static bool DisplayHexClusters
		{
			get
			{
				lock (OptionsLock)
				{
					// Without a license the getter always reports false, whatever was stored. The
					// setter still records the value, so it takes effect once a license is
					// present.
					if (FileSLink.EffectiveLicenseLevel == AppLicenseLevel.None)
					{
						return false;
					}
					return s_ShowHexClusters;
				}
			}
			set
			{
				lock (OptionsLock)
				{
					if (s_ShowHexClusters == value) { return; }
					s_ShowHexClusters = value;
					// Handlers run while OptionsLock is held. The same thread may re-enter the
					// lock, but a handler that waits on another thread that needs this lock would
					// block.
					EventHandler chkEvt = ShowHexClustersChanged;
					if (!object.ReferenceEquals(null, chkEvt))
					{
						chkEvt(null, new EventArgs());
					}
				}
			}
		}

		// Check if we should try for application updates, and whether we are allowed to check for updates
		#region message check properties

		internal static bool DoMessagesCheck
		{
			// All three checks are due as soon as the process starts, since the times are
			// initialised to the start-up time.
			get { return (m_NextMessageCheck <= DateTime.UtcNow); }
		}

		internal static bool AllowMessagesCheck
		{
			get { return (m_NextAllowedMessageCheck <= DateTime.UtcNow); }
		}

		internal static bool AllowUpdatesCheck
		{
			get { return (m_NextUpdatesCheck <= DateTime.UtcNow); }
		}

		#endregion message check properties

		#region message check completed methods

		internal static void MessageCheckComplete(bool MessagesReturned)
		{
		}

		internal static void UpdatesCheckComplete(bool MessagesReturned)
		{
		}

		#endregion message check completed methods

		#region VolumeUse Tree options

		/// <summary>
		///		Set the Volume Use Tree options together (dependent on one common source)
		/// </summary>
		/// <param name="SetShowUseOption">
		///		Value <b>True</b> if we are to show the Volume Use Tree
		/// </param>
		/// <param name="UseQuotaUser">
		///		Value for the Quota User that was requested, or null if no quota user filtering
		/// </param>
		/// <param name="HighlightRoot">
		///		Value for the VolumeUse.NTFSRoot last requested, or <b>null</b> if no highlighting desired
		/// </param>
		public static void SetVolumeUseTreeOption(bool SetShowUseOption, QuotaUserInfo UseQuotaUser, DiskFolder HighlightRoot,
			SizeUseProcessType UseProcessType, bool SortSubfolders, int MaxSubfolderDisplay)
		{
			// Collects every change into one flag so that a single ShowVolumeUseTreeChanged is
			// raised, however many options changed.
			bool doEvts = false;
			EventHandler evtToCall;
			lock (OptionsLock)
			{
				if (SetShowUseOption != m_ShowVolumeUseTree)
				{
					doEvts = true;
					m_ShowVolumeUseTree = SetShowUseOption;
					if (!m_ShowVolumeUseTree)
					{
						// Hiding the tree clears the quota filter. The quota comparison below may
						// still store UseQuotaUser again if it differs from null.
						m_ShowVolumeUseQuotaUser = null;
					}
				}
				if (!SetShowUseOption || !SortSubfolders)
				{
					// A subfolder display limit applies only when the tree is shown and its
					// subfolders are sorted. Otherwise it is forced to unlimited.
					MaxSubfolderDisplay = Int32.MaxValue;
				}
				if (SortSubfolders != m_SortVolumeUseFolders)
				{
					doEvts = true;
					m_SortVolumeUseFolders = SortSubfolders;
				}
				if (UseProcessType != m_CalcVolumeUseProcessType)
				{
					doEvts = true;
					m_CalcVolumeUseProcessType = UseProcessType;
				}
				if (MaxSubfolderDisplay != m_MaxVolumeUseSubfolderCount)
				{
					doEvts = true;
					m_MaxVolumeUseSubfolderCount = MaxSubfolderDisplay;
				}
				// Quota users count as equal by QuotaID, not by reference. A new object with the
				// same ID raises no event and does not replace the stored one.
				if ((null == UseQuotaUser) && (null != m_ShowVolumeUseQuotaUser) ||
					(null != UseQuotaUser) && (null == m_ShowVolumeUseQuotaUser) ||
					((null != UseQuotaUser) && (null != m_ShowVolumeUseQuotaUser) && (m_ShowVolumeUseQuotaUser.QuotaID != UseQuotaUser.QuotaID)))
				{
					doEvts = true;
					m_ShowVolumeUseQuotaUser = UseQuotaUser;
				}
				// Roots count as equal by full path, so both roots must have a non-null DirInfo
				// when both are set.
				if ((null == HighlightRoot) && (null != m_VolumeUseRoot) ||
					(null != HighlightRoot) && (null == m_VolumeUseRoot) ||
					((null != HighlightRoot) && (null != m_VolumeUseRoot) && (m_VolumeUseRoot.DirInfo.FullName != HighlightRoot.DirInfo.FullName)))
				{
					doEvts = true;
					m_VolumeUseRoot = HighlightRoot;
				}

				if (doEvts)
				{
					evtToCall = ShowVolumeUseTreeChanged;
					if (!object.ReferenceEquals(evtToCall, null))
					{
						// Raised inside the lock, unlike the sort change event.
						evtToCall(null, new EventArgs());
					}
				}
			}
		}

		internal static bool ShowVolumeUseTree
		{
			get
			{
				lock (OptionsLock)
				{
					return m_ShowVolumeUseTree;
				}
			}
		}

		internal static int ShowVolumeUseMaxSubfolders
		{
			get
			{
				lock (OptionsLock)
				{
					return m_MaxVolumeUseSubfolderCount;
				}
			}
		}

		internal static QuotaUserInfo ShowVolumeUseTreeQuotaUser
		{
			get
			{
				lock (OptionsLock)
				{
					return m_ShowVolumeUseQuotaUser;
				}
			}
		}

		internal static DiskFolder ShowVolumeUseRootFolder
		{
			get
			{
				lock (OptionsLock)
				{
					return m_VolumeUseRoot;
				}
			}
		}

		internal static SizeUseProcessType VolumeUseCalcType
		{
			get
			{
				lock (OptionsLock)
				{
					return m_CalcVolumeUseProcessType;
				}
			}
		}

		internal static bool SortVolumeUseWhileProcessing
		{
			get
			{
				lock (OptionsLock)
				{
					return m_SortVolumeUseFolders;
				}
			}
		}

		#endregion VolumeUse Tree options

		internal static FolderContentOrder ActiveFolderSortOrder
		{
			get
			{
				FolderContentOrder retVal;
				lock (OptionsLock)
				{
					retVal = s_ActiveFolderSortOrder;
				}
				return retVal;
			}
		}

		/// <summary>
		///		Apply the option for displaying count quantities in hexadecimal format
		/// </summary>
		/// <remarks>
		///		Hexadecimal cluster count display option
		/// </remarks>
		internal static bool DisplayHexClusterCounts
		{
			get
			{
				lock (OptionsLock)
				{
					if (FileSLink.EffectiveLicenseLevel == AppLicenseLevel.None)
					{
						return false;
					}
					return s_ShowHexClusterCounts;
				}
			}
			set
			{
				lock (OptionsLock)
				{
					if (s_ShowHexClusterCounts == value) { return; }
					s_ShowHexClusterCounts = value;
					EventHandler chkEvt = ShowHexClusterCountsChanged;
					if (!object.ReferenceEquals(null, chkEvt))
					{
						chkEvt(null, new EventArgs());
					}
				}
			}
		}

		/// <summary>
		///		Apply the option for displaying size values in hexadecimal format
		/// </summary>
		/// <remarks>
		///		Hexadecimal cluster size display option
		/// </remarks>
		public static bool DisplayHexSizes
		{
			get
			{
				lock (OptionsLock)
				{
					if (FileSLink.EffectiveLicenseLevel == AppLicenseLevel.None)
					{
						return false;
					}
					return s_ShowHexSizes;
				}
			}
			set
			{
				lock (OptionsLock)
				{
					if (s_ShowHexSizes == value) { return; }
					s_ShowHexSizes = value;
					EventHandler chkEvt = ShowHexSizesChanged;
					if (!object.ReferenceEquals(null, chkEvt))
					{
						chkEvt(null, new EventArgs());
					}
				}
			}
		}

		/// <summary>
		///		Apply the option for ordering cluster ranges by Virtual Cluster Number
		/// </summary>
		/// <remarks>
		///		Order Clusters by VCN display option
		/// </remarks>
		public static bool DisplayVCNOrderedClusters
		{
			get
			{
				lock (OptionsLock)
				{
					if (FileSLink.EffectiveLicenseLevel == AppLicenseLevel.None)
					{
						return false;
					}
					return m_OrderClustersByVCN;
				}
			}
			set
			{
				lock (OptionsLock)
				{
					if (m_OrderClustersByVCN == value) { return; }
					m_OrderClustersByVCN = value;
					EventHandler chkEvt = ShowClusterRangeOrderChanged;
					if (!object.ReferenceEquals(null, chkEvt))
					{
						chkEvt(null, new EventArgs());
					}
				}
			}
		}


		#region formatting options

		/// <summary>
		///		Obtain a formatting string for Displaying clusters, using hexadecimal format when configured to do so
		/// </summary>
		/// <param name="BaseFormatStr">
		///		Base formatting string to apply hexadecimal or numeric format to
		/// </param>
		/// <param name="OffsetList">
		///		Replacement offset values (numbered starting at zero) in the formatting string
		/// </param>
		/// <param name="HexPadSize">
		///		If provided, pad with zeros to match the indicated number of digits
		/// </param>
		/// <returns>
		///		Formatting string that can be used for display
		/// </returns>
		public static string GetDisplayClustersFormatString(string BaseFormatStr, int[] OffsetList, int? HexPadSize)
		{
			// Without hex display each value is shown with group separators and no decimals
			// ("{0:N0}"). HexPadSize is ignored in that case.
			return GetDisplayValueFormatString(BaseFormatStr, DisplayHexClusters ? GetHexFormatString(HexPadSize) : "{{{0}:N0}}", OffsetList);
		}

		/// <summary>
		///		Obtain a formatting string for Displaying cluster count, using hexadecimal format when configured to do so
		/// </summary>
		/// <param name="BaseFormatStr">
		///		Base formatting string to apply hexadecimal or numeric format to
		/// </param>
		/// <param name="OffsetList">
		///		Replacement offset values (numbered starting at zero) in the formatting string
		/// </param>
		/// <param name="HexPadSize">
		///		If provided, pad with zeros to match the indicated number of digits
		/// </param>
		/// <returns>
		///		Formatting string that can be used for display
		/// </returns>
		public static string GetDisplayClusterCountsFormatString(string BaseFormatStr, int[] OffsetList, int? HexPadSize)
		{
			return GetDisplayValueFormatString(BaseFormatStr, DisplayHexClusterCounts ? GetHexFormatString(HexPadSize) : "{{{0}:N0}}", OffsetList);
		}

		/// <summary>
		///		Obtain a formatting string for Displaying sizes, using hexadecimal format when configured to do so
		/// </summary>
		/// <param name="BaseFormatStr">
		///		Base formatting string to apply hexadecimal or numeric format to
		/// </param>
		/// <param name="OffsetList">
		///		Replacement offset values (numbered starting at zero) in the formatting string
		/// </param>
		/// <param name="HexPadSize">
		///		If provided, pad with zeros to match the indicated number of digits
		/// </param>
		/// <returns>
		///		Formatting string that can be used for display
		/// </returns>
		public static string GetDisplaySizesFormatString(string BaseFormatStr, int[] OffsetList, int? HexPadSize)
		{
			return GetDisplayValueFormatString(BaseFormatStr, DisplayHexSizes ? GetHexFormatString(HexPadSize) : "{{{0}:N0}}", OffsetList);
		}

		#endregion formatting options

		#endregion cluster display options
	}
}
