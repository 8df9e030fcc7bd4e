/*
 * Tests that drive the volume link against real files in a fresh temporary folder supplied by
 * VolumeTestBase: the age text for a time span, extents and fragmentation of single items, paged
 * folder reads with and without filters, hard links, named data streams, folder links and mount
 * points. Single items are read with GetFSDetailObj. ReadPages repeats GetFolderContentsObjs until
 * the returned handle goes back to zero. MakeFragmentedFile lays out files a, c and a split file
 * d, and several tests reuse that layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using com.belrenex.diskspectra.link;
using Xunit;

namespace DiskSpectra.Tests
{
    /// <summary>Volumes and items through the link.</summary>
    public class VolumeItemTests : VolumeTestBase
    {
        [Fact]
        public void AnItemsAgeCountsTheDaysOverTheNewYear()
        {
            TimeSpan Granularity;
            // From 20 Dec 2023 to 20 Dec 2025 is two years. Then 11 days to the end of December
            // and 10 into January give 21 days, so the count crosses the year end. Granularity is
            // only a required out argument.
            Assert.Equal("2 yrs, 21 days ago", com.belrenex.diskspectra.FSUtil.TimeAgoString(new DateTime(2023, 12, 20, 12, 0, 0, DateTimeKind.Utc),
                new DateTime(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc), "ago", "from now", out Granularity));
        }

        [Fact]
        public void DetailOfAFileInTheHoleOfADeletedOneHasTwoFragments()
        {
            using (FileVolumeLinkInfo Volume = OpenVolume())
            {
                // d takes b's two-cluster hole plus the cluster after c, so it is made of two
                // runs.
                string Name = MakeFragmentedFile(Volume);
                FileObjDetail Detail = Volume.GetFSDetailObj(Name, false);
                // c is unbroken, so its first run's start locates both of d's pieces.
                FileObjDetail Neighbour = Volume.GetFSDetailObj(Path.Combine(Data, "c"), false);

                // The unnamed data attribute is the main stream, not a named one.
                List<FileObjDetailExtentInfo> Runs = Detail.DataExtentsList.Single(x => x.AttrName == "").ExtentList;
                Assert.Equal(new long[] { 2, 1 }, Runs.Select(r => r.ClusterCount));
                // b sat directly before c, so its hole starts two clusters below c's start.
                Assert.Equal(Neighbour.DataExtentsList[0].ExtentList[0].VolumeLCN - 2, Runs[0].VolumeLCN);
                // c covers its start and the next cluster, so plus two is the first free cluster
                // after it.
                Assert.Equal(Neighbour.DataExtentsList[0].ExtentList[0].VolumeLCN + 2, Runs[1].VolumeLCN);
                Assert.True(Detail.IsFragmented);
                Assert.Equal(2u, Detail.FragmentCount);
                // Two fragments are one doubling over one, giving ten tenths.
                Assert.Equal(10u, Detail.FragmentIndex);
                // Three clusters have two joins, and one of them is a break, so 50 percent.
                Assert.Equal(50.0, Detail.FragmentPercent);
                // Space in use counts the file record as well as the three data clusters.
                Assert.Equal(3 * Volume.ClusterSize + Volume.FileSystemRecordSize, Detail.VolumeUsed);
                Assert.Equal(3 * Volume.ClusterSize, Detail.FileSize);
                Assert.Single(Detail.FileRecordClusterExtentsList);
                Assert.False(Neighbour.IsFragmented);
            }
        }

        // The index rises by one (ten tenths) for each doubling of the fragments; the size ratio
        // is the bytes in use for each byte of data.
        [Fact]
        public void FragmentIndexAndSizeRatioFollowTheirRules()
        {
            FileObjDetail Detail = new FileObjDetail();
            // The runs are listed out of order. The 90/1 run ends where 91 starts, so those two
            // merge and three fragments remain.
            Detail.DataExtentsList.Add(new FileObjDetailExtents(NTFSAttrType.ATTR_TYPE_DATA, "", 5, 0, 0,
                new List<FileObjDetailExtentInfo> { new FileObjDetailExtentInfo(true, 2, 50, 2), new FileObjDetailExtentInfo(true, 0, 10, 2),
                    new FileObjDetailExtentInfo(true, 4, 90, 1), new FileObjDetailExtentInfo(true, 5, 91, 3) }, null));
            Detail.SetFragmentation();
            Assert.Equal(3u, Detail.FragmentCount);
            // Three fragments are about 1.58 doublings, which rounds to 16 tenths.
            Assert.Equal(16u, Detail.FragmentIndex);
            // Eight clusters have seven joins, and two of them are breaks.
            Assert.Equal(100.0 * 2 / 7, Detail.FragmentPercent);

            using (FileVolumeLinkInfo Volume = OpenVolume())
            {
                FileObjDetail Small = Volume.GetFSDetailObj(WriteFile("small", 512), false);
                // 512 bytes still take a whole cluster plus the record, so the ratio is that total
                // over 512.
                Assert.Equal((double)(Volume.ClusterSize + Volume.FileSystemRecordSize) / 512, Small.SizeRatio);
                Assert.Equal(0u, Small.FragmentIndex);
                // An empty file yields a ratio of zero rather than a division by zero.
                Assert.Equal(0.0, Volume.GetFSDetailObj(WriteFile("empty", 0), false).SizeRatio);
            }
        }

        /// <summary>
        /// Handle, LastRead and BaseFolder carry the read position from one call to the next by
        /// ref. The first call is told it is a new read because Handle is still zero, and the loop
        /// ends when the call resets Handle to zero.
        /// </summary>
        private static List<List<FileObjDetail>> ReadPages(FileVolumeLinkInfo Volume, string Folder, FragmentSearchSubMode Mode, uint Threshold)
        {
            List<List<FileObjDetail>> Pages = new List<List<FileObjDetail>>();
            uint Handle = 0;
            string LastRead = string.Empty;
            bool BaseFolder = true;
            do
            {
                Pages.Add(Volume.GetFolderContentsObjs(Folder, 1, false, Handle == 0, true, true, Threshold, Mode, 0, 3000, ref Handle, ref LastRead, ref BaseFolder));
            }
            while (Handle != 0);
            return Pages;
        }

        [Fact]
        public void FolderReadWithAFragmentOrALinkFilterReturnsOnlyMatchesPageByPage()
        {
            using (FileVolumeLinkInfo Volume = OpenVolume())
            {
                MakeFragmentedFile(Volume);
                Directory.CreateDirectory(Path.Combine(Data, "sub"));
                string Linked = WriteFile(Path.Combine("sub", "e"), 10);
                // f becomes a second name for sub/e, so that item has a hard link.
                Assert.True(Volume.CreateFileLink(Linked, Path.Combine(Data, "f")));

                List<List<FileObjDetail>> Fragmented = ReadPages(Volume, Data, FragmentSearchSubMode.FragmentIndex, 10);
                // However the filter drops items, no page holds more than one.
                Assert.All(Fragmented, p => Assert.True(p.Count <= 1));
                // Only d reaches index 10, while a and c are each one run.
                Assert.Equal(new[] { "d" }, Fragmented.SelectMany(p => p).Select(d => d.Name));

                List<List<FileObjDetail>> Links = ReadPages(Volume, Data, FragmentSearchSubMode.HasHardLinks, 1);
                // Both names of the linked item are returned, f before sub/e.
                Assert.Equal(new[] { Path.Combine(Data, "f"), Linked }, Links.SelectMany(p => p).Select(d => d.FullName));

                // Every item and folder once, the base folder first, each page carrying on from the last.
                List<string> All = ReadPages(Volume, Data, FragmentSearchSubMode.Disable, 0).SelectMany(p => p).Select(d => d.FullName).ToList();
                // Entries come in name order, and sub's content follows sub itself.
                Assert.Equal(new[] { Data }.Concat(new[] { "a", "c", "d", "f", "sub", "sub/e" }.Select(n => Path.Combine(Data, n))), All);
            }
        }

        [Fact]
        public void HardLinksAndStreamsAreCreatedListedAndDeleted()
        {
            using (FileVolumeLinkInfo Volume = OpenVolume())
            {
                // Source is 5000 bytes of 's', which will become the content of a named stream.
                string Name = WriteFile("item", 100), Link = Path.Combine(Data, "item2"), Source = WriteFile("source", 5000, 's');
                Assert.True(Volume.CreateFileLink(Name, Link));
                FileObjDetail Detail = Volume.GetFSDetailObj(Name, false);
                Assert.Equal(2, Detail.LinkCount);
                // GetFileLinkNames returns every name the item has, in name order.
                Assert.Equal(new[] { Name, Link }, Volume.GetFileLinkNames(Detail));
                Assert.True(Volume.DeleteFileLink(Link, false));
                Assert.Equal(new[] { Name }, Volume.GetFileLinkNames(Volume.GetFSDetailObj(Name, false)));

                Assert.True(Volume.CreateFileDataStream(Name, "notes", Source));
                FileObjDetailExtents Stream = Volume.GetFSDetailObj(Name, false).DataExtentsList.Single(x => x.AttrName == "notes");
                Assert.Equal(5000ul, Stream.FileSize);
                // 5000 bytes in exactly two clusters means a cluster size from 2500 to 4999 bytes.
                Assert.Equal(2, Stream.ExtentList.Sum(r => r.ClusterCount));
                string Copy = Path.Combine(Data, "copy");
                Assert.True(Volume.ExtractFileDataStream(Name, "notes", Copy, false));
                Assert.Equal(File.ReadAllText(Source), File.ReadAllText(Copy));
                Assert.True(Volume.DeleteFileDataStream(Name, "notes"));
                Assert.DoesNotContain(Volume.GetFSDetailObj(Name, false).DataExtentsList, x => x.AttrName == "notes");
                // A second delete of the same stream reports failure.
                Assert.False(Volume.DeleteFileDataStream(Name, "notes"));
            }
        }

        [Fact]
        public void AFolderLinkAndAMountPointAreFoldersThatReadsDoNotEnterAndDeleteLeavesEmpty()
        {
            using (FileVolumeLinkInfo Volume = OpenVolume())
            {
                string Target = Path.Combine(Data, "target"), Link = Path.Combine(Data, "link"), Mount = Path.Combine(Data, "mount");
                // CreateDirectory returns "target", so the file lands at target/inside under Data.
                WriteFile(Path.Combine(Directory.CreateDirectory(Target).Name, "inside"), 10);
                // The device name of the volume mounted at root is used as the mount target.
                string Device = FileSLink.Volumes.Single(v => v.Path == "/").Name;
                Directory.CreateDirectory(Mount);
                Assert.True(Volume.CreateSoftLink(Link, Target, LinkType.FolderSoft));
                Assert.True(Volume.CreateSoftLink(Mount, Device, LinkType.FolderMount));

                FileObjDetail LinkDetail = Volume.GetFSDetailObj(Link, true), MountDetail = Volume.GetFSDetailObj(Mount, true);
                Assert.True(LinkDetail.IsDirectory && MountDetail.IsDirectory);
                Assert.Equal(ReparseType.SymbolicLink, LinkDetail.ParseType);
                Assert.Equal(ReparseType.MountPoint, MountDetail.ParseType);
                Assert.Equal(Device, MountDetail.ReparseNames[0]);
                string MountName, JunctionName;
                FileSLink.GetReparseNames(Mount, out MountName, out JunctionName);
                Assert.Equal(Device, MountName);
                // Through the mount the root folder's contents are visible, such as etc.
                Assert.Contains("etc", Directory.GetDirectories(Mount).Select(Path.GetFileName));

                List<string> All = ReadPages(Volume, Data, FragmentSearchSubMode.Disable, 0).SelectMany(p => p).Select(d => d.FullName).ToList();
                // link and mount are listed but not entered. Only target is read into.
                Assert.Equal(new[] { Data }.Concat(new[] { "link", "mount", "target", "target/inside" }.Select(n => Path.Combine(Data, n))), All);

                foreach (FileObjDetail Detail in new[] { LinkDetail, MountDetail })
                {
                    Assert.True(Volume.DeleteSoftLink(Detail.FullName, Detail.ReparseNames[0], Detail.ParseType));
                    // Deleting the link leaves the folder in place, empty.
                    Assert.Empty(Directory.GetFileSystemEntries(Detail.FullName));
                    Assert.Equal(ReparseType.NoReparse, Volume.GetFSDetailObj(Detail.FullName, true).ParseType);
                }
            }
        }

        [Fact]
        public void HardLinkNamesInOtherFoldersAreFound()
        {
            // n1 is made in folder x, and y stays empty until ln runs.
            string Name = WriteFile(Path.Combine(Directory.CreateDirectory(Path.Combine(Data, "x")).Name, "n1"), 10);
            Directory.CreateDirectory(Path.Combine(Data, "y"));
            // The other names are made outside the programs, so the volume has not seen them.
            foreach (string Other in new[] { "y/n2", "n3" })
                Process.Start("ln", Name + " " + Path.Combine(Data, Other)).WaitForExit();
            // The volume is opened only after ln has run. The three names come back sorted by full
            // path.
            using (FileVolumeLinkInfo Volume = OpenVolume())
                Assert.Equal(new[] { "n3", "x/n1", "y/n2" }.Select(n => Path.Combine(Data, n)), Volume.GetFileLinkNames(Volume.GetFSDetailObj(Name, false)));
        }
    }
}
