namespace com.belrenex.dscmd
{
    /// <summary>
    /// defines type of processor option takes
    /// </summary>
    enum ProcCmdType
    {
        /// <summary>
        /// no option available
        /// </summary>
        None = 0, 
        /// <summary>
        /// reports stats
        /// </summary>
        FileDetail,
        /// <summary>
        /// defragment selected object or object paths
        /// </summary>
        DefragFile,
        /// <summary>
        /// clear object clusters
        /// </summary>
        ClearSector,
        /// <summary>
        /// clear all free space
        /// </summary>
        ClearAllSectors,
        /// <summary>
        /// searches for fragmented objects
        /// </summary>
        FindFragments,
        /// <summary>
        /// find max min file size range in drive or folder
        /// </summary>
        FindSizeRatio,
        /// <summary>
        /// find max min quota size range usage in drive or folder
        /// </summary>
        FindQuotaRatio,
        /// <summary>
        /// file has multiple file paths (maybe)
        /// </summary>
        FindHardLinks,
        /// <summary>
        /// find files with streams beyond 'Zone.Identifier' (maybe other)
        /// </summary>
        FindStreams
    }
}
