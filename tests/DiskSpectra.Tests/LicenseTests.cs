/*
 * Checks how the licence in force decides the level, status and features that FileSLink reports,
 * and that no registration step stores anything without the licence service's confirmation. It
 * also covers a trial that has run out, the demo level switch and how many times LicenseChanged
 * fires. Each test puts a LicenseRecord in force through ApplyLicense, and Dispose removes it, so
 * no licence carries into the next test. Expected statuses pass through ForThisUser, because the
 * account decides the status before the licence does.
 */
using System;
using com.belrenex.diskspectra.link;
using Microsoft.Win32;
using Xunit;

namespace DiskSpectra.Tests
{
    public class LicenseTests : IDisposable
    {
        // Tests begin behind the licence check: a licence is put in force for this process only,
        // through the last step of the registration path, and taken away again after each test.
        private static void InForce(AppLicenseLevel Level, DateTime? Expires = null, int ActivationKind = 0)
        {
            FileSLink.ApplyLicense(new LicenseRecord(Level, Expires, ActivationKind));
        }

        public void Dispose()
        {
            FileSLink.ApplyLicense(null);
        }

        // A user who is not an administrator is denied before the licence is looked at.
        private static AppLicenseStatus ForThisUser(AppLicenseStatus Status)
        {
            return FileSLink.IsAdministrator ? Status : AppLicenseStatus.LicenseDenied;
        }

        private static bool AnyFeature()
        {
            // Any supported member of AppFeature makes this true, so false means the licence
            // grants no feature at all.
            foreach (AppFeature Feature in Enum.GetValues(typeof(AppFeature)))
                if (FileSLink.AppFeatureSupported(Feature))
                    return true;
            return false;
        }

        [Fact]
        public void WithNoLicenceStoredNothingIsLicensed()
        {
            // Nothing is stored here, so Load gives no record, and this applies the same empty
            // state that Dispose leaves.
            FileSLink.ApplyLicense(LicenseRecord.Load());
            LicenseStatus Status = FileSLink.AppLicenseStatus;
            Assert.Equal(AppLicenseLevel.NoLicense, FileSLink.LicenseLevel);
            Assert.Equal(AppLicenseLevel.NoLicense, FileSLink.EffectiveLicenseLevel);
            // With no licence the status is LicenseInvalid, not a trial or upgrade state.
            Assert.Equal(ForThisUser(AppLicenseStatus.LicenseInvalid), Status.StatusLevel);
            Assert.False(Status.IsTmpWebActivation);
            Assert.False(AnyFeature());
        }

        [Fact]
        public void RegistrationWithoutTheServiceConfirmationStoresNothing()
        {
            LicenseStatus Status = FileSLink.AppLicenseStatus;
            // Every registration path fails here: confirming gives false, registering a key gives
            // a nonzero code, no trial key is assigned and an activation code throws. The checks
            // below show that none of them wrote the registry key or a stored record, and that the
            // level stayed NoLicense.
            Assert.False(Status.ConfirmLicenseCode("ABCDE-FGHIJ-KLMNO", 12345, "activation"));
            Assert.NotEqual(0u, Status.RegisterLicKey("ABCDE-FGHIJ-KLMNO", 12345, "activation", TimeSpan.FromHours(1)));
            Assert.False(Status.AssignTrialKey());
            Assert.Throws<ApplicationException>(() => Status.RegisterActivationCode("1234-5678"));
            Assert.Equal(AppLicenseLevel.NoLicense, FileSLink.LicenseLevel);
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Belrenex\DiskSpectra\License"));
            Assert.Null(LicenseRecord.Load());
        }

        [Theory]
        [InlineData(AppLicenseLevel.FreeEdition, AppFeature.DiskSpaceVolumes, AppFeature.DefragFile)]
        [InlineData(AppLicenseLevel.ProEdition, AppFeature.DefragFile, AppFeature.LinkAndStreams)]
        [InlineData(AppLicenseLevel.DemoPremium, AppFeature.ClearFreeAll, AppFeature.QuotaSupport)]
        public void EachEditionStopsAtItsFeatures(AppLicenseLevel Level, AppFeature Has, AppFeature Lacks)
        {
            // Each row names one feature the edition has and one it lacks, so every edition is
            // tested on both sides of its limit.
            InForce(Level);
            Assert.True(FileSLink.AppFeatureSupported(Has));
            Assert.False(FileSLink.AppFeatureSupported(Lacks));
        }

        [Fact]
        public void UltimateHasEveryFeatureAndAnExpiredTrialFallsBackToFree()
        {
            InForce(AppLicenseLevel.UltimateEdition);
            foreach (AppFeature Feature in Enum.GetValues(typeof(AppFeature)))
                Assert.True(FileSLink.AppFeatureSupported(Feature));

            // A trial that ended yesterday keeps its own expired level as LicenseLevel. The
            // effective level drops to Demo_Expired, and the features follow it: DiskSpaceVolumes
            // stays, DefragFile goes.
            InForce(AppLicenseLevel.DemoUltimate, DateTime.Now.AddDays(-1));
            LicenseStatus Status = FileSLink.AppLicenseStatus;
            Assert.Equal(AppLicenseLevel.TrialUltimateExpired, FileSLink.LicenseLevel);
            Assert.Equal(AppLicenseLevel.Demo_Expired, FileSLink.EffectiveLicenseLevel);
            Assert.Equal(ForThisUser(AppLicenseStatus.Upgradable), Status.StatusLevel);
            Assert.True(FileSLink.AppFeatureSupported(AppFeature.DiskSpaceVolumes));
            Assert.False(FileSLink.AppFeatureSupported(AppFeature.DefragFile));
        }

        [Fact]
        public void TheDemoEditionSwitchesOnlyForARunningTrialNotActivatedOnTheWeb()
        {
            int Changes = 0;
            // The handler is removed in finally so that it cannot count changes made by later
            // tests.
            EventHandler Count = (s, e) => Changes++;
            FileSLink.LicenseChanged += Count;
            try
            {
                InForce(AppLicenseLevel.DemoFree, DateTime.Now.AddDays(7));
                Assert.Equal(ForThisUser(AppLicenseStatus.TrialLicense), FileSLink.AppLicenseStatus.StatusLevel);
                // During a running trial that was not activated on the web, setting
                // DemoLicenseLevel changes the reported level, and the features change with it.
                FileSLink.DemoLicenseLevel = AppLicenseLevel.DemoPro;
                Assert.Equal(AppLicenseLevel.DemoPro, FileSLink.LicenseLevel);
                Assert.True(FileSLink.AppFeatureSupported(AppFeature.DefragFile));

                InForce(AppLicenseLevel.DemoFree, DateTime.Now.AddDays(7), LicenseRecord.TmpWebActivation);
                Assert.True(FileSLink.AppLicenseStatus.IsTmpWebActivation);
                // After web activation the same request is ignored and raises no event, and so is
                // the request made under FreeEdition. That is why the count ends at four.
                FileSLink.DemoLicenseLevel = AppLicenseLevel.DemoPro;
                Assert.Equal(AppLicenseLevel.DemoFree, FileSLink.LicenseLevel);

                InForce(AppLicenseLevel.FreeEdition);
                FileSLink.DemoLicenseLevel = AppLicenseLevel.DemoUltimate;
                Assert.Equal(AppLicenseLevel.FreeEdition, FileSLink.LicenseLevel);
            }
            finally
            {
                FileSLink.LicenseChanged -= Count;
            }
            // From nothing to DemoFree, to DemoPro, back to DemoFree, then FreeEdition.
            Assert.Equal(4, Changes);
        }
    }
}
