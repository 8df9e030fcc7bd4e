/*
 * Takes a one-time snapshot of a single file system item's details from a FileObjDetail and its
 * volume's data, exposed through read-only properties. The constructor first stores the volume
 * flags and the quota state, because the *Supported properties it reads later depend on them.
 * Optional values are copied only when they apply: quota charge and ratio for a nonzero quota ID,
 * quota names when the volume and the app feature allow them, security values when the volume
 * keeps persistent ACLs, and fragment details for fragmented items. Nullable fields stay null when
 * they do not apply. The alternate stream count is derived from the item's data extent records.
 */
using System;
using System.Collections.Generic;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra.data
{
    /// <summary>
    /// Has no setters; every value is fixed when the constructor returns.
    /// </summary>
    public class FSUpdateObject
    {
        private string m_ItemName = string.Empty;
        private string m_FullName = string.Empty;
        private uint m_ClusterCount;

        private bool m_QuotasEnabled;
        private ulong m_QuotaCharge;
        private double m_QuotaRatio;
        private string m_OwnerName = string.Empty;
        private string m_QuotaName = string.Empty;
        /// <summary>
        /// The sort form of the quota name, which differs from m_QuotaName only for unnamed quotas.
        /// </summary>
        private string m_NumericQuotaName = string.Empty;

        private double m_SizeRatio;
        private ushort m_LinkCount;
        private ulong m_VolumeUsed;
        private ulong m_FileSize;
        private ulong m_AttrVals;
        private ulong m_DirChildSpaceUsed;
        private ushort m_AltStreamsCount;

        /// <summary>
        /// These stay null unless the item is fragmented, or unless the volume supports security
        /// IDs.
        /// </summary>
        private System.Nullable<uint> m_FragmentIndex = null;
        private System.Nullable<uint> m_FragmentCount = null;

        private System.Nullable<uint> m_SecurityID = null;
        private System.Nullable<uint> m_SecurityIntegrity = null;
        private System.Nullable<uint> m_SecurityIntegrityPolicy = null;

        private FileSystemFlags m_VolumeFSFlags;

        internal FSUpdateObject(FileObjDetail SrcData, FileVolumeData FileVolume)
        {
            List<FileObjDetailExtents> DataExtents = SrcData.DataExtentsList;
            UInt32 iQuotaID = SrcData.QuotaID;

            // These two must be set before QuotaNamesSupported and SecurityIDsSupported are read
            // below. Otherwise those checks would see default flags and would always be false.
            m_QuotasEnabled = FileVolume.QuotasEnabled;
            m_VolumeFSFlags = FileVolume.VolumeFlags;

            m_ItemName = SrcData.Name;
            m_FullName = SrcData.FullName;
            m_OwnerName = SrcData.OwnerName;
            m_LinkCount = SrcData.LinkCount;
            // For a quota ID of 0, the charge and ratio keep their default of 0.
            if (iQuotaID > 0u)
            {
                m_QuotaCharge = SrcData.QuotaCharge;
                m_QuotaRatio = SrcData.QuotaRatio;
            }

            m_SizeRatio = SrcData.SizeRatio;
            m_VolumeUsed = SrcData.VolumeUsed; 
            m_ClusterCount = SrcData.GetClusterCount(true, true, true);
            m_FileSize = SrcData.FileSize;
            m_AttrVals = SrcData.AttrFlags;
            m_DirChildSpaceUsed = SrcData.DirEntriesSize;

            // If quotas are unavailable or the quota ID is 0, both quota names stay empty.
            if (QuotaNamesSupported)
            {
                if (iQuotaID > 0u)
                {
                    if (string.IsNullOrEmpty(SrcData.QuotaName))
                    {
                        // For an unnamed quota with ID 1234, the display form is " #1,234", with a
                        // culture-dependent group separator. The compare form is
                        // "#0000000000001234", zero-padded to 16 digits so that string ordering
                        // matches numeric ordering.
                        m_QuotaName = string.Format(" #{0:N0}", SrcData.QuotaID);
                        m_NumericQuotaName = string.Format("#{0:D16}", SrcData.QuotaID);
                    }
                    else
                    {
                        // A named quota uses the same string for both display and comparison.
                        m_QuotaName = m_NumericQuotaName = SrcData.QuotaName;
                    }
                }
            }

            // When the volume lacks persistent ACLs, all three security values stay null.
            if (SecurityIDsSupported)
            {
                m_SecurityID = SrcData.SecurityID;
                m_SecurityIntegrity = SrcData.SecurityIntegrity;
                m_SecurityIntegrityPolicy = SrcData.SecurityIntegrityPolicy;
            }

            // Counts the extent records that the code marks as data streams. A named record always
            // counts, but an unnamed record counts only for a directory. For example, a file with
            // an unnamed stream and two named streams gives 2, and a directory with only an
            // unnamed data record gives 1.
            if (!object.ReferenceEquals(null, DataExtents))
            {
                foreach (FileObjDetailExtents ExtentRecord in DataExtents)
                {
                    if((uint)ExtentRecord.AttrType == 0x80)
                    {
                        // Data stream (attribute)
                        if (string.IsNullOrEmpty(ExtentRecord.AttrName))
                        {
                            if (SrcData.IsDirectory)
                            {
                                // Directory data attribute - Alt stream container
                                ++m_AltStreamsCount;
                            }
                        }
                        else
                        {
                            // Alt stream
                            ++m_AltStreamsCount;
                        }
                    }
                }
            }

            // The fragment index and count stay null for items that are not fragmented.
            if (SrcData.IsFragmented)
            {
                m_FragmentIndex = SrcData.FragmentIndex;
                m_FragmentCount = SrcData.FragmentCount;
            }
        }

        public string FullName
        {
            get
            {
                return m_FullName;
            }
        }

        public string OwnerName
        {
            get
            {
                return m_OwnerName;
            }
        }

        public string QuotaName
        {
            get
            {
                return m_QuotaName;
            }
        }

        /// <summary>
        /// The zero-padded numeric form for unnamed quotas, and the quota name itself otherwise;
        /// empty when no quota name applies.
        /// </summary>
        public string CompareQuotaName
        {
            get
            {
                return m_NumericQuotaName;
            }
        }

        public string Name
        {
            get
            {
                return m_ItemName;
            }
        }

        public UInt32? FragmentIndex
        {
            get
            {
                return m_FragmentIndex;
            }
        }

        public UInt32? FragmentCount
        {
            get
            {
                return m_FragmentCount;
            }
        }

        public UInt32 ClusterCount
        {
            get
            {
                return m_ClusterCount;
            }
        }

        public UInt64 VolumeUsed
        {
            get
            {
                return m_VolumeUsed;
            }
        }

        public UInt64 FileSize
        {
            get
            {
                return m_FileSize;
            }
        }

        public UInt64 AttrVals
        {
            get
            {
                return m_AttrVals;
            }
        }

        public UInt64 DirChildEntriesSize
        {
            get
            {
                return m_DirChildSpaceUsed;
            }
        }

        public ulong QuotaCharge
        {
            get
            {
                return m_QuotaCharge;
            }
        }

        public double QuotaRatio
        {
            get
            {
                return m_QuotaRatio;
            }
        }

        public double SizeRatio
        {
            get
            {
                return m_SizeRatio;
            }
        }

        public UInt16 LinkCount
        {
            get
            {
                return m_LinkCount;
            }
        }

        public UInt16 AltStreamsCount
        {
            get
            {
                return m_AltStreamsCount;
            }
        }


        public UInt32? SecurityID
        {
            get
            {
                return m_SecurityID;
            }
        }

        public UInt32? SecurityIntegrity
        {
            get
            {
                return m_SecurityIntegrity;
            }
        }
        
        public UInt32? SecurityIntegrityPolicy
        {
            get
            {
                return m_SecurityIntegrityPolicy;
            }
        }

        /// <summary>
        /// True only when the volume flags include FILE_PERSISTENT_ACLS.
        /// </summary>
        public bool SecurityIDsSupported
        {
            get
            {
                return((m_VolumeFSFlags & FileSystemFlags.FILE_PERSISTENT_ACLS) == FileSystemFlags.FILE_PERSISTENT_ACLS);
            }
        }

        /// <summary>
        /// Needs both the volume's quota-support flag and the quota-enabled state that was captured
        /// at construction.
        /// </summary>
        public bool QuotasEnabled
        {
            get
            {
                return QuotasSupported && m_QuotasEnabled;
            }
        }

        public bool QuotasSupported
        {
            get
            {
                return ((m_VolumeFSFlags & FileSystemFlags.FILE_VOLUME_QUOTAS) == FileSystemFlags.FILE_VOLUME_QUOTAS);
            }
        }

        /// <summary>
        /// Adds the app feature check for quota usage information on top of QuotasEnabled.
        /// </summary>
        public bool QuotaDisplaySupported
        {
            get
            {
                return QuotasEnabled && FileSLink.AppFeatureSupported(AppFeature.QuotaUsageInfo);
            }
        }

        /// <summary>
        /// The constructor reads this property to decide whether it fills the quota names.
        /// </summary>
        public bool QuotaNamesSupported
        {
            get
            {
                return QuotasEnabled && FileSLink.AppFeatureSupported(AppFeature.QuotaOwnerNotes);
            }
        }
    }
}
