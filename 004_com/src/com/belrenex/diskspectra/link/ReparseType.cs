namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// Reparse kind of an item, by its reparse tag: a volume mount point, a symbolic link (a
    /// junction for a folder), or another reparse point.
    /// </summary>
    public enum ReparseType : uint
    {
        NoReparse = 0,
        ReparsePoint = 1,
        MountPoint = 0xA0000003,
        SymbolicLink = 0xA000000C
    }
}
