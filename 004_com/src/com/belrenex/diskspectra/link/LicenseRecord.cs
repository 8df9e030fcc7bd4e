using System;
using Microsoft.Win32;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// The licence in force on this computer: the edition (or the trial edition being run), when
    /// a trial expires, and how it was activated. A licence is stored, in the registry, only
    /// after the licence service has confirmed it, and a stored licence counts only when its
    /// confirmation checks again.
    /// </summary>
    internal class LicenseRecord
    {
        /// <summary>The activation kind of a temporary web activation.</summary>
        internal const int TmpWebActivation = 10;
        private const string c_LicenseKey = @"SOFTWARE\Belrenex\DiskSpectra\License";

        private AppLicenseLevel m_Level;
        private DateTime? m_Expires;
        private int m_ActivationKind;
        private ushort m_RevisionLevel;
        private string m_LicKey;

        internal LicenseRecord(AppLicenseLevel Level, DateTime? Expires, int ActivationKind)
        {
            m_Level = Level;
            m_Expires = Expires;
            m_ActivationKind = ActivationKind;
            m_RevisionLevel = 1;
        }

        /// <summary>The edition, or for a trial the demo edition being run.</summary>
        internal AppLicenseLevel Level
        {
            get { return m_Level; }
            set { m_Level = value; }
        }
        internal DateTime? Expires { get { return m_Expires; } }
        internal int ActivationKind { get { return m_ActivationKind; } }
        internal ushort RevisionLevel { get { return m_RevisionLevel; } }
        internal bool IsTrial { get { return m_Expires.HasValue; } }
        /// <summary>True when this licence came from, and goes back to, the store.</summary>
        internal bool IsStored { get { return m_LicKey != null; } }

        internal bool IsExpiredAt(DateTime Now)
        {
            return m_Expires.HasValue && m_Expires.Value <= Now;
        }

        /// <summary>The level as the licence shows it: an expired trial shows which trial expired.</summary>
        internal AppLicenseLevel LevelAt(DateTime Now)
        {
            if (!IsExpiredAt(Now))
                return m_Level;
            switch (m_Level)
            {
                case AppLicenseLevel.DemoPro: return AppLicenseLevel.TrialProExpired;
                case AppLicenseLevel.DemoPremium: return AppLicenseLevel.TrialPremiumExpired;
                case AppLicenseLevel.DemoUltimate: return AppLicenseLevel.TrialUltimateExpired;
                default: return AppLicenseLevel.TrialNoneExpired;
            }
        }

        /// <summary>
        /// Checks the licence service's confirmation (its confirm id and activation data) of a key
        /// and gives the licence it confirms. The service signs that data with verification data
        /// of its own, which this build does not hold, so no confirmation is accepted: the result
        /// is always null and no licence is made from it.
        /// </summary>
        internal static LicenseRecord Confirm(string LicKey, ulong ConfirmID, string Activation, TimeSpan RegTime)
        {
            return null;
        }

        /// <summary>The stored licence, when there is one and its confirmation checks again.</summary>
        internal static LicenseRecord Load()
        {
            try
            {
                using (RegistryKey Key = Registry.LocalMachine.OpenSubKey(c_LicenseKey))
                {
                    if (Key == null)
                        return null;
                    string LicKey = Key.GetValue("Key") as string;
                    string Activation = Key.GetValue("Activation") as string;
                    ulong ConfirmID;
                    long RegTicks;
                    if (string.IsNullOrEmpty(LicKey) || !ulong.TryParse(Key.GetValue("ConfirmID") as string, out ConfirmID)
                        || !long.TryParse(Key.GetValue("RegTime") as string, out RegTicks))
                        return null;
                    LicenseRecord Record = Confirm(LicKey, ConfirmID, Activation, new TimeSpan(RegTicks));
                    if (Record != null)
                    {
                        Record.m_LicKey = LicKey;
                        AppLicenseLevel DemoLevel;
                        if (Record.IsTrial && Enum.TryParse(Key.GetValue("DemoLevel") as string, out DemoLevel))
                            Record.m_Level = DemoLevel;
                    }
                    return Record;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Stores a licence that the service confirmed, with its confirmation.</summary>
        internal void Save(string LicKey, ulong ConfirmID, string Activation, TimeSpan RegTime)
        {
            using (RegistryKey Key = Registry.LocalMachine.CreateSubKey(c_LicenseKey))
            {
                Key.SetValue("Key", LicKey);
                Key.SetValue("ConfirmID", ConfirmID.ToString());
                Key.SetValue("Activation", Activation ?? string.Empty);
                Key.SetValue("RegTime", RegTime.Ticks.ToString());
            }
            m_LicKey = LicKey;
        }

        /// <summary>Keeps the chosen demo edition of a stored trial.</summary>
        internal void SaveDemoLevel()
        {
            if (!IsStored)
                return;
            using (RegistryKey Key = Registry.LocalMachine.CreateSubKey(c_LicenseKey))
            {
                Key.SetValue("DemoLevel", m_Level.ToString());
            }
        }
    }
}
