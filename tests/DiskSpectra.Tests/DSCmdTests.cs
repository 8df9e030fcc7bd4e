/*
 * Drives the DSCmd console program end to end on a test data folder. It covers argument parsing,
 * the version, syntax and help screens, item detail, defragmenting, clearing free clusters, find,
 * the run options and argument errors. Tests that run an operation first build files through the
 * volume link, then call Run, which turns the arguments into the next DSCmdOp and returns what it
 * writes. Console.Out is captured as well, so notices written straight to the console can be
 * checked. The constructor and Dispose set and restore process-wide state in reverse order:
 * licence, class setup, current folder and console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using com.belrenex.diskspectra.link;
using com.belrenex.dscmd;
using WindowsVolume;
using Xunit;

namespace DiskSpectra.Tests
{
    /// <summary>
    /// The console program's jobs, as Main joins them: the arguments go to DSCmdProc and
    /// the DSCmdOp that they make, whose output is written to a TextWriter. Items are named
    /// relative to the data folder, which is the current folder, since a leading '/' marks a
    /// switch.
    /// </summary>
    public class DSCmdTests : VolumeTestBase, IDisposable
    {
        /// <summary>
        /// The current folder and console belong to the whole process, so their values at
        /// construction are kept to be put back in Dispose.
        /// </summary>
        private readonly string m_OldFolder = Environment.CurrentDirectory;
        private readonly TextWriter m_OldConsole = Console.Out;
        /// <summary>
        /// Collects everything written to Console.Out during a test, including the entry point's
        /// notices and the help screens.
        /// </summary>
        private readonly StringWriter m_Console = new StringWriter();

        // Tests begin behind the licence check. The operations that DSCmd allows are taken from
        // the licence in force when DSCmdProc is first used, so that happens under it.
        public DSCmdTests()
        {
            FileSLink.ApplyLicense(new LicenseRecord(AppLicenseLevel.UltimateEdition, null, 0));
            RuntimeHelpers.RunClassConstructor(typeof(DSCmdProc).TypeHandle);
            // From here on, relative item names such as "d" and "x/n1" resolve against Data.
            Environment.CurrentDirectory = Data;
            Console.SetOut(m_Console);
        }

        /// <summary>
        /// The class lists IDisposable itself, so the interface call made after each test maps to
        /// this method and not to the hidden base one. That is why base.Dispose is called by hand
        /// at the end.
        /// </summary>
        public new void Dispose()
        {
            Console.SetOut(m_OldConsole);
            Environment.CurrentDirectory = m_OldFolder;
            FileSLink.ApplyLicense(null);
            base.Dispose();
        }

        /// <summary>Runs the op that DSCmd makes of Args, with progress, and gives what it writes.</summary>
        private static string Run(params string[] Args)
        {
            StringWriter Output = new StringWriter();
            // LoadNextOp builds one op from the parsed arguments. Exceptions such as
            // DSCmdException pass out of Run to the test.
            DSCmdOp.LoadNextOp(new DSCmdArgProc(Args)).ProcCmd(false, Output);
            return Output.ToString();
        }

        [Fact]
        public void WithNoLicenceTheProgramShowsTheNoticeAndEndsWithOne()
        {
            FileSLink.ApplyLicense(null);
            // The entry point is invoked by reflection with "/?". With no licence it returns exit
            // code 1 before the syntax text is written.
            Assert.Equal(1, typeof(DSCmdProc).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "/?" } }));
            // Which notice appears depends on the account, because a non-administrator gets the
            // administrator message instead of the licence one.
            Assert.Contains(FileSLink.IsAdministrator ? "Disk Spectra is not licensed on this computer." : "DSCmd must be run by an administrator account.", m_Console.ToString());
            Assert.DoesNotContain("Syntax:", m_Console.ToString());
        }

        [Fact]
        public void VersionSyntaxAndQuickHelpFollowTheArguments()
        {
            // The version switch is matched without regard to case and with '-' as well as '/'.
            // With an item name after it, ShowVersion is false.
            Assert.True(new DSCmdProc(new DSCmdArgProc(new[] { "-VER" })).ShowVersion);
            Assert.False(new DSCmdProc(new DSCmdArgProc(new[] { "/ver", "e" })).ShowVersion);
            // "/?" turns on the syntax screen even after an item name, and no arguments at all
            // give the quick help.
            Assert.True(new DSCmdProc(new DSCmdArgProc(new[] { "e", "/?" })).ShowSyntax);
            Assert.True(new DSCmdProc(new DSCmdArgProc(new string[0])).ShowHelp);
            DSCmdProc.DisplaySyntax();
            DSCmdProc.DisplayQuickHelp();
            string Shown = m_Console.ToString();
            Assert.Contains("        Ultimate ver 1.0.0", Shown);
            Assert.Contains("/Defrag - Defragments the specified item", Shown);
            Assert.Contains("/Clear  - Clears a specified free space cluster or all free space", Shown);
            Assert.Contains("/MaxQuota  Items with a maximum quota ratio", Shown);
            Assert.Contains("Use DSCmd /? to get help/syntax information", Shown);
        }

        [Fact]
        public void ItemDetailShowsEveryFieldOrOnlyTheNamedOnes()
        {
            string Name, Link = Path.Combine(Data, "d2"), Soft = Path.Combine(Data, "s");
            using (FileVolumeLinkInfo Volume = OpenVolume())
            {
                Name = MakeFragmentedFile(Volume);
                Assert.True(Volume.CreateFileLink(Name, Link));
                Assert.True(Volume.CreateFileDataStream(Name, "notes", WriteFile("n", 10)));
                Assert.True(Volume.CreateSoftLink(Soft, Name, LinkType.FileSoft));
            }

            // With only an item name, every field is shown. Hard links and data streams put each
            // entry on its own line, indented 16 spaces. The hard link count of 1 lists the other
            // name, Link, not the item itself.
            string All = Run("d");
            foreach (string Line in new[] { "File Detail - " + Name, "Attrs: Normal", "     File Size: 12,288 bytes  (12 KB)",
                "   Volume Used: 17,408 bytes  (17 KB)", "   Create Time: ", "         Owner: " + Environment.UserName, "Fragment Count: 2",
                "Fragment Index: 1.0", "      Quota ID: " + Environment.UserName, "     Object ID: <not set>",
                "    Hard Links: 1 Link" + Environment.NewLine + new string(' ', 16) + Link, "    Soft Links: <none>",
                "  Data Streams: 2 Streams" + Environment.NewLine + new string(' ', 16) + "<standard data>  [12 KB]" + Environment.NewLine + new string(' ', 16) + "notes  [10 B]" })
                Assert.Contains(Line, All);

            // Named fields are matched without regard to case and shown in the program's own order
            // (owner before the link line), not in the order given. The trailing empty strings
            // come from blank lines at the end of the output.
            Assert.Equal(new[] { "File Detail - " + Soft, "         Owner: " + Environment.UserName, "", "Symbolic Link To: " + Name, "", "", "" },
                Run("s", "SOFT LINKS", "owner").Split(new[] { Environment.NewLine }, StringSplitOptions.None));
        }

        [Fact]
        public void ItemDetailNamesHardLinksInOtherFoldersAndAMountPointsVolume()
        {
            // DirectoryInfo.Name is just "x", so the file is written as x/n1 relative to Data; ln
            // then gives it a second name directly in Data.
            string Name = WriteFile(Path.Combine(Directory.CreateDirectory(Path.Combine(Data, "x")).Name, "n1"), 10);
            Process.Start("ln", Name + " " + Path.Combine(Data, "n2")).WaitForExit();
            // The device name of the volume mounted at "/" becomes the target of a folder mount
            // point named m.
            string Device = FileSLink.Volumes.Single(v => v.Path == "/").Name;
            using (FileVolumeLinkInfo Volume = OpenVolume())
                Assert.True(Volume.CreateSoftLink(Path.Combine(Data, "m"), Device, LinkType.FolderMount));

            // A hard link in another folder is listed by its full path. A mount point line shows
            // the mount path in brackets, then the device.
            Assert.Contains("    Hard Links: 1 Link" + Environment.NewLine + new string(' ', 16) + Path.Combine(Data, "n2"), Run("x/n1", "hard links"));
            Assert.Contains("   Mount Point: [/] " + Device, Run("m", "soft links"));
        }

        [Fact]
        public void DefragLeavesAFragmentedFileInOnePiece()
        {
            string Name;
            using (FileVolumeLinkInfo Volume = OpenVolume())
                Name = MakeFragmentedFile(Volume);

            // The long switch /Defrag and the short /D both select defragmenting.
            string Shown = Run("/Defrag", "d");
            Assert.Contains("Defragmenting " + Name + "...", Shown);
            Assert.Contains("'" + Name + "' defragment complete", Shown);
            Assert.DoesNotContain("ERROR", Shown);
            // Reading the detail again confirms one fragment, so the second defrag reports that
            // the item is not fragmented.
            Assert.Contains("Fragment Count: 1" + Environment.NewLine, Run("d", "fragment count"));
            Assert.Contains(Name + " is not fragmented or can not be defragmented", Run("/D", "d"));
        }

        [Fact]
        public void ClearZeroesFreeClustersLeftByDeletedFilesAndRefusesAUsedOne()
        {
            long One, Other, Used;
            using (FileVolumeLinkInfo Volume = OpenVolume())
            {
                // Each file is filled with its own letter, so its first cluster, recorded here,
                // can be recognised on the device after the file is deleted.
                One = Volume.GetFSDetailObj(WriteFile("one", 100, 'o'), false).DataExtentsList[0].ExtentList[0].VolumeLCN;
                Other = Volume.GetFSDetailObj(WriteFile("other", 100, 'p'), false).DataExtentsList[0].ExtentList[0].VolumeLCN;
                Used = Volume.GetFSDetailObj(WriteFile("used", 100, 'u'), false).DataExtentsList[0].ExtentList[0].VolumeLCN;
                File.Delete(Path.Combine(Data, "one"));
                File.Delete(Path.Combine(Data, "other"));
                // The refresh makes the volume count the deleted files' clusters as free before
                // /Clear checks them.
                Volume.RefreshSectorInformation();
            }

            using (VolumeDevice Device = VolumeDevice.CreateFile("/"))
            {
                // A decimal cluster number clears exactly that cluster, leaving a whole 4096-byte
                // cluster of zeros, while Other still starts with 'p'.
                Assert.Contains(string.Format("Done clearing free space cluster {0:N0} on /", One), Run("/Clear", ".", One.ToString()));
                Assert.Equal(new byte[4096], Device.ReadClusters(One, 1));
                Assert.Equal((byte)'p', Device.ReadClusters(Other, 1)[0]);
                // A 0x hex number is accepted too, but a cluster still held by "used" is refused,
                // and the message shows its number in decimal.
                Assert.Contains(string.Format("Specified cluster number ({0:N0}) is not a free cluster", Used), Run("/C", ".", "0x" + Used.ToString("X")));
                // "all" clears every free cluster, which zeroes Other while Used keeps its 'u'.
                Assert.Contains("Done clearing all free space on /", Run("/clear", ".", "all"));
                Assert.Equal(new byte[4096], Device.ReadClusters(Other, 1));
                Assert.Equal((byte)'u', Device.ReadClusters(Used, 1)[0]);
            }
        }

        // Each type filters with its own mode and writes its own line; with /Subdirs the names
        // are relative to the starting folder.
        [Theory]
        [InlineData(new[] { "/Fragments", "0.5" }, new[] { " 1.0       2 d" })]
        [InlineData(new[] { "/Links", "1", "/Subdirs" }, new[] { " 1 ./a", " 1 ./sub/a2" })]
        [InlineData(new[] { "/Streams", "1" }, new[] { " 1 c" })]
        [InlineData(new[] { "/MinSize", "1.2" }, new[] { "   1.312 big" })]
        [InlineData(new[] { "/MaxSize", "1.1" }, new[] { "   1.083 d" })]
        [InlineData(new[] { "/MinQuota", "1.5" }, new[] { "  1.623 c", "512.000 n" })]
        [InlineData(new[] { "/MaxQuota", "1.1" }, new[] { "  1.083 d" })]
        public void FindListsTheItemsOfItsType(string[] TypeArgs, string[] Lines)
        {
            using (FileVolumeLinkInfo Volume = OpenVolume())
            {
                // Every case shares this set of items: fragmented d, a with a hard link sub/a2, c
                // with a named stream taken from n, and big at 4 × 4096 + 1 bytes. Each filter
                // must pick only its own lines from them.
                MakeFragmentedFile(Volume);
                Directory.CreateDirectory(Path.Combine(Data, "sub"));
                Assert.True(Volume.CreateFileLink(Path.Combine(Data, "a"), Path.Combine(Data, "sub", "a2")));
                Assert.True(Volume.CreateFileDataStream(Path.Combine(Data, "c"), "notes", WriteFile("n", 10)));
                WriteFile("big", 4 * 4096 + 1);
            }

            // Every case searches "." and appends its own type arguments. The value before each
            // name is what the type compares, so /MinSize 1.2 keeps big at 1.312 but not d at
            // 1.083, and /MaxSize 1.1 does the reverse.
            string Found = Run(new[] { "/Find", "." }.Concat(TypeArgs).ToArray());
            Assert.Equal(Lines, Found.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void OptionsRunTheOpQuietAtIdlePriorityWithItsSummaryIntoTheOutFile()
        {
            string Name = WriteFile("e", 10);
            // ProcessCmds runs the whole command, options included, unlike Run, which runs a
            // single op; here it returns true.
            Assert.True(new DSCmdProc(new DSCmdArgProc(new[] { "/S", "/I", "/Q", "/N", "/Out", "out.txt", "e", "owner" })).ProcessCmds());

            // The summary block and the item detail both go to out.txt in the data folder.
            string Written = File.ReadAllText(Path.Combine(Data, "out.txt"));
            foreach (string Line in new[] { new string('-', 79), "         Operation = File Detail", "        Quiet Mode = Yes",
                " Run Idle Priority = Yes", "    Detail for File " + Name, "    Display Specific Data Fields", "      owner",
                "File Detail - " + Name + Environment.NewLine + "         Owner: " + Environment.UserName })
                Assert.Contains(Line, Written);
            // The idle priority option lowers the priority of this test process itself, not of a
            // child process.
            Assert.Equal(ProcessPriorityClass.Idle, Process.GetCurrentProcess().PriorityClass);
            // The tests that follow run in this same process, at its usual priority where the
            // user may raise it again.
            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal; } catch (Exception) { }
            // With quiet mode on, neither the banner nor the progress text reaches the console.
            Assert.DoesNotContain("Command Line Utility", m_Console.ToString());
            Assert.DoesNotContain("Collecting information", m_Console.ToString());
        }

        [Theory]
        [InlineData("Defragment item name not provided", new[] { "/Defrag" })]
        [InlineData("File system item 'nothere' could not be found.", new[] { "nothere" })]
        [InlineData("Item detail field name 'size' is invalid.", new[] { "e", "owner", "size" })]
        [InlineData("Find Type not recognized or not provided", new[] { "/Find", ".", "/Colour", "2" })]
        [InlineData("Find Fragments operation TypeParm value must be between 0.1 and 10.0", new[] { "/F", ".", "/Fragments", "11" })]
        [InlineData("Find operation TypeParm format is not recognized or is invalid", new[] { "/F", ".", "/Links", "two" })]
        [InlineData("Clear free space cluster number not valid", new[] { "/Clear", ".", "12x" })]
        public void ArgumentErrorsAreReported(string Message, string[] Args)
        {
            // The file e exists so that the third case fails on the field name "size", not on a
            // missing item.
            WriteFile("e", 10);
            // Each message must match exactly, not just appear within the text.
            Assert.Equal(Message, Assert.Throws<DSCmdException>(() => Run(Args)).Message);
        }
    }
}
