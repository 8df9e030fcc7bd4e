using System;
using System.Collections.Generic;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// One open volume: its geometry and flags, the detail of its items, paged folder reads,
    /// links and streams, the cluster-map read, defragmenting, free-space search and clear, and
    /// size processing.
    /// </summary>
    public class FileVolumeLinkInfo : IDisposable
    {
        public delegate void MapReadEventFunc(object sender, long ActiveTickCount);
        public delegate void MapReadUpdateEventFunc(object sender, long ActiveTickCount, List<ClusterExtentInfo> UpdateList, ulong LastRecordNumber, ulong MaxRecordNumber);
        /// <summary>Returns false to cancel the search.</summary>
        public delegate bool ClusterSearchUpdateEventFunc(object sender, ulong CheckingCluster);
        /// <summary>Returns false to cancel the clear.</summary>
        public delegate bool ClusterClearUpdateEventFunc(object sender, ulong ClearingCluster);
        /// <summary>Returns false to stop; DefragNewUpdateTime is the next interval in ms (uint.MaxValue: unchanged).</summary>
        public delegate bool DefragItemUpdateEventFunc(object sender, DefragResults ProgressResults, uint DefragUpdateProcessingTime, ref uint DefragNewUpdateTime);
        /// <summary>Returns false to stop applying.</summary>
        public delegate bool EditSecApplyEventFunc(object sender, ApplyEditSecResults ApplyResults);

        public event MapReadEventFunc MappingStart;
        public event MapReadUpdateEventFunc MappingUpdate;
        public event MapReadEventFunc MappingEnd;
        public event ClusterSearchUpdateEventFunc ClusterSearchUpdate;
        public event ClusterClearUpdateEventFunc ClusterClearUpdate;
        public event DefragItemUpdateEventFunc DefragItemUpdate;
        public event EditSecApplyEventFunc EditSecApplyUpdate;

        internal FileVolumeLinkInfo(string VolumeName)
        {
            throw new NotImplementedException();
        }

        public bool IsActive
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        public long ActiveTickTime { get { throw new NotImplementedException(); } }
        public string DeviceName { get { throw new NotImplementedException(); } }
        public ulong SerialNumber { get { throw new NotImplementedException(); } }
        public uint SectorSize { get { throw new NotImplementedException(); } }
        public uint ClusterSize { get { throw new NotImplementedException(); } }
        public uint FileSystemRecordSize { get { throw new NotImplementedException(); } }
        public uint FileSystemDirEntrySize { get { throw new NotImplementedException(); } }
        public ulong SectorCount { get { throw new NotImplementedException(); } }
        public ulong ClusterCount { get { throw new NotImplementedException(); } }
        public ulong FreeClusters { get { throw new NotImplementedException(); } }
        public FileSystemFlags Flags { get { throw new NotImplementedException(); } }
        public List<QuotaUserInfo> QuotaUsers { get { throw new NotImplementedException(); } }
        public bool QuotasEnabled { get { throw new NotImplementedException(); } }

        public void RefreshSectorInformation()
        {
            throw new NotImplementedException();
        }

        public FileObjDetail GetFSDetailObj(string FullName, bool IsDirectory)
        {
            throw new NotImplementedException();
        }

        public List<FileObjDetail> GetFolderContentsObjs(string FolderName, uint MaxRetSize, bool GetDeleted, bool IncludeBaseFolder,
            bool ComputeFolderDirEntriesSize, bool IncludeSubDirs, uint MinFragIndex, FragmentSearchSubMode FilterMode,
            uint MinFilterClusterUse, int MaxRunTime, ref uint ReadHandle, ref string LastRead, ref bool ReadingBaseFolder)
        {
            throw new NotImplementedException();
        }

        public void CloseGetFolderContentsHandle(uint ReadHandle)
        {
            throw new NotImplementedException();
        }

        public List<string> GetFileLinkNames(FileObjDetail Detail)
        {
            throw new NotImplementedException();
        }

        public bool FindFreeSpace(ref ulong StartCluster, ClusterSearchOptionFlags Options, FreeSpaceSearchMode SearchMode, string SearchText,
            byte[] SearchBinary, double SearchFloat, long SearchInt, uint UpdateEveryCount, out byte[] ClusterData, out List<FreeSpaceMatch> MatchData)
        {
            throw new NotImplementedException();
        }

        public void ClearFreeSpace(ulong ClusterNumber, long NumberOfClusters, uint UpdateEveryCount)
        {
            throw new NotImplementedException();
        }

        public Guid CreateFileObjID(string FullName)
        {
            throw new NotImplementedException();
        }

        public bool CreateFileDataStream(string FullName, string StreamName, string SourceFileName)
        {
            throw new NotImplementedException();
        }

        public bool ExtractFileDataStream(string FullName, string StreamName, string DestFileName, bool OpenDestFile)
        {
            throw new NotImplementedException();
        }

        public bool DeleteFileDataStream(string FullName, string StreamName)
        {
            throw new NotImplementedException();
        }

        public DefragResults DefragmentItem(DefragItemHandle Item, uint UpdateInterval, DefragOptionFlags Options)
        {
            throw new NotImplementedException();
        }

        public bool EditSecurity(IntPtr OwnerWindow, string ItemName, bool IsFolder, uint OrigItemSecID)
        {
            throw new NotImplementedException();
        }

        public bool CreateSoftLink(string SourceName, string TargetName, LinkType SetType)
        {
            throw new NotImplementedException();
        }

        public bool CreateFileLink(string ExistingFileName, string NewFileName)
        {
            throw new NotImplementedException();
        }

        public bool DeleteFileLink(string LinkName, bool RecycleLink)
        {
            throw new NotImplementedException();
        }

        public bool DeleteSoftLink(string SourceName, string LinkedToName, ReparseType Type)
        {
            throw new NotImplementedException();
        }

        public bool FileInRecycler(string FileName)
        {
            throw new NotImplementedException();
        }

        public bool RecycleItem(string FullName)
        {
            throw new NotImplementedException();
        }

        public VolumeSpaceProcessor GetSpaceProcessor(bool ForQuotaUser)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
