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
        #endregion
        #region Constructors
        internal LicenseStatus()
        {
            throw new NotImplementedException();
        }
        #endregion
        #region Registration
        public bool ConfirmLicenseCode(string LicKey, ulong ConfirmID, string ProdRegActivation)
        {
            throw new NotImplementedException();
        }
        public uint RegisterLicKey(string LicKey, ulong ConfirmID, string ProdRegActivation, TimeSpan RegTime)
        {
            throw new NotImplementedException();
        }
        public bool AssignTrialKey()
        {
            throw new NotImplementedException();
        }
        public void RegisterActivationCode(string ActivationCode)
        {
            throw new NotImplementedException();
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
