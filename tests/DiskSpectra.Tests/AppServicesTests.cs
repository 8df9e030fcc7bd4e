/*
 * Checks three kinds of FileSLink services against the live machine. The first is the crash
 * record: an exception file and an operation manifest are listed under one registry value, and
 * clearing removes the files and the value together. The second is the glyph bitmap that a font
 * handle yields. The third is the computer, volume and folder queries, including how a symbolic
 * folder link and a separately mounted file system are reported. The tests use the real registry,
 * the temp folder and the ln tool, so they run only where all of these exist.
 */
using System;
using System.Drawing;
using System.IO;
using com.belrenex.diskspectra.link;
using Microsoft.Win32;
using Xunit;

namespace DiskSpectra.Tests
{
    public class AppServicesTests
    {
        [Fact]
        public void TheCrashRecordListsItsFilesUntilCleared()
        {
            string ErrorID;
            // The ErrorID given out here is passed by ref to the operation call, so the operation
            // text joins the same record and ends up in its manifest.
            FileSLink.RecordAppException(new InvalidOperationException("disk went away"), out ErrorID);
            FileSLink.RecordAppExcOperation("Defragmenting a file", ref ErrorID);

            // ErrFilesKeyName names the key as MainWindow reads it: "HKLM\<sub key>".
            string KeyName = FileSLink.ErrFilesKeyName;
            Assert.StartsWith(@"HKLM\", KeyName);
            string[] Files;
            // Substring(5) drops the five characters of "HKLM\", so the rest opens under
            // Registry.LocalMachine.
            using (RegistryKey Key = Registry.LocalMachine.OpenSubKey(KeyName.Substring(5)))
            {
                string ValueName = "AppErr_" + ErrorID;
                Assert.Contains(ValueName, Key.GetValueNames());
                Assert.True(ValueName.IndexOf('_') >= 5);
                Files = ((string)Key.GetValue(ValueName)).Split('|');
            }
            // The value holds the file paths joined by '|', with the exception file first and the
            // manifest second; the two reads below rely on that order.
            Assert.Equal(new[] { ".excerr", ".manifest" }, Array.ConvertAll(Files, Path.GetExtension));
            Assert.Contains("disk went away", File.ReadAllText(Files[0]));
            Assert.Contains("Defragmenting a file", File.ReadAllText(Files[1]));

            FileSLink.ClearAppExceptionErrors(ErrorID);
            // Clearing deletes both files as well as the registry value checked next.
            Assert.False(File.Exists(Files[0]) || File.Exists(Files[1]));
            using (RegistryKey Key = Registry.LocalMachine.OpenSubKey(KeyName.Substring(5)))
                Assert.DoesNotContain("AppErr_" + ErrorID, Key.GetValueNames());
        }

        [Fact]
        public void GlyphDataMarksTheCharactersTheFontDraws()
        {
            byte[] Bitmap;
            using (Font ConsoleFont = new Font("Lucida Console", 12))
                Assert.True(FileSLink.LoadFontGlyphData(ConsoleFont.ToHfont(), out Bitmap));
            Assert.Equal(8192, Bitmap.Length);
            // The bitmap has one bit per code point, lowest bit first. For 'A' (65) the byte is 65
            // >> 3 = 8 and the bit is 65 & 7 = 1, so the mask is 0x02. The 8192 bytes cover 65,536
            // code points.
            Assert.Equal(0x02, Bitmap['A' >> 3] & 0x02);
            // A private-use code point is drawn by no ordinary font.
            Assert.Equal(0, Bitmap[0xE000 >> 3] & 0x01);
            // A zero font handle gives false rather than a bitmap.
            Assert.False(FileSLink.LoadFontGlyphData(IntPtr.Zero, out Bitmap));
        }

        [Fact]
        public void TheComputerAndItsFolders()
        {
            Assert.Equal(Environment.MachineName, FileSLink.SysInfo.ComputerName);
            Assert.True(FileSLink.PhysicalMemory > 1024UL * 1024);
            // The volume holding the temp folder must be in the list, and its own root must be
            // among its mount points.
            VolumeInfo Root = FileSLink.Volumes.Find(v => v.Path == Path.GetPathRoot(Path.GetTempPath()));
            Assert.NotNull(Root);
            Assert.Contains(Root.Path, Root.MountPoints);

            string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string MountName, JunctionName;
            // A folder that does not exist yet and an empty folder both report no child.
            Assert.False(FileSLink.FolderHasAnyChildObj(Folder));
            Directory.CreateDirectory(Folder);
            try
            {
                Assert.False(FileSLink.FolderHasAnyChildObj(Folder));
                File.WriteAllText(Path.Combine(Folder, "a.txt"), "a");
                Assert.True(FileSLink.FolderHasAnyChildObj(Folder));
                // An ordinary file counts as a child for FolderHasAnyChildObj. FolderHasChildObj
                // still returns false and gives neither name, because nothing here is a link or a
                // mount.
                Assert.False(FileSLink.FolderHasChildObj(Folder, out MountName, out JunctionName));
                Assert.Equal(string.Empty, MountName + JunctionName);

                // A folder link is a junction to its target; a volume mounted on a folder is a mount point.
                Directory.CreateDirectory(Path.Combine(Folder, "sub", "inner"));
                System.Diagnostics.Process.Start("ln", string.Format("-s \"{0}\" \"{1}\"", Path.Combine(Folder, "sub"), Path.Combine(Folder, "link"))).WaitForExit();
                Assert.True(FileSLink.FolderHasChildObj(Path.Combine(Folder, "link"), out MountName, out JunctionName));
                Assert.Equal(Path.Combine(Folder, "sub"), JunctionName);
                Assert.Equal(string.Empty, MountName);
                // /proc is a separate file system mounted on a folder, so its own path comes back
                // as the mount name; the return value is not checked.
                FileSLink.FolderHasChildObj("/proc", out MountName, out JunctionName);
                Assert.Equal("/proc", MountName);
            }
            finally
            {
                Directory.Delete(Folder, true);
            }
        }
    }
}
