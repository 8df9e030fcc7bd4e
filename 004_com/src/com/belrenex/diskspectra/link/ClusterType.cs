namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// Kind of use of a run of clusters. The values run from 0 with no gaps: the cluster map uses
    /// each value as a pixel index.
    /// </summary>
    public enum ClusterType
    {
        Type_Unknown = 0,
        Free,
        Used,
        Unmovable,
        System,
        FolderData,
        FileData,
        FileObjectDetail
    }
}
