using System;
using System.Collections.Generic;
using System.Threading;

using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra.data
{
	/// <summary>
	/// Wraps attribute information of an NTFS file object.
	/// </summary>
	internal class FileAttrContents
	{
		private FileObjDetail m_SourceDetail = null;
		private HashSet<ulong> m_UsedFileIDs;
		private ulong m_ClustersUsed = 0;
		private bool m_ValuesUpdated = false;

		private object m_LockObj = new object();
		private object LockObj { get { return m_LockObj; } }

		/// <summary>
		/// Attributes keyed first by type, then by attribute name; an extent with a type and name
		/// already present is merged into that entry instead of adding a second one.
		/// </summary>
		private Dictionary<NTFSAttrType, Dictionary<string, FileAttributeInfo>> m_AttrInfoMap
			= new Dictionary<NTFSAttrType, Dictionary<string, FileAttributeInfo>>();

		/// <summary>
		/// Constructor builds attribute contents object.
		/// </summary>
		/// <param name="FileDetail">Source file details object.</param>
		public FileAttrContents(FileObjDetail FileDetail)
		{
			m_SourceDetail = FileDetail;

			List<FileObjDetailExtents> sysXList = FileDetail.SystemExtentsList;
			List<FileObjDetailExtents> dataXList = FileDetail.DataExtentsList;

			if (!object.ReferenceEquals(null, sysXList))
			{
				foreach (FileObjDetailExtents oneSysX in sysXList)
				{
					// System extents go in before data extents, so for a type and name present in
					// both, the FileAttributeInfo is created from the system extent and the data
					// extent is added to it.
					AddDetailItemAttributeInformation(oneSysX, true);
				}
			}

			if (!object.ReferenceEquals(null, dataXList))
			{
				foreach (FileObjDetailExtents oneX in dataXList)
				{
					AddDetailItemAttributeInformation(oneX, false);
				}
			}

			// Computes the totals once here so the later property reads normally find them ready.
			UpdateValues();

		}

		/// <summary>
		/// Determines if file (object) is a directory.
		/// </summary>
		public bool IsDirectory
		{
			get
			{
				return m_SourceDetail.IsDirectory;
			}
		}

		/// <summary>
		/// Provides percentage of actual fragmentation data.
		/// </summary>
		public double FragmentPercent
		{
			get
			{
				return m_SourceDetail.FragmentPercent;
			}
		}

		/// <summary>
		/// Provides file (object) name information.
		/// </summary>
		public string FileObjName
		{
			get
			{
				return m_SourceDetail.Name;
			}
		}

		/// <summary>
		/// Provides file (object) detail information.
		/// </summary>
		public FileObjDetail ObjDetail
		{
			get
			{
				return m_SourceDetail;
			}
		}

		/// <summary>
		/// Provides file (object) fragment count information.
		/// </summary>
		public uint FragmentCount
		{
			get
			{
				return m_SourceDetail.FragmentCount;
			}
		}

		/// <summary>
		/// Provides file (object) fragment number information.
		/// </summary>
		public uint FragmentIndex
		{
			get
			{
				return m_SourceDetail.FragmentIndex;
			}
		}

		/// <summary>
		/// Indicates if file is fragmented.
		/// </summary>
		public bool Fragmented
		{
			get
			{
				return m_SourceDetail.IsFragmented;
			}
		}

		/// <summary>
		/// Indicates if file may be defragmented.
		/// </summary>
		public bool Defragable
		{
			get
			{
				// Needs both a fragmented file and the defrag feature enabled in this application;
				// either one alone gives false.
				return Fragmented && FileSLink.AppFeatureSupported(AppFeature.DefragFile);
			}
		}

		/// <summary>
		/// Provides list of file attributes ordered by LCN.
		/// </summary>
		public List<FileAttributeInfo> LCNOrderedAttrs
		{
			get
			{
				List<FileAttributeInfo> attrInfoList = new List<FileAttributeInfo>();

				foreach (NTFSAttrType attrKey in m_AttrInfoMap.Keys)
				{
					Dictionary<string, FileAttributeInfo> attrsForKey = m_AttrInfoMap[attrKey];
					foreach (FileAttributeInfo oneAttr in attrsForKey.Values)
					{
						attrInfoList.Add(oneAttr);
					}
				}
				attrInfoList.Sort(CompareAttrByLCN);
				return attrInfoList;
			}
		}

		/// <summary>
		/// Provides list of all file IDs in volume being used for file information.
		/// </summary>
		public HashSet<ulong> UsedFileIDs
		{
			get
			{
				UpdateValues();
				return m_UsedFileIDs;
			}
		}

		/// <summary>
		/// Provides total cluster count used for file information.
		/// </summary>
		public ulong ClustersUsed
		{
			get
			{
				UpdateValues();
				return m_ClustersUsed;
			}
		}

		/// <summary>
		/// Provides volume size (total clusters) for file.
		/// </summary>
		public ulong VolumeUsedSpace
		{
			get
			{
				return m_SourceDetail.VolumeUsed;
			}
		}

		/// <summary>
		/// Provides file record cluster extents for file.
		/// </summary>
		public List<ClusterExtentInfo> FileRecordClusterExtents
		{
			get
			{
				return m_SourceDetail.FileRecordClusterExtentsList;
			}
		}

		/// <summary>
		/// Provides file record ID for file.
		/// </summary>
		public ulong FileRecordID
		{
			get
			{
				return m_SourceDetail.RecordNumber;
			}
		}

		/// <summary>
		/// Indicates if reparse point or symbolic link may be deleted.
		/// </summary>
		public bool ReparseDeleteable
		{
			get
			{
				ReparseType flType = m_SourceDetail.ParseType;
				// Only link and symbolic reparse types that carry at least one reparse name count
				// as deletable; every other type gives false.
				if ((flType == ReparseType.MountPoint) && (m_SourceDetail.ReparseNames.Length > 0))
				{
					return true;
				}

				if ((flType == ReparseType.SymbolicLink) && (m_SourceDetail.ReparseNames.Length > 0))
				{
					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Gets file object ID for file.
		/// </summary>
		public Guid ObjectID
		{
			get
			{
				return m_SourceDetail.FileObjID;
			}
		}

		/// <summary>
		/// Provides list of file attribute types used in file.
		/// </summary>
		public List<NTFSAttrType> AttrTypes
		{
			get
			{
				List<NTFSAttrType> attrTypes = new List<NTFSAttrType>();
				foreach (NTFSAttrType attrType in m_AttrInfoMap.Keys)
				{
					attrTypes.Add(attrType);
				}
				attrTypes.Sort(CompareNTFSAttributeOrder);
				return attrTypes;
			}
		}

		/// <summary>
		/// Gets attribute information of given type.
		/// </summary>
		/// <param name="AttrType">Attribute type to retrieve.</param>
		/// <returns>List of attributes of indicated type.</returns>
		public List<FileAttributeInfo> GetAttrs(NTFSAttrType AttrType)
		{
			List<FileAttributeInfo> attrInfoList = new List<FileAttributeInfo>();

			if (m_AttrInfoMap.ContainsKey(AttrType))
			{
				Dictionary<string, FileAttributeInfo> attrMap = m_AttrInfoMap[AttrType];
				foreach (FileAttributeInfo attrInfo in attrMap.Values)
				{
					attrInfoList.Add(attrInfo);
				}
			}

			// All entries share one type here, so this sort ends up ordering by name.
			attrInfoList.Sort(CompareAttrByTypeName);
			return attrInfoList;
		}

		/// <summary>
		/// Perform LCN comparison for attribute.
		/// </summary>
		/// <param name="Left">Left input item.</param>
		/// <param name="Right">Right input item.</param>
		/// <returns>Comparison value -1, 0, 1 for Left &lt;, =, &gt; Right parameter.</returns>
		private static int CompareAttrByLCN(FileAttributeInfo Left, FileAttributeInfo Right)
		{
			ulong leftLCN = Left.LowestLCN;
			ulong rightLCN = Right.LowestLCN;

			if (leftLCN < rightLCN)
			{
				return -1;
			}
			else if (leftLCN == rightLCN)
			{
				// For equal lowest LCN, ties are broken by attribute type, then by cluster count,
				// so the ordering does not depend on dictionary enumeration order.
				if (Left.AttrType < Right.AttrType)
				{
					return -1;
				}
				else if (Left.AttrType == Right.AttrType)
				{
					return Left.ClusterCount.CompareTo(Right.ClusterCount);
				}
				else
				{
					return 1;
				}
			}
			else
			{
				return 1;
			}
		}

		/// <summary>
		/// Perform comparison for attribute.
		/// </summary>
		/// <param name="Left">Left input item.</param>
		/// <param name="Right">Right input item.</param>
		/// <returns>Comparison value -1, 0, 1 for Left &lt;, =, &gt; Right parameter.</returns>
		private static int CompareAttrByTypeName(FileAttributeInfo Left, FileAttributeInfo Right)
		{
			if (Left.AttrType == Right.AttrType)
			{
				// Attributes of the same type are ordered by name, so an unnamed and a named
				// stream of one type keep a stable order.
				return Left.Name.CompareTo(Right.Name);
			}

			return Left.AttrType.CompareTo(Right.AttrType);
		}

		/// <summary>
		/// Gets list of attribute names of an attribute type.
		/// </summary>
		/// <param name="AttrType">Attribute type to retrieve</param>
		/// <returns>List of attribute names for given type.</returns>
		public List<string> GetAttrNames(NTFSAttrType AttrType)
		{
			List<string> attrNamesList = new List<string>();

			if (m_AttrInfoMap.ContainsKey(AttrType))
			{
				Dictionary<string, FileAttributeInfo> attrMap = m_AttrInfoMap[AttrType];
				foreach(string attrName in attrMap.Keys)
				{
					attrNamesList.Add(attrName);
				}
				// Names are sorted only when the type exists; an unknown type gives an empty list.
				attrNamesList.Sort();
			}

			return attrNamesList;
		}

		/// <summary>
		/// Gets attribute data for named attribute of given type.
		/// </summary>
		/// <param name="AttrType">Type to retrieve.</param>
		/// <param name="AttrName">Named attribute to retrieve.</param>
		/// <returns>Attribute information.</returns>
		public FileAttributeInfo GetAttrData(NTFSAttrType AttrType, string AttrName)
		{
			// Throws KeyNotFoundException when the type or the name is absent; GetAttrNames can be
			// used first to learn which names exist.
			Dictionary<string, FileAttributeInfo> attrMap = m_AttrInfoMap[AttrType];
			return attrMap[AttrName] as FileAttributeInfo;
		}

		/// <summary>
		/// Updates calculated values within attribute information.
		/// </summary>
		private void UpdateValues()
		{
			// Double-checked lazy totals: the unlocked test skips the lock once totals exist, and
			// the second test inside the lock stops two threads from both rebuilding them.
			if (!m_ValuesUpdated)
			{
				Monitor.Enter(LockObj);
				try
				{
					if (!m_ValuesUpdated)
					{
						// Totals are rebuilt from scratch each time, never added to the old ones,
						// so a rebuild never counts an extent twice.
						m_UsedFileIDs = new HashSet<ulong>();
						m_ClustersUsed = 0;
						// The file's own record is always counted, so the set is never empty even
						// when the file has no attributes.
						m_UsedFileIDs.Add(FileRecordID);

						foreach (NTFSAttrType attrType in m_AttrInfoMap.Keys)
						{
							Dictionary<string, FileAttributeInfo> attrMap = m_AttrInfoMap[attrType];
							foreach (string attrName in attrMap.Keys)
							{
								FileAttributeInfo attrInfo = attrMap[attrName];
								HashSet<ulong> fileIDList = attrInfo.FileIDList;
								foreach (ulong fileRecID in fileIDList)
								{
									m_UsedFileIDs.Add(fileRecID);
								}
								// Sums each attribute's own ClustersUsed; a cluster shared by two
								// attributes is counted once for each.
								m_ClustersUsed += attrInfo.ClustersUsed;
							}
						}

						m_ValuesUpdated = true;
					}
				}
				finally
				{
					Monitor.Exit(LockObj);
				}
			}
		}

		/// <summary>
		/// Gathers, from every attribute, the extents tied to the given file record number.
		/// </summary>
		public List<FileObjDetailExtents> FileRecordDetailExtents(ulong FileRecordID)
		{
			List<FileObjDetailExtents> recordExtents = new List<FileObjDetailExtents>();

			foreach (NTFSAttrType attrType in m_AttrInfoMap.Keys)
			{
				Dictionary<string, FileAttributeInfo> attrsForType = m_AttrInfoMap[attrType];
				foreach (string attrName in attrsForType.Keys)
				{
					FileAttributeInfo attrInfo = attrsForType[attrName];
					// One extent may belong to several attributes; the Contains check keeps only
					// the first copy, so the result has no duplicates.
					List<FileObjDetailExtents> attrRecordExtList = attrInfo.FileRecordDetailExtents(FileRecordID);
					foreach (FileObjDetailExtents sumDataExt in attrRecordExtList)
					{
						if (!recordExtents.Contains(sumDataExt))
						{
							recordExtents.Add(sumDataExt);
						}
					}
				}
			}

			return recordExtents;
		}

		/// <summary>
		/// Process detail item attribute information.
		/// </summary>
		/// <param name="AttrExtents">Detail item extents to process.</param>
		/// <param name="IsSystemExtent">Indicates if extents are system extents.</param>
		private void AddDetailItemAttributeInformation(FileObjDetailExtents AttrExtents, bool IsSystemExtent)
		{
			// Any new extent makes the cached totals stale, so the next read of UsedFileIDs or
			// ClustersUsed rebuilds them.
			m_ValuesUpdated = false;

			if (!m_AttrInfoMap.ContainsKey(AttrExtents.AttrType))
			{
				m_AttrInfoMap.Add(AttrExtents.AttrType, new Dictionary<string, FileAttributeInfo>());
			}

			Dictionary<string, FileAttributeInfo> attrMap = m_AttrInfoMap[AttrExtents.AttrType];
			if (!attrMap.ContainsKey(AttrExtents.AttrName))
			{
				attrMap.Add(AttrExtents.AttrName,
					new FileAttributeInfo(AttrExtents, IsSystemExtent, IsDirectory));
			}
			else
			{
				FileAttributeInfo existingAttrInfo = attrMap[AttrExtents.AttrName];
				existingAttrInfo.AddExtent(AttrExtents, IsSystemExtent);
			}
		}

		/// <summary>
		/// Compares file attribute ordering by attribute type value.
		/// </summary>
		/// <param name="Chk1">First file attribute to check.</param>
		/// <param name="Chk2">Second file attribute to check.</param>
		/// <returns>Comparison value (-1, 0, 1) representing Chk1 &lt;, =, &gt; Chk2.</returns>
		private static int CompareNTFSAttributeOrder(NTFSAttrType Chk1, NTFSAttrType Chk2)
		{
			// perform special cases for data and names
			if (Chk1 == Chk2)
			{
				return 0;
			}
			else if (Chk1 == NTFSAttrType.ATTR_TYPE_DATA)
			{
				return 1;
			}
			else if (Chk2 == NTFSAttrType.ATTR_TYPE_DATA)
			{
				return -1;
			}
			else if (Chk1 == NTFSAttrType.ATTR_TYPE_FILE_NAME)
			{
				return 1;
			}
			else if (Chk2 == NTFSAttrType.ATTR_TYPE_FILE_NAME)
			{
				return -1;
			}

			// otherwise, perform normal ordering comparison
			return Chk1 < Chk2 ? -1 : 1;
		}
	}
}
