/*
 * Decides whether a licence level enables a feature by mapping both to a ranked edition. EditionOf
 * gives the edition a level grants, FirstEditionWith gives the lowest edition that has the
 * feature, and Supported compares the two. The comparison works because the Edition members are
 * declared in rising rank and enum comparison uses their numbers.
 */
namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// Which licence levels enable which features. The editions rank Basic (Free) below Pro (the
    /// defragmenting edition) below Premium below Ultimate; a trial counts as the edition it
    /// demonstrates, an expired trial as Basic (Free), and no licence enables nothing.
    /// </summary>
    internal static class AppFeatureLevels
    {
        /// <summary>
        /// Declared in rank order, None 0 through Ultimate 4, so that &gt;= compares editions.
        /// Reordering these members would change every answer Supported gives.
        /// </summary>
        private enum Edition
        {
            None = 0,
            Free,
            Pro,
            Premium,
            Ultimate
        }

        /// <summary>
        /// Expired demos and trials drop to Free rather than None, so they keep the Free features.
        /// Any level not named here reaches the default, maps to None and enables nothing.
        /// </summary>
        private static Edition EditionOf(AppLicenseLevel Level)
        {
            switch (Level)
            {
                case AppLicenseLevel.FreeEdition:
                case AppLicenseLevel.DemoFree:
                case AppLicenseLevel.Demo_Expired:
                case AppLicenseLevel.TrialNoneExpired:
                case AppLicenseLevel.TrialProExpired:
                case AppLicenseLevel.TrialPremiumExpired:
                case AppLicenseLevel.TrialUltimateExpired:
                    return Edition.Free;
                case AppLicenseLevel.ProEdition:
                case AppLicenseLevel.DemoPro:
                    return Edition.Pro;
                case AppLicenseLevel.PremiumEdition:
                case AppLicenseLevel.DemoPremium:
                    return Edition.Premium;
                case AppLicenseLevel.UltimateEdition:
                case AppLicenseLevel.DemoUltimate:
                    return Edition.Ultimate;
                default:
                    return Edition.None;
            }
        }

        /// <summary>The lowest edition that has the feature.</summary>
        private static Edition FirstEditionWith(AppFeature Feature)
        {
            // Only the features named in these cases get a lower edition. Every other AppFeature
            // value, including a number outside the declared members, reaches the default and
            // needs Ultimate.
            switch (Feature)
            {
                // Volumes, the cluster map, fragment and size display
                case AppFeature.DiskSpaceVolumes:
                case AppFeature.VolumeInfoCollapsePanel:
                case AppFeature.VolumeMap:
                case AppFeature.ClusterCount:
                case AppFeature.SelectColumns:
                case AppFeature.ClusterLayoutDisplay:
                case AppFeature.ClusterLocateWidensCanvas:
                case AppFeature.ClusterLocateHighlights:
                case AppFeature.LocateSelectedItemClusters:
                case AppFeature.LocateHighlightedItemClusters:
                case AppFeature.AppFeatureItemDetailDataLayout:
                case AppFeature.ClusterFragmentIndex:
                case AppFeature.ClusterFragmentationIndex:
                case AppFeature.FileSizeOnDisk:
                case AppFeature.FileAndDirectorySizes:
                case AppFeature.AppFeatureItemDetailSizeRatioHighlight:
                case AppFeature.GetAllFileHardLinks:
                    return Edition.Free;
                // Defragmenting, fragment search, folder use, hex display, clearing a cluster
                case AppFeature.DefragFile:
                case AppFeature.FragmentSearch:
                case AppFeature.ListSubFolderFiles:
                case AppFeature.ShowVisualMapUseChart:
                case AppFeature.ClusterIndexByteHighlighting:
                case AppFeature.Info_HexDisplay:
                case AppFeature.ClearFreeCluster:
                    return Edition.Pro;
                // Links, streams, object ids, size searches, clearing all free space
                case AppFeature.AdvancedSizeFilter:
                case AppFeature.LinkAndStreams:
                case AppFeature.CreateHardLinks:
                case AppFeature.DeleteHardLinks:
                case AppFeature.CreateReparse:
                case AppFeature.RemoveReparse:
                case AppFeature.AddDataStream:
                case AppFeature.ExtractDataStream:
                case AppFeature.DELETE_FILE_STREAMS:
                case AppFeature.CREATE_OBJECT_ID:
                case AppFeature.ClearFreeAll:
                    return Edition.Premium;
                // Security and quotas
                default:
                    return Edition.Ultimate;
            }
        }

        /// <summary>
        /// Example: ProEdition with ClearFreeAll compares Pro (2) against Premium (3), so the
        /// result is false. DemoUltimate with QuotaSupport compares Ultimate (4) against the
        /// default Ultimate (4), so the result is true.
        /// </summary>
        internal static bool Supported(AppLicenseLevel EffectiveLevel, AppFeature Feature)
        {
            Edition Have = EditionOf(EffectiveLevel);
            // A level that maps to None is refused whatever the feature. Otherwise the level's
            // edition must rank at or above the feature's first edition.
            return Have != Edition.None && Have >= FirstEditionWith(Feature);
        }
    }
}
