using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// Works out the space the folders of a volume use, for ProcessVolumeSizeProcessItem; made
    /// by FileVolumeLinkInfo.GetSpaceProcessor. A file with several names (hard links) is counted
    /// under one of them only, wherever the size type says it is counted once; the processor
    /// remembers that name for the whole run.
    /// </summary>
    public class VolumeSpaceProcessor : IPreDisposable, IDisposable
    {
        private static long s_LastID;
        private FileVolumeLinkInfo m_Volume;
        private readonly bool m_ForQuotaUser;
        private volatile bool m_IsActive = true;
        private int m_Running;
        private Dictionary<ulong, string> m_CountedNames = new Dictionary<ulong, string>();

        internal VolumeSpaceProcessor(FileVolumeLinkInfo Volume, bool ForQuotaUser)
        {
            m_Volume = Volume;
            m_ForQuotaUser = ForQuotaUser;
        }

        /// <summary>A new processing id, larger than every one before it.</summary>
        public static ulong NextID
        {
            get { return (ulong)Interlocked.Increment(ref s_LastID); }
        }

        /// <summary>While false, sizing stops and reports that it is not finished.</summary>
        public bool IsActive
        {
            get { return m_IsActive; }
            set { m_IsActive = value; }
        }

        /// <summary>
        /// Sizes a folder: its own entries, the items in it and, when asked, its sub-folders (not
        /// through links or mount points). Per size type: VolumeUse counts the bytes in use;
        /// FileUse the file sizes under every name, FileUseWithoutSharedLink under one name only;
        /// SizeUseWithVolume(WithoutSharedLink) the same with the bytes in use as the alternative
        /// size; QuotaUse(WithVolumeUse) the quota charge of what the quota user owns. False when
        /// the processor stopped first.
        /// </summary>
        internal bool SizeFolder(DirectoryInfo Folder, bool WithSubFolders, QuotaUserInfo QuotaUser, SizeUseProcessType ProcessType, out ulong Usage, out ulong? AltUsage)
        {
            Usage = 0;
            AltUsage = null;
            ulong Alt = 0;
            Interlocked.Increment(ref m_Running);
            try
            {
                FileVolumeLinkInfo Volume = m_Volume;
                Stack<string> Folders = new Stack<string>();
                Folders.Push(Folder.FullName);
                bool First = true;
                while (Folders.Count > 0)
                {
                    string Name = Folders.Pop();
                    List<string> Items = new List<string> { Name };
                    try
                    {
                        // A folder link or mount point counts as itself; what it leads to is not listed.
                        if (WindowsVolume.VolumeDevice.GetReparsePoint(Name) == null)
                            Items.AddRange(Directory.GetFileSystemEntries(Name));
                    }
                    catch (Exception) when (!First) { }
                    First = false;
                    foreach (string Item in Items)
                    {
                        if (!m_IsActive || Volume == null)
                            return false;
                        FileObjDetail Detail;
                        try
                        {
                            Detail = Volume.GetFSDetailObj(Item, false);
                        }
                        catch (IOException)
                        {
                            continue;
                        }
                        if (Item != Name && Detail.IsDirectory)
                        {
                            if (WithSubFolders && Detail.ParseType == ReparseType.NoReparse)
                                Folders.Push(Item);
                            continue;
                        }
                        Add(Detail, QuotaUser, ProcessType, ref Usage, ref Alt);
                    }
                }
                if (ProcessType == SizeUseProcessType.SizeUseWithVolume || ProcessType == SizeUseProcessType.SizeUseWithVolumeWithoutSharedLink
                    || ProcessType == SizeUseProcessType.QuotaUseWithVolumeUse)
                    AltUsage = Alt;
                return true;
            }
            finally
            {
                Interlocked.Decrement(ref m_Running);
            }
        }

        private void Add(FileObjDetail Detail, QuotaUserInfo QuotaUser, SizeUseProcessType ProcessType, ref ulong Usage, ref ulong Alt)
        {
            bool Once;
            lock (m_CountedNames)
            {
                string CountedName;
                if (!m_CountedNames.TryGetValue(Detail.RecordNumber, out CountedName))
                    m_CountedNames.Add(Detail.RecordNumber, CountedName = Detail.FullName);
                Once = CountedName == Detail.FullName;
            }
            bool Owned = !m_ForQuotaUser || (QuotaUser != null && QuotaUser.QuotaID == Detail.QuotaID);
            switch (ProcessType)
            {
                case SizeUseProcessType.FileUse:
                    Usage += Detail.FileSize;
                    break;
                case SizeUseProcessType.SizeUseWithVolume:
                    Usage += Detail.FileSize;
                    Alt += Once ? Detail.VolumeUsed : 0;
                    break;
                case SizeUseProcessType.FileUseWithoutSharedLink:
                    Usage += Once ? Detail.FileSize : 0;
                    break;
                case SizeUseProcessType.SizeUseWithVolumeWithoutSharedLink:
                    Usage += Once ? Detail.FileSize : 0;
                    Alt += Once ? Detail.VolumeUsed : 0;
                    break;
                case SizeUseProcessType.QuotaUse:
                    Usage += Once && Owned ? Detail.QuotaCharge : 0;
                    break;
                case SizeUseProcessType.QuotaUseWithVolumeUse:
                    Usage += Once && Owned ? Detail.QuotaCharge : 0;
                    Alt += Once && Owned ? Detail.VolumeUsed : 0;
                    break;
                default:
                    Usage += Once ? Detail.VolumeUsed : 0;
                    break;
            }
        }

        public void PreDispose()
        {
            m_IsActive = false;
        }

        /// <summary>True once no folder is being sized.</summary>
        public bool CanDispose
        {
            get { return Thread.VolatileRead(ref m_Running) == 0; }
        }

        public void Dispose()
        {
            m_IsActive = false;
            m_Volume = null;
        }
    }
}
