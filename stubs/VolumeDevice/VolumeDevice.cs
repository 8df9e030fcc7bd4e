// Stand-in for the Windows volume device: what the native link library called through kernel32,
// DeviceIoControl and the shell on Windows (volume geometry and flags, the volume bitmap, file
// records with their retrieval pointers, FSCTL_MOVE_FILE, raw cluster reads and writes, hard-link
// names, named data streams, object ids, owner and security id, quotas, the recycle bin and the
// security editor). Each method is named after the call it replaces. The link library holds the
// logic; this only answers the calls, over the allocation table of VolumeState. Hard links,
// symbolic links and owners are the real file system's (Mono.Posix); named streams, object ids
// and volume mount points (symbolic links to the volume's root), which it lacks, live in the
// state folder. On Linux every path's root is "/".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Unix;
using Mono.Unix.Native;

namespace WindowsVolume
{
    public class VolumeDevice : IDisposable
    {
        private const uint FILE_CASE_SENSITIVE_SEARCH = 0x1, FILE_CASE_PRESERVED_NAMES = 0x2, FILE_UNICODE_ON_DISK = 0x4, FILE_PERSISTENT_ACLS = 0x8,
            FILE_VOLUME_QUOTAS = 0x20, FILE_SUPPORTS_REPARSE_POINTS = 0x80, FILE_SUPPORTS_OBJECT_IDS = 0x10000, FILE_NAMED_STREAMS = 0x40000,
            FILE_SUPPORTS_HARD_LINKS = 0x400000;
        /// <summary>NTFS quota owner ids start here; the stand-in gives each user id its own.</summary>
        private const uint FirstOwnerId = 0x100;

        private VolumeState m_State;

        private VolumeDevice(VolumeState State)
        {
            m_State = State;
        }

        /// <summary>CreateFile on the volume whose root is VolumeRoot; files that are gone lose their clusters now.</summary>
        public static VolumeDevice CreateFile(string VolumeRoot)
        {
            return new VolumeDevice(VolumeState.Open(VolumeRoot));
        }

        /// <summary>CloseHandle.</summary>
        public void Dispose()
        {
            if (m_State != null)
                m_State.Close();
            m_State = null;
        }

        /// <summary>GetVolumeInformation of the volume whose root is RootPath: the device, serial number and file-system flags.</summary>
        public static void GetVolumeInformation(string RootPath, out string DeviceName, out ulong SerialNumber, out uint FileSystemFlags)
        {
            Statvfs Info;
            if (Syscall.statvfs(RootPath, out Info) != 0)
                throw new IOException(string.Format("Volume '{0}' can not be opened", RootPath));
            SerialNumber = Info.f_fsid;
            DeviceName = RootPath;
            foreach (string[] Parts in Mounts().Where(p => p[1] == RootPath.TrimEnd('/').PadRight(1, '/')))
                DeviceName = Parts[0];
            FileSystemFlags = FILE_CASE_SENSITIVE_SEARCH | FILE_CASE_PRESERVED_NAMES | FILE_UNICODE_ON_DISK | FILE_PERSISTENT_ACLS | FILE_VOLUME_QUOTAS
                | FILE_SUPPORTS_REPARSE_POINTS | FILE_SUPPORTS_OBJECT_IDS | FILE_NAMED_STREAMS | FILE_SUPPORTS_HARD_LINKS;
        }

        /// <summary>The mounted file systems: device, mount folder, type, options.</summary>
        private static IEnumerable<string[]> Mounts()
        {
            return File.ReadAllLines("/proc/self/mounts").Select(l => l.Split(' ')).Where(p => p.Length > 1);
        }

        /// <summary>FSCTL_GET_NTFS_VOLUME_DATA; files that are gone lose their clusters first.</summary>
        public NtfsVolumeData GetNtfsVolumeData()
        {
            lock (m_State)
            {
                m_State.Sweep();
                return new NtfsVolumeData
                {
                    BytesPerSector = 512,
                    BytesPerCluster = m_State.ClusterSize,
                    BytesPerFileRecordSegment = m_State.RecordBytes,
                    BytesPerIndexRecord = m_State.ClusterSize,
                    NumberSectors = m_State.ClusterCount * (m_State.ClusterSize / 512),
                    TotalClusters = m_State.ClusterCount,
                    FreeClusters = m_State.FreeClusters,
                    RecordCount = (ulong)m_State.Records.Count
                };
            }
        }

        /// <summary>FSCTL_GET_VOLUME_BITMAP: one bit a cluster, set when used.</summary>
        public byte[] GetVolumeBitmap()
        {
            lock (m_State)
            {
                m_State.Sweep();
                return m_State.Bitmap;
            }
        }

        /// <summary>FSCTL_QUERY_ALLOCATED_RANGES on the raw volume: the runs that hold written bytes; all else reads as zeros.</summary>
        public List<ClusterRun> QueryAllocatedRanges()
        {
            lock (m_State)
                return m_State.StoredRuns();
        }

        /// <summary>ReadFile on the raw volume.</summary>
        public byte[] ReadClusters(long Lcn, long Count)
        {
            lock (m_State)
                return m_State.Read(Lcn, Count);
        }

        /// <summary>WriteFile on the raw volume.</summary>
        public void WriteClusters(long Lcn, byte[] Data)
        {
            lock (m_State)
                m_State.Write(Lcn, Data, 0, Data.Length);
        }

        /// <summary>FSCTL_GET_NTFS_FILE_RECORD for the file FullName (opened by name: a file first seen is given its record and clusters now).</summary>
        public FileRecord GetNtfsFileRecord(string FullName)
        {
            lock (m_State)
                return ToRecord(m_State.Lookup(FullName), FullName);
        }

        /// <summary>FSCTL_GET_NTFS_FILE_RECORD by number; a record not in use comes back with InUse false.</summary>
        public FileRecord GetNtfsFileRecord(ulong RecordNumber)
        {
            lock (m_State)
            {
                VolumeEntry Entry = m_State.ByRecord(RecordNumber);
                return Entry == null ? new FileRecord { RecordNumber = RecordNumber } : ToRecord(Entry, Entry.Names.FirstOrDefault());
            }
        }

        private FileRecord ToRecord(VolumeEntry Entry, string FullName)
        {
            FileRecord Record = new FileRecord { RecordNumber = Entry.Record, InUse = true, IsDirectory = Entry.IsDirectory, IsSystem = Entry.Record == 0, Path = FullName, ObjectId = Entry.ObjectId };
            string Name = Path.GetFileName(FullName ?? string.Empty);
            Record.Attributes.Add(new FileAttribute(FileAttribute.StandardInformation, string.Empty, 72));
            Record.Attributes.Add(new FileAttribute(FileAttribute.FileName, string.Empty, (ulong)(66 + 2 * Name.Length)));
            if (Entry.IsDirectory)
                Record.Attributes.Add(new FileAttribute(FileAttribute.IndexRoot, "$I30", 56));
            Stat St;
            if (Entry.Record != 0 && Syscall.lstat(FullName, out St) == 0)
            {
                // A folder has one name; its other POSIX links are the "." and ".." of itself and its sub-folders.
                Record.LinkCount = Entry.IsDirectory ? (ushort)1 : (ushort)St.st_nlink;
                Record.OwnerId = FirstOwnerId + St.st_uid;
                Record.SecurityId = m_State.SecurityId(St.st_uid, St.st_gid, (uint)St.st_mode);
                if (Entry.IsSymLink)
                    Record.Attributes.Add(new FileAttribute(FileAttribute.ReparsePoint, string.Empty, (ulong)St.st_size));
            }
            foreach (FileAttribute Attr in Entry.Attrs.Values.OrderBy(a => a.Type).ThenBy(a => a.Name, StringComparer.Ordinal))
            {
                FileAttribute Copy = new FileAttribute(Attr.Type, Attr.Name, Attr.Size);
                Copy.Runs = Attr.Runs.Select(r => new ClusterRun(r.Vcn, r.Lcn, r.Count)).ToList();
                Record.Attributes.Add(Copy);
            }
            return Record;
        }

        /// <summary>FSCTL_MOVE_FILE: moves Count clusters of one attribute from file cluster StartVcn to StartingLcn; false when a target cluster is in use.</summary>
        public bool MoveFile(ulong RecordNumber, uint AttrType, string AttrName, long StartVcn, long StartingLcn, long Count)
        {
            lock (m_State)
            {
                VolumeEntry Entry = m_State.ByRecord(RecordNumber);
                FileAttribute Attr;
                if (Entry == null || !Entry.Attrs.TryGetValue(VolumeEntry.Key(AttrType, AttrName), out Attr))
                    return false;
                return m_State.Move(Entry, Attr, StartVcn, StartingLcn, Count);
            }
        }

        /// <summary>
        /// FindFirstFileNameW/FindNextFileNameW: every name of the file that the volume knows or
        /// that its folders show. While its link count is above the names found, the file system
        /// is searched for the others by inode: the folder of its first name, then each folder
        /// above it, not into other file systems or through links.
        /// </summary>
        public List<string> FindFileNames(string FullName)
        {
            lock (m_State)
            {
                VolumeEntry Entry = m_State.Lookup(FullName);
                Entry.Names.RemoveAll(n => !VolumeState.Alive(n, Entry.Inode));
                foreach (string Folder in Entry.Names.Select(Path.GetDirectoryName).Distinct().ToList())
                {
                    foreach (string Name in Directory.GetFileSystemEntries(Folder))
                    {
                        Stat St;
                        if (!Entry.Names.Contains(Name) && Syscall.lstat(Name, out St) == 0 && (long)St.st_ino == Entry.Inode)
                            Entry.Names.Add(Name);
                    }
                }
                Stat FileStat;
                if (Syscall.lstat(Entry.Names[0], out FileStat) == 0)
                {
                    string Searched = null;
                    for (string Top = Path.GetDirectoryName(Entry.Names[0]); Top != null && (ulong)Entry.Names.Count < FileStat.st_nlink; Searched = Top, Top = Path.GetDirectoryName(Top))
                    {
                        Stack<string> Folders = new Stack<string>(new[] { Top });
                        while (Folders.Count > 0 && (ulong)Entry.Names.Count < FileStat.st_nlink)
                        {
                            string[] Items;
                            try
                            {
                                Items = Directory.GetFileSystemEntries(Folders.Pop());
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                            foreach (string Name in Items)
                            {
                                Stat St;
                                if (Name == Searched || Syscall.lstat(Name, out St) != 0 || St.st_dev != FileStat.st_dev)
                                    continue;
                                if ((long)St.st_ino == Entry.Inode && !Entry.Names.Contains(Name))
                                    Entry.Names.Add(Name);
                                else if ((St.st_mode & FilePermissions.S_IFMT) == FilePermissions.S_IFDIR)
                                    Folders.Push(Name);
                            }
                        }
                    }
                }
                m_State.Journal("R", Entry);
                return Entry.Names.OrderBy(n => n, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>CreateHardLinkW.</summary>
        public bool CreateHardLink(string NewFileName, string ExistingFileName)
        {
            lock (m_State)
            {
                if (Syscall.link(ExistingFileName, NewFileName) != 0)
                    return false;
                m_State.Lookup(NewFileName);
                return true;
            }
        }

        /// <summary>DeleteFileW: removes one name; the file's clusters are freed with its last name.</summary>
        public bool DeleteFile(string FullName)
        {
            lock (m_State)
            {
                VolumeEntry Entry = m_State.Lookup(FullName);
                if (Syscall.unlink(FullName) != 0)
                    return false;
                Entry.Names.Remove(FullName);
                m_State.Journal("R", Entry);
                if (Entry.Names.Count == 0)
                    m_State.Sweep();
                return true;
            }
        }

        /// <summary>CreateSymbolicLinkW, or a junction for a folder; an empty folder at the link's name is replaced.</summary>
        public bool CreateSymbolicLink(string LinkName, string TargetName, bool IsDirectory)
        {
            if (IsDirectory && Directory.Exists(LinkName) && Syscall.rmdir(LinkName) != 0)
                return false;
            return Syscall.symlink(TargetName, LinkName) == 0;
        }

        /// <summary>
        /// SetVolumeMountPointW: the volume VolumeName (its device, as GetVolumeInformation names
        /// it, or its root) is mounted on the empty folder MountPoint. Here the folder becomes a
        /// symbolic link to the volume's root, which this volume records as a mount point.
        /// </summary>
        public bool SetVolumeMountPoint(string MountPoint, string VolumeName)
        {
            string Device = null, Root = null;
            foreach (string[] Parts in Mounts())
            {
                if (Parts[0] == VolumeName || Parts[1] == VolumeName.TrimEnd('/').PadRight(1, '/'))
                {
                    Device = Parts[0];
                    Root = Parts[1];
                }
            }
            if (Root == null || !CreateSymbolicLink(MountPoint, Root, true))
                return false;
            lock (m_State)
            {
                VolumeEntry Entry = m_State.Lookup(MountPoint);
                Entry.MountVolume = Device;
                m_State.Journal("R", Entry);
            }
            return true;
        }

        /// <summary>
        /// FSCTL_GET_REPARSE_POINT: a symbolic link, a mount point made by SetVolumeMountPoint
        /// (naming the volume), or a folder another file system is mounted on; null for none.
        /// </summary>
        public static ReparsePoint GetReparsePoint(string FullName)
        {
            Stat St, ParentSt;
            if (Syscall.lstat(FullName, out St) != 0)
                return null;
            if ((St.st_mode & FilePermissions.S_IFMT) == FilePermissions.S_IFLNK)
            {
                string Target = new UnixSymbolicLinkInfo(FullName).ContentsPath;
                string Volume = VolumeState.MountVolumeOf((long)St.st_ino);
                if (Volume != null)
                    return new ReparsePoint { Tag = ReparsePoint.IO_REPARSE_TAG_MOUNT_POINT, PrintName = Volume, SubstituteName = Target };
                return new ReparsePoint { Tag = ReparsePoint.IO_REPARSE_TAG_SYMLINK, PrintName = Target, SubstituteName = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(FullName), Target)) };
            }
            string Parent = Path.GetDirectoryName(FullName.TrimEnd('/'));
            if ((St.st_mode & FilePermissions.S_IFMT) == FilePermissions.S_IFDIR && Parent != null && Syscall.lstat(Parent, out ParentSt) == 0 && ParentSt.st_dev != St.st_dev)
                return new ReparsePoint { Tag = ReparsePoint.IO_REPARSE_TAG_MOUNT_POINT, PrintName = FullName, SubstituteName = FullName };
            return null;
        }

        /// <summary>FSCTL_DELETE_REPARSE_POINT: the link goes; a folder link leaves an empty folder, as on Windows.</summary>
        public bool DeleteReparsePoint(string FullName)
        {
            bool WasFolder = Directory.Exists(FullName);
            if (Syscall.unlink(FullName) != 0)
                return false;
            if (WasFolder)
                Directory.CreateDirectory(FullName);
            return true;
        }

        /// <summary>CreateFileW("name:stream") and a copy of SourceFileName into it.</summary>
        public bool CreateStream(string FullName, string StreamName, string SourceFileName)
        {
            lock (m_State)
            {
                VolumeEntry Entry = m_State.Lookup(FullName);
                string Folder = m_State.StreamFolder(Entry);
                Directory.CreateDirectory(Folder);
                string StreamFile = Path.Combine(Folder, Uri.EscapeDataString(StreamName));
                File.Copy(SourceFileName, StreamFile, true);
                using (FileStream Source = File.OpenRead(StreamFile))
                    m_State.SetAttr(Entry, FileAttribute.Data, StreamName, (ulong)Source.Length, Source);
                return true;
            }
        }

        /// <summary>Copies the stream "name:stream" to DestFileName; false when there is no such stream.</summary>
        public bool ReadStream(string FullName, string StreamName, string DestFileName)
        {
            lock (m_State)
            {
                string StreamFile = Path.Combine(m_State.StreamFolder(m_State.Lookup(FullName)), Uri.EscapeDataString(StreamName));
                if (!File.Exists(StreamFile))
                    return false;
                File.Copy(StreamFile, DestFileName, true);
                return true;
            }
        }

        /// <summary>DeleteFileW("name:stream").</summary>
        public bool DeleteStream(string FullName, string StreamName)
        {
            lock (m_State)
            {
                VolumeEntry Entry = m_State.Lookup(FullName);
                string StreamFile = Path.Combine(m_State.StreamFolder(Entry), Uri.EscapeDataString(StreamName));
                if (!File.Exists(StreamFile))
                    return false;
                File.Delete(StreamFile);
                m_State.RemoveAttr(Entry, FileAttribute.Data, StreamName);
                return true;
            }
        }

        /// <summary>FSCTL_CREATE_OR_GET_OBJECT_ID.</summary>
        public Guid CreateOrGetObjectId(string FullName)
        {
            lock (m_State)
            {
                VolumeEntry Entry = m_State.Lookup(FullName);
                if (Entry.ObjectId == Guid.Empty)
                {
                    Entry.ObjectId = Guid.NewGuid();
                    m_State.Journal("R", Entry);
                }
                return Entry.ObjectId;
            }
        }

        /// <summary>GetSecurityInfo: owner, group, permissions and the descriptor's security id.</summary>
        public SecurityInfo GetSecurityInfo(string FullName)
        {
            Stat St;
            if (Syscall.lstat(FullName, out St) != 0)
                throw new FileNotFoundException(string.Format("'{0}' can not be found", FullName), FullName);
            SecurityInfo Info = new SecurityInfo { OwnerId = St.st_uid, GroupId = St.st_gid, Mode = (uint)St.st_mode & 0xFFF };
            Info.OwnerName = GetUserName(St.st_uid);
            lock (m_State)
                Info.SecurityId = m_State.SecurityId(St.st_uid, St.st_gid, Info.Mode);
            return Info;
        }

        private static string GetUserName(long Uid)
        {
            try
            {
                return new UnixUserInfo(Uid).UserName;
            }
            catch (ArgumentException)
            {
                return "#" + Uid;
            }
        }

        /// <summary>SetSecurityInfo: owner, group and permissions (a symbolic link has no permissions of its own).</summary>
        public bool SetSecurityInfo(string FullName, SecurityInfo Info)
        {
            bool IsLink = GetReparsePoint(FullName) is ReparsePoint Link && Link.Tag == ReparsePoint.IO_REPARSE_TAG_SYMLINK;
            return (IsLink || Syscall.chmod(FullName, (FilePermissions)Info.Mode) == 0) && Syscall.lchown(FullName, (int)Info.OwnerId, (int)Info.GroupId) == 0;
        }

        /// <summary>
        /// The security editor (aclui EditSecurity). No dialog can be shown here: it answers as if
        /// the user pressed OK without changing anything.
        /// </summary>
        public SecurityInfo EditSecurity(IntPtr OwnerWindow, string FullName, bool IsFolder)
        {
            return GetSecurityInfo(FullName);
        }

        /// <summary>The quota owners (IDiskQuotaControl): one for each user that owns a file the volume knows.</summary>
        public List<KeyValuePair<uint, string>> QueryQuotaUsers()
        {
            List<KeyValuePair<uint, string>> Users = new List<KeyValuePair<uint, string>>();
            lock (m_State)
            {
                foreach (VolumeEntry Entry in m_State.Records.Where(e => e != null && e.Record != 0))
                {
                    Stat St;
                    if (Syscall.lstat(Entry.Names[0], out St) == 0 && !Users.Any(u => u.Key == FirstOwnerId + St.st_uid))
                        Users.Add(new KeyValuePair<uint, string>(FirstOwnerId + St.st_uid, GetUserName(St.st_uid)));
                }
            }
            return Users;
        }

        /// <summary>The recycle bin: the user's trash folder (freedesktop.org layout).</summary>
        public static string RecyclerFolder
        {
            get
            {
                string DataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                if (string.IsNullOrEmpty(DataHome))
                    DataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".local", "share");
                return Path.Combine(DataHome, "Trash");
            }
        }

        /// <summary>SHFileOperation(FO_DELETE, FOF_ALLOWUNDO): moves the item into the recycle bin.</summary>
        public bool RecycleItem(string FullName)
        {
            string Files = Path.Combine(RecyclerFolder, "files"), Info = Path.Combine(RecyclerFolder, "info");
            Directory.CreateDirectory(Files);
            Directory.CreateDirectory(Info);
            string Name = Path.GetFileName(FullName.TrimEnd('/'));
            for (int i = 2; File.Exists(Path.Combine(Info, Name + ".trashinfo")); i++)
                Name = Path.GetFileName(FullName.TrimEnd('/')) + "." + i;
            File.WriteAllText(Path.Combine(Info, Name + ".trashinfo"), string.Format("[Trash Info]\nPath={0}\nDeletionDate={1:yyyy-MM-ddTHH:mm:ss}\n", Uri.EscapeUriString(FullName), DateTime.Now));
            if (Syscall.rename(FullName, Path.Combine(Files, Name)) != 0)
            {
                File.Delete(Path.Combine(Info, Name + ".trashinfo"));
                return false;
            }
            return true;
        }

        /// <summary>ShellExecute "open".</summary>
        public static void ShellExecute(string FullName)
        {
            try
            {
                Process.Start("xdg-open", "\"" + FullName + "\"");
            }
            catch (Exception) { }
        }
    }
}
