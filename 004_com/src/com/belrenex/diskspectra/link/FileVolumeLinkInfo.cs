using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using WindowsVolume;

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

        private VolumeDevice m_Device;
        private string m_DeviceName;
        private ulong m_SerialNumber;
        private FileSystemFlags m_Flags;
        private NtfsVolumeData m_VolumeData;
        private Dictionary<uint, FolderContentsRead> m_FolderReads = new Dictionary<uint, FolderContentsRead>();
        private uint m_LastReadHandle;
        private static long s_LastSecEditID;
        private static object s_DefragLock = new object();

        internal FileVolumeLinkInfo(string VolumeName)
        {
            m_Device = VolumeDevice.CreateFile(VolumeName);
            uint Flags;
            VolumeDevice.GetVolumeInformation(VolumeName, out m_DeviceName, out m_SerialNumber, out Flags);
            m_Flags = (FileSystemFlags)Flags;
            m_VolumeData = m_Device.GetNtfsVolumeData();
        }

        public string DeviceName { get { return m_DeviceName; } }
        public ulong SerialNumber { get { return m_SerialNumber; } }
        public uint SectorSize { get { return m_VolumeData.BytesPerSector; } }
        public uint ClusterSize { get { return m_VolumeData.BytesPerCluster; } }
        public uint FileSystemRecordSize { get { return m_VolumeData.BytesPerFileRecordSegment; } }
        public uint FileSystemDirEntrySize { get { return m_VolumeData.BytesPerIndexRecord; } }
        public ulong SectorCount { get { return m_VolumeData.NumberSectors; } }
        public ulong ClusterCount { get { return m_VolumeData.TotalClusters; } }
        public ulong FreeClusters { get { return m_Device.GetNtfsVolumeData().FreeClusters; } }
        public FileSystemFlags Flags { get { return m_Flags; } }
        public bool QuotasEnabled { get { return (m_Flags & FileSystemFlags.FILE_VOLUME_QUOTAS) != 0; } }

        public unsafe List<QuotaUserInfo> QuotaUsers
        {
            get
            {
                List<QuotaUserInfo> Users = new List<QuotaUserInfo>();
                foreach (KeyValuePair<uint, string> User in m_Device.QueryQuotaUsers())
                {
                    fixed (char* Name = User.Value)
                        Users.Add(new QuotaUserInfo(Name, User.Key));
                }
                return Users;
            }
        }

        /// <summary>Reads the geometry and free clusters again, and restarts a running cluster-map read.</summary>
        public void RefreshSectorInformation()
        {
            m_VolumeData = m_Device.GetNtfsVolumeData();
            RestartMapRead();
        }

        private const int MapBatchSize = 1000;
        private object m_MapLock = new object();
        private bool m_IsActive;
        private long m_ActiveTickTime;
        private Thread m_MapThread;

        /// <summary>Setting it starts the cluster-map read of the whole volume in the background; clearing it stops the read.</summary>
        public bool IsActive
        {
            get { return m_IsActive; }
            set
            {
                lock (m_MapLock)
                {
                    if (m_IsActive == value)
                        return;
                    m_IsActive = value;
                }
                if (value)
                    RestartMapRead();
                else
                    StopMapRead();
            }
        }

        /// <summary>The id of the current cluster-map read (the tick count it started at).</summary>
        public long ActiveTickTime { get { return Interlocked.Read(ref m_ActiveTickTime); } }

        private void RestartMapRead()
        {
            StopMapRead();
            lock (m_MapLock)
            {
                if (!m_IsActive)
                    return;
                long Tick = Math.Max(Environment.TickCount & int.MaxValue, m_ActiveTickTime + 1);
                Interlocked.Exchange(ref m_ActiveTickTime, Tick);
                m_MapThread = new Thread(() => ReadClusterMap(Tick)) { IsBackground = true, Name = "Cluster map read" };
                m_MapThread.Start();
            }
        }

        private void StopMapRead()
        {
            Thread Running;
            lock (m_MapLock)
            {
                Running = m_MapThread;
                m_MapThread = null;
                Interlocked.Increment(ref m_ActiveTickTime);
            }
            if (Running != null && Running != Thread.CurrentThread)
                Running.Join(2000);
        }

        private bool MapReadGoesOn(long Tick)
        {
            return m_IsActive && Interlocked.Read(ref m_ActiveTickTime) == Tick;
        }

        /// <summary>The cluster-map read, from its start to its end; a read that is stopped ends too, with its own tick.</summary>
        private void ReadClusterMap(long Tick)
        {
            MapReadEventFunc Start = MappingStart;
            if (Start != null)
                Start(this, Tick);
            try
            {
                SendClusterMap(Tick);
            }
            finally
            {
                MapReadEventFunc End = MappingEnd;
                if (End != null)
                    End(this, Tick);
            }
        }

        /// <summary>
        /// Each cluster once: the free runs of the volume bitmap, then the runs of each record in
        /// use (the $MFT as system clusters, folder indexes as folder data, the rest as file data),
        /// then as used the clusters in use that no record claims; in batches with the record
        /// reached and the highest record.
        /// </summary>
        private void SendClusterMap(long Tick)
        {
            ClusterBitmap Bitmap = new ClusterBitmap(m_Device.GetVolumeBitmap(), ClusterCount);
            ulong MaxRecord = m_Device.GetNtfsVolumeData().RecordCount - 1;
            List<ClusterExtentInfo> Batch = new List<ClusterExtentInfo>();
            foreach (KeyValuePair<long, long> Run in Bitmap.Runs(false))
            {
                if (!MapReadGoesOn(Tick))
                    return;
                Batch.Add(new ClusterExtentInfo(ClusterType.Free, Run.Key, Run.Value));
                if (Batch.Count >= MapBatchSize)
                    Batch = SendMapBatch(Tick, Batch, 0, MaxRecord);
            }
            for (ulong RecordNumber = 0; RecordNumber <= MaxRecord; RecordNumber++)
            {
                if (!MapReadGoesOn(Tick))
                    return;
                FileRecord Record = m_Device.GetNtfsFileRecord(RecordNumber);
                foreach (WindowsVolume.FileAttribute Attr in Record.InUse ? Record.Attributes : new List<WindowsVolume.FileAttribute>())
                {
                    ClusterType Type = Record.IsSystem ? ClusterType.System : (Attr.Type == WindowsVolume.FileAttribute.IndexAllocation ? ClusterType.FolderData : ClusterType.FileData);
                    foreach (ClusterRun Run in Attr.Runs)
                    {
                        Batch.Add(new ClusterExtentInfo(Type, Run.Lcn, Run.Count));
                        Bitmap.Set(Run.Lcn, Run.Count, false);
                    }
                }
                if (Batch.Count >= MapBatchSize)
                    Batch = SendMapBatch(Tick, Batch, RecordNumber, MaxRecord);
            }
            foreach (KeyValuePair<long, long> Run in Bitmap.Runs(true))
            {
                if (!MapReadGoesOn(Tick))
                    return;
                Batch.Add(new ClusterExtentInfo(ClusterType.Used, Run.Key, Run.Value));
                if (Batch.Count >= MapBatchSize)
                    Batch = SendMapBatch(Tick, Batch, MaxRecord, MaxRecord);
            }
            SendMapBatch(Tick, Batch, MaxRecord, MaxRecord);
        }

        private List<ClusterExtentInfo> SendMapBatch(long Tick, List<ClusterExtentInfo> Batch, ulong LastRecord, ulong MaxRecord)
        {
            MapReadUpdateEventFunc Update = MappingUpdate;
            if (Update != null && Batch.Count > 0 && MapReadGoesOn(Tick))
                Update(this, Tick, Batch, LastRecord, MaxRecord);
            return new List<ClusterExtentInfo>();
        }

        public FileObjDetail GetFSDetailObj(string FullName, bool IsDirectory)
        {
            return GetDetail(FullName, true);
        }

        /// <summary>
        /// The detail of one item from its file record: its attributes and their runs, the
        /// clusters of its record, sizes and ratios, owner, quota, reparse data and fragmentation.
        /// </summary>
        private FileObjDetail GetDetail(string FullName, bool ComputeDirEntriesSize)
        {
            string ItemName = ItemPath(FullName);
            FileRecord Record = m_Device.GetNtfsFileRecord(ItemName);
            SecurityInfo Security = m_Device.GetSecurityInfo(ItemName);
            ReparsePoint Reparse = VolumeDevice.GetReparsePoint(ItemName);
            FileObjDetail Detail = new FileObjDetail();
            Detail.FullName = ItemName;
            Detail.Name = Path.GetFileName(ItemName).Length > 0 ? Path.GetFileName(ItemName) : ItemName;
            Detail.IsDirectory = Record.IsDirectory;
            FileAttributes Attrs = Record.IsDirectory ? FileAttributes.Directory : FileAttributes.Archive;
            try
            {
                Attrs = File.GetAttributes(ItemName);
            }
            catch (IOException) { }
            if (Reparse != null)
                Attrs |= FileAttributes.ReparsePoint;
            Detail.AttrFlags = (ulong)Attrs;
            Detail.IsHidden = (Attrs & FileAttributes.Hidden) != 0;
            Detail.IsSystem = (Attrs & FileAttributes.System) != 0;
            Detail.RecordNumber = Record.RecordNumber;
            Detail.LinkCount = Record.LinkCount;
            Detail.SupportsHardLinks = !Record.IsDirectory && (m_Flags & FileSystemFlags.FILE_SUPPORTS_HARD_LINKS) != 0;
            Detail.FileObjID = Record.ObjectId;
            Detail.OwnerName = Security.OwnerName;
            Detail.SecurityID = Record.SecurityId;
            Detail.QuotaID = Record.OwnerId;
            Detail.QuotaName = Security.OwnerName;
            if (Reparse != null)
            {
                Detail.ParseType = (ReparseType)Reparse.Tag;
                Detail.ReparseNames = new string[] { Reparse.PrintName, Reparse.SubstituteName };
            }
            Detail.FileRecordClusterExtentsList = GetRecordClusters(Record.RecordNumber);
            ulong DataBytes = 0, Clusters = 0;
            foreach (WindowsVolume.FileAttribute Attr in Record.Attributes)
            {
                List<FileObjDetailExtentInfo> Runs = Attr.Runs.ConvertAll(r => new FileObjDetailExtentInfo(true, r.Vcn, r.Lcn, r.Count));
                FileObjDetailExtents Extents = new FileObjDetailExtents((NTFSAttrType)Attr.Type, Attr.Name, Record.RecordNumber, Attr.Size,
                    Runs.Count == 0 ? (uint)Attr.Size : 0, Runs, Detail.FileRecordClusterExtentsList);
                Clusters += (ulong)Attr.ClusterCount;
                if (Attr.Type == WindowsVolume.FileAttribute.Data)
                {
                    Detail.DataExtentsList.Add(Extents);
                    DataBytes += Attr.Size;
                    if (Attr.Name.Length == 0)
                        Detail.FileSize = Attr.Size;
                }
                else
                {
                    Detail.SystemExtentsList.Add(Extents);
                    if (Attr.Type == WindowsVolume.FileAttribute.IndexAllocation && ComputeDirEntriesSize)
                        Detail.DirEntriesSize = Attr.Size;
                }
            }
            Detail.VolumeUsed = Clusters * ClusterSize + FileSystemRecordSize;
            Detail.QuotaCharge = DataBytes;
            Detail.SizeRatio = (DataBytes + Detail.DirEntriesSize) > 0 ? (double)Detail.VolumeUsed / (DataBytes + Detail.DirEntriesSize) : 0;
            Detail.QuotaRatio = DataBytes > 0 ? (double)Detail.VolumeUsed / DataBytes : 0;
            Detail.SetFragmentation();
            return Detail;
        }

        /// <summary>The full name of an item, with no separator at its end (but for the root).</summary>
        private static string ItemPath(string Name)
        {
            string FullName = Path.GetFullPath(Name);
            return (FullName.Length > 1) ? FullName.TrimEnd(Path.DirectorySeparatorChar) : FullName;
        }

        /// <summary>The cluster that holds a record, found through the runs of the $MFT (record 0).</summary>
        private List<ClusterExtentInfo> GetRecordClusters(ulong RecordNumber)
        {
            List<ClusterExtentInfo> Clusters = new List<ClusterExtentInfo>();
            long Vcn = (long)(RecordNumber * FileSystemRecordSize / ClusterSize);
            foreach (WindowsVolume.FileAttribute Attr in m_Device.GetNtfsFileRecord(0).Attributes)
            {
                foreach (ClusterRun Run in Attr.Runs)
                {
                    if (Attr.Type == WindowsVolume.FileAttribute.Data && Vcn >= Run.Vcn && Vcn < Run.Vcn + Run.Count)
                        Clusters.Add(new ClusterExtentInfo(ClusterType.System, Run.Lcn + Vcn - Run.Vcn, 1));
                }
            }
            return Clusters;
        }

        /// <summary>
        /// The next page of a folder read. A ReadHandle of 0 starts a read and hands back its
        /// handle; later calls carry on where the last one stopped, until MaxRetSize matching
        /// items are found or MaxRunTime ms have passed. When the read is done the handle is
        /// closed and ReadHandle set to 0. Only the items that pass the filter come back.
        /// </summary>
        public List<FileObjDetail> GetFolderContentsObjs(string FolderName, uint MaxRetSize, bool GetDeleted, bool IncludeBaseFolder,
            bool ComputeFolderDirEntriesSize, bool IncludeSubDirs, uint MinFragIndex, FragmentSearchSubMode FilterMode,
            uint MinFilterClusterUse, int MaxRunTime, ref uint ReadHandle, ref string LastRead, ref bool ReadingBaseFolder)
        {
            FolderContentsRead Read;
            lock (m_FolderReads)
            {
                if (ReadHandle == 0)
                {
                    string Folder = ItemPath(FolderName);
                    if (!Directory.Exists(Folder))
                        throw new DirectoryNotFoundException(string.Format("Folder '{0}' can not be found", Folder));
                    Read = new FolderContentsRead(Folder, IncludeBaseFolder, ComputeFolderDirEntriesSize, IncludeSubDirs, MinFragIndex, FilterMode, MinFilterClusterUse);
                    ReadHandle = ++m_LastReadHandle;
                    m_FolderReads.Add(ReadHandle, Read);
                }
                else if (!m_FolderReads.TryGetValue(ReadHandle, out Read))
                {
                    ReadHandle = 0;
                    return null;
                }
            }
            List<FileObjDetail> Found = new List<FileObjDetail>();
            Stopwatch RunTime = Stopwatch.StartNew();
            while (Found.Count < Math.Max(1, MaxRetSize))
            {
                string ItemName = Read.NextItem(IsSubFolder);
                if (ItemName == null)
                {
                    CloseGetFolderContentsHandle(ReadHandle);
                    ReadHandle = 0;
                    break;
                }
                LastRead = ItemName;
                ReadingBaseFolder = Read.ReadingBaseFolder;
                try
                {
                    FileObjDetail Detail = GetDetail(ItemName, Read.ComputeFolderDirEntriesSize);
                    if (Read.Matches(Detail))
                        Found.Add(Detail);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                if (RunTime.ElapsedMilliseconds >= MaxRunTime)
                    break;
            }
            return Found;
        }

        private bool IsSubFolder(string ItemName)
        {
            return Directory.Exists(ItemName) && VolumeDevice.GetReparsePoint(ItemName) == null;
        }

        public void CloseGetFolderContentsHandle(uint ReadHandle)
        {
            lock (m_FolderReads)
                m_FolderReads.Remove(ReadHandle);
        }

        /// <summary>Every name of the file (its hard links).</summary>
        public List<string> GetFileLinkNames(FileObjDetail Detail)
        {
            return m_Device.FindFileNames(Detail.FullName);
        }

        /// <summary>
        /// Searches the free clusters for the first one whose bytes match (see FreeSpaceSearch),
        /// going once round the whole volume from the cluster after (or before) StartCluster and
        /// wrapping at the end. It goes forward with CLUSTER_SEARCH_FORWARD or SEARCH_FOR_MATCHES
        /// (the check that follows a clear), else backward. SEARCH_FROM_END starts it from the end
        /// of the volume: forward it begins at cluster 0, backward at the last cluster. Clusters
        /// that no bytes were ever written to read as zeros without being read. ClusterSearchUpdate
        /// is raised every UpdateEveryCount clusters checked; false from it ends the search. On a
        /// hit StartCluster is moved to it and its bytes and matches come back.
        /// </summary>
        public bool FindFreeSpace(ref ulong StartCluster, ClusterSearchOptionFlags Options, FreeSpaceSearchMode SearchMode, string SearchText,
            byte[] SearchBinary, double SearchFloat, long SearchInt, uint UpdateEveryCount, out byte[] ClusterData, out List<FreeSpaceMatch> MatchData)
        {
            ClusterData = null;
            MatchData = new List<FreeSpaceMatch>();
            FreeSpaceSearch Search = new FreeSpaceSearch(Options, SearchMode, SearchText, SearchBinary, SearchFloat, SearchInt);
            bool Forward = (Options & (ClusterSearchOptionFlags.CLUSTER_SEARCH_FORWARD | ClusterSearchOptionFlags.SEARCH_FOR_MATCHES)) != 0;
            long Count = (long)ClusterCount;
            long Split = (Options & ClusterSearchOptionFlags.SEARCH_FROM_END) != 0 ? Count : (long)Math.Min(StartCluster, (ulong)Count - 1) + (Forward ? 1 : 0);
            List<ClusterRun> Stored = m_Device.QueryAllocatedRanges();
            bool ZeroMatches = Search.Match(new byte[ClusterSize]) != null;
            List<KeyValuePair<long, long>> Candidates = new ClusterBitmap(m_Device.GetVolumeBitmap(), ClusterCount).Runs(false).ToList();
            if (!ZeroMatches)
                Candidates = Intersect(Candidates, Stored);
            // The candidate runs in the order the search meets them: from the split round to it,
            // backward the other way round.
            List<KeyValuePair<long, long>> Order = RoundFrom(Candidates, Split);
            if (!Forward)
                Order.Reverse();
            long Checked = 0;
            foreach (KeyValuePair<long, long> Run in Order)
            {
                for (long i = 0; i < Run.Value; i++)
                {
                    long Lcn = Forward ? Run.Key + i : Run.Key + Run.Value - 1 - i;
                    ClusterSearchUpdateEventFunc Update = ClusterSearchUpdate;
                    if (UpdateEveryCount > 0 && ++Checked % UpdateEveryCount == 0 && Update != null && !Update(this, (ulong)Lcn))
                        return false;
                    bool HasBytes = !ZeroMatches || Stored.Exists(r => Lcn >= r.Lcn && Lcn < r.Lcn + r.Count);
                    byte[] Data = HasBytes ? m_Device.ReadClusters(Lcn, 1) : new byte[ClusterSize];
                    List<FreeSpaceMatch> Matches = Search.Match(Data);
                    if (Matches != null)
                    {
                        StartCluster = (ulong)Lcn;
                        ClusterData = Data;
                        MatchData = Matches;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>The parts of the runs from cluster Split to the end of the volume, then those from cluster 0 up to Split.</summary>
        private List<KeyValuePair<long, long>> RoundFrom(List<KeyValuePair<long, long>> Runs, long Split)
        {
            List<KeyValuePair<long, long>> Order = Intersect(Runs, new List<ClusterRun> { new ClusterRun(0, Split, (long)ClusterCount - Split) });
            Order.AddRange(Intersect(Runs, new List<ClusterRun> { new ClusterRun(0, 0, Split) }));
            return Order;
        }

        /// <summary>The parts of the runs A that lie in the runs B (both in cluster order).</summary>
        private static List<KeyValuePair<long, long>> Intersect(List<KeyValuePair<long, long>> A, List<ClusterRun> B)
        {
            List<KeyValuePair<long, long>> Both = new List<KeyValuePair<long, long>>();
            int j = 0;
            foreach (KeyValuePair<long, long> Run in A)
            {
                while (j < B.Count && B[j].Lcn + B[j].Count <= Run.Key)
                    j++;
                for (int k = j; k < B.Count && B[k].Lcn < Run.Key + Run.Value; k++)
                {
                    long From = Math.Max(Run.Key, B[k].Lcn), To = Math.Min(Run.Key + Run.Value, B[k].Lcn + B[k].Count);
                    Both.Add(new KeyValuePair<long, long>(From, To - From));
                }
            }
            return Both;
        }

        /// <summary>
        /// Writes zeros over the free clusters from ClusterNumber on: NumberOfClusters of them, or
        /// when it is negative every free cluster of the volume, going on from cluster 0 after the
        /// end. A used cluster is never written, and a cluster that no bytes were ever written to
        /// already reads as zeros. ClusterClearUpdate is raised every UpdateEveryCount clusters;
        /// false from it stops the clear.
        /// </summary>
        public void ClearFreeSpace(ulong ClusterNumber, long NumberOfClusters, uint UpdateEveryCount)
        {
            long From = (long)ClusterNumber, Count = (long)ClusterCount;
            List<KeyValuePair<long, long>> Free = Intersect(new ClusterBitmap(m_Device.GetVolumeBitmap(), ClusterCount).Runs(false).ToList(), m_Device.QueryAllocatedRanges());
            List<KeyValuePair<long, long>> Order = NumberOfClusters < 0 ? RoundFrom(Free, From)
                : Intersect(Free, new List<ClusterRun> { new ClusterRun(0, From, Math.Min(Count, From + NumberOfClusters) - From) });
            long LastUpdate = -UpdateEveryCount;
            foreach (KeyValuePair<long, long> Run in Order)
            {
                for (long Lcn = Run.Key; Lcn < Run.Key + Run.Value; Lcn++)
                {
                    ClusterClearUpdateEventFunc Update = ClusterClearUpdate;
                    long Done = (Lcn - From + Count) % Count;
                    if (UpdateEveryCount > 0 && Done - LastUpdate >= UpdateEveryCount && Update != null)
                    {
                        LastUpdate = Done;
                        if (!Update(this, (ulong)Lcn))
                            return;
                    }
                    m_Device.WriteClusters(Lcn, new byte[ClusterSize]);
                }
            }
        }

        public Guid CreateFileObjID(string FullName)
        {
            return m_Device.CreateOrGetObjectId(Path.GetFullPath(FullName));
        }

        public bool CreateFileDataStream(string FullName, string StreamName, string SourceFileName)
        {
            return m_Device.CreateStream(Path.GetFullPath(FullName), StreamName, SourceFileName);
        }

        public bool ExtractFileDataStream(string FullName, string StreamName, string DestFileName, bool OpenDestFile)
        {
            if (!m_Device.ReadStream(Path.GetFullPath(FullName), StreamName, DestFileName))
                return false;
            if (OpenDestFile)
                VolumeDevice.ShellExecute(DestFileName);
            return true;
        }

        public bool DeleteFileDataStream(string FullName, string StreamName)
        {
            return m_Device.DeleteStream(Path.GetFullPath(FullName), StreamName);
        }

        /// <summary>
        /// Defragments one file: each attribute in more than one run is moved, run by run, into
        /// the first free run that holds it whole. DefragItemUpdate is raised at the start and then
        /// whenever UpdateInterval ms have passed; false from it, or the item's stop event, stops
        /// the work. The result is Complete when every attribute was made whole,
        /// SomeMoved or NotMoved when some or none could be, NotRequired for an item in one piece;
        /// ErrorRead or LockAlreadyExists (another defragment running) come with HasError.
        /// </summary>
        public DefragResults DefragmentItem(DefragItemHandle Item, uint UpdateInterval, DefragOptionFlags Options)
        {
            string ItemName = Item.DefragItem.FullName;
            if (!Monitor.TryEnter(s_DefragLock))
                return new DefragResults(ItemName, null) { Results = DefragResults.ResultType.LockAlreadyExists, HasError = true };
            try
            {
                Stopwatch Timer = Stopwatch.StartNew();
                FileObjDetail Detail;
                try
                {
                    Detail = GetDetail(ItemName, true);
                }
                catch (Exception)
                {
                    return new DefragResults(ItemName, null) { Results = DefragResults.ResultType.ErrorRead, HasError = true };
                }
                DefragResults Result = new DefragResults(ItemName, Detail);
                if (!Detail.IsFragmented)
                {
                    Result.Results = DefragResults.ResultType.NotRequired;
                    return Result;
                }
                uint Interval = UpdateInterval;
                bool Stopped = !SendDefragUpdate(Result, Detail, Timer, ref Interval);
                ClusterBitmap Bitmap = new ClusterBitmap(m_Device.GetVolumeBitmap(), ClusterCount);
                bool AnyMoved = false, AnyLeft = false;
                foreach (FileObjDetailExtents Attr in Detail.DataExtentsList.Concat(Detail.SystemExtentsList).ToList())
                {
                    List<FileObjDetailExtentInfo> Runs = Attr.ExtentList.Where(r => r.Valid).OrderBy(r => r.FileVCN).ToList();
                    if (Stopped || Runs.Count < 2)
                        continue;
                    long Target = Bitmap.FindFreeRun(Runs.Sum(r => r.ClusterCount));
                    bool Whole = Target >= 0;
                    foreach (FileObjDetailExtentInfo Run in Whole ? Runs : new List<FileObjDetailExtentInfo>())
                    {
                        if (Item.StopRequested || !m_Device.MoveFile(Detail.RecordNumber, (uint)Attr.AttrType, Attr.AttrName, Run.FileVCN, Target + Run.FileVCN, Run.ClusterCount))
                        {
                            Stopped = Item.StopRequested;
                            Whole = false;
                            break;
                        }
                        AnyMoved = true;
                        Bitmap.Set(Target + Run.FileVCN, Run.ClusterCount, true);
                        if (Timer.ElapsedMilliseconds >= Interval && !SendDefragUpdate(Result, GetDetail(ItemName, true), Timer, ref Interval))
                        {
                            Stopped = true;
                            Whole = false;
                            break;
                        }
                    }
                    AnyLeft |= !Whole;
                }
                Result.FileObj = GetDetail(ItemName, true);
                Result.NewFragmentCount = Result.FileObj.FragmentCount;
                Result.WasStopped = Stopped;
                Result.Results = !AnyMoved ? DefragResults.ResultType.NotMoved : (AnyLeft ? DefragResults.ResultType.SomeMoved : DefragResults.ResultType.Complete);
                return Result;
            }
            finally
            {
                Monitor.Exit(s_DefragLock);
            }
        }

        /// <summary>Raises DefragItemUpdate with a fresh copy of the results; false when the handler stops the work.</summary>
        private bool SendDefragUpdate(DefragResults Result, FileObjDetail Detail, Stopwatch Timer, ref uint Interval)
        {
            DefragItemUpdateEventFunc Update = DefragItemUpdate;
            uint ProcessingTime = (uint)Timer.ElapsedMilliseconds;
            Timer.Restart();
            if (Update == null)
                return true;
            DefragResults Progress = new DefragResults(Result.FileName, Detail) { OriginalFragmentCount = Result.OriginalFragmentCount };
            uint NewInterval = uint.MaxValue;
            bool GoOn = Update(this, Progress, ProcessingTime, ref NewInterval);
            if (NewInterval != uint.MaxValue)
                Interval = NewInterval;
            return GoOn;
        }

        public bool EditSecurity(IntPtr OwnerWindow, string ItemName, bool IsFolder, uint OrigItemSecID)
        {
            SecurityInfo Edited = m_Device.EditSecurity(OwnerWindow, ItemName, IsFolder);
            if (Edited == null)
                return false;
            // The edit is applied to the item itself: POSIX permissions have no inheritance that
            // would carry it on to a folder's contents.
            ulong SecEditID = (ulong)Interlocked.Increment(ref s_LastSecEditID);
            List<string> Status = new List<string>();
            EditSecApplyEventFunc Handler = EditSecApplyUpdate;
            if (Handler == null || Handler(this, new ApplyEditSecResults(SecEditID, ApplySecUpdateType.itemProcessing, 0, ItemName)))
            {
                if (!m_Device.SetSecurityInfo(ItemName, Edited))
                    Status.Add(string.Format("The security of '{0}' could not be set", ItemName));
            }
            else
                Status.Add("Stopped");
            if (Handler != null)
                Handler(this, new ApplyEditSecResults(SecEditID, ApplySecUpdateType.operationComplete, Status.Count == 0 ? 1ul : 0ul, ItemName, Status));
            return Status.Count == 0;
        }

        public bool CreateSoftLink(string SourceName, string TargetName, LinkType SetType)
        {
            switch (SetType)
            {
                case LinkType.FolderSoft:
                    return m_Device.CreateSymbolicLink(Path.GetFullPath(SourceName), TargetName, true);
                case LinkType.FolderMount:
                    return m_Device.SetVolumeMountPoint(Path.GetFullPath(SourceName), TargetName);
                case LinkType.FileSoft:
                    return m_Device.CreateSymbolicLink(Path.GetFullPath(SourceName), TargetName, false);
                default:
                    return false;
            }
        }

        public bool CreateFileLink(string ExistingFileName, string NewFileName)
        {
            return m_Device.CreateHardLink(Path.GetFullPath(NewFileName), Path.GetFullPath(ExistingFileName));
        }

        public bool DeleteFileLink(string LinkName, bool RecycleLink)
        {
            return RecycleLink ? RecycleItem(LinkName) : m_Device.DeleteFile(Path.GetFullPath(LinkName));
        }

        public bool DeleteSoftLink(string SourceName, string LinkedToName, ReparseType Type)
        {
            if (Type == ReparseType.NoReparse || VolumeDevice.GetReparsePoint(SourceName) == null)
                return false;
            return m_Device.DeleteReparsePoint(SourceName.Length > 1 ? SourceName.TrimEnd(Path.DirectorySeparatorChar) : SourceName);
        }

        public bool FileInRecycler(string FileName)
        {
            return Path.GetFullPath(FileName).StartsWith(VolumeDevice.RecyclerFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        public bool RecycleItem(string FullName)
        {
            return m_Device.RecycleItem(Path.GetFullPath(FullName));
        }

        public VolumeSpaceProcessor GetSpaceProcessor(bool ForQuotaUser)
        {
            return new VolumeSpaceProcessor(this, ForQuotaUser);
        }

        public void Dispose()
        {
            IsActive = false;
            lock (m_FolderReads)
                m_FolderReads.Clear();
            m_Device.Dispose();
        }
    }
}
