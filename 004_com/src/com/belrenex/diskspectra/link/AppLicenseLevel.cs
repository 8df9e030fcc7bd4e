namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// Licence edition in force: the registered editions, the trial (demo) of each edition, the
    /// expired trials, and the states with no licence.
    /// </summary>
    public enum AppLicenseLevel
    {
        NoLicense = 0,
        /// <summary>Not a level the link reports; a starting value meaning "not yet set".</summary>
        Standard,
        FreeEdition,
        ProEdition,
        PremiumEdition,
        UltimateEdition,
        DemoFree,
        DemoPro,
        DemoPremium,
        DemoUltimate,
        TrialNoneExpired,
        TrialProExpired,
        TrialPremiumExpired,
        TrialUltimateExpired,
        /// <summary>The effective level once a trial has expired.</summary>
        Demo_Expired
    }
}
