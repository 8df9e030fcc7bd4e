// Stand-in for the Windows volume device: the allocation table that an NTFS volume keeps in its
// $MFT and $Bitmap, kept here per volume root in a state folder (setting DISKSPECTRA_VOLUME_STATE).
// A file gets clusters when it is first seen, from the lowest free clusters up, so a hole left by
// a deleted file makes the next larger file fragmented; its bytes go into a sparse cluster store.
// A file that is gone frees its clusters and leaves its bytes in the store. The table persists as
// a journal of changes, replayed when the volume is opened.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Unix.Native;

namespace WindowsVolume
{
    internal class VolumeEntry
    {
        public ulong Record;
        public long Inode;
        public bool IsDirectory;
        public bool IsSymLink;
        public long ModifyTime = long.MinValue;
        public Guid ObjectId;
        /// <summary>The volume mounted on this folder link (SetVolumeMountPoint), else null.</summary>
        public string MountVolume;
        public List<string> Names = new List<string>();
        /// <summary>Non-resident attributes, by type and name.</summary>
        public Dictionary<string, FileAttribute> Attrs = new Dictionary<string, FileAttribute>();

        public static string Key(uint Type, string Name) { return Type.ToString("X") + ":" + Name; }
    }

    internal class VolumeState
    {
        public const string StateSetting = "DISKSPECTRA_VOLUME_STATE";
        public const string MftName = "$MFT";
        private const uint RecordSize = 1024;
        private const long MftGrowClusters = 16;

        private static Dictionary<string, VolumeState> s_Open = new Dictionary<string, VolumeState>();

        public readonly string Root;
        public readonly string Folder;
        public uint ClusterSize;
        public ulong ClusterCount;
        private byte[] m_Bitmap;
        private byte[] m_Stored;
        private long m_FirstFree;
        public List<VolumeEntry> Records = new List<VolumeEntry>();
        private Dictionary<long, VolumeEntry> m_ByInode = new Dictionary<long, VolumeEntry>();
        private Dictionary<string, uint> m_SecurityIds = new Dictionary<string, uint>();
        private FileStream m_Store;
        private StreamWriter m_Journal;
        private int m_Handles;

        /// <summary>The state of the volume at Root, shared by every handle on it in this process.</summary>
        public static VolumeState Open(string Root)
        {
            string Base = Environment.GetEnvironmentVariable(StateSetting);
            if (string.IsNullOrEmpty(Base))
            {
                string DataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                if (string.IsNullOrEmpty(DataHome))
                    DataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".local", "share");
                Base = Path.Combine(DataHome, "DiskSpectra", "volumes");
            }
            string Folder = Path.Combine(Path.GetFullPath(Base), Root.Trim('/').Length == 0 ? "root" : Root.Trim('/').Replace('/', '_'));
            lock (s_Open)
            {
                VolumeState State;
                if (!s_Open.TryGetValue(Folder, out State))
                {
                    State = new VolumeState(Root, Folder);
                    s_Open.Add(Folder, State);
                }
                lock (State)
                {
                    State.m_Handles++;
                    State.Sweep();
                }
                return State;
            }
        }

        /// <summary>Closes the state when its last handle goes.</summary>
        public void Close()
        {
            lock (s_Open)
            {
                lock (this)
                {
                    if (--m_Handles > 0)
                        return;
                    s_Open.Remove(Folder);
                    m_Store.Dispose();
                    m_Journal.Dispose();
                }
            }
        }

        private VolumeState(string Root, string Folder)
        {
            this.Root = Root;
            this.Folder = Folder;
            Statvfs Info;
            if (Syscall.statvfs(Root, out Info) != 0)
                throw new IOException(string.Format("Volume '{0}' can not be opened", Root));
            // The cluster size is fixed at 4096 bytes in this stub, whatever the host file system
            // uses, whereas an NTFS volume's cluster size is chosen when the volume is formatted.
            ClusterSize = 4096;
            ClusterCount = Info.f_blocks * Info.f_frsize / ClusterSize;
            m_Bitmap = new byte[(ClusterCount + 7) / 8];
            m_Stored = new byte[m_Bitmap.Length];
            Directory.CreateDirectory(Folder);
            Load();
            m_Store = new FileStream(Path.Combine(Folder, "clusters.dat"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            if (Records.Count == 0)
            {
                VolumeEntry Mft = new VolumeEntry { Record = 0, Inode = -1 };
                Mft.Names.Add(MftName);
                Records.Add(Mft);
                Journal("R", Mft);
            }
        }

        #region Bitmaps
        public bool IsUsed(long Lcn) { return (m_Bitmap[Lcn >> 3] & (1 << (int)(Lcn & 7))) != 0; }
        public byte[] Bitmap { get { return (byte[])m_Bitmap.Clone(); } }

        private static void SetBits(byte[] Map, long Lcn, long Count, bool Value)
        {
            for (long i = Lcn; i < Lcn + Count; i++)
            {
                if (Value)
                    Map[i >> 3] |= (byte)(1 << (int)(i & 7));
                else
                    Map[i >> 3] &= (byte)~(1 << (int)(i & 7));
            }
        }

        public ulong FreeClusters
        {
            get
            {
                ulong Used = 0;
                foreach (byte b in m_Bitmap)
                {
                    for (int v = b; v != 0; v &= v - 1)
                        Used++;
                }
                return ClusterCount - Used;
            }
        }

        /// <summary>The runs of clusters that hold written bytes; the others read as zeros.</summary>
        public List<ClusterRun> StoredRuns()
        {
            List<ClusterRun> Runs = new List<ClusterRun>();
            long Start = -1;
            for (long i = 0; i < (long)ClusterCount; i++)
            {
                if ((i & 7) == 0 && Start < 0 && m_Stored[i >> 3] == 0)
                {
                    i += 7;
                    continue;
                }
                bool Set = (m_Stored[i >> 3] & (1 << (int)(i & 7))) != 0;
                if (Set && Start < 0)
                    Start = i;
                else if (!Set && Start >= 0)
                {
                    Runs.Add(new ClusterRun(0, Start, i - Start));
                    Start = -1;
                }
            }
            if (Start >= 0)
                Runs.Add(new ClusterRun(0, Start, (long)ClusterCount - Start));
            return Runs;
        }

        /// <summary>Takes Count clusters from the lowest free ones up, as runs from file cluster Vcn.</summary>
        private List<ClusterRun> Allocate(long Count, long Vcn)
        {
            List<ClusterRun> Runs = new List<ClusterRun>();
            long Lcn = m_FirstFree;
            while (Count > 0 && Lcn < (long)ClusterCount)
            {
                if ((Lcn & 7) == 0 && m_Bitmap[Lcn >> 3] == 0xFF)
                {
                    Lcn += 8;
                    continue;
                }
                if (IsUsed(Lcn))
                {
                    Lcn++;
                    continue;
                }
                if (Runs.Count == 0)
                    m_FirstFree = Lcn;
                long Start = Lcn;
                while (Count > 0 && Lcn < (long)ClusterCount && !IsUsed(Lcn))
                {
                    Lcn++;
                    Count--;
                }
                Runs.Add(new ClusterRun(Vcn, Start, Lcn - Start));
                SetBits(m_Bitmap, Start, Lcn - Start, true);
                Vcn += Lcn - Start;
            }
            if (Count > 0)
                throw new IOException("There is not enough space on the disk.");
            return Runs;
        }

        private void Release(ClusterRun Run)
        {
            SetBits(m_Bitmap, Run.Lcn, Run.Count, false);
            m_FirstFree = Math.Min(m_FirstFree, Run.Lcn);
        }
        #endregion

        #region Cluster store
        public byte[] Read(long Lcn, long Count)
        {
            byte[] Data = new byte[Count * ClusterSize];
            if (Lcn * ClusterSize < m_Store.Length)
            {
                m_Store.Position = Lcn * ClusterSize;
                int Done = 0, Got;
                while (Done < Data.Length && (Got = m_Store.Read(Data, Done, Data.Length - Done)) > 0)
                    Done += Got;
            }
            return Data;
        }

        public void Write(long Lcn, byte[] Data, int Offset, int Length)
        {
            m_Store.Position = Lcn * ClusterSize;
            m_Store.Write(Data, Offset, Length);
            m_Store.Flush();
            SetBits(m_Stored, Lcn, (Length + ClusterSize - 1) / ClusterSize, true);
        }

        /// <summary>Writes an attribute's bytes into its clusters; what the source lacks is zero.</summary>
        private void WriteAttr(FileAttribute Attr, Stream Source)
        {
            foreach (ClusterRun Run in Attr.Runs)
            {
                byte[] Data = new byte[Run.Count * ClusterSize];
                if (Source != null)
                {
                    int Done = 0, Got;
                    while (Done < Data.Length && (Got = Source.Read(Data, Done, Data.Length - Done)) > 0)
                        Done += Got;
                }
                Write(Run.Lcn, Data, 0, Data.Length);
            }
        }
        #endregion

        #region Entries
        public VolumeEntry ByRecord(ulong Record)
        {
            return Record < (ulong)Records.Count ? Records[(int)Record] : null;
        }

        internal static bool Alive(string Name, long Inode)
        {
            Stat St;
            return Syscall.lstat(Name, out St) == 0 && (long)St.st_ino == Inode;
        }

        /// <summary>Frees every file none of whose names is there any more.</summary>
        public void Sweep()
        {
            foreach (VolumeEntry Entry in Records.ToArray())
            {
                if (Entry == null || Entry.Record == 0)
                    continue;
                int Before = Entry.Names.Count;
                Entry.Names.RemoveAll(n => !Alive(n, Entry.Inode));
                if (Entry.Names.Count == 0)
                    Free(Entry);
                else if (Entry.Names.Count != Before)
                    Journal("R", Entry);
            }
        }

        public void Free(VolumeEntry Entry)
        {
            foreach (FileAttribute Attr in Entry.Attrs.Values)
                Attr.Runs.ForEach(Release);
            Records[(int)Entry.Record] = null;
            m_ByInode.Remove(Entry.Inode);
            string Streams = StreamFolder(Entry);
            if (Directory.Exists(Streams))
                Directory.Delete(Streams, true);
            Journal("D", Entry);
        }

        /// <summary>The volume mounted on the folder link with this inode, as an open volume knows it; else null.</summary>
        public static string MountVolumeOf(long Inode)
        {
            lock (s_Open)
            {
                foreach (VolumeState State in s_Open.Values)
                {
                    lock (State)
                    {
                        VolumeEntry Entry;
                        if (State.m_ByInode.TryGetValue(Inode, out Entry) && Entry.MountVolume != null && Entry.Names.Any(n => Alive(n, Inode)))
                            return Entry.MountVolume;
                    }
                }
            }
            return null;
        }

        public string StreamFolder(VolumeEntry Entry)
        {
            return Path.Combine(Folder, "streams", Entry.Record.ToString());
        }

        /// <summary>
        /// The entry of the file at FullName: a file first seen gets a record and clusters, and a
        /// file whose time stamp moved has its clusters resized and its bytes written again.
        /// </summary>
        public VolumeEntry Lookup(string FullName)
        {
            Stat St;
            if (Syscall.lstat(FullName, out St) != 0)
                throw new FileNotFoundException(string.Format("'{0}' can not be found", FullName), FullName);
            VolumeEntry Entry;
            if (m_ByInode.TryGetValue((long)St.st_ino, out Entry) && !Entry.Names.Contains(FullName) && !Entry.Names.Any(n => Alive(n, Entry.Inode)))
            {
                Free(Entry);
                Entry = null;
            }
            if (Entry == null)
            {
                Entry = new VolumeEntry { Record = (ulong)Records.Count, Inode = (long)St.st_ino };
                Records.Add(Entry);
                m_ByInode[Entry.Inode] = Entry;
                GrowMft();
            }
            FilePermissions Kind = St.st_mode & FilePermissions.S_IFMT;
            Entry.IsSymLink = Kind == FilePermissions.S_IFLNK;
            // A link to a folder is a folder, as a junction is on NTFS; its index is its target's.
            Entry.IsDirectory = Kind == FilePermissions.S_IFDIR || (Entry.IsSymLink && Directory.Exists(FullName));
            long ModifyTime = St.st_mtime * 1000000000L + St.st_mtime_nsec;
            bool Changed = !Entry.Names.Contains(FullName) || ModifyTime != Entry.ModifyTime;
            if (!Entry.Names.Contains(FullName))
                Entry.Names.Add(FullName);
            if (ModifyTime != Entry.ModifyTime)
            {
                Entry.ModifyTime = ModifyTime;
                if (Entry.IsDirectory && !Entry.IsSymLink)
                {
                    byte[] Index = new byte[0];
                    try
                    {
                        Index = Encoding.UTF8.GetBytes(string.Join("\n", Directory.GetFileSystemEntries(FullName).Select(Path.GetFileName)));
                    }
                    catch (UnauthorizedAccessException) { }
                    // Every folder here gets an $I30 index allocation that holds its entry names
                    // as newline-separated UTF-8 text. On NTFS that allocation holds index
                    // records, and a small folder keeps its entries in $INDEX_ROOT with no index
                    // allocation at all.
                    SetAttr(Entry, FileAttribute.IndexAllocation, "$I30", (ulong)Index.Length, new MemoryStream(Index));
                }
                else if (!Entry.IsSymLink && Kind == FilePermissions.S_IFREG)
                {
                    Stream Source = null;
                    try
                    {
                        Source = new FileStream(FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    }
                    catch (Exception) { }
                    using (Source)
                        SetAttr(Entry, FileAttribute.Data, string.Empty, (ulong)St.st_size, Source);
                }
            }
            if (Changed)
                Journal("R", Entry);
            return Entry;
        }

        /// <summary>Sets an attribute's length: clusters are added from the lowest free ones or freed from its end, then its bytes are written.</summary>
        public void SetAttr(VolumeEntry Entry, uint Type, string Name, ulong Size, Stream Source)
        {
            string Key = VolumeEntry.Key(Type, Name);
            FileAttribute Attr;
            if (!Entry.Attrs.TryGetValue(Key, out Attr))
                Entry.Attrs.Add(Key, Attr = new FileAttribute(Type, Name, 0));
            long Need = (long)((Size + ClusterSize - 1) / ClusterSize);
            long Have = Attr.ClusterCount;
            if (Need > Have)
                Attr.Runs.AddRange(Allocate(Need - Have, Have));
            while (Have > Need)
            {
                ClusterRun Last = Attr.Runs[Attr.Runs.Count - 1];
                long Cut = Math.Min(Last.Count, Have - Need);
                Release(new ClusterRun(0, Last.Lcn + Last.Count - Cut, Cut));
                Last.Count -= Cut;
                Have -= Cut;
                if (Last.Count == 0)
                    Attr.Runs.RemoveAt(Attr.Runs.Count - 1);
            }
            Attr.Runs = MergeRuns(Attr.Runs);
            Attr.Size = Size;
            WriteAttr(Attr, Source);
            Journal("A", Entry, Attr);
        }

        public void RemoveAttr(VolumeEntry Entry, uint Type, string Name)
        {
            FileAttribute Attr;
            if (Entry.Attrs.TryGetValue(VolumeEntry.Key(Type, Name), out Attr))
            {
                Attr.Runs.ForEach(Release);
                Entry.Attrs.Remove(VolumeEntry.Key(Type, Name));
                Journal("X", Entry, Attr);
            }
        }

        /// <summary>Moves file clusters Vcn..Vcn+Count-1 to TargetLcn on: the bytes are copied and the old clusters freed.</summary>
        public bool Move(VolumeEntry Entry, FileAttribute Attr, long Vcn, long TargetLcn, long Count)
        {
            if (TargetLcn < 0 || TargetLcn + Count > (long)ClusterCount || Vcn < 0 || Vcn + Count > Attr.ClusterCount)
                return false;
            for (long i = 0; i < Count; i++)
            {
                if (IsUsed(TargetLcn + i))
                    return false;
            }
            long[] Map = new long[Attr.ClusterCount];
            foreach (ClusterRun Run in Attr.Runs)
            {
                for (long i = 0; i < Run.Count; i++)
                    Map[Run.Vcn + i] = Run.Lcn + i;
            }
            for (long i = 0; i < Count; i++)
            {
                long Old = Map[Vcn + i];
                Write(TargetLcn + i, Read(Old, 1), 0, (int)ClusterSize);
                SetBits(m_Bitmap, TargetLcn + i, 1, true);
                Release(new ClusterRun(0, Old, 1));
                Map[Vcn + i] = TargetLcn + i;
            }
            Attr.Runs = MergeRuns(Map.Select((Lcn, i) => new ClusterRun(i, Lcn, 1)).ToList());
            Journal("A", Entry, Attr);
            return true;
        }

        private static List<ClusterRun> MergeRuns(List<ClusterRun> Runs)
        {
            List<ClusterRun> Merged = new List<ClusterRun>();
            foreach (ClusterRun Run in Runs)
            {
                ClusterRun Last = Merged.Count > 0 ? Merged[Merged.Count - 1] : null;
                if (Last != null && Last.Lcn + Last.Count == Run.Lcn && Last.Vcn + Last.Count == Run.Vcn)
                    Last.Count += Run.Count;
                else
                    Merged.Add(new ClusterRun(Run.Vcn, Run.Lcn, Run.Count));
            }
            return Merged;
        }

        /// <summary>The $MFT (record 0) grows by a few clusters whenever a new record does not fit.</summary>
        private void GrowMft()
        {
            VolumeEntry Mft = Records[0];
            FileAttribute Data;
            Mft.Attrs.TryGetValue(VolumeEntry.Key(FileAttribute.Data, string.Empty), out Data);
            ulong Need = (ulong)Records.Count * RecordSize;
            if (Data == null || Data.Size < Need)
                SetAttr(Mft, FileAttribute.Data, string.Empty, (ulong)((Data == null ? 0 : Data.ClusterCount) + MftGrowClusters) * ClusterSize, null);
        }

        public uint RecordBytes { get { return RecordSize; } }

        /// <summary>The id of the security descriptor made of the owner, group and permissions, shared by files that have the same.</summary>
        public uint SecurityId(long Uid, long Gid, uint Mode)
        {
            string Key = string.Format("{0}:{1}:{2}", Uid, Gid, Mode & 0xFFF);
            uint Id;
            if (!m_SecurityIds.TryGetValue(Key, out Id))
            {
                Id = 0x100 + (uint)m_SecurityIds.Count;
                m_SecurityIds.Add(Key, Id);
                WriteLine("C\t" + Id + "\t" + Key);
            }
            return Id;
        }
        #endregion

        #region Journal
        private static string Runs(List<ClusterRun> Runs)
        {
            return Runs.Count == 0 ? "-" : string.Join(",", Runs.Select(r => r.Lcn + "+" + r.Count));
        }

        private void WriteLine(string Line)
        {
            if (m_Journal == null)
                return;
            m_Journal.WriteLine(Line);
            m_Journal.Flush();
        }

        public void Journal(string Kind, VolumeEntry Entry, FileAttribute Attr = null)
        {
            switch (Kind)
            {
                case "R":
                    WriteLine(string.Join("\t", "R", Entry.Record, Entry.Inode, (Entry.IsDirectory ? "d" : "") + (Entry.IsSymLink ? "l" : "") + "-",
                        Entry.ModifyTime, Entry.ObjectId, string.Join(" ", Entry.Names.Select(Uri.EscapeDataString)), Uri.EscapeDataString(Entry.MountVolume ?? "")));
                    break;
                case "A":
                    WriteLine(string.Join("\t", "A", Entry.Record, Attr.Type, Uri.EscapeDataString(Attr.Name), Attr.Size, Runs(Attr.Runs)));
                    break;
                case "X":
                    WriteLine(string.Join("\t", "X", Entry.Record, Attr.Type, Uri.EscapeDataString(Attr.Name)));
                    break;
                default:
                    WriteLine("D\t" + Entry.Record);
                    break;
            }
        }

        private static List<ClusterRun> ParseRuns(string Text)
        {
            List<ClusterRun> Runs = new List<ClusterRun>();
            long Vcn = 0;
            if (Text != "-")
            {
                foreach (string Part in Text.Split(','))
                {
                    string[] Nums = Part.Split('+');
                    Runs.Add(new ClusterRun(Vcn, long.Parse(Nums[0]), long.Parse(Nums[1])));
                    Vcn += Runs[Runs.Count - 1].Count;
                }
            }
            return Runs;
        }

        /// <summary>Replays the journal, then writes it again in short when it holds mostly history.</summary>
        private void Load()
        {
            string JournalName = Path.Combine(Folder, "journal.txt");
            int Lines = 0;
            if (File.Exists(JournalName))
            {
                foreach (string Line in File.ReadLines(JournalName))
                {
                    string[] F = Line.Split('\t');
                    Lines++;
                    if (F[0] == "S")
                    {
                        foreach (ClusterRun Run in ParseRuns(F[1]))
                            SetBits(m_Stored, Run.Lcn, Run.Count, true);
                        continue;
                    }
                    if (F[0] == "C")
                    {
                        m_SecurityIds[F[2]] = uint.Parse(F[1]);
                        continue;
                    }
                    int Record = int.Parse(F[1]);
                    while (Records.Count <= Record)
                        Records.Add(null);
                    VolumeEntry Entry = Records[Record];
                    if (Entry == null && F[0] != "D")
                        Records[Record] = Entry = new VolumeEntry { Record = (ulong)Record };
                    if (F[0] == "R")
                    {
                        Entry.Inode = long.Parse(F[2]);
                        Entry.IsDirectory = F[3].Contains("d");
                        Entry.IsSymLink = F[3].Contains("l");
                        Entry.ModifyTime = long.Parse(F[4]);
                        Entry.ObjectId = Guid.Parse(F[5]);
                        Entry.Names = F[6].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
                        Entry.MountVolume = F.Length > 7 && F[7].Length > 0 ? Uri.UnescapeDataString(F[7]) : null;
                    }
                    else if (F[0] == "A")
                    {
                        FileAttribute Attr = new FileAttribute(uint.Parse(F[2]), Uri.UnescapeDataString(F[3]), ulong.Parse(F[4]));
                        Attr.Runs = ParseRuns(F[5]);
                        Entry.Attrs[VolumeEntry.Key(Attr.Type, Attr.Name)] = Attr;
                        foreach (ClusterRun Run in Attr.Runs)
                            SetBits(m_Stored, Run.Lcn, Run.Count, true);
                    }
                    else if (F[0] == "X")
                        Entry.Attrs.Remove(VolumeEntry.Key(uint.Parse(F[2]), Uri.UnescapeDataString(F[3])));
                    else
                        Records[Record] = null;
                }
            }
            foreach (VolumeEntry Entry in Records.Where(e => e != null))
            {
                if (Entry.Record != 0)
                    m_ByInode[Entry.Inode] = Entry;
                foreach (FileAttribute Attr in Entry.Attrs.Values)
                    Attr.Runs.ForEach(r => SetBits(m_Bitmap, r.Lcn, r.Count, true));
            }
            int Live = Records.Count(e => e != null);
            bool Compact = Lines > 64 + 4 * Live;
            m_Journal = new StreamWriter(new FileStream(Compact ? JournalName + ".new" : JournalName, Compact ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.Read), new UTF8Encoding(false));
            if (Compact)
            {
                WriteLine("S\t" + Runs(StoredRuns()));
                foreach (KeyValuePair<string, uint> Id in m_SecurityIds)
                    WriteLine("C\t" + Id.Value + "\t" + Id.Key);
                foreach (VolumeEntry Entry in Records.Where(e => e != null))
                {
                    Journal("R", Entry);
                    foreach (FileAttribute Attr in Entry.Attrs.Values)
                        Journal("A", Entry, Attr);
                }
                m_Journal.Dispose();
                File.Copy(JournalName + ".new", JournalName, true);
                File.Delete(JournalName + ".new");
                m_Journal = new StreamWriter(new FileStream(JournalName, FileMode.Append, FileAccess.Write, FileShare.Read), new UTF8Encoding(false));
            }
        }
        #endregion
    }
}
