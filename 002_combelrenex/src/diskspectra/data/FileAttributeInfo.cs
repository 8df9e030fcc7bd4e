/*
 * Gathers the extent records of one NTFS attribute, identified by type and name, across the file
 * records that hold it, and turns them into cluster totals and sorted ClusterRange groups. The
 * constructor and AddExtent append records, wrap each extent with a system flag and clear the
 * updated flag. Every counting getter calls UpdateInternalCounts, which lazily sorts the extents,
 * rebuilds the totals and groups consecutive extents into ranges. Any AddExtent made after a read
 * forces a full rebuild on the next read.
 */
namespace com.belrenex.diskspectra.data
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using com.belrenex.diskspectra.link ;

	/// ----------------------------------------------------------------------
	/// <summary>
	///	Collects data for each file extent of file attributes for files
	///	</summary>
	/// ----------------------------------------------------------------------
	internal class FileAttributeInfo
	{
		private object LockObj
		{
			get
			{
				return m_LockObj ;
			}
		}
		private object m_LockObj = new object() ;

		/// <summary>
		/// Builds a readable label from the attribute type and name. DATA gives Data or a stream
		/// label, and $I30 index attributes and two logged utility stream names get fixed
		/// descriptions. Everything else falls back to the name plus the bracketed type, so an
		/// INDEX_ROOT named $X gives '$X' [Index Root], and unknown types show ??.
		/// </summary>
		public string DetailDisplayName
		{
			get
			{
				string Desc = string.Empty ;
				string AttrName = string.Empty ;
				switch(m_Type)
				{
					case NTFSAttrType.STANDARD_INFORMATION:
						AttrName = @"Standard Info" ;
						break ;
					case NTFSAttrType.ATTRIBUTE_LIST:
						AttrName = @"Attribute List" ;
						break ;
					case NTFSAttrType.FILE_NAME:
						AttrName = @" File Name" ;
						break ;
					case NTFSAttrType.OBJECT_ID:
						AttrName = @"Object ID" ;
						break ;
					case NTFSAttrType.SECURITY_DESCRIPTOR:
						AttrName = @"Security Descriptor" ;
						break ;
					case NTFSAttrType.VOLUME_NAME:
						AttrName = @"Volume Name" ;
						break ;
					case NTFSAttrType.VOLUME_INFORMATION:
						AttrName = @"Volume Info" ;
						break ;

					case NTFSAttrType.DATA:
						AttrName = @"Data" ;
						if(string.IsNullOrEmpty(m_Name))
						{
							Desc = "Data" ;
						}
						else
						{
							Desc = string.Format("Data Stream - '{0}'", m_Name) ;
						}
						break ;

					case NTFSAttrType.INDEX_ROOT:
						AttrName = @"Index Root" ;
						if(m_Name == @"$I30" || m_Name == @"$I30Data")
						{
							Desc = @"Folder Index" ;
						}
						break;

					case NTFSAttrType.INDEX_ALLOCATION:
						AttrName = @"Index Allocation" ;
						if(m_Name == @"$I30" || m_Name == @"$I30Data")
						{
							Desc = @"Folder Index Allocation" ;
						}
						break;

					case NTFSAttrType.BITMAP:
						AttrName = @"Bitmap" ;
						if(m_Name == @"$I30" || m_Name == @"$I30Data")
						{
							Desc = @"Folder Use Bitmap" ;
						}
						break;

					case NTFSAttrType.REPARSE_POINT:
						AttrName = @"Reparse Point" ;
						break;

					case NTFSAttrType.EA_INFORMATION:
						AttrName = @"Extended Attributes Info" ;
						break;

					case NTFSAttrType.EA:
						AttrName = @"Extended Attributes" ;
						break ;

					case NTFSAttrType.PROPERTY_SET:
						AttrName = @"Property Set" ;
						break;

					case NTFSAttrType.LOGGED_UTILITY_STREAM:
						AttrName = @"Logged Utility Stream" ;
						if(m_Name == @"$TXF_DATA")
						{
							Desc = @"Transactional File System" ;
						}
						else if( m_Name == @"$EFS" )
						{
							Desc = @"Encryption File System" ;
						}
						break;

					default:
						AttrName = "??" ;
						break ;
				}

				// Desc is still empty when no case set a special description, which includes index
				// attributes not named $I30 or $I30Data.
				if(string.IsNullOrEmpty(Desc))
				{
					// did not update yet.  Format it now
					if(string.IsNullOrEmpty(m_Name))
					{
						Desc = string.Format("[{0}]  (no name)", AttrName) ;
					}
					else
					{
						Desc = string.Format("'{0}' [{1}]", m_Name, AttrName) ;
					}
				}
				return Desc ;
			}
		}


		/// ------------------------------------------------------------------
		/// <summary>
		///	All info should be complete.  Sort it and ensure
		///	the cluster counts are correct.
		/// </summary>
		/// ------------------------------------------------------------------
		private void UpdateInternalCounts()
		{
			// Unlocked fast path; m_CountsUpdated is volatile, so reading true also sees the
			// totals written before it was set.
			if(m_CountsUpdated)
			{
				return ;
			}

			lock(LockObj)
			{
				// Checked again under the lock because another thread may have finished the
				// rebuild while this one waited.
				if(m_CountsUpdated)
				{
					return ;
				}

				// Sorting puts system extents before non-system ones and then orders by the
				// extent's own comparison; the range building below depends on this order to bring
				// adjacent extents together.
				m_ExtentList.Sort() ;

				// Every total is rebuilt from scratch, so a rebuild after more AddExtent calls
				// does not count anything twice.
				m_FileIDList = new HashSet<ulong>() ;
				m_ClusterRangeList = new List<ClusterRange>();
				m_UsedClusterCount = 0 ;
				m_ClusterCount = 0 ;
				m_ResidentDataSize = 0 ;
				m_FileSize = 0 ;

				m_ExtentCount = (uint)(m_ExtentList.Count > 0 ? 1 : 0);

				// File IDs, resident sizes and file sizes come from the per-record extents lists,
				// not from the individual extents.
				foreach(FileObjDetailExtents ExtentsInfo in m_ExtentsInfoList)
				{
					m_FileIDList.Add(ExtentsInfo.FileID) ;
					m_ResidentDataSize += ExtentsInfo.ResidentDataSize;
					m_FileSize += (ulong)(ExtentsInfo.FileSize) ;
				}

				if(m_ExtentList.Count > 0)
				{
					ClusterRange LastClusterRange = null ;
					foreach(FileObjDetailExtentInfoType ExtentInfo in m_ExtentList)
					{
						if(object.ReferenceEquals(null, LastClusterRange))
						{
							LastClusterRange = new ClusterRange(ExtentInfo) ;
							m_ClusterRangeList.Add(LastClusterRange) ;
						}
						else
						{
							// AddExtentInfo refuses an extent that changes the system flag or
							// cannot be merged, which closes the current range. Example: sorted
							// extents LCN 100 with 4 clusters, LCN 104 with 2, an invalid extent
							// of 3 and LCN 200 with 1 give one range of 6 used and 9 virtual
							// clusters, then a new range at 200; the totals end at 10 clusters, 7
							// used.
							if(!LastClusterRange.AddExtentInfo(ExtentInfo))
							{
								// end of existing range or new range/
								m_ClusterCount += LastClusterRange.VirtualClusterCount;
								m_UsedClusterCount += LastClusterRange.ClusterCount;

								LastClusterRange = new ClusterRange(ExtentInfo) ;
								m_ClusterRangeList.Add(LastClusterRange) ;
							}
						}
					}

					// The last range is never closed inside the loop, so its counts are added
					// here.
					if(!object.ReferenceEquals(null, LastClusterRange))
					{
						m_ClusterCount += LastClusterRange.VirtualClusterCount;
						m_UsedClusterCount += LastClusterRange.ClusterCount;
					}

					// ClusterRange comparison reads a display option that picks VCN or LCN order,
					// so that option is held steady under its lock while sorting.
					lock(AppOptions.OptionsLock)
					{
						m_ClusterRangeList.Sort() ;
					}
				}
				// Set only after all fields are filled, so the unlocked check above never returns
				// partial totals.
				m_CountsUpdated = true ;
			}
		}

		/// ------------------------------------------------------
		/// <summary>
		///		List of fileIDs for this set.  THis is  locked
		///		at DataAllocations so its ok to not lock here.
		/// </summary>
		/// ------------------------------------------------------
		public HashSet<ulong> FileIDList
		{
			get
			{
				// Like the other counting getters, this triggers the lazy rebuild; the field stays
				// null until a rebuild has run.
				UpdateInternalCounts();
				return m_FileIDList ;
			}
		}

		/// ------------------------------------------------------------------
		/// <summary>
		///		Clusters actually used for this attribute
		/// </summary>
		/// ------------------------------------------------------------------
		public ulong ClustersUsed
		{
			get
			{
				UpdateInternalCounts();
				return m_UsedClusterCount ;
			}
		}

		/// ------------------------------------------------------------------
		/// <summary>
		///		Total number of cluster allocated
		/// </summary>
		/// ------------------------------------------------------------------
		public ulong ClusterCount
		{
			get
			{
				UpdateInternalCounts();
				return m_ClusterCount ;
			}
		}

		/// ------------------------------------------------------------------
		/// <summary>
		///		Attribute name, from constructor.
		///		CountsUpdated is not relevant here.
		/// </summary>
		/// ------------------------------------------------------------------
		public string Name
		{
			get
			{
				return m_Name ;
			}
		}

		/// ------------------------------------------------------------------
		/// <summary>
		///		Lowest LCN in a sorted list.  Need to look for statics,
		///	which should be first.
		/// </summary>
		/// ------------------------------------------------------------------
		public ulong LowestLCN
		{
			get
			{
				UpdateInternalCounts();
				// No extents means no ranges, reported as 0. Otherwise this is the first range in
				// the current sort order, which is VCN order rather than LCN order when the VCN
				// display option was on at the last rebuild.
				if(m_ClusterRangeList.Count == 0)
				{
					return 0 ;
				}
				return m_ClusterRangeList[0].LCN ;
			}
		}

		/// ------------------------------------------------------------------
		/// <summary>
		///		Integrated extent list, valid if CountUpdated is
		///		true.
		/// </summary>
		/// ------------------------------------------------------------------
		public List<FileObjDetailExtentInfoType> ExtentList
		{
			get
			{
				// Does not trigger a rebuild, so the list is sorted only if a counting getter has
				// run since the last AddExtent.
				return m_ExtentList ;
			}
		}

		public List<ClusterRange> ClusterRanges
		{
			get
			{
				UpdateInternalCounts();
				return m_ClusterRangeList ;
			}
		}

		public ClusterRangeDisplayList ClusterRangesDisplayList
		{
			get
			{
				// Each read builds a new display list, which drops ranges with no real clusters
				// and subscribes to the display option events.
				return new ClusterRangeDisplayList(ClusterRanges) ;
			}
		}

		/// ------------------------------------------------------------------
		/// <summary>
		///	Total resident data space
		/// </summary>
		/// ------------------------------------------------------------------
		public uint ResidentDataSize
		{
			get
			{
				UpdateInternalCounts();
				return m_ResidentDataSize ;
			}
		}

		/// ------------------------------------------------------------------
		/// <summary>
		///	Total file size
		/// </summary>
		/// ------------------------------------------------------------------
		public ulong FileSize
		{
			get
			{
				UpdateInternalCounts();
				return m_FileSize ;
			}
		}

		public ulong DataSize
		{
			get
			{
				return FileSize + ResidentDataSize ;
			}
		}
		
		// The type, from file list
		public NTFSAttrType AttrType
		{
			get
			{
				return m_Type ;
			}
		}

		/// ------------------------------------------------------
		/// <summary>
		///	Return List fileRecordDetails for this file ID.
		///	</summary>
		/// <param name="FileRecordID"></param>
		/// <returns></returns>
		/// ------------------------------------------------------
		public List<FileObjDetailExtents> FileRecordDetailExtents(
			ulong FileRecordID)
		{
			List<FileObjDetailExtents> DetailsList =
				new List<FileObjDetailExtents>() ;
			// Linear scan over the records; returns an empty list when no record has this file ID.
			foreach(FileObjDetailExtents Extents in m_ExtentsInfoList)
			{
				if(Extents.FileID == FileRecordID)
				{
					DetailsList.Add(Extents) ;
				}
			}
			return DetailsList ;
		}

		private NTFSAttrType m_Type = unchecked((NTFSAttrType)(-1));
		private List<FileObjDetailExtents> m_ExtentsInfoList =
			new List<FileObjDetailExtents>() ;
		private List<FileObjDetailExtentInfoType> m_ExtentList =
			new List<FileObjDetailExtentInfoType>() ;

		public FileAttributeInfo(
			FileObjDetailExtents BaseExtents,
			bool BaseIsSystem,
			bool BaseIsDir)
		{
			// Type and name fix the identity of this object: AddExtent drops records that differ,
			// and Equals compares only these two.
			m_Type = BaseExtents.AttrType ;
			m_Name = BaseExtents.AttrName ;
			m_Directory = BaseIsDir ;
			AddExtent(BaseExtents, BaseIsSystem) ;
		}

		public void AddExtent(
			FileObjDetailExtents NewExtents, bool SystemExtents)
		{
			if(NewExtents.AttrName != m_Name||
			   NewExtents.AttrType != m_Type)
			{
				return ;
			}

			// directories don't have data attributes,
			// and not anonymous datda streams.
			if(!m_Directory &&
			   m_Type != NTFSAttrType.DATA)
			{
				// For a non-directory, every attribute other than DATA is counted as system data,
				// whatever flag was passed in.
				SystemExtents = true ;
			}

			// Cleared before the lists change so that the next counting getter rebuilds.
			m_CountsUpdated = false ;
			m_ExtentsInfoList.Add(NewExtents) ;

			List<FileObjDetailExtentInfo> ExtentInfoList =
				NewExtents.ExtentList ;
			for(int Extent = 0 ; Extent < ExtentInfoList.Count ; Extent++)
			{
				// Each extent carries the system flag so that sorting and ClusterRange keep system
				// and non-system clusters apart.
				m_ExtentList.Add(new FileObjDetailExtentInfoType(
					ExtentInfoList[Extent],
					SystemExtents)) ;
			}
		}

		public override bool Equals(object obj)
		{
			if(object.ReferenceEquals(null, obj))
			{
				return false ;
			}

			FileAttributeInfo OtherData = obj as FileAttributeInfo ;
			if(object.ReferenceEquals(null, OtherData))
			{
				return false ;
			}

			if(m_Type != OtherData.m_Type)
			{
				return false ;
			}
			if(m_Name != OtherData.m_Name)
			{
				return false ;
			}
			return true ;

		}

		public override int GetHashCode()
		{
			// Uses the same two fields as Equals.
			return m_Type.GetHashCode() ^ m_Name.GetHashCode() ;
		}


		private bool					m_Directory ;
		private string					m_Name ;		
		private volatile bool			m_CountsUpdated = false ;
		private ulong					m_ClusterCount = 0 ;		// total cluster count
		private ulong					m_UsedClusterCount = 0 ;	// clusters actually used by this record (not virtual)
		private uint					m_ExtentCount = 0 ;
		private uint					m_ResidentDataSize = 0 ;
		private UInt64					m_FileSize = 0 ;
		private HashSet<ulong>			m_FileIDList ;
		private List<ClusterRange>		m_ClusterRangeList ;
	}
}
