/*
 * Holds a product id, a product version and an instance Guid that are fixed when the object is
 * built, and exposes them through read-only properties.
 */
using System;

namespace com.belrenex.diskspectra.link
{
    public class LicenseLinkInfo
    {
        #region Private Vars
        private UInt16 m_LinkProdID;
        private UInt16 m_LinkProdVer;
        private Guid m_LinkProdInstID;
        #endregion
        #region Public Properties
        public UInt16 LicProdReqID
        {
            get
            {
                UInt16 LicProdReqID = m_LinkProdID;
                return LicProdReqID;
            }
        }
        public UInt16 LicProdReqVer
        {
            get
            {
                UInt16 LicProdReqVer = m_LinkProdVer;
                return LicProdReqVer;
            }
        }
        public Guid LicProdReqInstID
        {
            get
            {
                Guid LicProdReqInstID = m_LinkProdInstID;
                return LicProdReqInstID;
            }
        }
        #endregion
        #region Constructors, Destructors
        /// <summary>
        /// Internal, so only code in this assembly can create one; the three values are stored as
        /// given and no shown member changes them later.
        /// </summary>
        internal LicenseLinkInfo(UInt16 ProdID, UInt16 ProdVer, Guid ProdInstID)
        {
            m_LinkProdID = ProdID;
            m_LinkProdVer = ProdVer;
            m_LinkProdInstID = ProdInstID;
        }
        #endregion
    }
}
