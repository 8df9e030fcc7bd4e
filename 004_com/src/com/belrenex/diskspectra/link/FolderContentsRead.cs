using System;
using System.Collections.Generic;
using System.IO;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// One paged read of a folder (FileVolumeLinkInfo.GetFolderContentsObjs): the base folder
    /// first when asked for, then each folder's items in name order, then its sub-folders in turn
    /// when asked for. It remembers where it stopped, so the next page carries on from there.
    /// </summary>
    internal class FolderContentsRead
    {
        private readonly string m_BaseFolder;
        private readonly bool m_IncludeSubDirs;
        private readonly uint m_MinFilterValue;
        private readonly FragmentSearchSubMode m_FilterMode;
        private readonly uint m_MinClusterUse;
        private bool m_BaseFolderDue;
        private Queue<string> m_Folders = new Queue<string>();
        private string m_CurrentFolder;
        private string[] m_Items = new string[0];
        private int m_NextItem;

        internal FolderContentsRead(string BaseFolder, bool IncludeBaseFolder, bool ComputeFolderDirEntriesSize, bool IncludeSubDirs,
            uint MinFilterValue, FragmentSearchSubMode FilterMode, uint MinClusterUse)
        {
            m_BaseFolder = BaseFolder;
            m_BaseFolderDue = IncludeBaseFolder;
            this.ComputeFolderDirEntriesSize = ComputeFolderDirEntriesSize;
            m_IncludeSubDirs = IncludeSubDirs;
            m_MinFilterValue = MinFilterValue;
            m_FilterMode = FilterMode;
            m_MinClusterUse = MinClusterUse;
        }

        internal bool ComputeFolderDirEntriesSize { get; private set; }

        /// <summary>True while the items come from the base folder itself.</summary>
        internal bool ReadingBaseFolder { get { return m_CurrentFolder == null || m_CurrentFolder == m_BaseFolder; } }

        /// <summary>
        /// The next item to look at, or null when the read is done. The base folder must be
        /// readable; a sub-folder that can not be read is skipped. IsSubFolder tells whether a
        /// folder may be walked into (not for links and mount points).
        /// </summary>
        internal string NextItem(Func<string, bool> IsSubFolder)
        {
            if (m_BaseFolderDue)
            {
                m_BaseFolderDue = false;
                return m_BaseFolder;
            }
            while (m_NextItem >= m_Items.Length)
            {
                string Folder;
                if (m_CurrentFolder == null)
                    Folder = m_BaseFolder;
                else if (m_Folders.Count > 0)
                    Folder = m_Folders.Dequeue();
                else
                    return null;
                m_CurrentFolder = Folder;
                m_NextItem = 0;
                try
                {
                    m_Items = Directory.GetFileSystemEntries(Folder);
                }
                catch (Exception) when (Folder != m_BaseFolder)
                {
                    m_Items = new string[0];
                }
                Array.Sort(m_Items, StringComparer.Ordinal);
                if (m_IncludeSubDirs)
                {
                    foreach (string Item in m_Items)
                    {
                        if (IsSubFolder(Item))
                            m_Folders.Enqueue(Item);
                    }
                }
            }
            return m_Items[m_NextItem++];
        }

        /// <summary>
        /// Whether an item passes the filter. The threshold is in tenths for the fragment index and
        /// the ratios: a fragment index at or above it (fragmented items only); a size or quota
        /// ratio above it (with at least the minimum clusters in use), or below it but not zero;
        /// at least that many named data streams, or hard links besides the first name.
        /// </summary>
        internal bool Matches(FileObjDetail Detail)
        {
            double Threshold = m_MinFilterValue;
            switch (m_FilterMode)
            {
                case FragmentSearchSubMode.FragmentIndex:
                    return Detail.IsFragmented && Detail.FragmentIndex >= m_MinFilterValue;
                case FragmentSearchSubMode.MinSizeRatio:
                    return Detail.SizeRatio * 10 > Threshold && Detail.GetClusterCount(true, true, false) >= m_MinClusterUse;
                case FragmentSearchSubMode.MaxSizeRatio:
                    return Detail.SizeRatio != 0 && Detail.SizeRatio * 10 < Threshold;
                case FragmentSearchSubMode.MinQuotaRatio:
                    return Detail.QuotaRatio * 10 > Threshold && Detail.GetClusterCount(true, true, false) >= m_MinClusterUse;
                case FragmentSearchSubMode.MaxQuotaRatio:
                    return Detail.QuotaRatio != 0 && Detail.QuotaRatio * 10 < Threshold;
                case FragmentSearchSubMode.HasDataStreams:
                    return Detail.DataExtentsList.FindAll(x => x.AttrName.Length > 0).Count >= m_MinFilterValue;
                case FragmentSearchSubMode.HasHardLinks:
                    return Detail.LinkCount - 1 >= m_MinFilterValue;
                default:
                    return true;
            }
        }
    }
}
