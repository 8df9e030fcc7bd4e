namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// Kinds of link that can be made for an item: a file hard link, a file symbolic link (new,
    /// or to this file), a folder junction (new, to this folder, or this empty folder to another),
    /// a volume mount point, a folder hard link.
    /// </summary>
    public enum LinkType
    {
        None = 0,
        FileHard,
        FileSoft,
        FileSoftTo,
        FolderSoft,
        FolderSoftTo,
        FolderSoftFrom,
        FolderMount,
        HardLinkFolder
    }
}
