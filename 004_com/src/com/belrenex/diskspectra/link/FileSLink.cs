using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// The link's entry point: the licence and its features, the crash record, the computer and
    /// its volumes, folder and reparse queries, and the volume objects.
    /// </summary>
    public static class FileSLink
    {
        private const ushort c_ProductID = 1;
        private static object s_LicenseLock = new object();
        private static LicenseRecord s_License;
        private static bool s_LicenseLoaded;

        /// <summary>Raised when the licence level changes.</summary>
        public static event EventHandler LicenseChanged;

        #region Licence
        /// <summary>The licence in force: the stored one, read once.</summary>
        internal static LicenseRecord License
        {
            get
            {
                lock (s_LicenseLock)
                {
                    if (!s_LicenseLoaded)
                    {
                        s_License = LicenseRecord.Load();
                        s_LicenseLoaded = true;
                    }
                    return s_License;
                }
            }
        }

        /// <summary>
        /// Puts a confirmed licence in force for this process (the last step of registration),
        /// and tells the listeners when the level changes.
        /// </summary>
        internal static void ApplyLicense(LicenseRecord Record)
        {
            AppLicenseLevel OldLevel = LicenseLevel;
            lock (s_LicenseLock)
            {
                s_License = Record;
                s_LicenseLoaded = true;
            }
            if (OldLevel != LicenseLevel)
                OnLicenseChanged();
        }

        private static void OnLicenseChanged()
        {
            EventHandler Handler = LicenseChanged;
            if (Handler != null)
                Handler(null, EventArgs.Empty);
        }

        /// <summary>True when the program runs with administrator rights (root on Unix).</summary>
        internal static bool IsAdministrator
        {
            get
            {
                using (WindowsIdentity Identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(Identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }

        public static AppLicenseLevel LicenseLevel
        {
            get
            {
                LicenseRecord Record = License;
                return (Record == null) ? AppLicenseLevel.NoLicense : Record.LevelAt(DateTime.Now);
            }
        }

        /// <summary>The level in force: once a trial has expired, Demo_Expired.</summary>
        public static AppLicenseLevel EffectiveLicenseLevel
        {
            get
            {
                LicenseRecord Record = License;
                if (Record == null)
                    return AppLicenseLevel.NoLicense;
                return Record.IsExpiredAt(DateTime.Now) ? AppLicenseLevel.Demo_Expired : Record.Level;
            }
        }

        /// <summary>
        /// The demo edition that a trial runs. A new one is taken only while a trial that is not a
        /// temporary web activation is in force.
        /// </summary>
        public static AppLicenseLevel DemoLicenseLevel
        {
            get
            {
                LicenseRecord Record = License;
                return (Record != null && Record.IsTrial) ? Record.Level : AppLicenseLevel.NoLicense;
            }
            set
            {
                LicenseRecord Record = License;
                if (Record == null || !Record.IsTrial || Record.IsExpiredAt(DateTime.Now)
                    || Record.ActivationKind == LicenseRecord.TmpWebActivation || Record.Level == value)
                    return;
                switch (value)
                {
                    case AppLicenseLevel.DemoFree:
                    case AppLicenseLevel.DemoPro:
                    case AppLicenseLevel.DemoPremium:
                    case AppLicenseLevel.DemoUltimate:
                        Record.Level = value;
                        Record.SaveDemoLevel();
                        OnLicenseChanged();
                        break;
                }
            }
        }

        /// <summary>The licence status, worked out afresh on each read.</summary>
        public static LicenseStatus AppLicenseStatus
        {
            get { return new LicenseStatus(); }
        }

        /// <summary>The product id, version and instance id sent with a licence request.</summary>
        public static LicenseLinkInfo AppLicLinkInfo
        {
            get
            {
                Version LinkVersion = typeof(FileSLink).Assembly.GetName().Version;
                // The instance id is the same on each run on this computer.
                Guid InstanceID;
                using (MD5 Hash = MD5.Create())
                {
                    InstanceID = new Guid(Hash.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant())));
                }
                return new LicenseLinkInfo(c_ProductID, (ushort)((LinkVersion.Major << 8) | (LinkVersion.Minor & 0xFF)), InstanceID);
            }
        }

        public static bool AppFeatureSupported(AppFeature Feature)
        {
            return AppFeatureLevels.Supported(EffectiveLicenseLevel, Feature);
        }

        /// <summary>Starts the program again with administrator rights.</summary>
        public static void RunAsAdmin(IntPtr OwnerWindow, string ExePath)
        {
            ProcessStartInfo Info = new ProcessStartInfo(ExePath);
            Info.UseShellExecute = true;
            Info.Verb = "runas";
            Process.Start(Info);
        }
        #endregion

        #region Application
        /// <summary>Opens a document or address with the program the system has for it.</summary>
        public static void OpenDoc(string DocName)
        {
            ProcessStartInfo Info = new ProcessStartInfo(DocName);
            Info.UseShellExecute = true;
            Process.Start(Info);
        }

        public static void RecordAppException(Exception AppException, out string ErrorID)
        {
            ErrorID = AppExceptionRecord.Record(AppException);
        }

        public static void RecordAppExcOperation(string OperationText, ref string ErrorID)
        {
            AppExceptionRecord.RecordOperation(OperationText, ref ErrorID);
        }

        public static void ClearAppExceptionErrors(string ErrorID)
        {
            AppExceptionRecord.Clear(ErrorID);
        }

        /// <summary>The registry key that lists the recorded error files.</summary>
        public static string ErrFilesKeyName
        {
            get { return @"HKLM\" + AppExceptionRecord.ErrFilesKey; }
        }

        /// <summary>Installed memory, in bytes.</summary>
        public static ulong PhysicalMemory
        {
            get
            {
                if (File.Exists("/proc/meminfo"))
                {
                    foreach (string Line in File.ReadAllLines("/proc/meminfo"))
                    {
                        // "MemTotal:       24571548 kB"
                        if (Line.StartsWith("MemTotal:"))
                            return ulong.Parse(Line.Substring(9).Trim().Split(' ')[0]) * 1024;
                    }
                }
                return new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory;
            }
        }

        public static SystemGenInfo SysInfo
        {
            get { return new SystemGenInfo(Environment.Is64BitOperatingSystem, Environment.MachineName); }
        }

        /// <summary>
        /// One bit for each UTF-16 code unit, lowest bit first, set when the font behind FontHandle
        /// has a glyph for it.
        /// </summary>
        public static bool LoadFontGlyphData(IntPtr FontHandle, out byte[] GlyphBitmap)
        {
            GlyphBitmap = null;
            List<GdiGlyphs.Gdi.WCRANGE> Ranges = GdiGlyphs.Gdi.GetFontUnicodeRanges(FontHandle);
            if (Ranges == null)
                return false;
            GlyphBitmap = new byte[0x10000 / 8];
            foreach (GdiGlyphs.Gdi.WCRANGE Range in Ranges)
            {
                int Last = Math.Min(Range.wcLow + Range.cGlyphs - 1, 0xFFFF);
                for (int Code = Range.wcLow; Code <= Last; Code++)
                    GlyphBitmap[Code >> 3] |= (byte)(1 << (Code & 7));
            }
            return true;
        }
        #endregion

        #region Volumes and folders
        /// <summary>The mounted volumes that are ready: device name, label, mount path, file system, serial number and flags.</summary>
        public static unsafe List<VolumeInfo> Volumes
        {
            get
            {
                List<VolumeInfo> Result = new List<VolumeInfo>();
                foreach (DriveInfo Drive in DriveInfo.GetDrives())
                {
                    string DeviceName, MountPath = Drive.RootDirectory.FullName;
                    ulong SerialNumber;
                    uint Flags;
                    try
                    {
                        if (!Drive.IsReady)
                            continue;
                        WindowsVolume.VolumeDevice.GetVolumeInformation(MountPath, out DeviceName, out SerialNumber, out Flags);
                    }
                    catch (IOException)
                    {
                        continue;
                    }
                    char* MountPoint = (char*)System.Runtime.InteropServices.Marshal.StringToHGlobalUni(MountPath);
                    try
                    {
                        NativeLayouts.ed MountPoints = new NativeLayouts.ed { Items = &MountPoint, Count = 1 };
                        fixed (char* Name = DeviceName, Label = Drive.VolumeLabel, Path = MountPath, FileSys = Drive.DriveFormat)
                        {
                            Result.Add(new VolumeInfo(Name, Label, Path, FileSys, &MountPoints, (uint)SerialNumber, Flags));
                        }
                    }
                    finally
                    {
                        System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)MountPoint);
                    }
                }
                return Result;
            }
        }

        /// <summary>True when the folder holds any file or folder.</summary>
        public static bool FolderHasAnyChildObj(string FolderName)
        {
            return Directory.Exists(FolderName) && Directory.EnumerateFileSystemEntries(FolderName).Any();
        }

        /// <summary>
        /// True when the folder holds folders. A folder that another volume is mounted on gives
        /// that volume's name, and a junction gives the folder it leads to.
        /// </summary>
        public static bool FolderHasChildObj(string FolderName, out string MountPointName, out string JunctionName)
        {
            GetReparseNames(FolderName, out MountPointName, out JunctionName);
            return Directory.Exists(FolderName) && Directory.EnumerateDirectories(FolderName).Any();
        }

        /// <summary>
        /// The names a reparse point holds: the volume mounted on it (PrintName), or the item a
        /// link leads to (SubstituteName); empty for an item that is neither.
        /// </summary>
        public static void GetReparseNames(string ItemName, out string PrintName, out string SubstituteName)
        {
            WindowsVolume.ReparsePoint Reparse = WindowsVolume.VolumeDevice.GetReparsePoint(ItemName);
            PrintName = SubstituteName = string.Empty;
            if (Reparse == null)
                return;
            if (Reparse.Tag == WindowsVolume.ReparsePoint.IO_REPARSE_TAG_MOUNT_POINT)
                PrintName = Reparse.PrintName;
            else
                SubstituteName = Reparse.PrintName;
        }

        /// <summary>Opens the volume whose root is VolumeName (such as "C:\\" or "/").</summary>
        public static FileVolumeLinkInfo GetVolumeLink(string VolumeName)
        {
            return new FileVolumeLinkInfo(VolumeName);
        }
        #endregion
    }
}
