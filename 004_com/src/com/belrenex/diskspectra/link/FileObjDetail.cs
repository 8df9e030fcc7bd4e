using System;
using System.Collections.Generic;
using System.Linq;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// The detail of one file or folder as the volume records it: names, attributes, sizes,
    /// record, links, owner and security, quota, reparse data, and the runs of clusters of its
    /// data and system attributes with their fragmentation.
    /// </summary>
    public class FileObjDetail
    {
        internal FileObjDetail()
        {
            Name = FullName = OwnerName = QuotaName = string.Empty;
            ReparseNames = new string[0];
            DataExtentsList = new List<FileObjDetailExtents>();
            SystemExtentsList = new List<FileObjDetailExtents>();
            FileRecordClusterExtentsList = new List<ClusterExtentInfo>();
        }

        public string Name { get; internal set; }
        public string FullName { get; internal set; }
        public string OwnerName { get; internal set; }
        public bool IsDirectory { get; internal set; }
        public bool IsHidden { get; internal set; }
        public bool IsSystem { get; internal set; }
        /// <summary>The file attribute bits.</summary>
        public ulong AttrFlags { get; internal set; }
        public ulong FileSize { get; internal set; }
        /// <summary>Bytes allocated on the volume.</summary>
        public ulong VolumeUsed { get; internal set; }
        /// <summary>Bytes that a folder's directory entries take.</summary>
        public ulong DirEntriesSize { get; internal set; }
        /// <summary>Allocated bytes for each byte of the file.</summary>
        public double SizeRatio { get; internal set; }
        public ulong RecordNumber { get; internal set; }
        public ushort LinkCount { get; internal set; }
        public bool SupportsHardLinks { get; internal set; }
        /// <summary>The object id; Guid.Empty when the item has none.</summary>
        public Guid FileObjID { get; internal set; }
        /// <summary>The quota owner's id; 0 when none.</summary>
        public uint QuotaID { get; internal set; }
        public string QuotaName { get; internal set; }
        public ulong QuotaCharge { get; internal set; }
        public double QuotaRatio { get; internal set; }
        public uint SecurityID { get; internal set; }
        public uint? SecurityIntegrity { get; internal set; }
        public uint? SecurityIntegrityPolicy { get; internal set; }
        public ReparseType ParseType { get; internal set; }
        public string[] ReparseNames { get; internal set; }
        public List<FileObjDetailExtents> DataExtentsList { get; internal set; }
        public List<FileObjDetailExtents> SystemExtentsList { get; internal set; }
        /// <summary>The clusters of the item's records.</summary>
        public List<ClusterExtentInfo> FileRecordClusterExtentsList { get; internal set; }
        public uint FragmentCount { get; internal set; }
        /// <summary>The fragment index times ten (37 means 3.7).</summary>
        public uint FragmentIndex { get; internal set; }
        public double FragmentPercent { get; internal set; }
        public bool IsFragmented { get { return FragmentCount > 1; } }

        /// <summary>
        /// Counts the clusters of the data attributes, of the system attributes and of the
        /// records, each when asked for.
        /// </summary>
        public uint GetClusterCount(bool DataClusters, bool SystemClusters, bool RecordClusters)
        {
            long Count = 0;
            if (DataClusters)
                Count += CountExtentClusters(DataExtentsList);
            if (SystemClusters)
                Count += CountExtentClusters(SystemExtentsList);
            if (RecordClusters)
            {
                foreach (ClusterExtentInfo Extent in FileRecordClusterExtentsList)
                    Count += Extent.ClusterCount;
            }
            return (uint)Math.Min(Count, uint.MaxValue);
        }

        /// <summary>
        /// Works out the fragmentation from the runs of every attribute: a run that does not start
        /// where the one before it ends is a break. The fragment count is one more than the breaks
        /// (none for an item with no clusters); the percent is the share of the steps from one
        /// cluster to the next that break; the index rises by 1.0 each time the fragment count
        /// doubles, up to 10.0 (2 fragments 1.0, 4 fragments 2.0, 1024 or more 10.0), kept in tenths.
        /// </summary>
        internal void SetFragmentation()
        {
            long Breaks = 0, Steps = 0;
            bool AnyClusters = false;
            foreach (FileObjDetailExtents Attr in DataExtentsList.Concat(SystemExtentsList))
            {
                FileObjDetailExtentInfo Last = null;
                foreach (FileObjDetailExtentInfo Run in Attr.ExtentList.Where(r => r.Valid).OrderBy(r => r.FileVCN))
                {
                    AnyClusters = true;
                    Steps += Run.ClusterCount - (Last == null ? 1 : 0);
                    if (Last != null && Last.VolumeLCN + Last.ClusterCount != Run.VolumeLCN)
                        Breaks++;
                    Last = Run;
                }
            }
            FragmentCount = AnyClusters ? (uint)(Breaks + 1) : 0;
            FragmentPercent = Steps > 0 ? 100.0 * Breaks / Steps : 0;
            FragmentIndex = FragmentCount > 1 ? (uint)Math.Min(100, Math.Round(10 * Math.Log(FragmentCount, 2))) : 0;
        }

        private static long CountExtentClusters(List<FileObjDetailExtents> AttrList)
        {
            long Count = 0;
            foreach (FileObjDetailExtents Attr in AttrList)
            {
                foreach (FileObjDetailExtentInfo Run in Attr.ExtentList)
                {
                    if (Run.Valid)
                        Count += Run.ClusterCount;
                }
            }
            return Count;
        }
    }
}
