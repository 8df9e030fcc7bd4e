namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// The administrator check made with the licence. Its statuses share the numbers of
    /// AppLicenseStatus.
    /// </summary>
    public class ProcessLicense
    {
        public enum AdminLevelStatus
        {
            /// <summary>Not run by an administrator; the same number as AppLicenseStatus.LicenseDenied.</summary>
            AdminVerifyNoAdmin = AppLicenseStatus.LicenseDenied
        }

        private ProcessLicense()
        {
        }
    }
}
