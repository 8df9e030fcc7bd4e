using System.Collections.Generic;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// One attribute (or named stream) of a file, with the runs of clusters that hold it and the
    /// clusters of the record it is described in.
    /// </summary>
    public class FileObjDetailExtents
    {
        private NTFSAttrType m_AttrType;
        private string m_AttrName;
        private ulong m_FileID;
        private ulong m_FileSize;
        private uint m_ResidentDataSize;
        private List<FileObjDetailExtentInfo> m_ExtentList;
        private List<ClusterExtentInfo> m_FileRecordClusterExtentsList;

        internal FileObjDetailExtents(NTFSAttrType AttrType, string AttrName, ulong FileID, ulong FileSize, uint ResidentDataSize,
            List<FileObjDetailExtentInfo> ExtentList, List<ClusterExtentInfo> FileRecordClusterExtentsList)
        {
            m_AttrType = AttrType;
            m_AttrName = AttrName ?? string.Empty;
            m_FileID = FileID;
            m_FileSize = FileSize;
            m_ResidentDataSize = ResidentDataSize;
            m_ExtentList = ExtentList ?? new List<FileObjDetailExtentInfo>();
            m_FileRecordClusterExtentsList = FileRecordClusterExtentsList ?? new List<ClusterExtentInfo>();
        }

        public NTFSAttrType AttrType { get { return m_AttrType; } }
        /// <summary>The stream name; empty for the unnamed stream.</summary>
        public string AttrName { get { return m_AttrName; } }
        /// <summary>The record number of the record that holds this attribute.</summary>
        public ulong FileID { get { return m_FileID; } }
        public ulong FileSize { get { return m_FileSize; } }
        /// <summary>Bytes held in the record itself, for an attribute with no clusters.</summary>
        public uint ResidentDataSize { get { return m_ResidentDataSize; } }
        public List<FileObjDetailExtentInfo> ExtentList { get { return m_ExtentList; } }
        public List<ClusterExtentInfo> FileRecordClusterExtentsList { get { return m_FileRecordClusterExtentsList; } }
    }
}
