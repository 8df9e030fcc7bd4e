using System;
using System.IO;
using com.belrenex.diskspectra.link;
using Xunit;

namespace DiskSpectra.Tests
{
    /// <summary>
    /// Each volume test gets its own data folder and its own state folder for the volume stand-in
    /// (the setting DISKSPECTRA_VOLUME_STATE), so it starts from an empty allocation table. The
    /// setting is process-wide, so these tests run one at a time.
    /// </summary>
    [Collection("Volume")]
    public abstract class VolumeTestBase : IDisposable
    {
        protected readonly string Data;
        private readonly string m_Top;

        protected VolumeTestBase()
        {
            m_Top = Path.Combine(Path.GetTempPath(), "ds-test-" + Guid.NewGuid().ToString("N"));
            Data = Path.Combine(m_Top, "data");
            Directory.CreateDirectory(Data);
            Environment.SetEnvironmentVariable("DISKSPECTRA_VOLUME_STATE", Path.Combine(m_Top, "state"));
        }

        public void Dispose()
        {
            Directory.Delete(m_Top, true);
        }

        protected static FileVolumeLinkInfo OpenVolume()
        {
            return FileSLink.GetVolumeLink("/");
        }

        /// <summary>A file of Size bytes, filled with Fill.</summary>
        protected string WriteFile(string Name, int Size, char Fill = 'x')
        {
            string FullName = Path.Combine(Data, Name);
            File.WriteAllText(FullName, new string(Fill, Size));
            return FullName;
        }

        /// <summary>
        /// Files a, b and c of two clusters each are seen one after the other, b is deleted and a
        /// file d of three clusters is seen: it takes b's hole and the cluster after c.
        /// </summary>
        protected string MakeFragmentedFile(FileVolumeLinkInfo Volume)
        {
            int Cluster = (int)Volume.ClusterSize;
            foreach (string Name in new[] { "a", "b", "c" })
                Volume.GetFSDetailObj(WriteFile(Name, 2 * Cluster, Name[0]), false);
            File.Delete(Path.Combine(Data, "b"));
            Volume.RefreshSectorInformation();
            return Volume.GetFSDetailObj(WriteFile("d", 3 * Cluster, 'd'), false).FullName;
        }
    }
}
