/*
 * Wraps one FSInfoObject as a row for a WPF folder-contents list, turning its sizes, ratios,
 * security, cluster and fragment data into display text and brushes. Most text properties are
 * built lazily on first read and cached in fields, where an empty string or null brush means "not
 * built yet". AssignUpdateInfo and Assign push fresh data in, compare it with the cache and raise
 * PropertyChanged only for the bound names whose content changed. The Reset and
 * OnAllDisplayPropsChanged methods clear caches after an option change so the next read rebuilds
 * them. Equality uses the display name only, while ordering is delegated to
 * FSInfoObject.CompareTo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.ComponentModel;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra.data
{
    /// <summary>
    /// A bindable list row: bindings re-read a property when PropertyChanged names it, and each
    /// getter rebuilds its text when the backing cache has been emptied.
    /// </summary>
    public class FolderContentFSDisplayItem : INotifyPropertyChanged, IComparable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Read once, when the type is initialized, from the running WPF application's resources.
        /// The first use of this class therefore needs Application.Current to exist with that
        /// resource key, or the type initializer throws. It is the brush shown when a colouring
        /// feature is switched off.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush s_DefaultContentBrush = (System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.FindResource("FolderContentsListForegroundBrush");

        /// <summary>
        /// The wrapped source object. Assign replaces it, and every pass-through property reads
        /// from whichever object is current.
        /// </summary>
        private FSInfoObject m_Info;

        /// <summary>
        /// Cached display strings. An empty string marks a cache that still has to be built, so a
        /// value that is really empty is simply looked up again on each read.
        /// </summary>
        private string m_SizeText = string.Empty;
        private string m_VolumeUsedText = string.Empty;
        private string m_QuotaChargeText = string.Empty;
        private string m_SecurityIDText = string.Empty;
        private string m_SecurityIntegrityText = string.Empty;
        private string m_ClusterCountText = string.Empty;
        private string m_FragmentCountText = string.Empty;
        private string m_SizeRatioText = string.Empty;
        private string m_QuotaRatioText = string.Empty;
        /// <summary>
        /// The fragment index divided by ten, for one-decimal display. FragmentIndexBrush
        /// multiplies it back by ten.
        /// </summary>
        private float m_UseFragmentValue;
        private string m_FragmentText = string.Empty;
        private string m_InfoText = string.Empty;
        private string m_OwnerText = string.Empty;
        /// <summary>
        /// A null brush field means "recompute on the next read of the matching brush property".
        /// </summary>
        private Brush m_RatioBrush;
        private Brush m_FragmentBrush;
        private Brush m_QuotaRatioBrush;
        private Brush m_QuotaRatioBackground;

        /// <summary>
        /// Shared by every size text so one option controls them all: with DisplayHexSizes set,
        /// 4096 becomes "0x1000 B", otherwise FSUtil formats it with the "{0:N0} B" pattern.
        /// </summary>
        static private string FormatSizeValue(ulong SizeValue)
        {
            if (AppOptions.DisplayHexSizes)
            {
                return string.Format("0x{0:X} B", SizeValue);
            }
            else
            {
                return FSUtil.GetLargeByteNonDecimalString(SizeValue, "{0:N0} B");
            }
        }

        /// <summary>
        /// Asks AppOptions for the current pattern, passing "{0}" as the default and a one-element
        /// digit array. With the default, 1234 formats as "1234". The array's contents are not used
        /// after the call.
        /// </summary>
        static private string FormatClusterCount(uint CountValue)
        {
            string DefaultFormat = "{0}";
            Int32[] DigitTuple = new Int32[1];
            string FormatPattern = AppOptions.GetDisplayClusterCountsFormatString(DefaultFormat, DigitTuple);

            return string.Format(FormatPattern, CountValue);
        }

        /// <summary>
        /// Every change notice goes through here and is passed the bound property name as a string.
        /// A misspelt name raises no error; the binding just never refreshes.
        /// </summary>
        private void NotifyPropertyChanged(string ChangeInfo)
        {
            if (PropertyChanged != null && PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(ChangeInfo));
            }
        }


        /// <summary>
        /// If the source already carries update data, it is applied at once so that the caches
        /// start filled. The returned change flag is ignored because nothing is bound yet.
        /// </summary>
        public FolderContentFSDisplayItem(FSInfoObject InfoObj)
        {
            m_Info = InfoObj;

            if (!object.ReferenceEquals(null, InfoObj.UpdateInfo))
            {
                this.AssignUpdateInfo(InfoObj.UpdateInfo);
            }
        }
        /// <summary>
        /// Drops only the size-ratio and fragment brushes and raises no event, so a bound view sees
        /// new colours only when it next reads those properties.
        /// </summary>
        public void ResetDisplay()
        {
            m_RatioBrush = null;
            m_FragmentBrush = null;
        }
        public double RatioValue
        {
            get
            {
                return m_Info.RatioValue;
            }
        }
        public double QuotaRatioValue
        {
            get
            {
                return m_Info.QuotaRatioValue;
            }
        }
        public UInt64 RatioSizeValue
        {
            get
            {
                return m_Info.RatioSizeValue;
            }
        }
        /// <summary>
        /// Null when the source has no quota charge. QuotaChargedText checks this before
        /// formatting.
        /// </summary>
        public UInt64? QuotaRatioChargeValue
        {
            get
            {
                return m_Info.QuotaCharge;
            }
        }
        public FSInfoObject SrcObj
        {
            get
            {
                return this.m_Info;
            }
        }
        /// <summary>
        /// Clearing an empty cache would only raise a pointless notice. A filled one is emptied and
        /// announced, so the binding re-reads it with the current cluster-count format.
        /// </summary>
        internal void ResetClusterCountOptionDisplay()
        {
            if (string.IsNullOrEmpty(m_ClusterCountText))
            {
                // The property is empty (un-initialized). So do nothing, as it will be
                // generated fresh when there is a read request.
                return;
            }

            this.m_ClusterCountText = string.Empty;
            NotifyPropertyChanged("ClusterCountText");
        }
        /// <summary>
        /// Both size texts depend on the hex-size option. Each is cleared and announced only if it
        /// was already built.
        /// </summary>
        internal void ResetSizesOptionDisplay()
        {
            if (!string.IsNullOrEmpty(m_SizeText))
            {
                // The property is not empty (we have already created it from data). So
                // reset it to signal that we are to get new content, based on
                // the current AppOptions flags.
                this.m_SizeText = string.Empty;
                NotifyPropertyChanged("FileSizeText");
            }
            if (!string.IsNullOrEmpty(m_VolumeUsedText))
            {
                // The property is not empty (we have already created it from data). So
                // reset it to signal that we are to get new content, based on
                // the current AppOptions flags.

                this.m_VolumeUsedText = string.Empty;
                NotifyPropertyChanged("VolumeUsedText");
            }
        }
        /// <summary>
        /// With DoResetData, the source data and most text caches are dropped first, so that every
        /// getter rebuilds from fresh data when the notices below make the view re-read. The
        /// fragment text and brush and the quota background are kept. Notices are raised whether or
        /// not data was reset, but only for the names listed here. VolumeUsedText,
        /// ClusterCountText, FragmentCountText and SecurityIDText are not among them even though
        /// their caches are cleared.
        /// </summary>
        internal void OnAllDisplayPropsChanged(bool DoResetData)
        {
            if (DoResetData && !object.ReferenceEquals(null, m_Info))
            {
                m_Info.ResetData();

                this.m_SizeText = string.Empty;
                this.m_InfoText = string.Empty;
                this.m_OwnerText = string.Empty;
                this.m_SecurityIntegrityText = string.Empty;
                this.m_SizeRatioText = string.Empty;
                this.m_VolumeUsedText = string.Empty;
                this.m_SecurityIDText = string.Empty;
                this.m_ClusterCountText = string.Empty;
                this.m_FragmentCountText = string.Empty;
                this.m_QuotaChargeText = string.Empty;
                this.m_QuotaRatioText = string.Empty;
                this.m_RatioBrush = null;
                this.m_QuotaRatioBrush = null;
            }

            NotifyPropertyChanged("NameText");
            NotifyPropertyChanged("AttrText");
            NotifyPropertyChanged("FileSizeText");
            NotifyPropertyChanged("InfoText");
            NotifyPropertyChanged("OwnerText");
            NotifyPropertyChanged("SecurityIntegrityText");
            NotifyPropertyChanged("TypeImage");
            NotifyPropertyChanged("LastChangeText");

            NotifyPropertyChanged("FragmentIndexString");
            NotifyPropertyChanged("FragmentIndexBrush");
            NotifyPropertyChanged("SizeRatioText");
            NotifyPropertyChanged("SizeRatioBrush");
            NotifyPropertyChanged("QuotaChargedText");
            NotifyPropertyChanged("QuotaRatioText");
            NotifyPropertyChanged("QuotaRatioBrush");
            NotifyPropertyChanged("QuotaIDText");
        }
        /// <summary>
        /// Takes over another row's source object and notifies only what differs from the old one.
        /// The size is re-checked only when the attributes are unchanged, a size text is already
        /// cached and the item is a file. In that case the current value is formatted and compared
        /// with the cache.
        /// </summary>
        internal void Assign(FolderContentFSDisplayItem NewValue)
        {
            FSInfoObject OldInfo = m_Info;
            bool NeedUpdate = false;

            this.m_Info = NewValue.SrcObj;

            if (this.m_Info.DispName != OldInfo.DispName)
            {
                NotifyPropertyChanged("NameText");
                NeedUpdate = true;
            }

            if (this.m_Info.FileSysInfo.Attributes != OldInfo.FileSysInfo.Attributes)
            {
                NotifyPropertyChanged("AttrText");
                NeedUpdate = true;
            }
            else if ((!string.IsNullOrEmpty(m_SizeText)) && ((this.m_Info.FileSysInfo as FileInfo) != null))
            {
                string T1 = FormatSizeValue(this.m_Info.FileSize);

                if (T1 != this.m_SizeText)
                {
                    NeedUpdate = true;
                }
            }

            // A name change, an attribute change or a new size text all count as needing an
            // update. The size and ratio caches are emptied so their getters rebuild on the next
            // read.
            if (NeedUpdate)
            {
                NotifyPropertyChanged("FileSizeText");

                this.m_SizeRatioText = this.m_SizeText = string.Empty;
            }

            if (this.m_Info.ImageType != OldInfo.ImageType)
            {
                NotifyPropertyChanged("TypeImage");
            }

            if (this.m_Info.FileSysInfo.LastWriteTime != OldInfo.FileSysInfo.LastWriteTime)
            {
                NotifyPropertyChanged("LastChangeText");
            }
        }
        /// <summary>
        /// Stores a new update object on the source and reconciles every cached text with it,
        /// raising a notice per changed property. It returns true if any notice was raised, so the
        /// caller can tell whether the row changed at all.
        /// </summary>
        internal bool AssignUpdateInfo(FSUpdateObject NewUpdateInfo)
        {
            FSUpdateObject m_CurUpdateInfo = m_Info.UpdateInfo;
            string OldInfoText = m_Info.NoteText;
            // Read before the new update object is stored, so that the quota comparison further
            // down sees the value from before this call.
            UInt64? OldQuotaCharge = m_Info.QuotaCharge;

            m_Info.UpdateInfo = NewUpdateInfo;

            bool NeedNotify = false;

            if (NewUpdateInfo.FragmentIndex != null)
            {
                // The raw index is scaled down by ten for one-decimal display: 157 becomes 15.7,
                // then "15.7" under N1 (the decimal separator follows the current culture). The
                // brush is cleared so it is recoloured for the new value.
                this.m_UseFragmentValue = (float)NewUpdateInfo.FragmentIndex.Value;
                this.m_UseFragmentValue = this.m_UseFragmentValue / 10.0f;
                string NewIndexText = string.Format("{0:N1}", m_UseFragmentValue);

                if (NewIndexText != this.m_FragmentText)
                {
                    this.m_FragmentText = NewIndexText;
                    m_FragmentBrush = null;

                    NotifyPropertyChanged("FragmentIndexString");
                    NotifyPropertyChanged("FragmentIndexBrush");
                    NeedNotify = true;
                }
            }
            else if (!string.IsNullOrEmpty(m_FragmentText))
            {
                m_FragmentText = string.Empty;
                m_FragmentBrush = null;

                NotifyPropertyChanged("FragmentIndexString");
                NotifyPropertyChanged("FragmentIndexBrush");
                NeedNotify = true;
            }

            string NewVolumeText = FormatSizeValue(NewUpdateInfo.VolumeUsed);
            string NewSizeText = FormatSizeValue(NewUpdateInfo.FileSize);

            // Folders keep an empty size text. As long as FormatSizeValue returns a non-empty
            // string, NewSizeText then differs from the cache and this branch runs on every update
            // of a folder.
            if (NewVolumeText != m_VolumeUsedText || NewSizeText != this.m_SizeText)
            {
                m_VolumeUsedText = NewVolumeText;
                m_SizeText = (IsFolder) ? string.Empty : NewSizeText;

                NotifyPropertyChanged("VolumeUsedText");
                NotifyPropertyChanged("FileSizeText");

                // The ratios depend on the sizes, so their texts and brushes are emptied rather
                // than formatted here. Their getters rebuild them from the source on the next
                // read.
                this.m_SizeRatioText = string.Empty;
                this.m_QuotaRatioText = string.Empty;
                m_RatioBrush = null;
                m_QuotaRatioBrush = null;
                m_QuotaRatioBackground = null;

                NotifyPropertyChanged("SizeRatioText");
                NotifyPropertyChanged("SizeRatioBrush");
                NotifyPropertyChanged("QuotaRatioText");
                NotifyPropertyChanged("QuotaRatioBrush");
                NotifyPropertyChanged("QuotaRatioBackgroundBrush");

                NeedNotify = true;
            }
            else
            {
                // Sizes are unchanged, but the ratios can still move, so each is formatted to
                // three decimals and compared: 0.5 gives "0.500", which is announced only if it
                // differs from the cache.
                double NewRatioValue = this.RatioValue;
                double NewQuotaRatioValue = this.QuotaRatioValue;

                if (NewRatioValue > 0)
                {
                    string RatioString = string.Format("{0:N3}", NewRatioValue);

                    if (RatioString != this.m_SizeRatioText)
                    {
                        m_SizeRatioText = RatioString;
                        m_RatioBrush = null;

                        NotifyPropertyChanged("SizeRatioText");
                        NotifyPropertyChanged("SizeRatioBrush");
                        NeedNotify = true;
                    }
                }
                else if (!string.IsNullOrEmpty(m_SizeRatioText))
                {
                    m_SizeRatioText = string.Empty;
                    m_RatioBrush = null;

                    NotifyPropertyChanged("SizeRatioText");
                    NotifyPropertyChanged("SizeRatioBrush");
                    NeedNotify = true;
                }

                if (NewQuotaRatioValue > 0)
                {
                    string QuotaRatioString = string.Format("{0:N3}", NewQuotaRatioValue);

                    if (QuotaRatioString != this.m_QuotaRatioText)
                    {
                        this.m_QuotaRatioText = QuotaRatioString;
                        this.m_QuotaRatioBrush = null;
                        this.m_QuotaRatioBackground = null;

                        NotifyPropertyChanged("QuotaRatioText");
                        NotifyPropertyChanged("QuotaRatioBrush");
                        NotifyPropertyChanged("QuotaRatioBackgroundBrush");
                        NeedNotify = true;
                    }
                }
                else
                {
                    this.m_QuotaRatioText = string.Empty;
                    this.m_QuotaRatioBrush = null;
                    this.m_QuotaRatioBackground = null;

                    NotifyPropertyChanged("QuotaRatioText");
                    NotifyPropertyChanged("QuotaRatioBrush");
                    NotifyPropertyChanged("QuotaRatioBackgroundBrush");
                    NeedNotify = true;
                }
            }

            // The note text is taken from the source after the new update object has been stored
            // on it.
            if (this.m_Info.NoteText != this.m_InfoText)
            {
                m_InfoText = m_Info.NoteText;

                NotifyPropertyChanged("InfoText");
                NeedNotify = true;
            }

            if (m_OwnerText != NewUpdateInfo.OwnerName)
            {
                m_OwnerText = NewUpdateInfo.OwnerName;

                NotifyPropertyChanged("OwnerText");
                NeedNotify = true;
            }

            if (NewUpdateInfo.QuotaCharge > 0)
            {
                // The charge text is dropped when no previous charge was known or it differs. An
                // empty text is rebuilt on read by QuotaChargedText.
                if (OldQuotaCharge == null || OldQuotaCharge.Value != NewUpdateInfo.QuotaCharge)
                {
                    this.m_QuotaChargeText = string.Empty;
                    NotifyPropertyChanged("QuotaChargedText");
                    NeedNotify = true;
                }
            }
            else if (!string.IsNullOrEmpty(m_QuotaChargeText))
            {
                this.m_QuotaChargeText = string.Empty;
                NotifyPropertyChanged("QuotaChargedText");
                NeedNotify = true;
            }

            // A missing policy value falls back to its default before FSUtil builds the integrity
            // string.
            if (NewUpdateInfo.SecurityIntegrity != null)
            {
                string TempText = FSUtil.GetIntegrityString(NewUpdateInfo.SecurityIntegrity.Value, NewUpdateInfo.SecurityIntegrityPolicy.GetValueOrDefault());

                if (TempText != m_SecurityIntegrityText)
                {
                    this.m_SecurityIntegrityText = TempText;
                    NotifyPropertyChanged("SecurityIntegrityText");
                    NeedNotify = true;
                }
            }
            else if (!string.IsNullOrEmpty(m_SecurityIntegrityText))
            {
                this.m_SecurityIntegrityText = string.Empty;
                NotifyPropertyChanged("SecurityIntegrityText");
                NeedNotify = true;
            }

            // A null or zero security ID counts as no ID and blanks the text.
            if (NewUpdateInfo.SecurityID != null && NewUpdateInfo.SecurityID.Value > 0)
            {
                string TempIDText = string.Format("{0:N0}", NewUpdateInfo.SecurityID.Value);

                if (TempIDText != m_SecurityIDText)
                {
                    this.m_SecurityIDText = TempIDText;
                    NotifyPropertyChanged("SecurityIDText");
                    NeedNotify = true;
                }
            }
            else if (!string.IsNullOrEmpty(m_SecurityIDText))
            {
                this.m_SecurityIDText = string.Empty;
                NotifyPropertyChanged("SecurityIDText");
                NeedNotify = true;
            }


            // Formatted and compared on every update using the current AppOptions pattern, so a
            // changed option is also picked up here.
            string TempClusterCount = FormatClusterCount(NewUpdateInfo.ClusterCount);

            if (TempClusterCount != this.m_ClusterCountText)
            {
                this.m_ClusterCountText = TempClusterCount;
                NotifyPropertyChanged("ClusterCountText");
                NeedNotify = true;
            }


            // A positive count is reformatted and announced on every call even when the text is
            // unchanged, so any positive fragment count makes the method return true.
            if (NewUpdateInfo.FragmentCount != null && NewUpdateInfo.FragmentCount.Value > 0)
            {
                m_FragmentCountText = string.Format("{0:N0}", NewUpdateInfo.FragmentCount.Value);

                NotifyPropertyChanged("FragmentCountText");
                NeedNotify = true;
            }
            else if (!string.IsNullOrEmpty(this.m_FragmentCountText))
            {
                m_FragmentCountText = string.Empty;
                NotifyPropertyChanged("FragmentCountText");
                NeedNotify = true;
            }

            return NeedNotify;
        }
        /// <summary>
        /// Filled lazily from the source. If the source gives an empty name, it is fetched again on
        /// each read.
        /// </summary>
        public string OwnerText
        {
            get
            {
                if (string.IsNullOrEmpty(m_OwnerText))
                {
                    m_OwnerText = m_Info.OwnerText;
                }

                return m_OwnerText;
            }
        }
        public string QuotaIDText
        {
            get
            {
                return m_Info.QuotaIDText;
            }
        }
        public string FileSysName
        {
            get
            {
                return this.m_Info.FileSysInfo.Name;
            }
        }
        public string FileSysFullName
        {
            get
            {
                return this.m_Info.FileSysInfo.FullName;
            }
        }
        /// <summary>
        /// Decided by the runtime type of FileSysInfo: only a DirectoryInfo counts as a folder.
        /// </summary>
        public bool IsFolder
        {
            get
            {
                return (m_Info.FileSysInfo as System.IO.DirectoryInfo) != null;
            }
        }
        public bool IsBaseFolder
        {
            get
            {
                return this.m_Info.IsBaseFolderItem;
            }
        }
        /// <summary>
        /// Filled only by AssignUpdateInfo. Unlike the other texts, there is no lazy fallback to
        /// the source.
        /// </summary>
        public string FragmentIndexString
        {
            get
            {
                return m_FragmentText;
            }
        }
        /// <summary>
        /// Rebuilt only when the cached brush was cleared. The stored value is multiplied back by
        /// ten, so 15.7 goes to FSUtil as 157. With the feature off, a positive index gets the
        /// default list brush, and zero or less gets Transparent.
        /// </summary>
        public Brush FragmentIndexBrush
        {
            get
            {
                if (object.ReferenceEquals(null, m_FragmentBrush))
                {
                    if (this.m_UseFragmentValue > 0.0f)
                    {
                        if (FileSLink.AppFeatureSupported(AppFeature.BrushForClusterFragmentIndex))
                        {
                            m_FragmentBrush = FSUtil.GetClusterFragmentIndexBrush(this.m_UseFragmentValue * 10.0f);
                        }
                        else
                        {
                            m_FragmentBrush = s_DefaultContentBrush;
                        }
                    }
                    else
                    {
                        m_FragmentBrush = System.Windows.Media.Brushes.Transparent;
                    }
                }

                return m_FragmentBrush;
            }
        }
        /// <summary>
        /// Same pattern as the fragment brush: a positive ratio is coloured by FSUtil from the
        /// ratio, the size value and whether the item is a folder, or drawn in the default brush
        /// when the feature is off. Any other ratio is Transparent.
        /// </summary>
        public Brush SizeRatioBrush
        {
            get
            {
                if (object.ReferenceEquals(null, m_RatioBrush))
                {
                    if (this.RatioValue > 0.0)
                    {
                        if (FileSLink.AppFeatureSupported(AppFeature.AllowBrushForContentSizeRatio))
                        {
                            m_RatioBrush = FSUtil.GetSizeRatioBrush(this.RatioValue, this.RatioSizeValue, this.IsFolder);
                        }
                        else
                        {
                            m_RatioBrush = s_DefaultContentBrush;
                        }
                    }
                    else
                    {
                        m_RatioBrush = System.Windows.Media.Brushes.Transparent;
                    }
                }

                return m_RatioBrush;
            }
        }
        /// <summary>
        /// Coloured only when both the charge and the used volume are known and the ratio is
        /// positive. Equal charge and usage, or the feature being off, give Transparent. In every
        /// other case the field stays null and null is returned, so the check runs again on the
        /// next read. Each recomputation creates a new SolidColorBrush.
        /// </summary>
        public Brush QuotaRatioBrush
        {
            get
            {
                if (object.ReferenceEquals(null, m_QuotaRatioBrush))
                {
                    UInt64? TempQuotaCharge = m_Info.QuotaCharge;
                    UInt64? TempVolumeUsed = m_Info.VolumeUsed;
                    double TempQuotaRatio = this.QuotaRatioValue;

                    if (TempQuotaCharge != null && TempVolumeUsed != null && TempQuotaRatio > 0)
                    {
                        if (TempQuotaCharge.Value == TempVolumeUsed.Value || !FileSLink.AppFeatureSupported(AppFeature.AllowBrushForContentQuotaRatio))
                        {
                            m_QuotaRatioBrush = System.Windows.Media.Brushes.Transparent;
                        }
                        else
                        {
                            m_QuotaRatioBrush = new SolidColorBrush(FSUtil.GetQuotaRatioColor(TempQuotaRatio, TempVolumeUsed.Value, this.IsFolder));
                        }
                    }
                }

                return m_QuotaRatioBrush;
            }
        }
        /// <summary>
        /// Once read, this is Transparent in every case. The quota values read here do not affect
        /// the result.
        /// </summary>
        public Brush QuotaRatioBackgroundBrush
        {
            get
            {
                if (object.ReferenceEquals(null, m_QuotaRatioBackground))
                {
                    UInt64? TempQuotaCharge = m_Info.QuotaCharge;
                    UInt64? TempVolumeUsed = m_Info.VolumeUsed;
                    double TempQuotaRatio = this.QuotaRatioValue;

                    m_QuotaRatioBackground = System.Windows.Media.Brushes.Transparent;
                }

                return m_QuotaRatioBackground;
            }
        }
        public string NameText
        {
            get
            {
                return m_Info.DispName;
            }
        }
        /// <summary>
        /// The raw attribute bits are masked with FSUtil.ValidFileAttributesFlags before being cast
        /// to FileAttributes, so bits outside that mask never appear in the text.
        /// </summary>
        public string AttrText
        {
            get
            {
                return FSUtil.GetFSAttrs((System.IO.FileAttributes)((uint)FSUtil.ValidFileAttributesFlags & m_Info.AttrValue), true);
            }
        }
        /// <summary>
        /// Lazy fallback to the source's own ID. Unlike AssignUpdateInfo, it formats any non-null
        /// value, zero included.
        /// </summary>
        public string SecurityIDText
        {
            get
            {
                if (string.IsNullOrEmpty(m_SecurityIDText))
                {
                    if (this.m_Info.SecurityID != null)
                    {
                        this.m_SecurityIDText = string.Format("{0:N0}", this.m_Info.SecurityID.Value);
                    }
                }
                return m_SecurityIDText;
            }
        }
        public string SecurityIntegrityText
        {
            get
            {
                if (string.IsNullOrEmpty(m_SecurityIntegrityText))
                {
                    if (this.m_Info.SecurityIntegrity != null)
                    {
                        this.m_SecurityIntegrityText = FSUtil.GetIntegrityString(this.m_Info.SecurityIntegrity.Value, this.m_Info.SecurityIntegrityPolicy.GetValueOrDefault());
                    }
                }

                return m_SecurityIntegrityText;
            }
        }
        public UInt32? SecurityIntegrityValue
        {
            get
            {
                return this.m_Info.SecurityIntegrity;
            }
        }
        /// <summary>
        /// A null cluster count leaves the text empty, so the getter looks it up again on each read
        /// until a value exists.
        /// </summary>
        public string ClusterCountText
        {
            get
            {
                if (string.IsNullOrEmpty(m_ClusterCountText))
                {
                    if (this.m_Info.ClusterCountValue != null)
                    {
                        m_ClusterCountText = FormatClusterCount(this.m_Info.ClusterCountValue.Value);
                    }
                }

                return m_ClusterCountText;
            }
        }
        public string FragmentCountText
        {
            get
            {
                if (string.IsNullOrEmpty(m_FragmentCountText))
                {
                    if (this.m_Info.FragmentCountValue != null)
                    {
                        m_FragmentCountText = string.Format("{0:N0}", this.m_Info.FragmentCountValue.Value);
                    }
                }

                return m_FragmentCountText;
            }
        }
        /// <summary>
        /// Directories get no size text. Any exception while reading or formatting the size is
        /// cached as "???", so it is not retried until a reset empties the cache.
        /// </summary>
        public string FileSizeText
        {
            get
            {
                if (string.IsNullOrEmpty(m_SizeText))
                {
                    if (!this.m_Info.IsDirectory)
                    {
                        try
                        {
                            m_SizeText = FormatSizeValue(this.m_Info.FileSize);
                        }
                        catch (Exception)
                        {
                            this.m_SizeText = "???";
                        }
                    }
                }

                return m_SizeText;
            }
        }
        /// <summary>
        /// Null volume data leaves the text empty. A failure while formatting is shown and cached
        /// as "???", the same as for the file size.
        /// </summary>
        public string VolumeUsedText
        {
            get
            {
                if (string.IsNullOrEmpty(m_VolumeUsedText))
                {
                    if (this.m_Info.VolumeUsed != null)
                    {
                        try
                        {
                            m_VolumeUsedText = FormatSizeValue(this.m_Info.VolumeUsed.Value);
                        }
                        catch (Exception)
                        {
                            this.m_VolumeUsedText = "???";
                        }
                    }
                }

                return m_VolumeUsedText;
            }
        }
        /// <summary>
        /// Built only when the quota feature is available, quotas are enabled on the source and a
        /// charge value exists. It always uses the grouped-bytes form and ignores the hex-size
        /// option.
        /// </summary>
        public string QuotaChargedText
        {
            get
            {
                if (string.IsNullOrEmpty(m_QuotaChargeText))
                {
                    if (FileSLink.AppFeatureSupported(AppFeature.AllowDiskQuotaQuery))
                    {
                        if (m_Info.QuotasEnabled)
                        {
                            if (this.QuotaRatioChargeValue != null)
                            {
                                try
                                {
                                    m_QuotaChargeText = FSUtil.GetLargeByteNonDecimalString(m_Info.QuotaCharge.Value, "{0:N0} B");
                                }
                                catch (Exception)
                                {
                                    this.m_QuotaChargeText = "???";
                                }
                            }
                        }
                    }
                }

                return m_QuotaChargeText;
            }
        }
        /// <summary>
        /// Any non-zero ratio, negative included, is formatted here, while AssignUpdateInfo formats
        /// only positive ones. Zero leaves the text empty.
        /// </summary>
        public string SizeRatioText
        {
            get
            {
                if (string.IsNullOrEmpty(m_SizeRatioText))
                {
                    double TempRatio = this.RatioValue;

                    if (TempRatio != 0)
                    {
                        m_SizeRatioText = string.Format("{0:N3}", TempRatio);
                    }
                }

                return m_SizeRatioText;
            }
        }
        public string QuotaRatioText
        {
            get
            {
                if (string.IsNullOrEmpty(m_QuotaRatioText))
                {
                    double TempRatio = this.QuotaRatioValue;

                    if (TempRatio != 0)
                    {
                        m_QuotaRatioText = string.Format("{0:N3}", TempRatio);
                    }
                }

                return m_QuotaRatioText;
            }
        }
        /// <summary>
        /// Re-reads the source note whenever the cache is empty, so an empty note is looked up on
        /// every read.
        /// </summary>
        public string InfoText
        {
            get
            {
                if (string.IsNullOrEmpty(m_InfoText))
                {
                    this.m_InfoText = m_Info.NoteText;
                }

                return m_InfoText;
            }
        }
        public string LastChangeText
        {
            get
            {
                return m_Info.LastWriteText;
            }
        }
        /// <summary>
        /// The image instance comes from FSUtil for the source's image type on each read. Nothing
        /// is cached here.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapImage TypeImage
        {
            get
            {
                return FSUtil.GetItemTypeImageInstance(m_Info.ImageType);
            }
        }


        #region IComparable
        /// <summary>
        /// Two rows are equal when their display names match. Nothing else about the source is
        /// compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            FolderContentFSDisplayItem TempObj = obj as FolderContentFSDisplayItem;

            if (object.ReferenceEquals(null, TempObj))
            {
                return false;
            }

            return (m_Info.DispName == TempObj.m_Info.DispName);
        }

        /// <summary>
        /// Hashes the same display name that Equals compares, so rows that are equal also hash
        /// alike.
        /// </summary>
        public override int GetHashCode()
        {
            return m_Info.DispName.GetHashCode();
        }

        /// <summary>
        /// Two nulls or the same instance are equal, and exactly one null is unequal. Only then is
        /// Equals called, so it never receives a null left side.
        /// </summary>
        static public bool operator ==(FolderContentFSDisplayItem Op1, FolderContentFSDisplayItem Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
            {
                return true;
            }

            if (object.ReferenceEquals(Op1, null) || object.ReferenceEquals(Op2, null))
            {
                return false;
            }

            return Op1.Equals(Op2);
        }

        static public bool operator !=(FolderContentFSDisplayItem Op1, FolderContentFSDisplayItem Op2)
        {
            return !(Op1 == Op2);
        }

        /// <summary>
        /// A null left side sorts before any row. A null right side goes to CompareTo, which
        /// returns 1, so it sorts first there as well.
        /// </summary>
        static public bool operator <(FolderContentFSDisplayItem Op1, FolderContentFSDisplayItem Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
            {
                return false;
            }

            if (object.ReferenceEquals(Op1, null))
            {
                return true;
            }

            return ((Op1.CompareTo(Op2) < 0) ? true : false);
        }

        /// <summary>
        /// A null left side is never greater. Otherwise the result follows CompareTo.
        /// </summary>
        static public bool operator >(FolderContentFSDisplayItem Op1, FolderContentFSDisplayItem Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
            {
                return false;
            }

            if (object.ReferenceEquals(Op1, null))
            {
                return false;
            }

            return ((Op1.CompareTo(Op2) > 0) ? true : false);
        }

        /// <summary>
        /// A null left side counts as less than or equal to anything, which matches the &lt;
        /// operator.
        /// </summary>
        static public bool operator <=(FolderContentFSDisplayItem Op1, FolderContentFSDisplayItem Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
            {
                return true;
            }

            if (object.ReferenceEquals(Op1, null))
            {
                return true;
            }

            return ((Op1.CompareTo(Op2) <= 0) ? true : false);
        }

        /// <summary>
        /// A null left side is only greater than or equal when both sides are the same reference,
        /// which the first check handles.
        /// </summary>
        static public bool operator >=(FolderContentFSDisplayItem Op1, FolderContentFSDisplayItem Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
            {
                return true;
            }

            if (object.ReferenceEquals(Op1, null))
            {
                return false;
            }

            return ((Op1.CompareTo(Op2) >= 0) ? true : false);
        }

        /// <summary>
        /// Ordering is whatever FSInfoObject.CompareTo defines, while Equals looks only at
        /// DispName. A null or an object of another type returns 1, so this row sorts after it.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return 0;
            }

            FolderContentFSDisplayItem TempObj = obj as FolderContentFSDisplayItem;

            if (object.ReferenceEquals(null, TempObj))
            {
                return 1;
            }

            return (m_Info.CompareTo(TempObj.m_Info));
        }
        #endregion
    }
}
