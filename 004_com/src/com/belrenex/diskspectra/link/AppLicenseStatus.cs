namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// State of the stored licence. LicenseDenied shares its number with
    /// ProcessLicense.AdminLevelStatus.AdminVerifyNoAdmin.
    /// </summary>
    public enum AppLicenseStatus
    {
        Inactive = 0,
        TrialLicense = 1,
        Upgradable = 2,
        LicenseDenied = 3,
        LicenseInvalid = 4,
        TrialUsed = 5,
        LicenseExceeded = 6,
        LicenseNotice = 7
    }
}
