/*
 * Builds a per-file view of NTFS attribute data from one FileObjDetail, grouping its system and
 * data extents by attribute type and then by attribute name. Every extent passes through
 * AddDetailItemAttributeInformation, which either creates a FileAttributeInfo for a new type and
 * name pair or appends the extent to the existing one. Most simple properties read straight from
 * the source detail. UsedFileIDs and ClustersUsed come from totals that UpdateValues caches under
 * a lock, and adding an extent marks those totals stale. The ordered accessors build a new sorted
 * list on each call.
 */
using System;
using System.Collections.Generic;

using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra.data
{
	internal class FileAttrContents
	{
		private FileObjDetail m_SourceDetail;
		/// <summary>
		/// Outer key is the attribute type and inner key is the attribute name, so every extent
		/// that shares both lands in one FileAttributeInfo.
		/// </summary>
		private Dictionary<NTFSAttrType, Dictionary<string, FileAttributeInfo>> m_AttrInfoMap = new Dictionary<NTFSAttrType, Dictionary<string,FileAttributeInfo>>();

		/// <summary>
		/// Cached totals; they are only meaningful once UpdateValues has run and m_ValuesUpdated is
		/// still true.
		/// </summary>
		private HashSet<ulong> m_UsedFileIDs;
		private ulong m_ClustersUsed;
		private bool m_ValuesUpdated;
		private object m_LockObj = new object();
		private object LockObj { get { return m_LockObj; } }

		/// <summary>
		/// System extents are added before data extents, and each is tagged with that origin; a
		/// null list is skipped. The totals are computed here so the first property read finds them
		/// ready.
		/// </summary>
		public FileAttrContents(FileObjDetail FileDetail)
		{
			m_SourceDetail = FileDetail;

			List<FileObjDetailExtents> SystemExtents = FileDetail.SystemExtentsList;
			List<FileObjDetailExtents> ItemExtents = FileDetail.DataExtentsList;

			if (!object.ReferenceEquals(null, SystemExtents))
			{
				foreach (FileObjDetailExtents CurrentExtent in SystemExtents)
				{
					AddDetailItemAttributeInformation(CurrentExtent, true);
				}
			}

			if (!object.ReferenceEquals(null, ItemExtents))
			{
				foreach (FileObjDetailExtents CurrentExtent in ItemExtents)
				{
					AddDetailItemAttributeInformation(CurrentExtent, false);
				}
			}

			UpdateValues();
		}

		public bool IsDirectory { get { return m_SourceDetail.IsDirectory; } }
		public double FragmentPercent { get { return m_SourceDetail.FragmentPercent; } }
		public string FileObjName { get { return m_SourceDetail.Name; } }
		public FileObjDetail ObjDetail { get { return m_SourceDetail; } }
		public uint FragmentCount { get { return m_SourceDetail.FragmentCount; } }
		public uint FragmentIndex { get { return m_SourceDetail.FragmentIndex; } }
		public bool Fragmented { get { return m_SourceDetail.IsFragmented; } }
		/// <summary>
		/// Needs the item to be fragmented and the defragment-file feature to be enabled; either
		/// one alone gives false.
		/// </summary>
		public bool Defragable { get { return Fragmented && FileSLink.AppFeatureSupported(AppFeature.DefragFile); } }
		/// <summary>
		/// Flattens every attribute across all types into a fresh list, then orders it with
		/// CompareAttrByLCN.
		/// </summary>
		public List<FileAttributeInfo> LCNOrderedAttrs
		{
			get
			{
				List<FileAttributeInfo> attrs = new List<FileAttributeInfo>();
				foreach (NTFSAttrType key in m_AttrInfoMap.Keys)
				{
					foreach (FileAttributeInfo attrItem in m_AttrInfoMap[key].Values)
					{
						attrs.Add(attrItem);
					}
				}

				attrs.Sort(CompareAttrByLCN);

				return attrs;
			}
		}

		/// <summary>
		/// Both accessors run UpdateValues first. UsedFileIDs hands back the cached set itself, not
		/// a copy.
		/// </summary>
		public HashSet<ulong> UsedFileIDs { get { UpdateValues(); return m_UsedFileIDs; } }
		public ulong ClustersUsed { get { UpdateValues(); return m_ClustersUsed; } }
		public ulong VolumeUsedSpace { get { return m_SourceDetail.VolumeUsed; } }

		public List<ClusterExtentInfo> FileRecordClusterExtents { get { return m_SourceDetail.FileRecordClusterExtentsList; } }
		public ulong FileRecordID { get { return m_SourceDetail.RecordNumber; } }
		/// <summary>
		/// Gives true only for SIS or Unknown reparse types that carry at least one reparse name.
		/// Every other type gives false.
		/// </summary>
		public bool ReparseDeleteable
		{
			get
			{
				switch (m_SourceDetail.ParseType)
				{
					case ReparseType.SIS:
						if (m_SourceDetail.ReparseNames.Length > 0)
						{
							return true;
						}

						break;
					case ReparseType.Unknown:
						if (m_SourceDetail.ReparseNames.Length > 0)
						{
							return true;
						}

						break;
				}

				return false;
			}
		}
		public Guid ObjectID { get { return m_SourceDetail.FileObjID; } }

		/// <summary>
		/// Directory index types sort last, with DirIndexRoot after DirIndexAllocation; other types
		/// sort by enum value. For example, {DirIndexRoot, DirIndexAllocation, X} becomes X,
		/// DirIndexAllocation, DirIndexRoot.
		/// </summary>
		public List<NTFSAttrType> AttrTypes
		{
			get
			{
				List<NTFSAttrType> AttrList = new List<NTFSAttrType>();

				foreach (NTFSAttrType Item in m_AttrInfoMap.Keys)
				{
					AttrList.Add(Item);
				}

				AttrList.Sort(delegate(NTFSAttrType Chk1, NTFSAttrType Chk2)
				{
					if (Chk1 == Chk2)
					{
						return 0;
					}
					else if (Chk1 == NTFSAttrType.DirIndexRoot)
					{
						return 1;
					}
					else if (Chk2 == NTFSAttrType.DirIndexRoot)
					{
						return -1;
					}
					else if (Chk1 == NTFSAttrType.DirIndexAllocation)
					{
						return 1;
					}
					else if (Chk2 == NTFSAttrType.DirIndexAllocation)
					{
						return -1;
					}

					return (Chk1 < Chk2 ? -1 : 1);
				});

				return AttrList;
			}
		}


		/// <summary>
		/// Returns an empty list when the type is absent; otherwise the entries are sorted by type
		/// and then by name.
		/// </summary>
		public List<FileAttributeInfo> GetAttrs(NTFSAttrType AttrType)
		{
			List<FileAttributeInfo> AttrList = new List<FileAttributeInfo>();

			if (m_AttrInfoMap.ContainsKey(AttrType))
			{
				Dictionary<string, FileAttributeInfo> TypeList = m_AttrInfoMap[AttrType];

				foreach (FileAttributeInfo Item in TypeList.Values)
				{
					AttrList.Add(Item);
				}
			}

			AttrList.Sort(CompareAttrByTypeName);

			return AttrList;
		}


		/// <summary>
		/// Names are sorted with the default string ordering. An absent type yields an empty list
		/// rather than null.
		/// </summary>
		public List<string> GetAttrNames(NTFSAttrType AttrType)
		{
			List<string> NamesList = new List<string>();

			if (m_AttrInfoMap.ContainsKey(AttrType))
			{
				Dictionary<string, FileAttributeInfo> TypeList = m_AttrInfoMap[AttrType];

				foreach (string Name in TypeList.Keys)
				{
					NamesList.Add(Name);
				}

				NamesList.Sort();
			}

			return NamesList;
		}


		/// <summary>
		/// Both lookups use the dictionary indexer, so a missing type or name throws
		/// KeyNotFoundException.
		/// </summary>
		public FileAttributeInfo GetAttrData(NTFSAttrType AttrType, string AttrName)
		{
			Dictionary<string, FileAttributeInfo> TypeList = m_AttrInfoMap[AttrType];

			return TypeList[AttrName];
		}


		/// <summary>
		/// Double-checked locking: the unlocked test skips the lock once the totals are valid, and
		/// the second test inside the lock stops two threads from both rebuilding them.
		/// </summary>
		private void UpdateValues()
		{
			if (m_ValuesUpdated)
			{
				return;
			}

			lock (LockObj)
			{
				if (m_ValuesUpdated)
				{
					return;
				}

				m_UsedFileIDs = new HashSet<ulong>();
				m_ClustersUsed = 0;

				// Make sure the current file ID is in the list
				m_UsedFileIDs.Add(FileRecordID);


				foreach (NTFSAttrType CurrType in m_AttrInfoMap.Keys)
				{
					Dictionary<string, FileAttributeInfo> AttrMap = m_AttrInfoMap[CurrType];

					foreach (string CurrName in AttrMap.Keys)
					{
						FileAttributeInfo CurrInfo = AttrMap[CurrName];
						HashSet<ulong> UsedList = CurrInfo.FileIDList;

						// File IDs from every attribute are merged into one set, so an ID shared
						// by several attributes is counted once.
						foreach (ulong UsedFileID in UsedList)
						{
							m_UsedFileIDs.Add(UsedFileID);
						}

						m_ClustersUsed += CurrInfo.ClustersUsed;
					}
				}

				m_ValuesUpdated = true;
			}
		}


		/// <summary>
		/// Gathers the extents from every attribute that belong to the given file record, keeping
		/// only the first of any equal extents.
		/// </summary>
		public List<FileObjDetailExtents> FileRecordDetailExtents(ulong FileRecordID)
		{
			List<FileObjDetailExtents> ExtentList = new List<FileObjDetailExtents>();

			foreach (NTFSAttrType CurrType in m_AttrInfoMap.Keys)
			{
				Dictionary<string, FileAttributeInfo> AttrMap = m_AttrInfoMap[CurrType];

				foreach (string CurrName in AttrMap.Keys)
				{
					FileAttributeInfo AttrInfo = AttrMap[CurrName];
					List<FileObjDetailExtents> AttrExtentList = AttrInfo.FileRecordDetailExtents(FileRecordID);

					foreach (FileObjDetailExtents ExtentItem in AttrExtentList)
					{
						if (!ExtentList.Contains(ExtentItem))
						{
							ExtentList.Add(ExtentItem);
						}
					}
				}
			}

			return ExtentList;
		}


		private void AddDetailItemAttributeInformation(FileObjDetailExtents AttrExtents, bool IsSystemExtent)
		{
			// Marks the cached totals stale so that the next UpdateValues call rebuilds them.
			m_ValuesUpdated = false;

			if (!m_AttrInfoMap.ContainsKey(AttrExtents.AttrType))
			{
				m_AttrInfoMap.Add(AttrExtents.AttrType, new Dictionary<string, FileAttributeInfo>());
			}

			Dictionary<string, FileAttributeInfo> AttrDict = m_AttrInfoMap[AttrExtents.AttrType];

			// The first extent for a type and name creates the entry and passes in this item's
			// directory flag; later extents are appended to that entry.
			if (!AttrDict.ContainsKey(AttrExtents.AttrName))
			{
				AttrDict.Add(AttrExtents.AttrName, new FileAttributeInfo(AttrExtents, IsSystemExtent, this.IsDirectory));
			}
			else
			{
				AttrDict[AttrExtents.AttrName].AddExtent(AttrExtents, IsSystemExtent);
			}
		}

		/// <summary>
		/// Orders by lowest LCN, then by attribute type, then by cluster count. For example, two
		/// attributes that both start at LCN 100 and share a type are ordered by size.
		/// </summary>
		static private int CompareAttrByLCN(FileAttributeInfo Left, FileAttributeInfo Right)
		{
			if(Left.LowestLCN < Right.LowestLCN)
			{
				return -1;
			}
			else if(Left.LowestLCN > Right.LowestLCN)
			{
				return 1;
			}
			else if(Left.AttrType < Right.AttrType)
			{
				return -1;
			}
			else if(Left.AttrType > Right.AttrType)
			{
				return 1;
			}

			return Left.ClusterCount.CompareTo(Right.ClusterCount);
		}

		/// <summary>
		/// Orders by attribute type, then by attribute name.
		/// </summary>
		static private int CompareAttrByTypeName(FileAttributeInfo Left, FileAttributeInfo Right)
		{
			if (Left.AttrType != Right.AttrType)
			{
				return Left.AttrType.CompareTo(Right.AttrType);
			}

			return Left.Name.CompareTo(Right.Name);
		}
	}
}
