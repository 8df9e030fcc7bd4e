/*
 * Models a file or folder entry that is displayed and sorted, mixing values each subclass supplies
 * (name, size, write time, attributes, notes) with optional extra data held in one attached
 * FSUpdateObject. Most public properties read that attached object and return null, zero or empty
 * text when none is attached, so they can be read whether or not one has been set. Image type and
 * last-write text are computed once on first read and cached until ResetData clears them.
 * CompareToFSObj orders two entries by the sort order held in AppOptions and breaks ties by
 * falling through to other sort keys until a name or text comparison settles it.
 */
using System;
using System.IO;

namespace com.belrenex.diskspectra.data
{
    /// <summary>
    /// Subclasses supply the abstract traits below. The concrete members share the private
    /// m_UpdateInfo, which a subclass can only set through InternalUpdateInfo.
    /// </summary>
    public abstract class FSInfoObject : IComparable
    {
        #region Traits

        /// <summary>
        /// Read once by ImageType and cached there, so a subclass whose image type changes must
        /// call ResetData before the new value is seen.
        /// </summary>
        protected abstract ItemImageInstanceType DerivedImageType { get; }
        /// <summary>
        /// Up to the implementer on how the time value is produced, or whether is applies at all.
        /// The value should be customized per instance, and is depenedent on intended use. Ideally,
        /// the most granular value, last write time, but can be sorted by various means as well.
        /// </summary>
        protected abstract string DerivedLastWriteText { get; }

        protected abstract string Name { get; }
        /// <summary>
        /// Signed size used by FileSize and by the size sort orders; FileSize treats a negative
        /// value, or a getter that throws, as "unknown" and falls back to the attached data.
        /// </summary>
        protected abstract long SizeValue { get; }
        /// <summary>
        /// The Change sort orders compare this with exact DateTime equality, and only an exact tie
        /// falls back to the name comparison.
        /// </summary>
        protected abstract DateTime LastWriteTime { get; }
        /// <summary>
        /// The notes sort orders treat zero as "no value" and place entries with a nonzero value
        /// ahead of entries with zero.
        /// </summary>
        protected abstract ulong NotesValue { get; }
        /// <summary>
        /// Compared as an unsigned number by the Attr sort orders; GetAttrValue builds a value in
        /// the layout those orders expect.
        /// </summary>
        public abstract ulong AttrValue { get; }
        /// <summary>
        /// Only SizeAsc reads this, to group files ahead of directories before comparing sizes.
        /// </summary>
        public abstract bool IsDirectory { get; }
        /// <summary>
        /// Final tie breaker for most sort orders, compared with string.CompareTo, which uses the
        /// current culture.
        /// </summary>
        public abstract string DispName { get; }
        /// <summary>
        /// The concrete getters in this class read the private m_UpdateInfo, not this property, so
        /// an override has to store its value through InternalUpdateInfo for those getters to see
        /// it.
        /// </summary>
        public abstract FSUpdateObject UpdateInfo { get; set; }
        /// <summary>
        /// RatioSizeValue uses the Length of this object when it is a FileInfo, and returns 0 when
        /// it is null.
        /// </summary>
        public abstract FileSystemInfo FileSysInfo { get; }
        public abstract int CompareTo(Object obj);
        #endregion

        /// <summary>
        /// Case-insensitive prefix match that turns a path under the base folder into a ".\"
        /// relative name. For example, base "C:\Data" and child "C:\data\x" give ".\x", and a path
        /// equal to the base gives ".". Any other path, such as the sibling "C:\Data2", is shown in
        /// full.
        /// </summary>
        protected static string BaseRelativeName(string childFullName, string baseFullName)
        {
            // The length test runs first so that Substring and the character index stay in range.
            // After the case-insensitive prefix test, the match must end at a path boundary: the
            // two strings are the same length, the base already ends with a separator, or the
            // child's next character is a separator. That boundary test is what keeps "C:\Data2"
            // from matching base "C:\Data".
            if ((baseFullName.Length <= childFullName.Length) && (baseFullName.ToUpper() == childFullName.Substring(0,baseFullName.Length).ToUpper())
                && ((baseFullName.Length == childFullName.Length) || baseFullName.EndsWith(Path.DirectorySeparatorChar.ToString()) || (childFullName[baseFullName.Length] == Path.DirectorySeparatorChar)))
            {
                // Remainder after the base. For base "C:\Data\" and child "C:\Data\x" this is "x";
                // for base "C:\Data" it is "\x".
                string tStr = childFullName.Substring(baseFullName.Length);
                // A separator is put back only when the base swallowed it, so both base forms
                // above give ".\x". When the paths are equal the remainder is empty and stays
                // empty, which gives ".".
                if ((tStr.Length > 0) && (tStr[0] != Path.DirectorySeparatorChar))
                    tStr = Path.DirectorySeparatorChar+tStr;
                childFullName = '.' + tStr;
            }
            // A child that did not match is returned unchanged, as the full path.
            return childFullName;
        }

        #region Member variables 'n setters/getters

        /// <summary>
        /// Backing store for every property that reads attached data; null means no data is
        /// attached, and each getter checks for that before reading.
        /// </summary>
        FSUpdateObject m_UpdateInfo = null;
        /// <summary>
        /// Setting the instance that is already attached returns early without assigning it again.
        /// </summary>
        protected FSUpdateObject InternalUpdateInfo
        {
            get { return m_UpdateInfo; }
            set
            {
                if (Object.ReferenceEquals(value, m_UpdateInfo)) return;
                m_UpdateInfo = value;
            }
        }

        /// <summary>
        /// Null when no data is attached. FragmentAsc and FragmentDesc place entries that have an
        /// index ahead of entries without one.
        /// </summary>
        public uint? FragmentIndexValue
        {
            get
            {
                if (Object.ReferenceEquals(null, m_UpdateInfo))
                    return null;
                return m_UpdateInfo.FragmentIndex;
            }
            protected set { }
        }
        /// <summary>
        /// Null when no data is attached; read by the FragCount sort orders, which place entries
        /// without a count last.
        /// </summary>
        public uint? FragmentCountValue
        {
            get
            {
                if (Object.ReferenceEquals(null, m_UpdateInfo))
                    return null;
                return m_UpdateInfo.FragmentCount;
            }
            protected set { }
        }
        /// <summary>
        /// Null when no data is attached; read by the Clusters sort orders.
        /// </summary>
        public uint? ClusterCountValue
        {
            get
            {
                if (Object.ReferenceEquals(null, m_UpdateInfo))
                    return null;
                return m_UpdateInfo.ClusterCount;
            }
            protected set { }
        }

        /// <summary>
        /// The size that ratios are based on. It returns 0 when either FileSysInfo or the attached
        /// data is missing. A FileInfo gives its own Length. Anything else, such as a directory,
        /// gives DirChildEntriesSize when that is above zero, otherwise FileSize. For example, a
        /// directory whose attached data has DirChildEntriesSize 0 and FileSize 4096 gives 4096.
        /// </summary>
        public UInt64 RatioSizeValue
        {
            get
            {
                if (Object.ReferenceEquals(this.FileSysInfo, null)
                    || Object.ReferenceEquals(m_UpdateInfo, null))
                {
                    return 0;
                }
                if (this.FileSysInfo is FileInfo)
                {
                    return (UInt64)((FileInfo)this.FileSysInfo).Length;
                }
                if (Object.ReferenceEquals(null, m_UpdateInfo))
                {
                    return 0;
                }
                if (m_UpdateInfo.DirChildEntriesSize > 0)
                {
                    return m_UpdateInfo.DirChildEntriesSize;
                }
                return m_UpdateInfo.FileSize;
            }
        }

        /// <summary>
        /// 0 when no data is attached; the Ratio sort orders treat 0 or less as "no ratio" and
        /// place those entries last.
        /// </summary>
        public Double RatioValue
        {
            get
            {
                if (!Object.ReferenceEquals(null, m_UpdateInfo))
                {
                    return m_UpdateInfo.SizeRatio;
                }
                return 0;
            }
        }

        /// <summary>
        /// Null unless three gates pass: data is attached, quota display is supported (anything but
        /// true fails), and, when quota names are supported, the quota name is not null or empty.
        /// The Quota sort orders treat null as "no charge".
        /// </summary>
        public UInt64? QuotaCharge
        {
            get
            {
                if (Object.ReferenceEquals(null, m_UpdateInfo))
                {
                    return null;
                }
                if (m_UpdateInfo.QuotaDisplaySupported != true)
                {
                    return null;
                }
                if (m_UpdateInfo.QuotaNamesSupported == true && string.IsNullOrEmpty(m_UpdateInfo.QuotaName))
                {
                    return null;
                }
                return m_UpdateInfo.QuotaCharge;
            }
        }

        /// <summary>
        /// 0.0 unless data is attached and quota display is supported. It does not apply the
        /// quota-name gate that QuotaCharge applies.
        /// </summary>
        public Double QuotaRatioValue
        {
            get
            {
                if (!Object.ReferenceEquals(null, m_UpdateInfo)
                    && m_UpdateInfo.QuotaDisplaySupported == true)
                {
                    return m_UpdateInfo.QuotaRatio;
                }
                return 0.0;
            }
        }

        /// <summary>
        /// Null when no data is attached; the Used sort orders place entries with null first in
        /// ascending order.
        /// </summary>
        public UInt64? VolumeUsed
        {
            get
            {
                if (Object.ReferenceEquals(null, m_UpdateInfo))
                {
                    return null;
                }
                return m_UpdateInfo.VolumeUsed;
            }
        }

        /// <summary>
        /// Empty text when no data is attached; otherwise whatever OwnerName holds.
        /// </summary>
        public string OwnerText
        {
            get
            {
                if (!Object.ReferenceEquals(null, m_UpdateInfo))
                {
                    return m_UpdateInfo.OwnerName;
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// The QuotaID sort orders compare this value, not QuotaIDText.
        /// </summary>
        public string QuotaCompareStr
        {
            get
            {
                if (!Object.ReferenceEquals(null, m_UpdateInfo))
                {
                    return m_UpdateInfo.CompareQuotaName;
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// The same QuotaName that gates QuotaCharge when quota names are supported.
        /// </summary>
        public string QuotaIDText
        {
            get
            {
                if (!Object.ReferenceEquals(null, m_UpdateInfo))
                {
                    return m_UpdateInfo.QuotaName;
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Null when no data is attached; SecurityID sorts place null first in ascending order and
        /// break ties by size.
        /// </summary>
        public UInt32? SecurityID
        {
            get
            {
                if (Object.ReferenceEquals(null, m_UpdateInfo))
                    return null;
                return m_UpdateInfo.SecurityID;
            }
        }
        /// <summary>
        /// Null when no data is attached; the SecurityIntegrity sort orders compare this first and
        /// consult SecurityIntegrityPolicy only on a tie.
        /// </summary>
        public UInt32? SecurityIntegrity
        {
            get
            {
                if (Object.ReferenceEquals(null, m_UpdateInfo))
                    return null;
                return m_UpdateInfo.SecurityIntegrity;
            }
        }
        /// <summary>
        /// Null when no data is attached; the SecurityIntegrity sort orders split this value into
        /// its low 16 bits and bit 0x40.
        /// </summary>
        public UInt32? SecurityIntegrityPolicy
        {
            get
            {
                if (Object.ReferenceEquals(null, m_UpdateInfo))
                    return null;
                return m_UpdateInfo.SecurityIntegrityPolicy;
            }
        }

        /// <summary>
        /// Prefers the subclass's SizeValue. A negative value, or an exception from the getter,
        /// falls through to the attached FileSize, and then to 0. For example, SizeValue -1 with
        /// attached FileSize 512 gives 512, and -1 with no attached data gives 0.
        /// </summary>
        public UInt64 FileSize
        {
            get
            {
                try
                {
                    // The empty catch further down means a throwing SizeValue is handled exactly
                    // like a negative one.
                    long SignVal = this.SizeValue;
                    if (SignVal >= 0L)
                    {
                        return (UInt64)SignVal;
                    }
                }
                catch { }
                if (!Object.ReferenceEquals(null, m_UpdateInfo))
                {
                    return m_UpdateInfo.FileSize;
                }
                return 0;
            }
        }

        /// <summary>
        /// Null until ImageType first reads DerivedImageType; ResetData sets it back to null.
        /// </summary>
        ItemImageInstanceType? m_InternalImageType = null;
        public ItemImageInstanceType ImageType
        {
            get
            {
                // Computed only once, so later changes in the subclass are not seen until
                // ResetData runs.
                if (!m_InternalImageType.HasValue)
                {
                    m_InternalImageType = this.DerivedImageType;
                }
                return m_InternalImageType.Value;
            }
        }

        /// <summary>
        /// Null means "not computed yet". If DerivedLastWriteText itself returns null, the cache
        /// stays empty and is evaluated again on every read.
        /// </summary>
        string m_LastWriteText = null;
        public string LastWriteText
        {
            get
            {
                if (Object.ReferenceEquals(null, m_LastWriteText))
                {
                    m_LastWriteText = this.DerivedLastWriteText;
                }
                return m_LastWriteText;
            }
        }
        /// <summary>
        /// Returns false here; a subclass can override it to mark its entry.
        /// </summary>
        public virtual bool IsBaseFolderItem
        {
            get
            {
                return false;
            }
        }
         /// <summary>
         /// Written only through the protected NoteText setter and cleared by ResetData.
         /// </summary>
         string m_NoteText = null;
        /// <summary>
        /// Never returns null to callers; null storage reads as empty text, so the notes sort
        /// orders see "" rather than null.
        /// </summary>
        public string NoteText
        {
            get
            {
                if (Object.ReferenceEquals(null, m_NoteText))
                {
                    return String.Empty;
                }
                return m_NoteText;
            }
            protected set
            {
                m_NoteText = value;
            }
        }

        /// <summary>
        /// False when no data is attached.
        /// </summary>
        public bool QuotasEnabled
        {
            get
            {
                if (Object.ReferenceEquals(null, m_UpdateInfo))
                {
                    return false;
                }
                return m_UpdateInfo.QuotasEnabled;
            }
        }

        /// <summary>
        /// Clears both cached derived values so that the next read asks the subclass again. It also
        /// clears the note text, which is set rather than derived, so notes have to be assigned
        /// again after a reset. The attached m_UpdateInfo is kept.
        /// </summary>
        internal virtual void ResetData()
        {
            m_NoteText = null;
            m_InternalImageType = null;
            m_LastWriteText = null;
        }

        #endregion

        #region utility

        /// <summary>
        /// Builds a 64-bit sort key whose high 32 bits hold one bit for each tested attribute. Each
        /// bit is set when that attribute is absent, so under an unsigned comparison an entry that
        /// has an attribute sorts below an entry that lacks it.
        /// </summary>
        protected static UInt64 GetAttrValue(System.IO.FileAttributes Attrs)
        {
            UInt64 nOut = 0;
            UInt64 nLeftVal = 0;
            // Bit 0x80000000 is the Directory bit, the highest one, so it decides the order before
            // any other attribute. For example, a directory with no other listed attributes gets
            // 0x7FF00000 in the high half, while a file with only Archive set gets 0xFBF00000.
            nLeftVal |= (UInt32)(((Attrs & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory) ? 0 : 0x80000000);
            nOut = (UInt64)((int)Attrs & ~(int)System.IO.FileAttributes.Directory); //MaskOut 'Directory'
            nLeftVal |= (UInt32)(((Attrs & System.IO.FileAttributes.Offline) == System.IO.FileAttributes.Offline) ? 0 : 0x40000000);
            nOut = (UInt64)((int)Attrs & ~(int)System.IO.FileAttributes.Offline); //MaskOut 'Offline'
            nLeftVal |= (UInt32)(((Attrs & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly) ? 0 : 0x20000000);
            nOut = (UInt64)((int)Attrs & ~(int)System.IO.FileAttributes.ReadOnly); //Mask Out 'ReadOnly'
            nLeftVal |= (UInt32)(((Attrs & System.IO.FileAttributes.System) == System.IO.FileAttributes.System) ? 0 : 0x10000000);
            nOut = (UInt64)((int)Attrs & ~(int)System.IO.FileAttributes.System); //Mask Out 'System'
            nLeftVal |= (UInt32)(((Attrs & System.IO.FileAttributes.Hidden) == System.IO.FileAttributes.Hidden) ? 0 : 0x08000000);
            nOut = (UInt64)((int)Attrs & ~(int)System.IO.FileAttributes.Hidden); //Mask Out 'Hidden'
            nLeftVal |= (UInt32)(((Attrs & System.IO.FileAttributes.Archive) == System.IO.FileAttributes.Archive) ? 0 : 0x04000000);
            nOut = (UInt64)((int)Attrs & ~(int)System.IO.FileAttributes.Archive); //Mask Out 'Archive'
            nLeftVal |= (UInt32)(((Attrs & System.IO.FileAttributes.Compressed) == System.IO.FileAttributes.Compressed) ? 0 : 0x02000000);
            nOut = (UInt64)((int)Attrs & ~(int)System.IO.FileAttributes.Compressed); //Mask Out 'Compressed'
            nLeftVal |= (UInt32)(((Attrs & System.IO.FileAttributes.Encrypted) == System.IO.FileAttributes.Encrypted) ? 0 : 0x01000000);
            nOut = (UInt64)((int)Attrs & ~(int)System.IO.FileAttributes.Encrypted); //Mask Out 'Encrypted'
            // System is tested a second time here, so a System entry lacks both 0x10000000 and
            // 0x00800000, and an entry without System has both.
            nLeftVal |= (UInt32)(((Attrs & System.IO.FileAttributes.System) == System.IO.FileAttributes.System) ? 0 : 0x00800000);
            nOut = (UInt64)((int)Attrs & ~(int)System.IO.FileAttributes.System); //Mask Out 'System'
            nLeftVal |= (UInt32)(((Attrs & System.IO.FileAttributes.SparseFile) == System.IO.FileAttributes.SparseFile) ? 0 : 0x00400000);
            nOut = (UInt64)((int)Attrs & ~(int)System.IO.FileAttributes.SparseFile); //Mask Out 'SparseFile'
            nLeftVal |= (UInt32)(((Attrs & System.IO.FileAttributes.ReparsePoint) == System.IO.FileAttributes.ReparsePoint) ? 0 : 0x00200000);
            nOut = (UInt64)((int)Attrs & ~(int)System.IO.FileAttributes.ReparsePoint); //Mask Out 'ReparsePoint'
            nLeftVal |= (UInt32)(((Attrs & System.IO.FileAttributes.NotContentIndexed) == System.IO.FileAttributes.NotContentIndexed) ? 0 : 0x00100000);
            nOut = (UInt64)((int)Attrs & ~(int)System.IO.FileAttributes.NotContentIndexed); //Mask Out 'NotContentIndexed'
            // The inverted flags are shifted into the high half, so they outweigh anything in the
            // low half when two keys are compared.
            nOut |= nLeftVal << 32;
            return nOut;
        }

        /// <summary>
        /// Returns a negative number, 0, or a positive number with the usual CompareTo meaning of
        /// this entry relative to Obj. On a tie each case calls itself again with a further sort
        /// order. Every chain of such calls ends at a name, owner, quota-name or note-text
        /// comparison, so the recursion always stops. Descending cases flip the sign of the main
        /// comparison, but several of them still place entries without a value last.
        /// </summary>
        int CompareToFSObj(FSInfoObject Obj, FolderContentOrder UseSortOrder)
        {
            UInt64 x;
            UInt64 y;
            switch (UseSortOrder)
            {
                // When AttrValue comes from GetAttrValue, ascending order puts directories first,
                // because their Directory bit is clear. Equal keys fall back to NameAsc.
                case FolderContentOrder.AttrAsc:
                    x = this.AttrValue;
                    y = Obj.AttrValue;
                    if (x < y)
                    {
                        return -1;
                    }
                    else if (x > y)
                    {
                        return 1;
                    }
                    return CompareToFSObj(Obj, FolderContentOrder.NameAsc);
                // Reversed unsigned order of AttrValue; equal keys fall back to NameDesc.
                case FolderContentOrder.AttrDesc:
                    x = this.AttrValue;
                    y = Obj.AttrValue;
                    if (x < y)
                    {
                        return 1;
                    }
                    else if (x > y)
                    {
                        return -1;
                    }
                    return CompareToFSObj(Obj, FolderContentOrder.NameDesc);
                // Oldest first; entries with exactly equal times are ordered by name.
                case FolderContentOrder.ChangeAsc:
                    if (this.LastWriteTime == Obj.LastWriteTime)
                    {
                        return CompareToFSObj(Obj, FolderContentOrder.NameAsc);
                    }
                    return this.LastWriteTime.CompareTo(Obj.LastWriteTime);
                // Newest first; entries with exactly equal times are ordered by reversed name.
                case FolderContentOrder.ChangeDesc:
                    if (this.LastWriteTime == Obj.LastWriteTime)
                    {
                        return CompareToFSObj(Obj, FolderContentOrder.NameDesc);
                    }
                    return this.LastWriteTime.CompareTo(Obj.LastWriteTime) * -1;
                // Culture-aware comparison of display names, with no further tie breaker.
                case FolderContentOrder.NameAsc:
                    return this.DispName.CompareTo(Obj.DispName);
                case FolderContentOrder.NameDesc:
                    return this.DispName.CompareTo(Obj.DispName) * -1;
                // Files always come before directories, whatever their sizes. Within the same
                // group, SizeValue is compared, and equal sizes fall back to NameAsc.
                case FolderContentOrder.SizeAsc:
                    if (this.IsDirectory)
                    {
                        if (!Obj.IsDirectory)
                        {
                            return 1;
                        }
                    }
                    else if (Obj.IsDirectory)
                    {
                        return -1;
                    }
                    if (this.SizeValue == Obj.SizeValue)
                    {
                        return CompareToFSObj(Obj, FolderContentOrder.NameAsc);
                    }
                    return this.SizeValue.CompareTo(Obj.SizeValue);
                // Compares SizeValue alone, with no grouping of files and directories; equal sizes
                // fall back to NameDesc.
                case FolderContentOrder.SizeDesc:
                    if (this.SizeValue == Obj.SizeValue)
                    {
                        return CompareToFSObj(Obj, FolderContentOrder.NameDesc);
                    }
                    return this.SizeValue.CompareTo(Obj.SizeValue) * -1;
                // Entries without VolumeUsed come first and are ordered among themselves by
                // SizeAsc. Entries with equal values also fall back to SizeAsc.
                case FolderContentOrder.UsedAsc:
                    {
                        UInt64? uiThis = this.VolumeUsed;
                        UInt64? uiObj = Obj.VolumeUsed;
                        if (uiThis.HasValue)
                        {
                            if (uiObj.HasValue)
                            {
                                int iRes = ((UInt64)uiThis).CompareTo(((UInt64)uiObj));
                                if (iRes == 0)
                                {
                                    return CompareToFSObj(Obj, FolderContentOrder.SizeAsc);
                                }
                                return iRes;
                            }
                            return 1;
                        }
                        if (uiObj.HasValue)
                        {
                            return -1;
                        }
                        return CompareToFSObj(Obj, FolderContentOrder.SizeAsc);
                    }
                // Entries with VolumeUsed come first, largest first; entries without it come last.
                // Ties fall back to SizeDesc.
                case FolderContentOrder.UsedDesc:
                    {
                        UInt64? uiThis = this.VolumeUsed;
                        UInt64? uiObj = Obj.VolumeUsed;
                        if (uiThis.HasValue)
                        {
                            if (uiObj.HasValue)
                            {
                                int iRes = ((UInt64)uiThis).CompareTo(((UInt64)uiObj));
                                if (iRes == 0)
                                {
                                    return CompareToFSObj(Obj, FolderContentOrder.SizeDesc);
                                }
                                return iRes * -1;
                            }
                            return -1;
                        }
                        if (uiObj.HasValue)
                        {
                            return 1;
                        }
                        return CompareToFSObj(Obj, FolderContentOrder.SizeDesc);
                    }
                // Entries with a fragment index come first, lowest first. An equal index, or no
                // index on either side, leaves the block and continues at FragCountAsc.
                case FolderContentOrder.FragmentAsc:
                    {
                        uint? thisFragInd = this.FragmentIndexValue;
                        uint? objFragInd = Obj.FragmentIndexValue;
                        if (thisFragInd.HasValue)
                        {
                            if (objFragInd.HasValue)
                            {
                                int iRes = ((uint)thisFragInd).CompareTo((uint)objFragInd);
                                if (iRes != 0)
                                {
                                    return iRes;
                                }
                            }
                            else
                            {
                                return -1;
                            }
                        }
                        else if (objFragInd.HasValue)
                        {
                            return 1;
                        }
                    }
                    // Reached when the fragment indexes tie or both are missing; this chain goes
                    // on through FragCountAsc, UsedAsc and SizeAsc, and ends at NameAsc.
                    return CompareToFSObj(Obj, FolderContentOrder.FragCountAsc);
                // Highest index first; entries without an index still go last. Ties continue at
                // FragCountDesc.
                case FolderContentOrder.FragmentDesc:
                    {
                        uint? thisFragInd = this.FragmentIndexValue;
                        uint? objFragInd = Obj.FragmentIndexValue;
                        if (thisFragInd.HasValue)
                        {
                            if (objFragInd.HasValue)
                            {
                                int iRes = ((uint)thisFragInd).CompareTo((uint)objFragInd);
                                if (iRes != 0)
                                {
                                    return iRes * -1;
                                }
                            }
                            else
                            {
                                return -1;
                            }
                        }
                        else if (objFragInd.HasValue)
                        {
                            return 1;
                        }
                    }
                    return CompareToFSObj(Obj, FolderContentOrder.FragCountDesc);
                // Entries with a fragment count come first, lowest first. Equal counts, or no
                // count on either side, fall back to UsedAsc.
                case FolderContentOrder.FragCountAsc:
                    {
                        uint? thisFragCount = this.FragmentCountValue;
                        uint? objFragCount = Obj.FragmentCountValue;
                        if (thisFragCount.HasValue)
                        {
                            if (objFragCount.HasValue)
                            {
                                int iRes = ((uint)thisFragCount).CompareTo((uint)objFragCount);
                                if (iRes == 0)
                                {
                                    return CompareToFSObj(Obj, FolderContentOrder.UsedAsc);
                                }
                                return iRes;
                            }
                            return -1;
                        }
                        if (objFragCount.HasValue)
                        {
                            return 1;
                        }
                        return CompareToFSObj(Obj, FolderContentOrder.UsedAsc);
                    }
                // Highest count first; entries without a count go last. Ties fall back to
                // UsedDesc.
                case FolderContentOrder.FragCountDesc:
                    {
                        uint? thisFragCount = this.FragmentCountValue;
                        uint? objFragCount = Obj.FragmentCountValue;
                        if (thisFragCount.HasValue)
                        {
                            if (objFragCount.HasValue)
                            {
                                int iRes = ((uint)thisFragCount).CompareTo((uint)objFragCount);
                                if (iRes == 0)
                                {
                                    return CompareToFSObj(Obj, FolderContentOrder.UsedDesc);
                                }
                                return iRes * -1;
                            }
                            return -1;
                        }
                        if (objFragCount.HasValue)
                        {
                            return 1;
                        }
                        return CompareToFSObj(Obj, FolderContentOrder.UsedDesc);
                    }
                // Nonzero NotesValue ranks first, ordered numerically. When the numbers tie or are
                // both zero, an entry with note text comes before one without. Then the texts are
                // compared, and identical texts fall back to NameAsc.
                case FolderContentOrder.NotesAsc:
                    {
                        UInt64 thisNotesValue = this.NotesValue;
                        UInt64 objNotesValue = Obj.NotesValue;
                        if (thisNotesValue > 0)
                        {
                            if (objNotesValue > 0)
                            {
                                int iRes = thisNotesValue.CompareTo(objNotesValue);
                                if (iRes != 0)
                                {
                                    return iRes;
                                }
                            }
                            else
                            {
                                return -1;
                            }
                        }
                        else if (objNotesValue > 0)
                        {
                            return 1;
                        }
                        // Reached only when NotesValue did not decide the order; this puts
                        // text-bearing entries ahead of empty ones.
                        if (!String.IsNullOrEmpty(this.NoteText))
                        {
                            if (String.IsNullOrEmpty(Obj.NoteText))
                            {
                                return -1;
                            }
                        }
                        else if (!String.IsNullOrEmpty(Obj.NoteText))
                        {
                            return 1;
                        }
                        // Two empty texts also land here and fall back to the name order.
                        if (this.NoteText == Obj.NoteText)
                        {
                            return CompareToFSObj(Obj, FolderContentOrder.NameAsc);
                        }
                        return this.NoteText.CompareTo(Obj.NoteText);
                    }
                // Largest nonzero NotesValue first; zero values still go last. There is no
                // separate step for empty text here: the reversed text comparison decides, and
                // identical texts fall back to NameDesc.
                case FolderContentOrder.NotesDesc:
                    {
                        UInt64 thisNotesValue = this.NotesValue;
                        UInt64 objNotesValue = Obj.NotesValue;
                        if (thisNotesValue > 0)
                        {
                            if (objNotesValue > 0)
                            {
                                int iRes = thisNotesValue.CompareTo(objNotesValue);
                                if (iRes != 0)
                                {
                                    return iRes * -1;
                                }
                            }
                            else
                            {
                                return -1;
                            }
                        }
                        else if (objNotesValue > 0)
                        {
                            return 1;
                        }
                        if (this.NoteText == Obj.NoteText)
                        {
                            return CompareToFSObj(Obj, FolderContentOrder.NameDesc);
                        }
                        return this.NoteText.CompareTo(Obj.NoteText) * -1;
                    }
                // Compares OwnerText only; equal owners return 0 with no further tie breaker.
                case FolderContentOrder.OwnerAsc:
                    return this.OwnerText.CompareTo(Obj.OwnerText); 
                case FolderContentOrder.OwnerDesc:
                    return this.OwnerText.CompareTo(Obj.OwnerText) * -1;
                // Entries without a SecurityID come first. Equal IDs, or none on either side, fall
                // back to SizeAsc.
                case FolderContentOrder.SecurityIDAsc:
                    {
                        UInt32? thisSecurityID = this.SecurityID;
                        UInt32? objSecurityID = Obj.SecurityID;
                        if (thisSecurityID.HasValue)
                        {
                            if (objSecurityID.HasValue)
                            {
                                int iRes = ((uint)thisSecurityID).CompareTo((uint)objSecurityID);
                                if (iRes == 0)
                                {
                                    return CompareToFSObj(Obj, FolderContentOrder.SizeAsc);
                                }
                                return iRes;
                            }
                            return 1;
                        }
                        if (objSecurityID.HasValue)
                        {
                            return -1;
                        }
                        return CompareToFSObj(Obj, FolderContentOrder.SizeAsc);
                    }
                // Highest ID first; entries without an ID go last. Ties fall back to SizeDesc.
                case FolderContentOrder.SecurityIDDesc:
                    {
                        UInt32? thisSecurityID = this.SecurityID;
                        UInt32? objSecurityID = Obj.SecurityID;
                        if (thisSecurityID.HasValue)
                        {
                            if (objSecurityID.HasValue)
                            {
                                int iRes = ((uint)thisSecurityID).CompareTo((uint)objSecurityID);
                                if (iRes == 0)
                                {
                                    return CompareToFSObj(Obj, FolderContentOrder.SizeDesc);
                                }
                                return iRes * -1;
                            }
                            return -1;
                        }
                        if (objSecurityID.HasValue)
                        {
                            return 1;
                        }
                        return CompareToFSObj(Obj, FolderContentOrder.SizeDesc);
                    }
                // Entries with an integrity value come first, lowest first. On equal values the
                // policy decides, and when neither entry has an integrity value the order falls
                // back to SecurityIDAsc.
                case FolderContentOrder.SecurityIntegrityAsc:
                    {
                        UInt32? thisSecurityIntegrity = this.SecurityIntegrity;
                        UInt32? objSecurityIntegrity = Obj.SecurityIntegrity;
                        if (thisSecurityIntegrity.HasValue)
                        {
                            if (objSecurityIntegrity.HasValue)
                            {
                                int iRes = ((uint)thisSecurityIntegrity).CompareTo((uint)objSecurityIntegrity);
                                if (iRes == 0)
                                {
                                    UInt32? thisIntegrityPolicy = this.SecurityIntegrityPolicy;
                                    UInt32? objIntegrityPolicy = Obj.SecurityIntegrityPolicy;
                                    if (thisIntegrityPolicy.HasValue)
                                    {
                                        if (objIntegrityPolicy.HasValue)
                                        {
                                            // Only the low 16 bits of each policy take part in the
                                            // numeric step below.
                                            int ip1 = (int)(uint)((UInt16)(uint)thisIntegrityPolicy & 0xFFFFu);
                                            int ip2 = (int)(uint)((UInt16)(uint)objIntegrityPolicy & 0xFFFFu);
                                            // Bit 0x40 is isolated and read as an IntegrityPolicy
                                            // value, so each of these holds either that bit or
                                            // nothing.
                                            com.belrenex.diskspectra.link.IntegrityPolicy ur1 =
                                                (com.belrenex.diskspectra.link.IntegrityPolicy)(int)((uint)thisIntegrityPolicy & 0x000040u);
                                            com.belrenex.diskspectra.link.IntegrityPolicy ur2 =
                                                (com.belrenex.diskspectra.link.IntegrityPolicy)(int)((uint)objIntegrityPolicy & 0x000040u);
                                            // When the isolated bits differ, the entry whose value
                                            // equals NORunDown sorts first. This decides before
                                            // the numeric step.
                                            if (ur1 != ur2)
                                            {
                                                return ur1 ==
                                                    com.belrenex.diskspectra.link.IntegrityPolicy.NORunDown ?
                                                    -1 : 1;
                                            }
                                            {
                                                // The low 16 bits are compared as numbers; an equal
                                                // result falls back to SecurityIDAsc.
                                                int iiRes = ip1.CompareTo((int)ip2);
                                                if (iiRes == 0)
                                                {
                                                    return CompareToFSObj(Obj, FolderContentOrder.SecurityIDAsc);
                                                }
                                                return iiRes;
                                            }
                                        }
                                        // This entry has a policy and Obj does not, so this entry
                                        // goes after Obj.
                                        return 1;
                                    }
                                    if (objIntegrityPolicy.HasValue)
                                    {
                                        return -1;
                                    }
                                    return CompareToFSObj(Obj, FolderContentOrder.SecurityIDAsc);
                                }
                                return iRes;
                            }
                            return -1;
                        }
                        if (objSecurityIntegrity.HasValue)
                        {
                            return 1;
                        }
                        return CompareToFSObj(Obj, FolderContentOrder.SecurityIDAsc);
                    }
                // Highest integrity first; entries without one still go last. On a tie, the
                // bit-0x40 test puts NORunDown last, the low 16 bits are compared in reverse, and
                // the rest falls back to SecurityIDDesc.
                case FolderContentOrder.SecurityIntegrityDesc:
                    {
                        UInt32? thisSecurityIntegrity = this.SecurityIntegrity;
                        UInt32? objSecurityIntegrity = Obj.SecurityIntegrity;
                        if (thisSecurityIntegrity.HasValue)
                        {
                            if (objSecurityIntegrity.HasValue)
                            {
                                int iRes = ((uint)thisSecurityIntegrity).CompareTo((uint)objSecurityIntegrity);
                                if (iRes == 0)
                                {
                                    UInt32? thisIntegrityPolicy = this.SecurityIntegrityPolicy;
                                    UInt32? objIntegrityPolicy = Obj.SecurityIntegrityPolicy;
                                    if (thisIntegrityPolicy.HasValue)
                                    {
                                        if (objIntegrityPolicy.HasValue)
                                        {
                                            int ip1 = (int)(uint)((UInt16)(uint)thisIntegrityPolicy & 0xFFFFu);
                                            int ip2 = (int)(uint)((UInt16)(uint)objIntegrityPolicy & 0xFFFFu);
                                            com.belrenex.diskspectra.link.IntegrityPolicy ur1 =
                                                (com.belrenex.diskspectra.link.IntegrityPolicy)(int)((uint)thisIntegrityPolicy & 0x000040u);
                                            com.belrenex.diskspectra.link.IntegrityPolicy ur2 =
                                                (com.belrenex.diskspectra.link.IntegrityPolicy)(int)((uint)objIntegrityPolicy & 0x000040u);
                                            if (ur1 != ur2)
                                            {
                                                return ur1 ==
                                                    com.belrenex.diskspectra.link.IntegrityPolicy.NORunDown ?
                                                    1 : -1;
                                            }
                                            {
                                                int iiRes = ip1.CompareTo((int)ip2);
                                                if (iiRes == 0)
                                                {
                                                    return CompareToFSObj(Obj, FolderContentOrder.SecurityIDDesc);
                                                }
                                                return iiRes * -1;
                                            }
                                        }
                                        return -1;
                                    }
                                    if (objIntegrityPolicy.HasValue)
                                    {
                                        return 1;
                                    }
                                    return CompareToFSObj(Obj, FolderContentOrder.SecurityIDDesc);
                                }
                                return iRes * -1;
                            }
                            return -1;
                        }
                        if (objSecurityIntegrity.HasValue)
                        {
                            return 1;
                        }
                        return CompareToFSObj(Obj, FolderContentOrder.SecurityIDDesc);
                    }
                // A positive ratio ranks ahead of zero or less, lowest first. An equal ratio, or
                // no positive ratio on either side, falls back to SizeAsc.
                case FolderContentOrder.RatioAsc:
                    {
                        double thisRatio = this.RatioValue;
                        double objRatio = Obj.RatioValue;
                        if (thisRatio > 0.0)
                        {
                            if (objRatio > 0.0)
                            {
                                int iRes = thisRatio.CompareTo(objRatio);
                                if (iRes != 0)
                                {
                                    return iRes;
                                }
                            }
                            else
                            {
                                return -1;
                            }
                        }
                        else if (objRatio > 0.0)
                        {
                            return 1;
                        }
                        return CompareToFSObj(Obj, FolderContentOrder.SizeAsc);
                    }
                // A positive ratio still ranks ahead of zero or less, but highest first; ties fall
                // back to SizeDesc.
                case FolderContentOrder.RatioDesc:
                    {
                        double thisRatio = this.RatioValue;
                        double objRatio = Obj.RatioValue;
                        if (thisRatio > 0.0)
                        {
                            if (objRatio > 0.0)
                            {
                                int iRes = thisRatio.CompareTo(objRatio);
                                if (iRes != 0)
                                {
                                    return iRes * -1;
                                }
                            }
                            else
                            {
                                return -1;
                            }
                        }
                        else if (objRatio > 0.0)
                        {
                            return 1;
                        }
                        return CompareToFSObj(Obj, FolderContentOrder.SizeDesc);
                    }
                // Compares QuotaCompareStr only, with no tie breaker.
                case FolderContentOrder.QuotaIDAsc:
                    return this.QuotaCompareStr.CompareTo(Obj.QuotaCompareStr);
                case FolderContentOrder.QuotaIDDesc:
                    return this.QuotaCompareStr.CompareTo(Obj.QuotaCompareStr) * -1;
                // Entries with a QuotaCharge come first, lowest first, and equal charges fall back
                // to SizeAsc. When neither entry has a charge, the order falls back to UsedAsc.
                case FolderContentOrder.QuotaAsc:
                    {
                        UInt64? thisQuotaCharge = this.QuotaCharge;
                        UInt64? objQuotaCharge = Obj.QuotaCharge;
                        if (thisQuotaCharge.HasValue)
                        {
                            if (objQuotaCharge.HasValue)
                            {
                                int iRes = ((UInt64)thisQuotaCharge).CompareTo(((UInt64)objQuotaCharge));
                                if (iRes == 0)
                                {
                                    return CompareToFSObj(Obj, FolderContentOrder.SizeAsc);
                                }
                                return iRes;
                            }
                            return -1;
                        }
                        if (objQuotaCharge.HasValue)
                        {
                            return 1;
                        }
                        return CompareToFSObj(Obj, FolderContentOrder.UsedAsc);
                    }
                // Highest charge first; entries without a charge go last. Equal charges fall back
                // to SizeDesc, and no charge on either side falls back to UsedDesc.
                case FolderContentOrder.QuotaDesc:
                    {
                        UInt64? thisQuotaCharge = this.QuotaCharge;
                        UInt64? objQuotaCharge = Obj.QuotaCharge;
                        if (thisQuotaCharge.HasValue)
                        {
                            if (objQuotaCharge.HasValue)
                            {
                                int iRes = ((UInt64)thisQuotaCharge).CompareTo(((UInt64)objQuotaCharge));
                                if (iRes == 0)
                                {
                                    return CompareToFSObj(Obj, FolderContentOrder.SizeDesc);
                                }
                                return iRes * -1;
                            }
                            return -1;
                        }
                        if (objQuotaCharge.HasValue)
                        {
                            return 1;
                        }
                        return CompareToFSObj(Obj, FolderContentOrder.UsedDesc);
                    }
                // Entries without a positive quota ratio come first. Among positive ratios, an
                // entry whose QuotaCharge equals its VolumeUsed goes after one where they differ,
                // and two such entries fall back to QuotaAsc. Otherwise the ratios are compared;
                // equal ratios, or none positive on either side, also fall back to QuotaAsc.
                case FolderContentOrder.QuotaRatioAsc:
                    {
                        double thisQuotaRatio = this.QuotaRatioValue;
                        double objQuotaRatio = Obj.QuotaRatioValue;
                        if (thisQuotaRatio > 0.0)
                        {
                            if (objQuotaRatio > 0.0)
                            {
                                // The lifted == on nullables is true when both values match or
                                // when both are null; the HasValue test asks the same of presence.
                                if (this.QuotaCharge == this.VolumeUsed
                                    && this.QuotaCharge.HasValue == this.VolumeUsed.HasValue)
                                {
                                    if (Obj.QuotaCharge == Obj.VolumeUsed
                                        && Obj.QuotaCharge.HasValue == Obj.VolumeUsed.HasValue)
                                    {
                                        return CompareToFSObj(Obj, FolderContentOrder.QuotaAsc);
                                    }
                                    return 1;
                                }
                                if (Obj.QuotaCharge == Obj.VolumeUsed
                                    && Obj.QuotaCharge.HasValue == Obj.VolumeUsed.HasValue)
                                {
                                    return -1;
                                }
                                {
                                    int iRes = thisQuotaRatio.CompareTo(objQuotaRatio);
                                    if (iRes != 0)
                                    {
                                        return iRes;
                                    }
                                }
                            }
                            else
                            {
                                return 1;
                            }
                        }
                        else if (objQuotaRatio > 0.0)
                        {
                            return -1;
                        }
                        return CompareToFSObj(Obj, FolderContentOrder.QuotaAsc);
                    }
                // A positive ratio comes first and the ratio comparison is reversed. An entry
                // whose charge equals its used value still goes after one where they differ, and
                // the two-such case falls back to QuotaAsc, as in the ascending case.
                case FolderContentOrder.QuotaRatioDesc:
                    {
                        double thisQuotaRatio = this.QuotaRatioValue;
                        double objQuotaRatio = Obj.QuotaRatioValue;
                        if (thisQuotaRatio > 0.0)
                        {
                            if (objQuotaRatio > 0.0)
                            {
                                if (this.QuotaCharge == this.VolumeUsed
                                    && this.QuotaCharge.HasValue == this.VolumeUsed.HasValue)
                                {
                                    if (Obj.QuotaCharge == Obj.VolumeUsed
                                        && Obj.QuotaCharge.HasValue == Obj.VolumeUsed.HasValue)
                                    {
                                        return CompareToFSObj(Obj, FolderContentOrder.QuotaAsc);
                                    }
                                    return 1;
                                }
                                if (Obj.QuotaCharge == Obj.VolumeUsed
                                    && Obj.QuotaCharge.HasValue == Obj.VolumeUsed.HasValue)
                                {
                                    return -1;
                                }
                                {
                                    int iRes = thisQuotaRatio.CompareTo(objQuotaRatio);
                                    if (iRes != 0)
                                    {
                                        return iRes * -1;
                                    }
                                }
                            }
                            else
                            {
                                return -1;
                            }
                        }
                        else if (objQuotaRatio > 0.0)
                        {
                            return 1;
                        }
                        // Reached when the ratios tie or neither is positive.
                        return CompareToFSObj(Obj, FolderContentOrder.QuotaDesc);
                    }
                // Entries without a cluster count come first, and counts ascend after them. Equal
                // counts fall back to SizeAsc, and no count on either side falls back to UsedAsc.
                case FolderContentOrder.ClustersAsc:
                    {
                        uint? thisClusterCount = this.ClusterCountValue;
                        uint? objClusterCount = Obj.ClusterCountValue;
                        if (thisClusterCount.HasValue)
                        {
                            if (objClusterCount.HasValue)
                            {
                                int iRes = ((uint)thisClusterCount).CompareTo((uint)objClusterCount);
                                if (iRes == 0)
                                {
                                    return CompareToFSObj(Obj, FolderContentOrder.SizeAsc);
                                }
                                return iRes;
                            }
                            return 1;
                        }
                        if (objClusterCount.HasValue)
                        {
                            return -1;
                        }
                        return CompareToFSObj(Obj, FolderContentOrder.UsedAsc);
                    }
                // Highest count first; entries without a count go last. Ties fall back to
                // SizeDesc, and no count on either side falls back to UsedDesc.
                case FolderContentOrder.ClustersDesc:
                    {
                        uint? thisClusterCount = this.ClusterCountValue;
                        uint? objClusterCount = Obj.ClusterCountValue;
                        if (thisClusterCount.HasValue)
                        {
                            if (objClusterCount.HasValue)
                            {
                                int iRes = ((uint)thisClusterCount).CompareTo((uint)objClusterCount);
                                if (iRes == 0)
                                {
                                    return CompareToFSObj(Obj, FolderContentOrder.SizeDesc);
                                }
                                return iRes * -1;
                            }
                            return -1;
                        }
                        if (objClusterCount.HasValue)
                        {
                            return 1;
                        }
                        return CompareToFSObj(Obj, FolderContentOrder.UsedDesc);
                    }
            }
            // Any sort order not handled by a case above is treated as NameAsc.
            return CompareToFSObj(Obj, FolderContentOrder.NameAsc);
        }

        /// <summary>
        /// Reads the shared AppOptions.ActiveFolderSortOrder on every call, so results change as
        /// soon as that setting changes, and a list sorted earlier is not re-ordered by that
        /// change.
        /// </summary>
        protected int CompareToFSObj(FSInfoObject Obj)
        {
            return CompareToFSObj(Obj, AppOptions.ActiveFolderSortOrder);
        }

        #endregion
    }
}
