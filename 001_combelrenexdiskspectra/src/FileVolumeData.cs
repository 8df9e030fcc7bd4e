/*
 * Wraps one volume's native link object (obtained from FileSLink by drive name) and exposes its
 * geometry, flags and file-system operations to the rest of the program. The constructors fetch
 * the link, subscribe to its callbacks and then copy its geometry into fields. After that, link
 * callbacks are re-raised as .NET events whose handlers can cancel the running native operation.
 * Most public methods validate or normalise paths and then forward to the link. One static
 * instance is published as the active volume under a class-wide lock, and the nested
 * FolderContentsReadHandle keeps a native read handle alive across paged folder reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using com.belrenex.diskspectra.link;
using System.ComponentModel;
using System.Windows.Interop;


namespace com.belrenex.diskspectra
{
    /// <summary>
    /// The debugger shows the drive name, through DebuggerDisplayString, instead of the type name.
    /// </summary>
    [DebuggerDisplay("{DebuggerDisplayString,nq}")]
    public class FileVolumeData : IDisposable
    {
        /// <summary>
        /// Handler signatures for the events below; each receives this object as sender and an args
        /// object whose Cancelled flag, where the raising method reads it, stops the native
        /// operation.
        /// </summary>
        public delegate void ClusterClearUpdateFunc(object sender, ClusterClearUpdateEventArgs args);
        public delegate void ClusterMappingActivateFunc(object sender, ClusterMapActivateEventArgs args);
        public delegate void ClusterMappingUpdateFunc(object sender, FileVolumeClusterUpdateEventArgs args);
        public delegate void ClusterSearchUpdateFunc(object sender, ClusterSearchUpdateEventArgs args);
        public delegate void DefragItemUpdateFunc(object sender, DefragItemUpdateEventArgs args);
        public delegate void EditSecApplyUpdateFund(object sender, ApplySecUpdateUpdateEventArgs args);

        /// <summary>
        /// Process-wide active volume, read and replaced only while holding s_LockClass through
        /// ClassLock.
        /// </summary>
        private static FileVolumeData s_ActiveVolumeData = null;

        private static Object s_LockClass = new object();
        /// <summary>
        /// Per-instance lock guarding the link's IsActive state, the ActiveTickTime read and the
        /// m_SectorLoadWorker reference.
        /// </summary>
        private Object m_LockObject = new object ();

        /// <summary>
        /// Backing delegates for the events; the raising methods copy a field into a local first,
        /// so a concurrent unsubscribe cannot null it between the check and the call.
        /// </summary>
        private ClusterSearchUpdateFunc m_ClusterSearchUpdateHandler;
        private ClusterClearUpdateFunc m_ClusterClearUpdateHandler;
        private ClusterMappingUpdateFunc m_ClusterMappingUpdateHandler;
        private ClusterMappingActivateFunc m_ClusterMappingStartHandler;
        private ClusterMappingActivateFunc m_ClusterMappingEndHandler;
        private DefragItemUpdateFunc m_DefragItemUpdateHandler;
        private EditSecApplyUpdateFund m_EditSecApplyUpdateHandler;

        /// <summary>
        /// The geometry fields below are copied once by LoadLinkInfo at construction; SectorSize
        /// and similar properties return these copies, while FreeClusters and QuotaUsers read the
        /// link each time.
        /// </summary>
        private DriveInfo m_DriveInfo;
        private FileVolumeLinkInfo m_LinkInfo;
        private bool m_Disposed;        
        private ulong m_SerialNumber;
        private uint m_SectorSize;
        private uint m_ClusterSize;
        private uint m_FileSystemRecordSize;
        private uint m_FileSystemDirEntrySize;
        private ulong m_SectorCount;
        private ulong m_ClusterCount;
        private FileSystemFlags m_VolumeFlags;

        /// <summary>
        /// Non-null only while a background sector refresh is queued or running, so it doubles as
        /// the "already loading" flag for ReloadSectorData.
        /// </summary>
        private BackgroundWorker m_SectorLoadWorker;

        // Holds ApplySecurityUpdate windows, typed object so that the console, which has no WPF, can load the class.
        private Dictionary<ulong, object> m_ApplySecWindows = null; 
          
        /// <summary>
        /// Reads and writes go through ClassLock so all threads see a consistent instance.
        /// </summary>
        internal static FileVolumeData ActiveVolumeData
        {
            get
            {
                FileVolumeData RetObj = null;

                lock (ClassLock)
                {
                    RetObj = s_ActiveVolumeData;
                }

                return RetObj;
            }

            set
            {
                lock (ClassLock)
                {
                    // Assigning the instance already active returns early, which also skips the
                    // options reset and the forced collection.
                    if (object.ReferenceEquals(s_ActiveVolumeData, value))
                        return;

                    // Resets the stored volume-use tree option while still inside the lock, before
                    // the new volume is published.
                    AppOptions.SetVolumeUseTreeOption(false, null, null, SizeUseProcessType.None, false, int.MaxValue);
                    
                    s_ActiveVolumeData = value;
                }

                // Runs outside the lock, so other threads can read the new value during the
                // collection; the replaced instance, if nothing else references it, becomes
                // eligible and its finalizer calls Dispose(false).
                GC.Collect();
            }
        }

        static object ClassLock
        {
            get
            {
                return s_LockClass;
            }
        }

        /// <summary>
        /// Explicit accessors marked Synchronized lock on this instance, so concurrent add and
        /// remove calls cannot lose a handler when the combined delegate is rebuilt.
        /// </summary>
        public event ClusterSearchUpdateFunc ClusterSearchUpdate
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {

                m_ClusterSearchUpdateHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {

                m_ClusterSearchUpdateHandler -= value;
            }
        }

        public event ClusterClearUpdateFunc ClusterClearUpdate
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {

                m_ClusterClearUpdateHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {

                m_ClusterClearUpdateHandler -= value;
            }
        }

        public event ClusterMappingUpdateFunc ClusterMappingUpdate
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {

                m_ClusterMappingUpdateHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {

                m_ClusterMappingUpdateHandler -= value;
            }
        }

        public event ClusterMappingActivateFunc ClusterMappingStart
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {

                m_ClusterMappingStartHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {

                m_ClusterMappingStartHandler -= value;
            }
        }

        public event ClusterMappingActivateFunc ClusterMappingEnd
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {

                m_ClusterMappingEndHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {

                m_ClusterMappingEndHandler -= value;
            }
        }

        public event DefragItemUpdateFunc DefragItemUpdate
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {

                m_DefragItemUpdateHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {

                m_DefragItemUpdateHandler -= value;
            }
        }

        public event EditSecApplyUpdateFund EditSecApplyUpdate
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {

                m_EditSecApplyUpdateHandler += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {

                m_EditSecApplyUpdateHandler -= value;
            }
        }

        /// <summary>
        /// Order matters: the link must be obtained before SetLinkEvents subscribes to it and
        /// before LoadLinkInfo copies its geometry.
        /// </summary>
        public FileVolumeData(DriveInfo VolumeDrive)
        {
            m_DriveInfo = VolumeDrive;
            
            m_LinkInfo = FileSLink.GetVolumeLink(m_DriveInfo.Name);

            SetLinkEvents();

            LoadLinkInfo();
        }
        
        /// <summary>
        /// Same sequence as the DriveInfo overload; constructing DriveInfo from a name that is not
        /// a valid drive throws ArgumentException before any link is requested.
        /// </summary>
        public FileVolumeData(String VolumeName)
        {
            m_DriveInfo = new DriveInfo(VolumeName);
            
            m_LinkInfo = FileSLink.GetVolumeLink(m_DriveInfo.Name);

            SetLinkEvents();
          
            LoadLinkInfo();
        }

        /// <summary>
        /// Dispose ignores its flag, so finalization also unsubscribes from the link and disposes
        /// it, on the finalizer thread.
        /// </summary>
        ~FileVolumeData()
        {
            Dispose(false);
        }

        private Object ObjLock
        {
            get
            {
                return m_LockObject;
            }
        }

        private String DebuggerDisplayString
        {
            get
            {
                return m_DriveInfo.Name;
            }
        }

        /// <summary>
        /// Reads and writes the link's active state under ObjLock.
        /// </summary>
        public bool IsActive
        {
            get
            {
                bool bRetVal = false;

                lock (ObjLock)
                {
                    bRetVal = m_LinkInfo.IsActive;
                }
                
                return bRetVal;
            }

            set
            {
                lock (ObjLock)
                {
                    m_LinkInfo.IsActive = value;
                }
            }
        }
        
        /// <summary>
        /// Returns 0 when no link exists instead of throwing.
        /// </summary>
        public long ActiveTickTime
        {
            get
            {
                long lcRetVal = 0;
                
                lock (ObjLock)
                {
                    if (object.ReferenceEquals(null, m_LinkInfo))
                        return 0;
                        
                    lcRetVal = m_LinkInfo.ActiveTickTime;
                }
                
                return lcRetVal;
            }
        }
        
        public DriveInfo DriveInfo
        {
            get
            {
                return m_DriveInfo;
            }
        }

        public string DisplayVolumeName
        {
            get
            {
                return m_DriveInfo.Name;
            }
        }
        
        /// <summary>
        /// The device name is also the identity used by ToString, GetHashCode and Equals.
        /// </summary>
        public string VolumeDeviceName
        {
            get
            {
                return m_LinkInfo.DeviceName;
            }
        }
        
        public UInt64 SerialNumber
        {
            get
            {
                return m_SerialNumber;
            }
        }

        public uint SectorSize
        {
            get
            {
                return m_SectorSize;
            }
        }

        public uint ClusterSize
        {
            get
            {
                return m_ClusterSize;
            }
        }

        public uint FileSystemRecordSize 
        {
            get
            {
                return m_FileSystemRecordSize;
            }
        }    

        public uint FileSystemDirEntrySize
        {
            get
            {
                return m_FileSystemDirEntrySize;
            }
        }

        public UInt64 SectorCount
        {
            get
            {
                return m_SectorCount;
            }
        }

        public UInt64 ClusterCount
        {
            get
            {
                return m_ClusterCount;
            }
        }

        /// <summary>
        /// Read from the link on each call, unlike the cached geometry values.
        /// </summary>
        public UInt64 FreeClusters
        {
            get
            {
                return m_LinkInfo.FreeClusters;
            }
        }

        public List<QuotaUserInfo> QuotaUsers
        {
            get
            {
                return m_LinkInfo.QuotaUsers;
            }
        }
        
        public FileVolumeLinkInfo VolumeLink
        {
            get
            {
                return m_LinkInfo;
            }
        }
        
        public bool QuotasEnabled
        {
            get
            {
                return m_LinkInfo.QuotasEnabled;
            }
        }

        public FileSystemFlags VolumeFlags
        {
            get
            {
                return m_VolumeFlags;
            }
        }

        /// <summary>
        /// Builds a comma-separated list of readable names for the set capability bits, in the
        /// fixed order of the checks. For example, flags holding only FILE_UNICODE_ON_DISK and
        /// FILE_NAMED_STREAMS give "Unicode File Naming, Named Streams", and no matching bits give
        /// an empty string. Bits without a check here are not listed.
        /// </summary>
        public string VolumeFlagNameSet
        {
            get
            {
                StringBuilder RetStr = new StringBuilder();

                try
                {
                    FileSystemFlags LinkFlags = VolumeFlags;
                    List<string> FlagEntries = new List<string>();

                    if ((FileSystemFlags.FILE_VOLUME_IS_COMPRESSED & LinkFlags) == FileSystemFlags.FILE_VOLUME_IS_COMPRESSED)
                        FlagEntries.Add("Compressed Volume");

                    if ((FileSystemFlags.FILE_SUPPORTS_EXTENDED_ATTRIBUTES & LinkFlags) == FileSystemFlags.FILE_SUPPORTS_EXTENDED_ATTRIBUTES)
                        FlagEntries.Add("Extended Attributes");

                    if ((FileSystemFlags.FILE_READ_ONLY_VOLUME & LinkFlags) == FileSystemFlags.FILE_READ_ONLY_VOLUME)
                        FlagEntries.Add("Read Only");

                    if ((FileSystemFlags.FILE_SEQUENTIAL_WRITE_ONCE & LinkFlags) == FileSystemFlags.FILE_SEQUENTIAL_WRITE_ONCE)
                        FlagEntries.Add("Sequential Write-Once Volume");

                    if ((FileSystemFlags.FILE_SUPPORTS_REMOTE_STORAGE & LinkFlags) == FileSystemFlags.FILE_SUPPORTS_REMOTE_STORAGE)
                        FlagEntries.Add("Remote Storage");

                    if ((FileSystemFlags.FILE_SUPPORTS_ENCRYPTION & LinkFlags) == FileSystemFlags.FILE_SUPPORTS_ENCRYPTION)
                        FlagEntries.Add("Encryption");

                    if ((FileSystemFlags.FILE_FILE_COMPRESSION & LinkFlags) == FileSystemFlags.FILE_FILE_COMPRESSION)
                        FlagEntries.Add("File Compression");

                    if ((FileSystemFlags.FILE_SUPPORTS_TRANSACTIONS & LinkFlags) == FileSystemFlags.FILE_SUPPORTS_TRANSACTIONS)
                        FlagEntries.Add("Transactions");

                    if ((FileSystemFlags.FILE_VOLUME_QUOTAS & LinkFlags) == FileSystemFlags.FILE_VOLUME_QUOTAS)
                        FlagEntries.Add("Quotas");

                    if ((FileSystemFlags.FILE_UNICODE_ON_DISK & LinkFlags) == FileSystemFlags.FILE_UNICODE_ON_DISK)
                        FlagEntries.Add("Unicode File Naming");

                    if ((FileSystemFlags.FILE_CASE_PRESERVED_NAMES & LinkFlags) == FileSystemFlags.FILE_CASE_PRESERVED_NAMES)
                        FlagEntries.Add("Case Preserved Names");

                    if ((FileSystemFlags.FILE_CASE_SENSITIVE_SEARCH & LinkFlags) == FileSystemFlags.FILE_CASE_SENSITIVE_SEARCH)
                        FlagEntries.Add("Case Sensitive Search");

                    if ((FileSystemFlags.FILE_NAMED_STREAMS & LinkFlags) == FileSystemFlags.FILE_NAMED_STREAMS)
                        FlagEntries.Add("Named Streams");

                    if ((FileSystemFlags.FILE_SUPPORTS_HARD_LINKS & LinkFlags) == FileSystemFlags.FILE_SUPPORTS_HARD_LINKS)
                        FlagEntries.Add("Hard Links");

                    if ((FileSystemFlags.FILE_SUPPORTS_OBJECT_IDS & LinkFlags) == FileSystemFlags.FILE_SUPPORTS_OBJECT_IDS)
                        FlagEntries.Add("Object IDs");

                    if ((FileSystemFlags.FILE_PERSISTENT_ACLS & LinkFlags) == FileSystemFlags.FILE_PERSISTENT_ACLS)
                        FlagEntries.Add("Persistent Security");

                    if ((FileSystemFlags.FILE_SUPPORTS_REPARSE_POINTS & LinkFlags) == FileSystemFlags.FILE_SUPPORTS_REPARSE_POINTS)
                        FlagEntries.Add("Reparse Points");

                    if ((FileSystemFlags.FILE_SUPPORTS_SPARSE_FILES & LinkFlags) == FileSystemFlags.FILE_SUPPORTS_SPARSE_FILES)
                        FlagEntries.Add("Sparse Files");

                    if ((FileSystemFlags.FILE_SUPPORTS_USN_JOURNAL & LinkFlags) == FileSystemFlags.FILE_SUPPORTS_USN_JOURNAL)
                        FlagEntries.Add("Change Journals");

                    if ((FileSystemFlags.FILE_SUPPORTS_OPEN_BY_FILE_ID & LinkFlags) == FileSystemFlags.FILE_SUPPORTS_OPEN_BY_FILE_ID)
                        FlagEntries.Add("Open by File ID");

                    // Puts a separator before every entry except the first, so the string never
                    // starts or ends with ", ".
                    for (int i = 0; i < FlagEntries.Count; i++)
                    {
                        if (i > 0)
                            RetStr.Append(", ");

                        RetStr.Append(FlagEntries[i]);
                    }
                }
                catch (Exception x)
                {
                    // Any failure is turned into a display string instead of propagating to the
                    // caller.
                    return String.Format("??? ({0})", x.Message);
                }

                return RetStr.ToString();
            }
        }
        
        /// <summary>
        /// Takes a one-time snapshot of the link's geometry; later link refreshes do not update
        /// these fields.
        /// </summary>
        private void LoadLinkInfo()
        {
            m_SerialNumber = m_LinkInfo.SerialNumber;
            m_SectorSize = m_LinkInfo.SectorSize;
            m_ClusterSize = m_LinkInfo.ClusterSize;
            m_FileSystemRecordSize = m_LinkInfo.FileSystemRecordSize;
            m_FileSystemDirEntrySize = m_LinkInfo.FileSystemDirEntrySize;
            m_SectorCount = m_LinkInfo.SectorCount;
            m_ClusterCount = m_LinkInfo.ClusterCount;
            m_VolumeFlags = m_LinkInfo.Flags;
        }

        /// <summary>
        /// m_Disposed makes repeat calls harmless. Each unsubscribe builds a new delegate, which
        /// still removes the one added in SetLinkEvents because delegate removal matches on target
        /// and method.
        /// </summary>
        private void Dispose(bool Disposing)
        {
            if (m_Disposed == false)
            {
                if (!object.ReferenceEquals(null, m_LinkInfo))
                {
                    m_LinkInfo.MappingStart -= new FileVolumeLinkInfo.MapReadEventFunc(LinkInfo_MappingStart);
                    m_LinkInfo.MappingEnd -= new FileVolumeLinkInfo.MapReadEventFunc(LinkInfo_MappingEnd);
                    m_LinkInfo.MappingUpdate -= new FileVolumeLinkInfo.MapReadUpdateEventFunc(LinkInfo_MappingUpdate);

                    m_LinkInfo.ClusterSearchUpdate -= new FileVolumeLinkInfo.ClusterSearchUpdateEventFunc(LinkInfo_ClusterSearchUpdate);
                    m_LinkInfo.ClusterClearUpdate -= new FileVolumeLinkInfo.ClusterClearUpdateEventFunc(LinkInfo_ClusterClearUpdate);
                    m_LinkInfo.DefragItemUpdate -= new FileVolumeLinkInfo.DefragItemUpdateEventFunc(LinkInfo_DefragItemUpdate);
                    m_LinkInfo.EditSecApplyUpdate -= new FileVolumeLinkInfo.EditSecApplyEventFunc(LinkInfo_EditSecApplyUpdate);

                    m_LinkInfo.Dispose();
                }

                // Drops any tracked security-apply progress objects along with the link.
                m_ApplySecWindows = null;
                
                m_Disposed = true;
            }
        }

        /// <summary>
        /// Every subscription here has a matching removal in Dispose; a handler added here without
        /// one keeps this object reachable from the link.
        /// </summary>
        private void SetLinkEvents()
        {
            m_LinkInfo.MappingStart += new FileVolumeLinkInfo.MapReadEventFunc(LinkInfo_MappingStart);
            m_LinkInfo.MappingEnd += new FileVolumeLinkInfo.MapReadEventFunc(LinkInfo_MappingEnd);
            m_LinkInfo.MappingUpdate += new FileVolumeLinkInfo.MapReadUpdateEventFunc(LinkInfo_MappingUpdate);

            m_LinkInfo.ClusterSearchUpdate += new FileVolumeLinkInfo.ClusterSearchUpdateEventFunc(LinkInfo_ClusterSearchUpdate);
            m_LinkInfo.ClusterClearUpdate += new FileVolumeLinkInfo.ClusterClearUpdateEventFunc(LinkInfo_ClusterClearUpdate);
            m_LinkInfo.DefragItemUpdate += new FileVolumeLinkInfo.DefragItemUpdateEventFunc(LinkInfo_DefragItemUpdate);
            m_LinkInfo.EditSecApplyUpdate += new FileVolumeLinkInfo.EditSecApplyEventFunc(LinkInfo_EditSecApplyUpdate);
        }

        /// <summary>
        /// Returning true lets the native security apply continue. With no subscriber it always
        /// continues; otherwise it continues only if the handler left Cancelled false.
        /// </summary>
        private bool LinkInfo_EditSecApplyUpdate(object sender, ApplyEditSecResults ApplyResults)
        {
            EditSecApplyUpdateFund ctEventHandler = m_EditSecApplyUpdateHandler;
            if (ReferenceEquals(null, ctEventHandler))
                return true;

            ApplySecUpdateUpdateEventArgs UpdateArgs = new ApplySecUpdateUpdateEventArgs(ApplyResults);

            ctEventHandler(this, UpdateArgs);

            return (UpdateArgs.Cancelled == false);
        }

        /// <summary>
        /// Reports defrag progress and lets the handler choose the next report interval through the
        /// ref parameter. NewUpdateTime starts at uint.MaxValue as an "unset" marker. With no
        /// subscriber the method returns true without writing DefragNewUpdateTime, so the caller
        /// keeps its value.
        /// </summary>
        private bool LinkInfo_DefragItemUpdate(object sender, DefragResults ProgressResults, UInt32 DefragUpdateProcessingTime, ref UInt32 DefragNewUpdateTime)
        {
            DefragItemUpdateFunc ctEventHandler = m_DefragItemUpdateHandler;
            if (ReferenceEquals(null, ctEventHandler))
                return true;

            DefragItemUpdateEventArgs UpdateArgs = new DefragItemUpdateEventArgs(ProgressResults, DefragUpdateProcessingTime, uint.MaxValue);

            ctEventHandler(this, UpdateArgs);

            // If the handler left the interval unset but the args report a positive
            // DefragCallProcessTime, the interval becomes 3000 plus that time; for example, 250
            // gives 3250. A process time of 0 leaves uint.MaxValue in place.
            if (UpdateArgs.DefragCallProcessTime > 0 && UpdateArgs.NewUpdateTime == uint.MaxValue)
                UpdateArgs.NewUpdateTime = 3000 + UpdateArgs.DefragCallProcessTime;

            DefragNewUpdateTime = UpdateArgs.NewUpdateTime;

            return (UpdateArgs.Cancelled == false);
        }        
        
        /// <summary>
        /// Forwards the cluster currently being examined; a handler setting Cancelled makes this
        /// return false, and the link uses that result to decide whether to continue.
        /// </summary>
        private bool LinkInfo_ClusterSearchUpdate(object sender, UInt64 CheckingCluster)
        {
            ClusterSearchUpdateFunc ctEventHandler = m_ClusterSearchUpdateHandler;
            if (ReferenceEquals(null, ctEventHandler))
                return true;

            ClusterSearchUpdateEventArgs UpdateArgs = new ClusterSearchUpdateEventArgs(CheckingCluster);

            ctEventHandler(this, UpdateArgs);

            return (UpdateArgs.Cancelled == false);
        }

        /// <summary>
        /// Same pattern as the search update, but for the cluster being cleared during a free-space
        /// wipe.
        /// </summary>
        private bool LinkInfo_ClusterClearUpdate(object sender, UInt64 ClearingCluster)
        {
            ClusterClearUpdateFunc ctEventHandler = m_ClusterClearUpdateHandler;
            if (ReferenceEquals(null, ctEventHandler))
                return true;

            ClusterClearUpdateEventArgs UpdateArgs = new ClusterClearUpdateEventArgs(ClearingCluster);

            ctEventHandler(this, UpdateArgs);

            return (UpdateArgs.Cancelled == false);
        }

        /// <summary>
        /// Wraps the batch of mapped extents with the tick count and record progress (last and
        /// maximum record numbers); this callback returns nothing, so mapping cannot be cancelled
        /// from here.
        /// </summary>
        private void LinkInfo_MappingUpdate(object sender, Int64 ActiveTickCount, List<ClusterExtentInfo> UpdateList, UInt64 LastRecordNumber, UInt64 MaxRecordNumber)
        {
            ClusterMappingUpdateFunc ctEventHandler = m_ClusterMappingUpdateHandler;
            if (ReferenceEquals(null, ctEventHandler))
                return;
                
            FileVolumeClusterUpdateEventArgs UpdateArgs = new FileVolumeClusterUpdateEventArgs(UpdateList, ActiveTickCount, LastRecordNumber, MaxRecordNumber);
            
            ctEventHandler(this, UpdateArgs);
        }

        /// <summary>
        /// Only records the query settings; no native handle is opened until the first ReadNextList
        /// call.
        /// </summary>
        public FolderContentsReadHandle OpenGetFolderContents(DirectoryInfo FolderObj, UInt32 MaxRetSize, bool GetDeleted, bool IncludeBaseFolder, bool ComputeFolderDirEntriesSize, 
            int MinFragIndex, bool IncludeSubDirs, FragmentSearchSubMode FilterSearchMode, int MinFilterClusterUse)
        {
            return new FolderContentsReadHandle(this, FolderObj, MaxRetSize, GetDeleted, IncludeBaseFolder, ComputeFolderDirEntriesSize, MinFragIndex, IncludeSubDirs, FilterSearchMode, MinFilterClusterUse);
        }

        /// <summary>
        /// True only when every requested bit is set; for example, passing two flags returns false
        /// if just one of them is present.
        /// </summary>
        public bool FileSystemFlagSet(FileSystemFlags CheckFlags)
        {
            return ((VolumeFlags & CheckFlags) == CheckFlags);
        }

        /// <summary>
        /// Start and end notifications carry only the tick count that identifies the mapping run.
        /// </summary>
        private void LinkInfo_MappingEnd(object sender, Int64 ActiveTickCount)
        {
            ClusterMappingActivateFunc ctEventHandler = m_ClusterMappingEndHandler;
            
            if (ReferenceEquals(null, ctEventHandler) == false)
                ctEventHandler(this, new ClusterMapActivateEventArgs(ActiveTickCount));
        }
        
        private void LinkInfo_MappingStart(object sender, Int64 ActiveTickCount)
        {
            ClusterMappingActivateFunc ctEventHandler = m_ClusterMappingStartHandler;
            
            if (ReferenceEquals(null, ctEventHandler) == false)
                ctEventHandler(this, new ClusterMapActivateEventArgs(ActiveTickCount));
        }

        /// <summary>
        /// Called by FolderContentsReadHandle when it is disposed, to release the native paging
        /// handle.
        /// </summary>
        public void CloseGetFolderContentsHandle(uint Handle)
        {
            m_LinkInfo.CloseGetFolderContentsHandle(Handle);
        }

        /// <summary>
        /// The background path starts at most one worker at a time; a request made while one is
        /// still pending is dropped, not queued. The foreground path refreshes on the calling
        /// thread and takes no lock.
        /// </summary>
        public void ReloadSectorData(bool LoadInBackground)
        {
            if (LoadInBackground)
            {
                lock (ObjLock)
                {
                    // load process already running get out
                    if (!object.ReferenceEquals(null, m_SectorLoadWorker))
                        return;

                    m_SectorLoadWorker = new BackgroundWorker();
                    m_SectorLoadWorker.DoWork += new DoWorkEventHandler(SectorLoadWorker_DoWork);
                    m_SectorLoadWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SectorLoadWorker_RunWorkerCompleted);

                    m_SectorLoadWorker.RunWorkerAsync();
                }
            }
            else
            {
                m_LinkInfo.RefreshSectorInformation();
            }
        }

        /// <summary>
        /// Clears the worker reference only if it is still the one this completion belongs to, so a
        /// later worker's reference is never cleared by an earlier one.
        /// </summary>
        private void SectorLoadWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BackgroundWorker BkWorker = sender as BackgroundWorker;

            if (object.ReferenceEquals(BkWorker, null))
                return;

            lock (ObjLock)
            {
                if (!object.ReferenceEquals(BkWorker, m_SectorLoadWorker))
                    return;

                m_SectorLoadWorker = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so the link's refresh must tolerate being called off the
        /// UI thread.
        /// </summary>
        private void SectorLoadWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            m_LinkInfo.RefreshSectorInformation();
        }

        /// <summary>
        /// Returns null for a null argument; otherwise tells the link whether the path is a
        /// directory so it can look it up as one.
        /// </summary>
        public link.FileObjDetail GetFileObjDetail(FileSystemInfo FileObj)
        {
            if (object.ReferenceEquals(null, FileObj))
                return null;

            FileObjDetail RetObj = null;

            if (FileObj is DirectoryInfo)
                RetObj = m_LinkInfo.GetFSDetailObj(FileObj.FullName, true);
            else
                RetObj = m_LinkInfo.GetFSDetailObj(FileObj.FullName, false);

            return RetObj;
        }

        /// <summary>
        /// Single paging call. The three ref values carry the native handle, the last item read and
        /// the base-folder state between calls. A MinFragIndex of zero or less turns the fragment
        /// filter off: for example, -1 sends 0, Disable and 0, while 5 with a cluster use of 10
        /// sends 5, the given mode and 10.
        /// </summary>
        public List<FileObjDetail> GetFolderContentsDetailObjs(DirectoryInfo FolderObj, UInt32 MaxRetSize, bool GetDeleted, bool IncludeBaseFolder, bool IncludeSubDirs, bool ComputeFolderDirEntriesSize,
            int MinFragIndex, FragmentSearchSubMode FilterSearchMode, int MinFilterClusterUse, int MaxRunTime, ref UInt32 ReadHandle, ref String LastRead, ref bool ReadingBaseFolder)
        {
            if (object.ReferenceEquals(null, FolderObj))
                return null;

            return m_LinkInfo.GetFolderContentsObjs(FolderObj.FullName, MaxRetSize, GetDeleted, IncludeBaseFolder, ComputeFolderDirEntriesSize, IncludeSubDirs, 
                (MinFragIndex > 0 ? (uint)MinFragIndex : 0), (MinFragIndex > 0 ? FilterSearchMode : FragmentSearchSubMode.Disable), (MinFragIndex > 0 ? (uint)MinFilterClusterUse : 0), 
                    MaxRunTime, ref ReadHandle, ref LastRead, ref ReadingBaseFolder);
        }

        /// <summary>
        /// Returns every link name of the file except the first one that matches ExcludeParent,
        /// compared case-insensitively through ToUpper; a null or empty exclusion returns the full
        /// list.
        /// </summary>
        public List<String> GetFileDetailLinkNames(FileObjDetail FileDetail, String ExcludeParent)
        {
            List<String> RetList = m_LinkInfo.GetFileLinkNames(FileDetail);
            String UpperExcludeName = String.IsNullOrEmpty(ExcludeParent) ? String.Empty : ExcludeParent.ToUpper();

            if (!String.IsNullOrEmpty(ExcludeParent))
            {
                foreach (string LinkName in RetList)
                {
                    if (LinkName.ToUpper() == UpperExcludeName)
                    {
                        RetList.Remove(LinkName);
                        // The break is required: removing from the list and then continuing the
                        // foreach would throw InvalidOperationException.
                        break;
                    }
                }
            }

            return RetList;
        }

        /// <summary>
        /// Searches free space starting at a given cluster, or from the end of the volume when no
        /// start is given. On success it returns the cluster the link left in SearchStart; on
        /// failure it returns null with ClusterData replaced by a zero-filled buffer one cluster
        /// long.
        /// </summary>
        public UInt64? FindFreeCluster(UInt64? StartingClusterNumber, ClusterSearchOptionFlags Options, FreeSpaceSearchMode SearchMode, String SearchText, double SearchFloat, long SearchInt, uint UpdateEveryCount, out byte[] ClusterData, out List<FreeSpaceMatch> MatchData)
        {
            UInt64 SearchStart = StartingClusterNumber.HasValue ? StartingClusterNumber.Value : 0;
            byte[] SearchBinary = null;

            // An explicit start always clears SEARCH_FROM_END, even if the caller set it; a null
            // start forces it on and begins at cluster 0.
            if (StartingClusterNumber.HasValue)
                Options &= ~ClusterSearchOptionFlags.SEARCH_FROM_END;
            else
                Options |= ClusterSearchOptionFlags.SEARCH_FROM_END;

            // Text searches also pass an ASCII copy of the text, in which characters outside ASCII
            // become '?'. Other modes, or empty text, pass null bytes.
            if (SearchMode == FreeSpaceSearchMode.TextString && !string.IsNullOrEmpty(SearchText))
            {
                SearchBinary = new byte[Encoding.ASCII.GetByteCount(SearchText)];
                Encoding.ASCII.GetBytes(SearchText, 0, SearchText.Length, SearchBinary, 0);
            }

            if (m_LinkInfo.FindFreeSpace(ref SearchStart, Options, SearchMode, SearchText, SearchBinary, SearchFloat, SearchInt, UpdateEveryCount, out ClusterData, out MatchData))
                return SearchStart;
            
            ClusterData = new byte[ClusterSize];
            return null;
        }

        /// <summary>
        /// Wipes the requested clusters, then searches again from the cluster just before
        /// ClusterNumber so the display can move to the next match. For example, 100 resumes at 99,
        /// while 0 wraps to the last cluster, ClusterCount - 1, taken from the link. The match list
        /// from that search is discarded.
        /// </summary>
        public UInt64? ClearFreeSpaceCluster(UInt64 ClusterNumber, Int64 NumberOfClusters, uint UpdateEveryCount, out byte[] ClusterData)
        {
            List<FreeSpaceMatch> MatchData = null;
         
            m_LinkInfo.ClearFreeSpace(ClusterNumber, NumberOfClusters, UpdateEveryCount);

            return FindFreeCluster((ClusterNumber == 0 ? m_LinkInfo.ClusterCount - 1 : ClusterNumber - 1), ClusterSearchOptionFlags.SEARCH_FOR_MATCHES, FreeSpaceSearchMode.None, String.Empty, 0, 0, UpdateEveryCount, out ClusterData, out MatchData);
        }

        /// <summary>
        /// This method and the stream methods below pass the item's full path to the link and
        /// return its result unchanged.
        /// </summary>
        public Guid CreateFileObjID(FileSystemInfo FileObj)
        {
            return m_LinkInfo.CreateFileObjID(FileObj.FullName);
        }

        public bool CreateFileStream(FileSystemInfo FileObj, String SourceFileName, String StreamName)
        {
            return m_LinkInfo.CreateFileDataStream(FileObj.FullName, StreamName, SourceFileName);
        }

        /// <summary>
        /// Forwards to the link with fixed arguments 3000 and 0 and returns the link's result.
        /// </summary>
        public DefragResults RunItemDefragment(DefragItemHandle ItemHandle)
        {
            return m_LinkInfo.DefragmentItem(ItemHandle, 3000, 0);
        }

        /// <summary>
        /// Keeps one ApplySecurityUpdate object per security edit ID, creating the dictionary and
        /// the entry on first use. If the user cancelled that entry, it sets args.Cancelled, which
        /// LinkInfo_EditSecApplyUpdate returns as false to stop the apply. A finished entry is
        /// removed, so a later update with the same ID starts a new one.
        /// </summary>
        public void UpdateApplySec(ApplySecUpdateUpdateEventArgs args)
        {
            if (object.ReferenceEquals(null, m_ApplySecWindows))
                m_ApplySecWindows = new Dictionary<ulong, object>();

            if (!m_ApplySecWindows.ContainsKey(args.EditSecResults.SecEditID))
            {
                ApplySecurityUpdate NewUpdate = new ApplySecurityUpdate(args.EditSecResults.SecEditID);
                m_ApplySecWindows.Add(NewUpdate.UpdateID, NewUpdate);
            }

            ApplySecurityUpdate XsecUpdate = (ApplySecurityUpdate)m_ApplySecWindows[args.EditSecResults.SecEditID];

            if (XsecUpdate.IsCancelled)
                args.Cancelled = true;
            else
                XsecUpdate.UpdateStatus(args.EditSecResults);

            if (XsecUpdate.IsDone)
                m_ApplySecWindows.Remove(XsecUpdate.UpdateID);
        }

        /// <summary>
        /// The parent window's native handle is passed so the link can show its dialog as owned by
        /// it. Tracked apply progress is dropped when editing returns, whatever the result.
        /// </summary>
        public bool EditSecurity(Window ParentWindow, String ItemName, bool IsFolder, UInt32 OrigItemSecID)
        {
            bool EditingDone = m_LinkInfo.EditSecurity(new WindowInteropHelper(ParentWindow).Handle, ItemName, IsFolder, OrigItemSecID);
            m_ApplySecWindows = null;

            return EditingDone;
        }       

        public bool ExtractFileStream(FileSystemInfo FileObj, String DestFileName, String StreamName, bool OpenDestFile)
        {
            return m_LinkInfo.ExtractFileDataStream(FileObj.FullName, StreamName, DestFileName, OpenDestFile);
        }

        public bool DeleteFileStream(FileSystemInfo FileObj, String StreamName)
        {
            return m_LinkInfo.DeleteFileDataStream(FileObj.FullName, StreamName);
        }

        /// <summary>
        /// Checks the arguments for each link type before asking the link to create it; link types
        /// without a case here go straight to the link. The source is where the link is placed and
        /// the target is what it points to, and the link call takes them in that order. Paths are
        /// compared case-insensitively through ToUpper, and a failed check throws
        /// ApplicationException.
        /// </summary>
        public bool CreateSoftLink(String TargetName, String SourceName, LinkType SetType)
        {
            switch (SetType)
            {
                case LinkType.FolderSoft:
                    DirectoryInfo TargetFolderObj = new DirectoryInfo(TargetName);
                    DirectoryInfo SourceFolderObj = new DirectoryInfo(SourceName);

                    if (TargetFolderObj.FullName.ToUpper().Equals(SourceFolderObj.FullName.ToUpper()))
                        throw new ApplicationException("Folder junctions can not be created to themselves.");

                    if (TargetFolderObj.Exists == false)
                        throw new ApplicationException(String.Format("Target folder '{0}' does not exist", TargetFolderObj.FullName));

                    // The source folder may be missing or empty; an existing folder with any child
                    // blocks the junction.
                    if (SourceFolderObj.Exists == true && FileSLink.FolderHasAnyChildObj(SourceFolderObj.FullName))
                        throw new ApplicationException(String.Format("Source folder '{0}' exists but must be empty to create a junction", SourceFolderObj.FullName));
                    break;

                case LinkType.FolderMount:
                    DirectoryInfo SourceMountObj = new DirectoryInfo(SourceName);

                    // Mount points have no target check here; only an existing, non-empty source
                    // folder is rejected.
                    if (SourceMountObj.Exists == true && FileSLink.FolderHasAnyChildObj(SourceMountObj.FullName))
                        throw new ApplicationException(String.Format("Source folder '{0}' exists but must be empty to mount to a volume", SourceMountObj.FullName));
                    break;

                case LinkType.FileSoft:
                    FileInfo TargetFileObj = new FileInfo(TargetName);
                    FileInfo SourceFileObj = new FileInfo(SourceName);

                    if (TargetFileObj.FullName.ToUpper().Equals(SourceFileObj.FullName.ToUpper()))
                        throw new ApplicationException("File links can not be created to themselves.");

                    if (TargetFileObj.Exists == false)
                        throw new ApplicationException(String.Format("Target file '{0}' does not exist", TargetFileObj.FullName));
                    break;
            }

            return m_LinkInfo.CreateSoftLink(SourceName, TargetName, SetType);
        }

        /// <summary>
        /// Both names must resolve to different files whose root matches this volume's root
        /// directory, compared case-insensitively. For example, an existing file on D:\ with a
        /// volume rooted at C:\ throws before the link is called.
        /// </summary>
        public bool CreateFileHardLink(String ExistingFileName, String NewFileName)
        {
            FileInfo ExistingFileObj = new FileInfo(ExistingFileName);
            FileInfo NewFileObj = new FileInfo(NewFileName);

            if (ExistingFileObj.FullName.ToUpper().Equals(NewFileObj.FullName.ToUpper()))
                throw new ApplicationException("File links can not be created to themselves.");

            if (ExistingFileObj.Directory.Root.FullName.ToUpper().Equals(m_DriveInfo.RootDirectory.FullName.ToUpper()) == false)
                throw new ApplicationException(String.Format("Existing file name '{0}' is invalid.  Files must be from the currently active volume.", ExistingFileObj.FullName));

            if (NewFileObj.Directory.Root.FullName.ToUpper().Equals(m_DriveInfo.RootDirectory.FullName.ToUpper()) == false)
                throw new ApplicationException(String.Format("New file link name '{0}' is invalid.  Links must be on the currently active volume.", NewFileObj.FullName));

            return m_LinkInfo.CreateFileLink(ExistingFileName, NewFileName);
        }

        /// <summary>
        /// The name is expanded to a full path before it is handed to the link.
        /// </summary>
        public bool DeleteFileHardLink(String FileLinkName, bool RecyleLink)
        {
            FileInfo FileObj = new FileInfo(FileLinkName);

            return m_LinkInfo.DeleteFileLink(FileObj.FullName, RecyleLink);
        }

        /// <summary>
        /// Returns false without calling the link when either the source object or the target name
        /// is missing.
        /// </summary>
        public bool DeleteSoftLink(FileSystemInfo SrcFileObj, String LinkedToName, ReparseType LinkType)
        {
            if (object.ReferenceEquals(null, SrcFileObj))
                return false;

            if (String.IsNullOrEmpty(LinkedToName))
                return false;

            return m_LinkInfo.DeleteSoftLink(SrcFileObj.FullName, LinkedToName, LinkType);
        }

        public bool FileInRecycler(String FileName)
        {
            return m_LinkInfo.FileInRecycler(FileName);
        }

        public override string ToString()
        {
            return m_LinkInfo.DeviceName;
        }

        /// <summary>
        /// Hash and equality both use the device name, so two instances for the same device are
        /// interchangeable as dictionary keys.
        /// </summary>
        public override int GetHashCode()
        {
            return m_LinkInfo.DeviceName.GetHashCode();
        }
        
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(null, obj))
                return false;

            FileVolumeData CompareObj = obj as FileVolumeData;

            if (object.ReferenceEquals(null, CompareObj))
                return false;

            // Compares device names with ordinal, case-sensitive string equality.
            return (m_LinkInfo.DeviceName.Equals(CompareObj.m_LinkInfo.DeviceName));
        }

        /// <summary>
        /// The name is expanded to a full path before it is passed to the link.
        /// </summary>
        public bool RecycleItem(String FileItemName)
        {
            FileInfo FileObj = new FileInfo(FileItemName);

            return m_LinkInfo.RecycleItem(FileObj.FullName);
        }

        #region IDisposable Members

        /// <summary>
        /// Suppressing finalization after explicit disposal stops the finalizer from running the
        /// cleanup a second time.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Stores the settings of one folder listing and replays them on each ReadNextList call.
        /// The native handle starts at 0, is filled in by the link through the ref argument on the
        /// first read, and is closed by Dispose. Callers should dispose it, or the handle stays
        /// open until finalization.
        /// </summary>
        public class FolderContentsReadHandle : IDisposable
        {
            private FileVolumeData m_VolumeData;
            private DirectoryInfo m_FolderObj;
            private uint m_ReadHandle;
            private UInt32 m_MaxRetSize;
            private bool m_GetDeleted;
            private bool m_IncludeBaseFolder;
            private bool m_ComputeFolderDirEntriesSize;
            private int m_MinFragIndex;
            private int m_MinClusterUse;
            private bool m_IncludeSubDirs;       

            private bool m_Diposed;
            private FragmentSearchSubMode m_SearchMode;       

            /// <summary>
            /// Closes the native handle only if one was opened; setting it back to 0 and marking
            /// the object disposed keep a second call from closing it again.
            /// </summary>
            private void Dispose(bool Disposing)
            {
                if (m_Diposed == false)
                {
                    if (m_ReadHandle > 0)
                    {
                        m_VolumeData.CloseGetFolderContentsHandle(m_ReadHandle);
                        m_ReadHandle = 0;
                    }
                    
                    m_Diposed = true;
                }
            }

            public FolderContentsReadHandle(FileVolumeData VolumeData, DirectoryInfo FolderObj, UInt32 MaxRetSize, bool GetDeleted, bool IncludeBaseFolder, bool ComputeFolderDirEntriesSize, int MinFragIndex, bool IncludeSubDirs, FragmentSearchSubMode FilterSearchMode, int MinFilterClusterUse)
            {
                m_VolumeData = VolumeData;
                m_FolderObj = FolderObj;
                m_MaxRetSize = MaxRetSize;
                m_GetDeleted = GetDeleted;
                m_IncludeBaseFolder = IncludeBaseFolder;
                m_ComputeFolderDirEntriesSize = ComputeFolderDirEntriesSize;
                m_MinFragIndex = MinFragIndex;
                m_MinClusterUse = MinFilterClusterUse;
                m_IncludeSubDirs = IncludeSubDirs;
                m_SearchMode = FilterSearchMode;
            }

            /// <summary>
            /// The finalizer also closes an open handle, through the owning volume object, on the
            /// finalizer thread.
            /// </summary>
            ~FolderContentsReadHandle()
            {
                Dispose(false);
            }

            public List<FileObjDetail> ReadNextList(int MaxRunTime, ref String LastRead, ref bool ReadingBaseFolder)
            {
                // The base folder is requested only while no handle exists, so it can appear only
                // in the first batch. The handle field is passed by reference, so the link opens
                // and updates it across calls.
                return m_VolumeData.GetFolderContentsDetailObjs(m_FolderObj, m_MaxRetSize, m_GetDeleted, (m_IncludeBaseFolder && m_ReadHandle == 0), m_IncludeSubDirs,
                    m_ComputeFolderDirEntriesSize, m_MinFragIndex, m_SearchMode, m_MinClusterUse, MaxRunTime, ref m_ReadHandle, ref LastRead, ref ReadingBaseFolder);
            }

            /// <summary>
            /// True once a read has opened a native handle and until Dispose resets it to 0; it
            /// says nothing about whether more items remain.
            /// </summary>
            public bool IsHandleActive
            {
                get
                {
                    return (m_ReadHandle != 0);
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
    }
}
