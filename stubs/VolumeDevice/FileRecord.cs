// Stand-in for the Windows volume device: the data its calls hand back, shaped like the Windows
// structures they replace (NTFS_VOLUME_DATA_BUFFER, the retrieval pointers and attributes of an
// NTFS file record, REPARSE_DATA_BUFFER, the owner and security id of a file).
using System.Collections.Generic;

namespace WindowsVolume
{
    /// <summary>Count clusters from the file's cluster Vcn, at the volume's cluster Lcn.</summary>
    public class ClusterRun
    {
        public long Vcn;
        public long Lcn;
        public long Count;

        public ClusterRun(long Vcn, long Lcn, long Count)
        {
            this.Vcn = Vcn;
            this.Lcn = Lcn;
            this.Count = Count;
        }
    }

    /// <summary>One attribute of a file record: its NTFS type code, name, length and runs (none when resident).</summary>
    public class FileAttribute
    {
        public const uint StandardInformation = 0x10, FileName = 0x30, Data = 0x80, IndexRoot = 0x90, IndexAllocation = 0xA0, ReparsePoint = 0xC0;

        public uint Type;
        public string Name;
        public ulong Size;
        public List<ClusterRun> Runs = new List<ClusterRun>();

        public FileAttribute(uint Type, string Name, ulong Size)
        {
            this.Type = Type;
            this.Name = Name;
            this.Size = Size;
        }

        public long ClusterCount
        {
            get
            {
                long Count = 0;
                foreach (ClusterRun Run in Runs)
                    Count += Run.Count;
                return Count;
            }
        }
    }

    /// <summary>An NTFS file record (FSCTL_GET_NTFS_FILE_RECORD): record 0 is the $MFT itself.</summary>
    public class FileRecord
    {
        public ulong RecordNumber;
        public bool InUse;
        public bool IsDirectory;
        public bool IsSystem;
        /// <summary>The name the record was last opened by.</summary>
        public string Path;
        public ushort LinkCount;
        /// <summary>The quota owner id and security id of $STANDARD_INFORMATION.</summary>
        public uint OwnerId;
        public uint SecurityId;
        public System.Guid ObjectId;
        public List<FileAttribute> Attributes = new List<FileAttribute>();
    }

    /// <summary>FSCTL_GET_NTFS_VOLUME_DATA.</summary>
    public class NtfsVolumeData
    {
        public uint BytesPerSector;
        public uint BytesPerCluster;
        public uint BytesPerFileRecordSegment;
        public uint BytesPerIndexRecord;
        public ulong NumberSectors;
        public ulong TotalClusters;
        public ulong FreeClusters;
        /// <summary>Records the $MFT holds.</summary>
        public ulong RecordCount;
    }

    /// <summary>The owner and security descriptor id of a file (GetSecurityInfo); Mode holds the POSIX permission bits.</summary>
    public class SecurityInfo
    {
        public string OwnerName;
        public long OwnerId;
        public long GroupId;
        public uint Mode;
        public uint SecurityId;
    }

    /// <summary>FSCTL_GET_REPARSE_POINT: the tag (IO_REPARSE_TAG_SYMLINK, IO_REPARSE_TAG_MOUNT_POINT) and the names.</summary>
    public class ReparsePoint
    {
        public const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003, IO_REPARSE_TAG_SYMLINK = 0xA000000C;

        public uint Tag;
        public string PrintName;
        public string SubstituteName;
    }
}
