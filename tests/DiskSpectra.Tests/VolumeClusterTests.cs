/*
 * Exercises the volume link's cluster-level work: defragmenting with and without a stop from the
 * progress handler, searching free space for text left by deleted files, clearing free space,
 * reading the cluster map in the background, and totalling folder sizes under three size types.
 * Helpers read a file's clusters straight from the device, run a free-space search with the flags
 * each test needs, write a file with text at a known offset, and delete files with a refresh so
 * the volume sees the freed clusters. Each test checks the link's results against the bytes the
 * device actually holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using com.belrenex.diskspectra.link;
using WindowsVolume;
using Xunit;

namespace DiskSpectra.Tests
{
    /// <summary>Cluster map, defragmenting, free space and size processing through the link.</summary>
    public class VolumeClusterTests : VolumeTestBase
    {
        /// <summary>The bytes of a file's clusters as the volume holds them, in file order.</summary>
        private static byte[] ClusterBytes(FileObjDetail Detail)
        {
            // Ordering by FileVCN puts the extents in file order, whatever order the list holds
            // them in. Whole clusters are read, so the result ends with the unused tail of the
            // last cluster.
            using (VolumeDevice Device = VolumeDevice.CreateFile("/"))
                return Detail.DataExtentsList[0].ExtentList.OrderBy(r => r.FileVCN).SelectMany(r => Device.ReadClusters(r.VolumeLCN, r.ClusterCount)).ToArray();
        }

        [Fact]
        public void AFileWithTwoFragmentsIsDefragmentedToOneWithItsBytesUnchanged()
        {
            using (FileVolumeLinkInfo Volume = OpenVolume())
            {
                string Name = MakeFragmentedFile(Volume);
                byte[] Before = ClusterBytes(Volume.GetFSDetailObj(Name, false));
                // The same handle is used for all three defrag calls.
                DefragItemHandle Item = new DefragItemHandle(new FileInfo(Name));

                // A handler that returns false asks the defrag to stop, so the first call ends
                // stopped with the file still in two fragments.
                FileVolumeLinkInfo.DefragItemUpdateEventFunc Stop = (object s, DefragResults r, uint t, ref uint n) => false;
                Volume.DefragItemUpdate += Stop;
                DefragResults Stopped = Volume.DefragmentItem(Item, 3000, DefragOptionFlags.None);
                Assert.True(Stopped.WasStopped);
                Assert.Equal(2u, Stopped.NewFragmentCount);
                Volume.DefragItemUpdate -= Stop;

                DefragResults Result = Volume.DefragmentItem(Item, 3000, DefragOptionFlags.None);
                Assert.Equal(DefragResults.ResultType.Complete, Result.Results);
                Assert.False(Result.HasError || Result.WasStopped);
                Assert.Equal(2u, Result.OriginalFragmentCount);
                Assert.Equal(1u, Result.NewFragmentCount);
                FileObjDetail After = Volume.GetFSDetailObj(Name, false);
                Assert.Single(After.DataExtentsList[0].ExtentList);
                // The moved clusters hold the same bytes as before. The file's own bytes equal
                // them too, so its size is a whole number of clusters.
                Assert.Equal(Before, ClusterBytes(After));
                Assert.Equal(File.ReadAllBytes(Name), Before);
                // A third run on the file, now in one fragment, reports NotRequired.
                Assert.Equal(DefragResults.ResultType.NotRequired, Volume.DefragmentItem(Item, 3000, DefragOptionFlags.None).Results);
            }
        }

        private static ulong? Find(FileVolumeLinkInfo Volume, ulong? Start, ClusterSearchOptionFlags Options, string Text, out List<FreeSpaceMatch> Matches)
        {
            // With no Start given, Cluster begins at 0 and SEARCH_FROM_END is added to the
            // caller's flags.
            ulong Cluster = Start ?? 0;
            byte[] Data;
            if (!Start.HasValue)
                Options |= ClusterSearchOptionFlags.SEARCH_FROM_END;
            // A null Text searches in mode None with no pattern; otherwise the text is matched as
            // ASCII bytes. Cluster is passed by ref and is returned only when the call reports a
            // find.
            bool Found = Volume.FindFreeSpace(ref Cluster, Options, Text == null ? FreeSpaceSearchMode.None : FreeSpaceSearchMode.TextString,
                Text, Text == null ? null : Encoding.ASCII.GetBytes(Text), 0, 0, 1, out Data, out Matches);
            return Found ? Cluster : (ulong?)null;
        }

        /// <summary>A file holding Text at offset 100 that the volume has seen; its first cluster.</summary>
        private long SeenFileWith(FileVolumeLinkInfo Volume, string Name, string Text)
        {
            // WriteFile creates the file, then it is rewritten so that Text follows exactly 100
            // dots, the offset the match checks expect; reading its detail lets the volume see it
            // before it is deleted.
            string FullName = WriteFile(Name, 0);
            File.WriteAllText(FullName, new string('.', 100) + Text + new string('.', 5000));
            return Volume.GetFSDetailObj(FullName, false).DataExtentsList[0].ExtentList[0].VolumeLCN;
        }

        private void Delete(FileVolumeLinkInfo Volume, params string[] Names)
        {
            foreach (string Name in Names)
                File.Delete(Path.Combine(Data, Name));
            // The refresh makes the freed clusters count as free space for the searches and clears
            // that follow.
            Volume.RefreshSectorInformation();
        }

        [Fact]
        public void ADeletedFilesTextIsFoundInFreeSpaceClearedThenNotFound()
        {
            using (FileVolumeLinkInfo Volume = OpenVolume())
            {
                string Text = "secret-" + Guid.NewGuid().ToString("N");
                // Kept is 5000 bytes of 'k' spread over two clusters, the second only partly
                // filled, as the final check's 2 × ClusterSize − 5000 zero bytes show.
                FileObjDetail Kept = Volume.GetFSDetailObj(WriteFile("kept", 5000, 'k'), false);
                long Lcn = SeenFileWith(Volume, "gone", Text);
                Delete(Volume, "gone");
                List<FreeSpaceMatch> Matches;
                // Searching from the end finds the deleted file's first cluster, with one match at
                // offset 100 as long as Text.
                Assert.Equal((ulong)Lcn, Find(Volume, null, 0, Text, out Matches));
                Assert.Equal(new[] { 100u }, Matches.Select(m => m.MatchOffset));
                Assert.Equal((uint)Text.Length, Matches[0].MatchLength);

                // A cancel from the progress handler stops the clear before it writes anything.
                FileVolumeLinkInfo.ClusterClearUpdateEventFunc Cancel = (s, c) => false;
                Volume.ClusterClearUpdate += Cancel;
                // Start 0 with a count of −1 covers all free space, like the later call from Lcn +
                // 2. The text is still found afterwards because the handler cancelled the clear.
                Volume.ClearFreeSpace(0, -1, 1);
                Volume.ClusterClearUpdate -= Cancel;
                Assert.NotNull(Find(Volume, null, 0, Text, out Matches));

                // Clearing over Kept's two used clusters must not touch its data: the last check
                // still finds its 5000 bytes, followed by zeros to the end of the second cluster.
                Volume.ClearFreeSpace((ulong)Kept.DataExtentsList[0].ExtentList[0].VolumeLCN, 2, 0);
                // All the free space, from a cluster after the deleted file's on and round.
                Volume.ClearFreeSpace((ulong)Lcn + 2, -1, 0);
                Assert.Null(Find(Volume, null, 0, Text, out Matches));
                // A search with no text, starting from Lcn − 1, returns Lcn, so the cluster is
                // still free after being cleared.
                Assert.Equal((ulong)Lcn, Find(Volume, (ulong)Lcn - 1, ClusterSearchOptionFlags.SEARCH_FOR_MATCHES, null, out Matches));
                Assert.Equal(ClusterBytes(Kept), File.ReadAllBytes(Kept.FullName).Concat(new byte[2 * Volume.ClusterSize - 5000]));
            }
        }

        [Fact]
        public void SearchesRunFromTheEndAndWrapAndTheProgressHandlerCancels()
        {
            using (FileVolumeLinkInfo Volume = OpenVolume())
            {
                // The same text goes into two files with another file written between them. After
                // both are deleted, two free clusters hold the text: High is the one found from
                // the end.
                string Text = "twice-" + Guid.NewGuid().ToString("N");
                long Low = SeenFileWith(Volume, "low", Text);
                Volume.GetFSDetailObj(WriteFile("between", 100), false);
                long High = SeenFileWith(Volume, "high", Text);
                Delete(Volume, "low", "high");
                List<FreeSpaceMatch> Matches;
                // From the end the high copy comes first, and forward from the start the low one.
                // Starting at one copy, the search in either direction passes it and wraps round
                // to the other.
                Assert.Equal((ulong)High, Find(Volume, null, 0, Text, out Matches));
                Assert.Equal((ulong)Low, Find(Volume, null, ClusterSearchOptionFlags.CLUSTER_SEARCH_FORWARD, Text, out Matches));
                Assert.Equal((ulong)Low, Find(Volume, (ulong)High, ClusterSearchOptionFlags.CLUSTER_SEARCH_FORWARD, Text, out Matches));
                Assert.Equal((ulong)High, Find(Volume, (ulong)Low, 0, Text, out Matches));

                List<ulong> Checked = new List<ulong>();
                // The handler is called with a cluster number. Returning false the first time
                // stops the search after that single call, with nothing found.
                Volume.ClusterSearchUpdate += (s, c) => { Checked.Add(c); return false; };
                Assert.Null(Find(Volume, null, 0, Text, out Matches));
                Assert.Single(Checked);
            }
        }

        [Fact]
        public void TheClusterMapReadReportsEachClusterOnceByTheTypeOfWhatHoldsIt()
        {
            using (FileVolumeLinkInfo Volume = OpenVolume())
            {
                // 9000 bytes take three clusters, the count that the map must report for this
                // file's single run.
                FileObjDetail File1 = Volume.GetFSDetailObj(WriteFile("one", 9000), false);
                FileObjDetail Folder = Volume.GetFSDetailObj(Data, true);
                List<ClusterExtentInfo> Extents = new List<ClusterExtentInfo>();
                ManualResetEvent Ended = new ManualResetEvent(false);
                // Updates hand over lists of extents, collected here until MappingEnd sets the
                // wait handle this thread is waiting on.
                Volume.MappingUpdate += (s, Tick, List, Last, Max) => Extents.AddRange(List);
                Volume.MappingEnd += (s, Tick) => Ended.Set();
                // Setting IsActive true starts the map read. The test waits up to a minute for its
                // end, then stops it.
                Volume.IsActive = true;
                Assert.True(Ended.WaitOne(60000));
                Volume.IsActive = false;

                FileObjDetailExtentInfo Run = File1.DataExtentsList[0].ExtentList.Single();
                Assert.Contains(Extents, x => x.FileClusterType == ClusterType.FileData && x.VolumeLCN == Run.VolumeLCN && x.ClusterCount == 3);
                FileObjDetailExtentInfo Index = Folder.SystemExtentsList.Single(x => x.AttrType == NTFSAttrType.ATTR_TYPE_INDEX_ALLOCATION).ExtentList.Single();
                Assert.Contains(Extents, x => x.FileClusterType == ClusterType.FolderData && x.VolumeLCN == Index.VolumeLCN);
                Assert.Contains(Extents, x => x.FileClusterType == ClusterType.System && x.VolumeLCN == File1.FileRecordClusterExtentsList[0].VolumeLCN);
                // Free extents must add up to FreeClusters and all extents to ClusterCount, so
                // each cluster is reported exactly once. No Used extent may cover the file's run,
                // since that run is reported as FileData.
                Assert.Equal((long)Volume.FreeClusters, Extents.Where(x => x.FileClusterType == ClusterType.Free).Sum(x => x.ClusterCount));
                Assert.Equal((long)Volume.ClusterCount, Extents.Sum(x => x.ClusterCount));
                Assert.DoesNotContain(Extents, x => x.FileClusterType == ClusterType.Used && x.VolumeLCN <= Run.VolumeLCN && x.VolumeLCN + x.ClusterCount > Run.VolumeLCN);
            }
        }

        [Fact]
        public void AStoppedClusterMapReadEndsWithItsOwnTick()
        {
            using (FileVolumeLinkInfo Volume = OpenVolume())
            {
                long Started = 0, Ended = 0, Updates = 0;
                // The start handler clears IsActive at once, so the read stops before any update,
                // and the end event carries the same tick as the start.
                Volume.MappingStart += (s, Tick) => { Started = Tick; Volume.IsActive = false; };
                Volume.MappingUpdate += (s, Tick, List, Last, Max) => Updates++;
                ManualResetEvent End = new ManualResetEvent(false);
                Volume.MappingEnd += (s, Tick) => { Ended = Tick; End.Set(); };
                Volume.IsActive = true;
                Assert.True(End.WaitOne(10000));
                Assert.Equal(Started, Ended);
                Assert.Equal(0, Updates);
            }
        }

        private static ulong TreeSize(FileVolumeLinkInfo Volume, string Top, SizeUseProcessType Type, out double ChildShare)
        {
            // The root is processed first, then the child. The root is checked as done only after
            // both, and the child's share is read as a percentage of the root's total.
            using (VolumeSpaceProcessor Processor = Volume.GetSpaceProcessor(false))
            {
                ProcessVolumeSizeProcessItem Root = new ProcessVolumeSizeProcessItem(null, Processor, new DirectoryInfo(Top), false);
                ProcessVolumeSizeProcessItem Child = new ProcessVolumeSizeProcessItem(Root, Processor, new DirectoryInfo(Path.Combine(Top, "sub")), false);
                Root.AddChild(Child);
                Assert.True(Root.DoProcessing(null, Type));
                Assert.True(Child.DoProcessing(null, Type));
                Assert.True(Root.DoneProcessing);
                ChildShare = Child.ProcessingResult.PercentUsage;
                return Root.ProcessingResult.UsageSize;
            }
        }

        [Fact]
        public void SizeTotalsOfAFolderTreeCountSharedFilesAsTheTypeSays()
        {
            using (FileVolumeLinkInfo Volume = OpenVolume())
            {
                Directory.CreateDirectory(Path.Combine(Data, "sub"));
                string Big = WriteFile("big", 5000);
                WriteFile(Path.Combine("sub", "small"), 100);
                Assert.True(Volume.CreateFileLink(Big, Path.Combine(Data, "sub", "link")));
                double Share;
                // FileUse counts the shared file in both folders: 5000 for big, 100 for small and
                // 5000 again for the link gives 10100. sub's share is then 100 × 5100 / 10100,
                // about 50.5 percent.
                Assert.Equal(10100ul, TreeSize(Volume, Data, SizeUseProcessType.FileUse, out Share));
                Assert.Equal(100.0 * 5100 / 10100, Share, 10);
                // Without shared links, big's data is counted once, leaving 5000 + 100 = 5100.
                Assert.Equal(5100ul, TreeSize(Volume, Data, SizeUseProcessType.FileUseWithoutSharedLink, out Share));
                ulong Cluster = Volume.ClusterSize, Record = Volume.FileSystemRecordSize;
                // VolumeUse counts whole clusters plus file records; the expression adds up to 5
                // clusters and 4 records.
                Assert.Equal(2 * (Cluster + Record) + 2 * Cluster + Record + Cluster + Record, TreeSize(Volume, Data, SizeUseProcessType.VolumeUse, out Share));

                // A folder link is sized as an item of its own (as the GUI does): it counts as itself only.
                string Link = Path.Combine(Data, "sub", "up");
                // The link in sub points back up at Data. Sized as an item of its own, it counts
                // one file record, and the FileUse total of the tree afterwards stays 10100.
                Assert.True(Volume.CreateSoftLink(Link, Data, LinkType.FolderSoft));
                using (VolumeSpaceProcessor Processor = Volume.GetSpaceProcessor(false))
                {
                    ProcessVolumeSizeProcessItem Item = new ProcessVolumeSizeProcessItem(null, Processor, new DirectoryInfo(Link), true);
                    Assert.True(Item.DoProcessing(null, SizeUseProcessType.VolumeUse));
                    Assert.Equal((ulong)Record, Item.ProcessingResult.UsageSize);
                }
                Assert.Equal(10100ul, TreeSize(Volume, Data, SizeUseProcessType.FileUse, out Share));

                // A processor whose IsActive is false makes DoProcessing return false.
                VolumeSpaceProcessor Stopped = Volume.GetSpaceProcessor(false);
                Stopped.IsActive = false;
                Assert.False(new ProcessVolumeSizeProcessItem(null, Stopped, new DirectoryInfo(Data), true).DoProcessing(null, SizeUseProcessType.FileUse));

                // A sub-folder queued and sized again after the totals were read changes its parent's total.
                using (VolumeSpaceProcessor Processor = Volume.GetSpaceProcessor(false))
                {
                    ProcessVolumeSizeProcessItem Root = new ProcessVolumeSizeProcessItem(null, Processor, new DirectoryInfo(Data), false);
                    ProcessVolumeSizeProcessItem Child = new ProcessVolumeSizeProcessItem(Root, Processor, new DirectoryInfo(Path.Combine(Data, "sub")), false);
                    Root.AddChild(Child);
                    Assert.True(Root.DoProcessing(null, SizeUseProcessType.FileUse) && Child.DoProcessing(null, SizeUseProcessType.FileUse));
                    Assert.Equal(10100ul, Root.ProcessingResult.UsageSize);
                    // small is rewritten to 300 bytes, and sub is taken out of the queue and put
                    // back so it is processed again. The root's total becomes 10100 − 100 + 300 =
                    // 10300.
                    WriteFile(Path.Combine("sub", "small"), 300);
                    Child.Queued = false;
                    Child.Queued = true;
                    Assert.True(Child.DoProcessing(null, SizeUseProcessType.FileUse));
                    Assert.Equal(10300ul, Root.ProcessingResult.UsageSize);
                }
            }
        }
    }
}
