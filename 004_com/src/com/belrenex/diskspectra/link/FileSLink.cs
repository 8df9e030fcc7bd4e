using System;
using System.Collections.Generic;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// The link's entry point: the licence and its features, the crash record, the computer and
    /// its volumes, folder and reparse queries, and the volume objects.
    /// </summary>
    public static class FileSLink
    {
        public static event EventHandler LicenseChanged;

        public static AppLicenseLevel LicenseLevel { get { throw new NotImplementedException(); } }
        public static AppLicenseLevel EffectiveLicenseLevel { get { throw new NotImplementedException(); } }
        public static AppLicenseLevel DemoLicenseLevel
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        public static LicenseStatus AppLicenseStatus { get { throw new NotImplementedException(); } }
        public static LicenseLinkInfo AppLicLinkInfo { get { throw new NotImplementedException(); } }

        public static bool AppFeatureSupported(AppFeature Feature)
        {
            throw new NotImplementedException();
        }

        public static void RunAsAdmin(IntPtr OwnerWindow, string ExePath)
        {
            throw new NotImplementedException();
        }

        public static void OpenDoc(string DocName)
        {
            throw new NotImplementedException();
        }

        public static void RecordAppException(Exception AppException, out string ErrorID)
        {
            throw new NotImplementedException();
        }

        public static void RecordAppExcOperation(string OperationText, ref string ErrorID)
        {
            throw new NotImplementedException();
        }

        public static void ClearAppExceptionErrors(string ErrorID)
        {
            throw new NotImplementedException();
        }

        public static string ErrFilesKeyName { get { throw new NotImplementedException(); } }

        public static bool FolderHasAnyChildObj(string FolderName)
        {
            throw new NotImplementedException();
        }

        public static bool FolderHasChildObj(string FolderName, out string MountPointName, out string JunctionName)
        {
            throw new NotImplementedException();
        }

        public static void GetReparseNames(string ItemName, out string PrintName, out string SubstituteName)
        {
            throw new NotImplementedException();
        }

        /// <summary>Opens the volume whose root is VolumeName (such as "C:\\" or "/").</summary>
        public static FileVolumeLinkInfo GetVolumeLink(string VolumeName)
        {
            return new FileVolumeLinkInfo(VolumeName);
        }

        public static List<VolumeInfo> Volumes { get { throw new NotImplementedException(); } }

        public static bool LoadFontGlyphData(IntPtr FontHandle, out byte[] GlyphBitmap)
        {
            throw new NotImplementedException();
        }

        public static ulong PhysicalMemory { get { throw new NotImplementedException(); } }

        public static SystemGenInfo SysInfo { get { throw new NotImplementedException(); } }
    }
}
