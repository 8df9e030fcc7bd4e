namespace com.belrenex.diskspectra.data
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.ComponentModel;
	using System.Diagnostics;
	using com.belrenex.diskspectra.link ;

	/// ---------------------------------------------------------------------------------------------
	/// <summary>
	///	Collects extent data into class representing ranges.
	/// </summary>
	/// ---------------------------------------------------------------------------------------------
	[DebuggerDisplay("{DebuggerDisplayString,nq}")]
	internal class ClusterRange : IComparable, INotifyPropertyChanged
	{
		/// ------------------------------------------------------------------
		/// <summary>
		///	Represents a contiguous range collected
		///	from extents.
		/// </summary>
		/// ------------------------------------------------------------------
		internal class ClusterSubRange
		{
			/// ----------------------------------------------------------
			/// <summary>
			///	Create new subrange representing the passed extent
			/// </summary>
			/// ----------------------------------------------------------
			public ClusterSubRange(FileObjDetailExtentInfo SourceData)
			{
				// An extent that is not Valid gets LCN ulong.MaxValue, which is what the Valid
				// property tests for; it has no place on the volume.
				m_LCN = SourceData.Valid ? (ulong)SourceData.VolumeLCN : ulong.MaxValue ;
				m_VCN = (ulong)SourceData.FileVCN;
				m_Count = (ulong)SourceData.ClusterCount;
			}

			/// ----------------------------------------------------------
			/// <summary>
			/// Merge passed extent into this subrange
			/// </summary>
			/// <param name="AddData"></param>
			/// <returns>true is merge was successful,  false if not
			/// mergeable</returns>
			/// ----------------------------------------------------------
			public bool MergeData(FileObjDetailExtentInfo AddData)
			{
				// Valid and not-Valid extents never share a subrange, so each subrange is either
				// all on-disk or all logical.
				if(AddData.Valid != Valid)
				{
					return false ;
				}
				// A valid extent merges only if it starts exactly where this subrange ends: LCN
				// 100 with count 8 accepts an extent at LCN 108 only.
				if(Valid && (AddData.VolumeLCN != (long)(m_LCN + m_Count)))
				{
					return false ;
				}
				// Not-Valid extents merge with no position check, so consecutive logical extents
				// fold into one subrange.
				m_Count += (ulong)AddData.ClusterCount ;
				return true ;
			}

			/// ----------------------------------------------------------------------------------------------
			/// <summary>
			///	Cluster count in range
			/// </summary>
			/// ----------------------------------------------------------------------------------------------
			public ulong ClusterCount
			{
				get
				{
					return m_Count ;
				}
			}

			/// ----------------------------------------------------------------------------------------------
			/// <summary>
			///	LCN of start of range
			/// </summary>
			/// ----------------------------------------------------------------------------------------------
			public ulong LCN
			{
				get
				{
					return m_LCN ;
				}
			}

			/// ----------------------------------------------------------------------------------------------
			/// <summary>
			///	VCN of start of range
			/// </summary>
			/// ----------------------------------------------------------------------------------------------
			public ulong VCN
			{
				get
				{
					return m_VCN;
				}
			}

			/// ----------------------------------------------------------
			/// <summary>
			///	Validity of info.  Logical extenst of data are marked
			/// not valid.
			/// </summary>
			/// ----------------------------------------------------------
			public bool Valid
			{
				get
				{
					return (m_LCN != ulong.MaxValue) ;
				}
			}

			private ulong m_LCN ;
			private ulong m_VCN ;
			private ulong m_Count ;
		}

		/// ------------------------------------------------------
		/// <summary>
		///	Allocate new range, starting with an extent
		/// </summary>
		/// <param name="SourceData"></param>
		/// ------------------------------------------------------
		public ClusterRange(FileObjDetailExtentInfoType SourceData)
		{
			m_IsSystem = SourceData.IsSystem ;
			AddExtentInfo(SourceData) ;
		}

		/// ------------------------------------------------------
		/// <summary>
		///	Add extent to range.  If not at the end of the
		///	range or not on the same subrange, returnfalse.
		/// </summary>
		/// <param name="AddInfo"></param>
		/// ------------------------------------------------------
		public bool AddExtentInfo(FileObjDetailExtentInfoType AddInfo)
		{
			// A range holds only metadata or only non-metadata extents; a mismatch always starts a
			// new range.
			if(AddInfo.IsSystem != IsSystem)
			{
				return false ;
			}

			if(m_Subranges.Count == 0)
			{
				ClusterSubRange NewRange = new ClusterSubRange(AddInfo.Info);
				if(NewRange.Valid)
				{
					// Only valid extents add to ClusterCount; VirtualClusterCount counts every
					// extent, holes included.
					m_ClusterCount = NewRange.ClusterCount ;
				}

				m_VirtualClusterCount = NewRange.ClusterCount ;

				// For a first extent that is not Valid, the range start LCN is ulong.MaxValue.
				m_LCNStart = NewRange.LCN ;
				m_VCN = NewRange.VCN ;
				m_Subranges.Add(NewRange) ;
				return true ;
			}

			// Only the last subrange is tried, so extents must arrive in order for merging to
			// work.
			ClusterSubRange LastRange = m_Subranges[m_Subranges.Count - 1] ;
			if(LastRange.MergeData(AddInfo.Info))
			{
				if(AddInfo.Info.Valid)
				{
					m_ClusterCount += (ulong)AddInfo.Info.ClusterCount ;
				}

				m_VirtualClusterCount += (ulong)AddInfo.Info.ClusterCount ;
				return true ;
			}

			// edge case for compressed, append invalid to unused
			if(LastRange.Valid && !AddInfo.Info.Valid)
			{
				ClusterSubRange NewSubRange = new ClusterSubRange(AddInfo.Info) ;
				m_VirtualClusterCount += NewSubRange.ClusterCount ;
				m_Subranges.Add(NewSubRange) ;
				return true ;
			}

			// edge case for comprssed, merge
			if(!LastRange.Valid && AddInfo.Info.Valid)
			{
				// Walks back past the trailing logical subranges to find the latest on-disk one.
				ClusterSubRange LastValidRange = null ;
				for(int SubRangeIndex = m_Subranges.Count - 2 ;
					SubRangeIndex >= 0 && object.ReferenceEquals(null, LastValidRange) ;
					SubRangeIndex --)
				{
					if(m_Subranges[SubRangeIndex].Valid)
					{
						LastValidRange = m_Subranges[SubRangeIndex] ;
					}
				}

				// The new valid extent joins only if it continues that on-disk subrange, e.g.
				// valid LCN 100 count 16, then a hole, then LCN 116 continues it.
				if(!object.ReferenceEquals(null, LastValidRange) &&
				   ((long)(LastValidRange.LCN + LastValidRange.ClusterCount) == AddInfo.Info.VolumeLCN))
				{
					ClusterSubRange NewSubRange = new ClusterSubRange(AddInfo.Info) ;
					m_ClusterCount += NewSubRange.ClusterCount ;
					m_VirtualClusterCount += NewSubRange.ClusterCount ;
					m_Subranges.Add(NewSubRange) ;
					return true ;
				}
			}
			// Returning false tells the caller to close this range and start a new one.
			return false ;
		}

		/// --------------------------------------------------------
		/// <summary>
		/// 	Actual cluster count in range
		/// </summary>
		/// --------------------------------------------------------
		public ulong ClusterCount
		{
			get
			{
				return m_ClusterCount ;
			}
		}

		/// --------------------------------------------------------
		/// <summary>
		///	Virtual cluster count, as in file virtual, counting
		///	holes.
		/// </summary>
		/// --------------------------------------------------------
		public ulong VirtualClusterCount
		{
			get
			{
				return m_VirtualClusterCount ;
			}
		}

		/// -------------------------------------------
		/// <summary>
		///	LCN of start of range
		/// </summary>
		/// -------------------------------------------
		public ulong LCN
		{
			get
			{
				return m_LCNStart ;
			}
		}

		/// -------------------------------------------
		/// <summary>
		///	VCN of start of range
		/// </summary>
		/// -------------------------------------------
		public ulong VCN
		{
			get
			{
				return m_VCN ;
			}
		}

		/// -------------------------------------------
		/// <summary>
		///	Subranges for the range
		/// </summary>
		/// -------------------------------------------
		public List<ClusterSubRange> Subranges
		{
			get
			{
				return m_Subranges ;
			}
		}

		/// ---------------------------------------------
		/// <summary>
		///	IsSystem info for range.  STatic, added
		///	to ensure mix wont happen.
		/// </summary>
		/// ---------------------------------------------
		public bool IsSystem
		{
			get
			{
				return m_IsSystem ;
			}
		}

		/// ---------------------------------------------
		/// <summary>
		///	Implement Comparable
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		/// ---------------------------------------------
		public int CompareTo(object obj)
		{
			if(object.ReferenceEquals(null, obj))
			{
				return 1 ;
			}
			ClusterRange ToCompare = obj as ClusterRange ;
			if(object.ReferenceEquals(null, ToCompare))
			{
				return 1 ;
			}
			// Order depends on a global option, so a sort must not run while that option changes;
			// callers hold AppOptions.OptionsLock around Sort.
			if(AppOptions.DisplayVCNOrderedClusters)
			{
				return m_VCN.CompareTo(ToCompare.m_VCN) ;
			}
			else
			{
				return m_LCNStart.CompareTo(ToCompare.m_LCNStart);
			}
		}    

		/// ---------------------------------------------
		/// <summary>
		///	Implement Changed notifications.
		/// </summary>
		/// ---------------------------------------------
		public event PropertyChangedEventHandler	PropertyChanged ;
		private void NotifyPropertyChanged(string ChangeInfo)
		{
			if(!object.ReferenceEquals(null, PropertyChanged))
			{
				PropertyChanged(
					this,
					new PropertyChangedEventArgs(ChangeInfo)) ;
			}
		}

		public string CountText
		{
			get
			{
				return string.Format(
					AppOptions.GetDisplayClusterCountsFormatString(@"{0}", new int[] { 0 }, null)
					+ " Cluster{1}",
					ClusterCount,
					ClusterCount == 1 ? string.Empty : "s") ;
			}
		}
		public string RangeText
		{
			get
			{
				// One cluster or none is shown as a single LCN; larger ranges as first-last, e.g.
				// LCN 200 count 5 gives 200-204.
				if(ClusterCount < 2)
				{
					return string.Format(
						AppOptions.GetDisplayClustersFormatString(@"{0}", new int[] { 0 }, 10),
						LCN) ;
				}
				else
				{
					return string.Format(
						AppOptions.GetDisplayClustersFormatString(@"{0}-{1}", new int[] { 0, 1 }, 10),
						LCN,
						(ClusterCount + LCN) - 1) ;
				}
			}
		}

		public string SizeText
		{
			get
			{
				// Byte size is ClusterCount times the active volume's cluster size, e.g. 5
				// clusters of 4096 bytes give 20480.
				return FSUtil.GetLargeByteString(
					ClusterCount * com.belrenex.diskspectra.data.FileVolumeData.ActiveVolumeData.ClusterSize,
					AppOptions.GetDisplaySizesFormatString("{0} bytes", new int[] { 0 }, 12),
					true) ;
			}
		}

		private string DebuggerDisplayString
		{
			get
			{
				return string.Format(
					"({2})-{0:X016}/{1:X016}",
					m_LCNStart,
					m_ClusterCount,
					m_VCN) ;
			}
		}

		/// ---------------------------------------------
		/// <summary>
		///	Equality by comparison order.
		/// </summary>
		/// ---------------------------------------------
		public override bool Equals(object obj)
		{
			// Equality follows the sort key, so two ranges with the same start in the current
			// order compare equal.
			return (CompareTo(obj) == 0) ;
		}

		/// ---------------------------------------------
		/// <summary>
		///	Hash code from the start LCN.
		/// </summary>
		/// ---------------------------------------------
		public override int GetHashCode()
		{
			// The hash always uses the LCN start, even when ordering is by VCN.
			return (int)m_LCNStart.GetHashCode();
		}

		/// ---------------------------------------------
		/// <summary>
		///	== comparator for clusterRanges
		/// </summary>
		/// <param name="Op1"></param>
		/// <param name="Op2"></param>
		/// <returns></returns>
		/// ---------------------------------------------
		public static bool operator == (ClusterRange Op1, ClusterRange Op2)
		{
			if(object.ReferenceEquals(Op1, Op2))
			{
				return true ;
			}
			if(object.ReferenceEquals(Op1, null) ||
			   object.ReferenceEquals(Op2, null) )
			{
				return false ;
			}
			return Op1.Equals(Op2) ;
		}

		/// ---------------------------------------------
		/// <summary>
		///	!= Comparator for Cluster ranges
		/// </summary>
		/// <param name="Op1"></param>
		/// <param name="Op2"></param>
		/// <returns></returns>
		/// ---------------------------------------------
		public static bool operator != (ClusterRange Op1, ClusterRange Op2)
		{
			return !(Op1 == Op2) ;
		}

		///  < Comparator for ClusterRanges
		public static bool operator < (ClusterRange Op1, ClusterRange Op2)
		{
			if(object.ReferenceEquals(Op1, Op2))
			{
				return false ;
			}
			// A null left operand sorts before any non-null range.
			if(object.ReferenceEquals(Op1, null))
			{
				return true ;
			}

			if(Op1.CompareTo(Op2) >= 0)
			{
				return false ;
			}

			return true ;
		}

		///  > Comparator for ClusterRanges
		public static bool operator > (ClusterRange Op1, ClusterRange Op2)
		{
			if(object.ReferenceEquals(Op1, Op2))
			{
				return false ;
			}
			if(object.ReferenceEquals(Op1, null))
			{
				return false ;
			}

			if(Op1.CompareTo(Op2) <= 0)
			{
				return false ;
			}

			return true ;
		}

		///  <= Comparator for ClusterRanges
		public static bool operator <= (ClusterRange Op1, ClusterRange Op2)
		{
			if(object.ReferenceEquals(Op1, Op2))
			{
				return true ;
			}
			if(object.ReferenceEquals(Op1, null))
			{
				return true ;
			}

			if(Op1.CompareTo(Op2) > 0)
			{
				return false ;
			}

			return true ;
		}

		///  >= Comparator for ClusterRanges
		public static bool operator >= (ClusterRange Op1, ClusterRange Op2)
		{
			if(object.ReferenceEquals(Op1, Op2))
			{
				return true ;
			}
			if(object.ReferenceEquals(Op1, null))
			{
				return false ;
			}

			if(Op1.CompareTo(Op2) < 0)
			{
				return false ;
			}
			return true ;
		}

		private List<ClusterSubRange> m_Subranges = new List<ClusterSubRange>() ;
		private ulong m_LCNStart ;
		private ulong m_VCN ;
		private ulong m_ClusterCount ;
		private ulong m_VirtualClusterCount ;
		private bool  m_IsSystem ;
	} ;
}
