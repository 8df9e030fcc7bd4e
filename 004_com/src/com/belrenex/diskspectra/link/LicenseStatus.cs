using System;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// Holds a licence status and an unmanaged pointer to licence instance data. RevisionLevel and
    /// IsTmpWebActivation read through that pointer.
    /// </summary>
    public class LicenseStatus : IDisposable
    {
        #region Private Vars
        private unsafe FileInfoLicInfo* m_LicInstInfo;
        private AppLicenseStatus m_Status;
        private AppLicenseLevel m_Level;
        private string m_StatusMsg;
        private ValueType m_Expires;
        /// <summary>RegisterLicKey's errors: the key was not confirmed; it could not be stored.</summary>
        private const uint c_ErrNotConfirmed = 0x80090006;
        private const uint c_ErrNotStored = 0x80070005;
        #endregion
        #region Constructors
        /// <summary>
        /// Works out the status of the licence in force: denied to a user who is not an
        /// administrator, invalid when no licence is stored, a running trial, or a registered
        /// edition or expired trial that can be upgraded.
        /// </summary>
        internal unsafe LicenseStatus()
        {
            LicenseRecord Record = FileSLink.License;
            DateTime Now = DateTime.Now;
            m_LicInstInfo = null;
            m_Expires = null;
            m_Level = (Record == null) ? AppLicenseLevel.NoLicense : Record.LevelAt(Now);
            if (Record != null)
            {
                m_LicInstInfo = (FileInfoLicInfo*)System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(FileInfoLicInfo));
                m_LicInstInfo->ActivationKind = Record.ActivationKind;
                m_LicInstInfo->RevisionLevel = Record.RevisionLevel;
                if (Record.IsTrial)
                    m_Expires = Record.Expires.Value;
            }
            if (!FileSLink.IsAdministrator)
            {
                m_Status = AppLicenseStatus.LicenseDenied;
                m_StatusMsg = "Disk Spectra must be run by an administrator account.";
            }
            else if (Record == null)
            {
                m_Status = AppLicenseStatus.LicenseInvalid;
                m_StatusMsg = "Disk Spectra is not licensed on this computer.";
            }
            else if (Record.IsExpiredAt(Now))
            {
                m_Status = AppLicenseStatus.Upgradable;
                m_StatusMsg = string.Format("The trial license expired on {0:d}.", Record.Expires.Value);
            }
            else
            {
                m_Status = Record.IsTrial ? AppLicenseStatus.TrialLicense : AppLicenseStatus.Upgradable;
                m_StatusMsg = string.Empty;
            }
        }
        ~LicenseStatus()
        {
            Dispose(false);
        }
        #endregion
        #region Registration
        /// <summary>
        /// Checks the licence service's confirmation of a key: its confirm id and activation data.
        /// </summary>
        public bool ConfirmLicenseCode(string LicKey, ulong ConfirmID, string ProdRegActivation)
        {
            return LicenseRecord.Confirm(LicKey, ConfirmID, ProdRegActivation, TimeSpan.Zero) != null;
        }
        /// <summary>
        /// Installs a key that the licence service confirmed: stores it and puts it in force.
        /// Gives 0 when installed, else an error code.
        /// </summary>
        public uint RegisterLicKey(string LicKey, ulong ConfirmID, string ProdRegActivation, TimeSpan RegTime)
        {
            LicenseRecord Record = LicenseRecord.Confirm(LicKey, ConfirmID, ProdRegActivation, RegTime);
            if (Record == null)
                return c_ErrNotConfirmed;
            try
            {
                Record.Save(LicKey, ConfirmID, ProdRegActivation, RegTime);
            }
            catch (Exception)
            {
                return c_ErrNotStored;
            }
            FileSLink.ApplyLicense(Record);
            return 0;
        }
        /// <summary>
        /// A temporary trial key made on this computer when no trial could be fetched. No key is
        /// made without the licence service, so none is assigned.
        /// </summary>
        public bool AssignTrialKey()
        {
            return false;
        }
        /// <summary>
        /// Activates a trial with a code entered by hand. The code is checked by the licence
        /// service alone and cannot be verified here, so it is refused.
        /// </summary>
        public void RegisterActivationCode(string ActivationCode)
        {
            throw new ApplicationException("The activation code could not be verified.");
        }
        #endregion
        #region Private, Protected Functions
        private void DisposeLicense()
        {
            this.ReleaseLicenseInfo();
            System.GC.SuppressFinalize(this);
        }
        private unsafe void ReleaseLicenseInfo()
        {
            // The pointer is set to null after this call, so properties read after disposal pass a
            // null pointer.
            Module1.kcp(m_LicInstInfo);
            m_LicInstInfo = null;
        }
        
        /// <summary>
        /// Returned boxed as ValueType. Callers must unbox it to the concrete type and check it for
        /// null.
        /// </summary>
        public ValueType Expiration
        {
            get
            {
                ValueType Expiration = m_Expires;
                return Expiration;
            }
        }
        public unsafe bool IsTmpWebActivation
        {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            get
            {
                // True only when the value read through the licence pointer equals 10.
                int tempVar = (int)((Module1.krx(m_LicInstInfo) == 10) ? 1 : 0);
                bool ReturnVar = Convert.ToBoolean(tempVar);
                return ReturnVar;
            }
        }
        public AppLicenseStatus StatusLevel
        {
            get
            {
                AppLicenseStatus StatusLevel = m_Status;
                return StatusLevel;
            }
        }
        public string StatusMessage
        {
            get
            {
                string StatusMessage = m_StatusMsg;
                return StatusMessage;
            }
        }
        public AppLicenseLevel LicenseLevel
        {
            get
            {
                AppLicenseLevel LicenseLevel = m_Level;
                return LicenseLevel;
            }
        }
        public unsafe UInt16 RevisionLevel
        {
            get
            {
                UInt16 RevisionLevel = Module1.krw(m_LicInstInfo);
                return RevisionLevel;
            }
        }
        #endregion
        #region Overrides Functions
        protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.DisposeLicense();
            }
            else
            {
                this.ReleaseLicenseInfo();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        #endregion
    }
}
