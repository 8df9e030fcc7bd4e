/*
 * Holds the main window's state fields and a set of static helpers that compare file names and
 * turn a run of disk clusters into numbers for the cluster map and the item detail views. Each
 * cluster helper takes a starting cluster and a count and treats the last cluster as start plus
 * count minus one. It then either lists every cluster number in that inclusive run, or lists the
 * indexes of the fixed-size groups the run touches, found by integer division. The helpers read
 * only their arguments and never touch the instance fields.
 */
using System;
using System.IO;
using System.Web;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Markup;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading;
using System.Security.Principal;
using System.ServiceModel;

using com.belrenex;
using com.belrenex.diskspectra.data;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra {
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window {
        private int m_ShutdownTries;
        private DispatcherTimer m_ShutdownTimer;
        private WorkAreaMode m_WorkMode;
        private FragmentSearchSubMode m_IndexSearchMode;
        private bool m_DefragPaneDisplayed;
        private bool m_SelectedItemRefreshing;
        private bool m_SelectedDirRefreshing;
        private DiskFolder m_ReselectFolder;
        private Thread m_VolumeInfoLoadThread;
        private List<DispDriveInfo> m_DriveVolumes;
        private FileVolumeData m_PendingActiveVolumeData;
        private bool m_NewVolumeList;
        private bool m_VolumeScanRunning;
        private bool m_VolumeScanActive;
        private bool m_FolderExpandersActive;
        private bool m_VolumeDataProcessorActive;
        private ItemListTreeView m_ActiveVolumeTreeView;
        private long m_ActiveVolumeTreeViewRefreshCursorID;
        private BackgroundWorker m_VolumeDataLoadWorker;
        private long m_VolumeDataLoadWorkerCursorID;
        private ProgressNotify m_ProgressNotify;
        private int m_FileRecordsPerCluster;
        private ulong m_ClusterMapClustersPerGroup;
        private long m_TotalScannedClusters;
        private uint m_ClusterMapGroups;
        private ulong m_LastGroupClusterCount;
        private DispatcherTimer m_MapUpdateTimer;
        private List<Dictionary<com.belrenex.diskspectra.link.ClusterType, ulong>> m_ClusterGroupCounts;
        private Dictionary<com.belrenex.diskspectra.link.ClusterType, ulong> m_ClusterDistribution;
        private Dictionary<int, Dictionary<com.belrenex.diskspectra.link.ClusterType, int>> m_ClusterMapDrawLengths;
        private bool m_UpdateClusterMapImage;
        private ClusterMapDetailWindow m_MapDetailWindow;
        private ClusterUseChartWindow m_MapChartWindow;
        private DispatcherTimer m_ClusterUseDisplayTimer;
        private Canvas m_ClusterUseMapCanvas;
        private MouseEventArgs m_ClusterUseMapMouseEvents;
        private HashSet<int> m_PendingSelectedItemClusterValues;
        private DiskFolder m_SelectedFolder;
        private FileSystemWatcher m_SelectedFolderWatcher;
        private int m_LayoutCanvasWidth;
        private FileSystemInfo m_SelectedItem;
        private bool m_SelectItemLayoutError;
        private BackgroundWorker m_SelectedItemDetailCollector;
        private BackgroundWorker m_DefragItemWorker;
        private DefragItemInfo m_DefragInfo;
        private DispatcherTimer m_UpdateSelectedTimesTimer;
        private ReloadCurrentItemAction m_CurrentReloadItemAction;
        private Dictionary<com.belrenex.diskspectra.data.FileAttributeInfo, ClusterLayoutCanvasInfo> m_ClusterLayoutDisplayInfo;
        private Exception m_ClusterLayoutSetupError;
        private com.belrenex.diskspectra.data.FileAttrContents m_FileAttrInfo;
        private bool m_FreeSpaceClearAllOperation;
        private BackgroundWorker m_FreeSpaceFindWorker;
        private BackgroundWorker m_FreeSpaceClearWorker;
        private DisplayDataWidthMode m_FreeSpaceDisplayWidthMode;
        private bool m_UpdatingFreeSpaceDisplay;


        #region FileNameSort
        /// <summary>
        /// Orders two names case-insensitively under the invariant culture, returning a negative,
        /// zero or positive value as String.Compare does, so it fits a Comparison&lt;string&gt; for
        /// List.Sort; for example "readme.TXT" and "README.txt" compare equal.
        /// </summary>
        private static int FileNameSort(string F1, string F2) {
            return String.Compare(F1, F2, StringComparison.InvariantCultureIgnoreCase);
        }
        #endregion // FileNameSort


        #region Cluster Map Set Support
        /// <summary>
        /// Returns the set of cluster map group indexes that the range touches: the last cluster is
        /// LCN plus count minus one, and both ends are divided by the group size with integer
        /// division. Example: LCN 10, 25 clusters and 8 per group give last cluster 34, so groups 1
        /// through 4. UseClustersPerGroup must be nonzero, since dividing by zero throws.
        /// </summary>
        private static HashSet<int> GetClusterRangeGroups(ClusterRange RangeInfo,  ulong UseClustersPerGroup) {
            HashSet<int> Groups = new HashSet<int>();

            UInt64 RangeStart = RangeInfo.LCN;
            UInt64 RangeEnd = (RangeInfo.LCN + RangeInfo.ClusterCount) - (UInt64)1;

            UInt64 StartGroup = (RangeStart / UseClustersPerGroup);
            UInt64 EndGroup =  (RangeEnd / UseClustersPerGroup);
            
            
            // The loop includes EndGroup, so a range that starts and ends inside one group still
            // yields that single group.
            for(UInt64 GroupIndex = StartGroup; GroupIndex <= EndGroup; GroupIndex++) {
                Groups.Add((int)GroupIndex);
            }

            return Groups;
        }

        /// <summary>
        /// Lists every cluster number of the extent, one entry per cluster, so the list holds
        /// ClusterCount values. A negative VolumeLCN yields an empty list without looking at the
        /// count.
        /// </summary>
        private static List<int> GetClusterExtentClusters(ClusterExtentInfo ExtentInfo) {
            List<int> Clusters = new List<int>();

            if(ExtentInfo.VolumeLCN >= 0) {
                UInt64 RangeStart = (UInt64)ExtentInfo.VolumeLCN;
                UInt64 RangeEnd = ((UInt64)RangeStart + (UInt64)ExtentInfo.ClusterCount - (UInt64)1);

                for(UInt64 Cluster = RangeStart; Cluster <= RangeEnd; Cluster++) {
                    Clusters.Add((int)Cluster);
                }
            }

            return Clusters;
        }

        /// <summary>
        /// Uses the same group arithmetic as GetClusterRangeGroups, but for an extent and returning
        /// a list. The indexes come out ascending with no repeats, since they run consecutively
        /// from the start group to the end group. A negative VolumeLCN yields an empty list.
        /// </summary>
        private static List<int> GetClusterExtentGroups(ClusterExtentInfo ExtentInfo, ulong UseClustersPerGroup) {
            List<int> Groups = new List<int>();

            if(ExtentInfo.VolumeLCN >= 0) {
                UInt64 RangeStart = (UInt64)ExtentInfo.VolumeLCN;
                UInt64 RangeEnd = ((UInt64)RangeStart + (UInt64)ExtentInfo.ClusterCount - (UInt64)1);

                UInt64 StartGroup = (RangeStart / UseClustersPerGroup);
                UInt64 EndGroup =  (RangeEnd / UseClustersPerGroup);
            
            
                for(UInt64 GroupIndex = StartGroup; GroupIndex <= EndGroup; GroupIndex++) {
                    Groups.Add((int)GroupIndex);
                }
            }

            return Groups;
        }
        #endregion // Cluster Map Set Support


        #region File Resource Detail Support
        /// <summary>
        /// Lists each cluster number of a detail extent using signed arithmetic; despite the Groups
        /// name, the entries are single cluster numbers, not group indexes. When Valid is false the
        /// list is empty. Example: VolumeLCN 100 and ClusterCount 3 give 100, 101, 102.
        /// </summary>
        private static List<int> GetExtentDetailClusterNumbers(FileObjDetailExtentInfo DetailInfo) {
            List<int> Groups = new List<int>();

            if(DetailInfo.Valid == true) {
                Int64 RangeStart = DetailInfo.VolumeLCN;
                Int64 RangeEnd = (RangeStart + DetailInfo.ClusterCount - 1L);

                for(Int64 Cluster = RangeStart; Cluster <= RangeEnd; Cluster++) {
                    Groups.Add((int)Cluster);
                }
            }

            return Groups;
        }

        /// <summary>
        /// Returns the ascending group indexes covered by a valid detail extent, dividing signed
        /// cluster numbers by the group size cast to Int64. Example: VolumeLCN 100, 50 clusters and
        /// 64 per group give last cluster 149, so groups 1 and 2. An invalid extent gives an empty
        /// list, and a zero group size throws on division.
        /// </summary>
        private static List<int> GetExtentDetailClusterGroups(FileObjDetailExtentInfo DetailInfo, ulong UseClustersPerGroup) {
            List<int> Groups = new List<int>();

            if(DetailInfo.Valid == true) {
                Int64 RangeStart = DetailInfo.VolumeLCN;
                Int64 RangeEnd = (RangeStart + DetailInfo.ClusterCount - 1L);

                Int64 StartGroup = (RangeStart / (Int64)UseClustersPerGroup);
                Int64 EndGroup =  (RangeEnd / (Int64)UseClustersPerGroup);
            
            
                for(Int64 GroupIndex = StartGroup; GroupIndex <= EndGroup; GroupIndex++) {
                    Groups.Add((int)GroupIndex);
                }
            }

            return Groups;
        }
        #endregion
    }
}
