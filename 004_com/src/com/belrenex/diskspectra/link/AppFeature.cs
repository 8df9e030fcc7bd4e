/*
 * Lists the features a licence may enable as consecutive values from 0, grouped by area.
 * AppFeatureLevels places each feature in an edition, and a member it does not name needs
 * Ultimate.
 */
namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// Features that a licence level may enable; FileSLink.AppFeatureSupported tells which are
    /// enabled.
    /// </summary>
    public enum AppFeature
    {
        // Volume and folder display
        DiskSpaceVolumes = 0,
        /// <summary>
        /// Values follow declaration order from DiskSpaceVolumes = 0, so this one is 1, and
        /// inserting a member shifts every later value.
        /// </summary>
        VolumeInfoCollapsePanel,
        VolumeMap,
        ClusterCount,
        SelectColumns,
        ListSubFolderFiles,
        ShowVisualMapUseChart,
        ClusterLayoutDisplay,
        ClusterLocateWidensCanvas,
        ClusterLocateHighlights,
        ClusterIndexByteHighlighting,
        LocateSelectedItemClusters,
        LocateHighlightedItemClusters,
        AppFeatureItemDetailDataLayout,
        Info_HexDisplay,
        // Fragments and sizes
        ClusterFragmentIndex,
        ClusterFragmentationIndex,
        FileSizeOnDisk,
        FileAndDirectorySizes,
        AppFeatureItemDetailSizeRatioHighlight,
        FragmentSearch,
        AdvancedSizeFilter,
        DefragFile,
        // Links, streams and object ids
        GetAllFileHardLinks,
        LinkAndStreams,
        CreateHardLinks,
        DeleteHardLinks,
        CreateReparse,
        RemoveReparse,
        AddDataStream,
        ExtractDataStream,
        DELETE_FILE_STREAMS,
        CREATE_OBJECT_ID,
        // Security
        SecurityAcl,
        FileIntegrity,
        // Quotas
        QuotaSupport,
        QuotaUsageInfo,
        QuotaOwnerNotes,
        AppFeatureItemDetailSizeQuotaRatio,
        VolumeQuotaAnalysis,
        QuotaOnDisk,
        FeatureQuotaRatios,
        FeatureQuotaCharges,
        // Free space
        ClearFreeCluster,
        ClearFreeAll
    }
}
