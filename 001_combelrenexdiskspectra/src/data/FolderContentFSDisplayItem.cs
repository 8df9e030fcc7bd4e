/*
 * Wraps an FSInfoObject as one row of a WPF folder-contents list, exposing formatted text and
 * brushes for data binding and raising PropertyChanged when they change. Most text properties are
 * computed lazily: an empty cached string means "not yet computed", the getter fills it from the
 * wrapped object, and the update methods clear the cache and raise a notification so the binding
 * reads it again. New measurements arrive through AssignUpdateInfo, which stores them on the
 * wrapped object and compares freshly formatted text against the cache to report whether anything
 * visible changed. Assign swaps in the wrapped object of another item when a listing is refreshed.
 * Equality and hashing use the display name, while ordering is delegated to the wrapped object's
 * CompareTo.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Media.Imaging;

using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra.data
{
	/// <summary>
	/// Bound by the list view; implements IComparable so a collection of items can be sorted
	/// through FSInfoObject ordering.
	/// </summary>
	public class FolderContentFSDisplayItem : INotifyPropertyChanged, IComparable
	{
		/// <summary>
		/// Resolved once, when the type is first used, from the running Application's resources;
		/// FindResource throws if the key is missing, so the resource must be defined before any
		/// item is created. The brush is used wherever a feature check fails and colour coding is
		/// turned off.
		/// </summary>
		private static SolidColorBrush s_DefaultContentBrush = (SolidColorBrush)Application.Current.FindResource("FolderContentsListForegroundBrush");

		private FSInfoObject m_Info = null;

		/// <summary>
		/// Fragmentation index scaled down by ten for display; for example a raw index of 345 is
		/// stored as 34.5. Zero means no index, which makes FragmentIndexBrush transparent.
		/// </summary>
		private float m_UseFragmentValue = 0F;

		/// <summary>
		/// Brush caches: null means "compute on next read" in the matching getter, so clearing one
		/// of these fields and notifying is how a colour gets refreshed.
		/// </summary>
		private Brush m_RatioBrush = null;
		private Brush m_FragmentBrush = null;
		private Brush m_QuotaRatioBrush = null;
		private Brush m_QuotaRatioBackground = null;

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged = null;

		#endregion

		/// <summary>
		/// The wrapped object becomes the data source for every property; if it already carries
		/// update data, that data is applied at once so fragment, size, owner and security texts
		/// are filled in before the first binding.
		/// </summary>
		public FolderContentFSDisplayItem(FSInfoObject InfoObj)
		{
			this.m_Info = InfoObj;

			if (!Object.ReferenceEquals(null, InfoObj.UpdateInfo))
			{
				this.AssignUpdateInfo(InfoObj.UpdateInfo);
			}
		}

		#region Public properties

		public double RatioValue
		{
			get { return this.m_Info.RatioValue; }
		}

		public double QuotaRatioValue
		{
			get { return this.m_Info.QuotaRatioValue; }
		}

		public UInt64 RatioSizeValue
		{
			get { return (this.m_Info.RatioSizeValue); }
		}

		public UInt64? QuotaRatioChargeValue
		{
			get { return (this.m_Info.QuotaCharge); }
		}

		public FSInfoObject SrcObj
		{
			get { return this.m_Info; }
		}

		#endregion

		#region used by FolderContent object

		/// <summary>
		/// Clears only the cached cluster-count text, so ClusterCountText reformats it with the
		/// current AppOptions cluster-count format on the next read; it does not notify when
		/// nothing was cached.
		/// </summary>
		internal void ResetClusterCountOptionDisplay()
		{
			if (String.IsNullOrEmpty(this.m_ClusterCountText))
				return;
			this.m_ClusterCountText = String.Empty;
			this.NotifyPropertyChanged("ClusterCountText");
		}

		/// <summary>
		/// Clears the cached size texts so they are reformatted through FormatSizeValue, which
		/// follows AppOptions.DisplayHexSizes; each notification is raised only when there was
		/// cached text to drop.
		/// </summary>
		internal void ResetSizesOptionDisplay()
		{
			if (!String.IsNullOrEmpty(this.m_SizeText))
			{
				this.m_SizeText = String.Empty;
				this.NotifyPropertyChanged("FileSizeText");
			}
			if (!String.IsNullOrEmpty(this.m_VolumeUsedText))
			{
				this.m_VolumeUsedText = String.Empty;
				this.NotifyPropertyChanged("VolumeUsedText");
			}
		}

		#endregion

		/// <summary>
		/// Text caches for the lazy getters below. String.Empty is the "not computed" marker, so a
		/// value that really formats to an empty string is recomputed on every read.
		/// </summary>
		private String m_SizeText = String.Empty;
		private String m_VolumeUsedText = String.Empty;
		private String m_QuotaChargeText = String.Empty;
		private String m_SecurityIDText = String.Empty;
		private String m_SecurityIntegrityText = String.Empty;
		private String m_ClusterCountText = String.Empty;
		private String m_FragmentCountText = String.Empty;
		private String m_SizeRatioText = String.Empty;
		private String m_QuotaRatioText = String.Empty;
		private String m_FragmentText = String.Empty;
		private String m_InfoText = String.Empty;
		private String m_OwnerText = String.Empty;

		/// <summary>
		/// Raises a change notification for the whole set of bound display properties. With
		/// DoResetData the wrapped object discards its data and the listed caches are emptied
		/// first, so the getters rebuild from fresh data when the view reads them again.
		/// </summary>
		internal void OnAllDisplayPropsChanged(bool DoResetData)
		{
			if (DoResetData && (!Object.ReferenceEquals(null, this.m_Info)))
			{
				this.m_Info.ResetData();
				this.m_SizeText = String.Empty;
				this.m_InfoText = String.Empty;
				this.m_OwnerText = String.Empty;
				this.m_SecurityIntegrityText = String.Empty;
				this.m_SizeRatioText = String.Empty;
				this.m_VolumeUsedText = String.Empty;
				this.m_SecurityIDText = String.Empty;
				this.m_ClusterCountText = String.Empty;
				this.m_FragmentCountText = String.Empty;
				this.m_QuotaChargeText = String.Empty;
				this.m_QuotaRatioText = String.Empty;
				this.m_RatioBrush = null;
				this.m_QuotaRatioBrush = null;
			}

			// Notifications go out even when DoResetData is false, which makes the view re-read
			// values that were not cleared.
			this.NotifyPropertyChanged("NameText");
			this.NotifyPropertyChanged("AttrText");
			this.NotifyPropertyChanged("FileSizeText");
			this.NotifyPropertyChanged("InfoText");
			this.NotifyPropertyChanged("OwnerText");
			this.NotifyPropertyChanged("SecurityIntegrityText");
			this.NotifyPropertyChanged("TypeImage");
			this.NotifyPropertyChanged("LastChangeText");
			this.NotifyPropertyChanged("FragmentIndexString");
			this.NotifyPropertyChanged("FragmentIndexBrush");
			this.NotifyPropertyChanged("SizeRatioText");
			this.NotifyPropertyChanged("SizeRatioBrush");
			this.NotifyPropertyChanged("QuotaChargedText");
			this.NotifyPropertyChanged("QuotaRatioText");
			this.NotifyPropertyChanged("QuotaRatioBrush");
			this.NotifyPropertyChanged("QuotaIDText");
		}

		/// <summary>
		/// Replaces the wrapped object with the one held by NewValue, keeping this item in place so
		/// its bindings survive, and notifies only for the values that differ from the old object.
		/// </summary>
		internal void Assign(FolderContentFSDisplayItem NewValue)
		{
			FSInfoObject OldInfo = this.m_Info;
			bool HaveChange = false;

			// The old object is held in OldInfo so that name, attributes, image type and write
			// time can be compared after the swap.
			this.m_Info = NewValue.SrcObj;

			if (this.m_Info.DispName != OldInfo.DispName)
			{
				this.NotifyPropertyChanged("NameText");
				HaveChange = true;
			}

			if (this.m_Info.FileSysInfo.Attributes != OldInfo.FileSysInfo.Attributes)
			{
				this.NotifyPropertyChanged("AttrText");
				HaveChange = true;
			}
			else if (!String.IsNullOrEmpty(this.m_SizeText))
			{
				// Reached only when the attributes are unchanged and a size text has already been
				// shown; for a file, the size is reformatted and compared with that cached text.
				FileSystemInfo FSInfoTmp = this.m_Info.FileSysInfo;
				FileInfo TmpInfo = FSInfoTmp as FileInfo;
				if (!Object.ReferenceEquals(null, TmpInfo))
				{
					String NewSizeText = FolderContentFSDisplayItem.FormatSizeValue(this.m_Info.FileSize);

					if (NewSizeText != this.m_SizeText)
					{
						HaveChange = true;
					}
				}
			}

			// Any name, attribute or file-size change drops the cached size and size-ratio texts,
			// so FileSizeText formats them again from the new object when the view re-reads it.
			if (HaveChange)
			{
				this.m_SizeRatioText = this.m_SizeText = String.Empty;
				this.NotifyPropertyChanged("FileSizeText");
			}

			if (this.m_Info.ImageType != OldInfo.ImageType)
			{
				this.NotifyPropertyChanged("TypeImage");
			}

			if (this.m_Info.FileSysInfo.LastWriteTime != OldInfo.FileSysInfo.LastWriteTime)
			{
				this.NotifyPropertyChanged("LastChangeText");
			}
		}

		/// <summary>
		/// Stores new measurement data on the wrapped object and updates each cached text in turn,
		/// raising a notification for every property whose formatted value changed. Returns true
		/// when any visible value changed, or was cleared.
		/// </summary>
		internal bool AssignUpdateInfo(FSUpdateObject NewUpdateInfo)
		{
			FSUpdateObject OldUpdateInfo = this.m_Info.UpdateInfo;
			String OldInfoText = this.m_Info.NoteText;
			// Read before UpdateInfo is replaced, so the quota-charge comparison further down uses
			// the value seen before this update.
			UInt64? OldQuotaCharge = this.m_Info.QuotaCharge;

			this.m_Info.UpdateInfo = NewUpdateInfo;

			bool HaveChange = false;

			// fragment info 

			if (NewUpdateInfo.FragmentIndex != null)
			{
				// Example: FragmentIndex 345 becomes 34.5 and formats with N1 as "34.5" in a
				// culture that uses '.'; the brush is rebuilt only when this text differs from the
				// cached one.
				this.m_UseFragmentValue = NewUpdateInfo.FragmentIndex.Value;
				this.m_UseFragmentValue = this.m_UseFragmentValue / 10F;

				String NewFragmentText = String.Format("{0:N1}", this.m_UseFragmentValue);
				if (NewFragmentText != this.m_FragmentText)
				{
					this.m_FragmentText = NewFragmentText;
					this.m_FragmentBrush = null;
					this.NotifyPropertyChanged("FragmentIndexString");
					this.NotifyPropertyChanged("FragmentIndexBrush");
					HaveChange = true;
				}
			}
			else if (!String.IsNullOrEmpty(this.m_FragmentText))
			{
				this.m_FragmentText = String.Empty;
				this.m_FragmentBrush = null;
				this.NotifyPropertyChanged("FragmentIndexString");
				this.NotifyPropertyChanged("FragmentIndexBrush");
				HaveChange = true;
			}

			// Set text for used size and file size
			String NewVolumeText = FolderContentFSDisplayItem.FormatSizeValue(NewUpdateInfo.VolumeUsed);
			String NewSizeText = FolderContentFSDisplayItem.FormatSizeValue(NewUpdateInfo.FileSize);

			// When either size text changes, every ratio text and brush is cleared instead of
			// recomputed, and SizeRatioText and QuotaRatioText rebuild them lazily from the new
			// sizes; the ratio block in the else branch runs only when both sizes are unchanged.
			if ((NewVolumeText != this.m_VolumeUsedText) || (NewSizeText != this.m_SizeText))
			{
				this.m_VolumeUsedText = NewVolumeText;
				// Folders never show a file size, so their size cache is set to empty rather than
				// to NewSizeText.
				this.m_SizeText = (this.IsFolder) ? (String.Empty) : (NewSizeText);
				this.NotifyPropertyChanged("VolumeUsedText");
				this.NotifyPropertyChanged("FileSizeText");

				this.m_SizeRatioText = String.Empty;
				this.m_QuotaRatioText = String.Empty;
				this.m_RatioBrush = null;
				this.m_QuotaRatioBrush = null;
				this.m_QuotaRatioBackground = null;
				this.NotifyPropertyChanged("SizeRatioText");
				this.NotifyPropertyChanged("SizeRatioBrush");
				this.NotifyPropertyChanged("QuotaRatioText");
				this.NotifyPropertyChanged("QuotaRatioBrush");
				this.NotifyPropertyChanged("QuotaRatioBackgroundBrush");
				HaveChange = true;
			}
			else
			{
				// Ratios are read through the wrapped object, which at this point already holds
				// NewUpdateInfo.
				double OurRatioValue = this.RatioValue;
				double OurQuotaRatioValue = this.QuotaRatioValue;

				// Ratio info

				if (OurRatioValue > 0.0)
				{
					// N3 keeps three decimals; for example a ratio of 0.5 becomes "0.500", so
					// ratio changes smaller than 0.0005 raise no notification.
					String NewSizeRatioText = String.Format("{0:N3}", OurRatioValue);
					if (NewSizeRatioText != this.m_SizeRatioText)
					{
						this.m_SizeRatioText = NewSizeRatioText;
						this.m_RatioBrush = null;
						this.NotifyPropertyChanged("SizeRatioText");
						this.NotifyPropertyChanged("SizeRatioBrush");
						HaveChange = true;
					}
				}
				else if (!String.IsNullOrEmpty(this.m_SizeRatioText))
				{
					this.m_SizeRatioText = String.Empty;
					this.m_RatioBrush = null;
					this.NotifyPropertyChanged("SizeRatioText");
					this.NotifyPropertyChanged("SizeRatioBrush");
					HaveChange = true;
				}

				if (OurQuotaRatioValue > 0.0)
				{
					String NewQuotaRatioText = String.Format("{0:N3}", OurQuotaRatioValue);
					if (NewQuotaRatioText != this.m_QuotaRatioText)
					{
						this.m_QuotaRatioText = NewQuotaRatioText;
						this.m_QuotaRatioBrush = null;
						this.m_QuotaRatioBackground = null;
						this.NotifyPropertyChanged("QuotaRatioText");
						this.NotifyPropertyChanged("QuotaRatioBrush");
						this.NotifyPropertyChanged("QuotaRatioBackgroundBrush");
						HaveChange = true;
					}
				}
				else
				{
					// When the quota ratio is zero or negative, this branch clears and notifies on
					// every call, so HaveChange is always true on this path.
					this.m_QuotaRatioText = String.Empty;
					this.m_QuotaRatioBrush = null;
					this.m_QuotaRatioBackground = null;
					this.NotifyPropertyChanged("QuotaRatioText");
					this.NotifyPropertyChanged("QuotaRatioBrush");
					this.NotifyPropertyChanged("QuotaRatioBackgroundBrush");
					HaveChange = true;
				}
			}

			// Update FSInfo info

			if (this.m_Info.NoteText != this.m_InfoText)
			{
				this.m_InfoText = this.m_Info.NoteText;
				this.NotifyPropertyChanged("InfoText");
				HaveChange = true;
			}

			// Owner (can be null)

			if (this.m_OwnerText != NewUpdateInfo.OwnerName)
			{
				// OwnerName may be null; the cache then holds null, and OwnerText falls back to
				// the wrapped object's owner text on its next read.
				this.m_OwnerText = NewUpdateInfo.OwnerName;
				this.NotifyPropertyChanged("OwnerText");
				HaveChange = true;
			}

			// Quota charge (can be null)

			if (NewUpdateInfo.QuotaCharge > 0)
			{
				// The lifted comparison above is false when QuotaCharge is null. A new charge only
				// empties the cache, and QuotaChargedText formats the value from the wrapped
				// object when it is read.
				if (!OldQuotaCharge.HasValue || (OldQuotaCharge.Value != NewUpdateInfo.QuotaCharge))
				{
					this.m_QuotaChargeText = String.Empty;
					this.NotifyPropertyChanged("QuotaChargedText");
					HaveChange = true;
				}
			}
			else if (!String.IsNullOrEmpty(this.m_QuotaChargeText))
			{
				this.m_QuotaChargeText = String.Empty;
				this.NotifyPropertyChanged("QuotaChargedText");
				HaveChange = true;
			}

			// Security integrity (might not be supported)

			if (NewUpdateInfo.SecurityIntegrity != null)
			{
				// A missing integrity policy is passed as 0.
				String NewSecurityIntegrityText = FSUtil.GetIntegrityString(NewUpdateInfo.SecurityIntegrity.Value, NewUpdateInfo.SecurityIntegrityPolicy ?? 0);
				if (NewSecurityIntegrityText != this.m_SecurityIntegrityText)
				{
					this.m_SecurityIntegrityText = NewSecurityIntegrityText;
					this.NotifyPropertyChanged("SecurityIntegrityText");
					HaveChange = true;
				}
			}
			else if (!String.IsNullOrEmpty(this.m_SecurityIntegrityText))
			{
				this.m_SecurityIntegrityText = String.Empty;
				this.NotifyPropertyChanged("SecurityIntegrityText");
				HaveChange = true;
			}

			// Security ID (might not be supported)

			if ((NewUpdateInfo.SecurityID != null) && (NewUpdateInfo.SecurityID.Value > 0))
			{
				String NewSecurityIDText = String.Format("{0:N0}", NewUpdateInfo.SecurityID.Value);
				if (NewSecurityIDText != this.m_SecurityIDText)
				{
					this.m_SecurityIDText = NewSecurityIDText;
					this.NotifyPropertyChanged("SecurityIDText");
					HaveChange = true;
				}
			}
			else if (!String.IsNullOrEmpty(this.m_SecurityIDText))
			{
				this.m_SecurityIDText = String.Empty;
				this.NotifyPropertyChanged("SecurityIDText");
				HaveChange = true;
			}

			// Cluster count
			String TmpClusterCountText = FolderContentFSDisplayItem.FormatClusterCount(NewUpdateInfo.ClusterCount);

			// Cluster counts are always reformatted and compared, so a change in the configured
			// cluster-count format also shows up here.
			if (TmpClusterCountText != this.m_ClusterCountText)
			{
				this.m_ClusterCountText = TmpClusterCountText;
				this.NotifyPropertyChanged("ClusterCountText");
				HaveChange = true;
			}

			// Fragment count
			if ((NewUpdateInfo.FragmentCount != null) && (NewUpdateInfo.FragmentCount.Value > 0))
			{
				// Unlike the other sections, a positive fragment count is reformatted, notified
				// and counted as a change on every call, even when the text is the same.
				this.m_FragmentCountText = String.Format("{0:N0}", NewUpdateInfo.FragmentCount.Value);
				this.NotifyPropertyChanged("FragmentCountText");
				HaveChange = true;
			}
			else if (!String.IsNullOrEmpty(this.m_FragmentCountText))
			{
				this.m_FragmentCountText = String.Empty;
				this.NotifyPropertyChanged("FragmentCountText");
				HaveChange = true;
			}

			// All done
			return (HaveChange);
		}


		/// <summary>
		/// A null or empty cache, including the null an update can store, is refilled from the
		/// wrapped object's owner text on each read.
		/// </summary>
		public String OwnerText
		{
			get
			{
				if (String.IsNullOrEmpty(this.m_OwnerText))
				{
					this.m_OwnerText = this.m_Info.OwnerText;
				}

				return (this.m_OwnerText);
			}
		}

		public String QuotaIDText
		{
			get
			{
				return (this.m_Info.QuotaIDText);
			}
		}

		public String FileSysName
		{
			get { return (this.m_Info.FileSysInfo.Name); }
		}


		public String FileSysFullName
		{
			get { return (this.m_Info.FileSysInfo.FullName); }
		}


		/// <summary>
		/// Decided by the runtime type of the FileSystemInfo: only a DirectoryInfo counts as a
		/// folder.
		/// </summary>
		public bool IsFolder
		{
			get { return (!Object.ReferenceEquals(null, this.m_Info.FileSysInfo as DirectoryInfo)); }
		}

		public bool IsBaseFolder
		{
			get { return (this.m_Info.IsBaseFolderItem); }
		}

		// cluster fragmentation index

		public String FragmentIndexString
		{
			get { return (this.m_FragmentText); }
		}


		/// <summary>
		/// Built on first read and cached until an update clears it. A positive index is shown
		/// through FSUtil's colour scale, after multiplying back by ten to the raw index, when the
		/// cluster fragmentation feature is supported, and in the default foreground brush when it
		/// is not; no index gives Transparent.
		/// </summary>
		public Brush FragmentIndexBrush
		{
			get
			{
				if (Object.ReferenceEquals(null, this.m_FragmentBrush))
				{
					if (this.m_UseFragmentValue > 0)
					{
						this.m_FragmentBrush = (FileSLink.AppFeatureSupported(AppFeature.ClusterFragmentationIndex)) ? (FSUtil.GetClusterFragmentIndexBrush(this.m_UseFragmentValue * 10)) : (FolderContentFSDisplayItem.s_DefaultContentBrush);
					}
					else
					{
						this.m_FragmentBrush = Brushes.Transparent;
					}
				}

				return this.m_FragmentBrush;
			}
		}

		// size ratio

		public Brush SizeRatioBrush
		{
			get
			{
				// Same caching scheme as FragmentIndexBrush: coloured by FSUtil from the ratio,
				// the size and whether the item is a folder when the sizes feature is supported,
				// the default brush when it is not, and Transparent when the ratio is not
				// positive.
				if (Object.ReferenceEquals(null, this.m_RatioBrush))
				{
					if (this.RatioValue > 0.0)
					{
						this.m_RatioBrush = (FileSLink.AppFeatureSupported(AppFeature.FileAndDirectorySizes)) ? (FSUtil.GetSizeRatioBrush(this.RatioValue, this.RatioSizeValue, this.IsFolder)) : (FolderContentFSDisplayItem.s_DefaultContentBrush);
					}
					else
					{
						this.m_RatioBrush = Brushes.Transparent;
					}
				}

				return this.m_RatioBrush;
			}
		}

		// quota ratios

		public Brush QuotaRatioBrush
		{
			get
			{
				// Note: This value (note used for display, but tooltip text) can be used to make
				//       a colorful graphic.
				if (Object.ReferenceEquals(null, this.m_QuotaRatioBrush))
				{
					// If the charge or the volume-used value is missing, or the ratio is not
					// positive, the cache stays null, so the getter returns null and tries again
					// on the next read.
					UInt64? UseQuotaCharge = this.m_Info.QuotaCharge;
					UInt64? UseVolUsed = this.m_Info.VolumeUsed;
					double UseQuotaRatioValue = this.QuotaRatioValue;

					if (UseQuotaCharge.HasValue && UseVolUsed.HasValue && (UseQuotaRatioValue > 0.0))
					{
						if ((UseQuotaCharge.Value == UseVolUsed.Value) || (!FileSLink.AppFeatureSupported(AppFeature.FeatureQuotaRatios)))
						{
							// Don't bother to offer any visualization of this ratio when it is the same
							// as our file size (implies no real hard links in the way).
							this.m_QuotaRatioBrush = Brushes.Transparent;
						}
						else
						{
							// Only files support this display (since directories don't have meaningful
							// quota display)

							this.m_QuotaRatioBrush = new SolidColorBrush(FSUtil.GetQuotaRatioColor(UseQuotaRatioValue, UseVolUsed.Value, this.IsFolder));
						}
					}
				}
				return this.m_QuotaRatioBrush;
			}
		}

		public Brush QuotaRatioBackgroundBrush
		{
			get
			{
				// Once read, this always caches Transparent; it is cleared again only by
				// AssignUpdateInfo.
				if (Object.ReferenceEquals(null, this.m_QuotaRatioBackground))
				{
					UInt64? UseQuotaCharge = this.m_Info.QuotaCharge;
					UInt64? UseVolUsed = this.m_Info.VolumeUsed;
					double UseQuotaRatioValue = this.QuotaRatioValue;

					this.m_QuotaRatioBackground = Brushes.Transparent;
				}

				return this.m_QuotaRatioBackground;
			}
		}

		// name

		public String NameText
		{
			get { return (this.m_Info.DispName); }
		}

		// File attributes

		public String AttrText
		{
			// Attribute bits outside FSUtil.ValidFileAttributesFlags are masked off before the
			// value is cast to FileAttributes and turned into text.
			get { return (FSUtil.GetFSAttrs((FileAttributes)((int)(FSUtil.ValidFileAttributesFlags & this.m_Info.AttrValue)), true)); }
		}

		// Security ID 

		public String SecurityIDText
		{
			get
			{
				// Fallback used when no update has set the text: any non-null security ID from the
				// wrapped object is shown, including zero.
				if (String.IsNullOrEmpty(this.m_SecurityIDText))
				{
					if (this.m_Info.SecurityID != null)
					{
						this.m_SecurityIDText = String.Format("{0:N0}", this.m_Info.SecurityID.Value);
					}
				}

				return (this.m_SecurityIDText);
			}
		}

		// Security Integrity

		public String SecurityIntegrityText
		{
			get
			{
				if (String.IsNullOrEmpty(this.m_SecurityIntegrityText))
				{
					if (this.m_Info.SecurityIntegrity != null)
					{
						this.m_SecurityIntegrityText = FSUtil.GetIntegrityString(this.m_Info.SecurityIntegrity.Value, this.m_Info.SecurityIntegrityPolicy ?? 0);
					}
				}

				return (this.m_SecurityIntegrityText);
			}
		}

		public UInt32? SecurityIntegrityValue
		{
			get
			{
				return (this.m_Info.SecurityIntegrity);
			}
		}


		// Cluster count

		public String ClusterCountText
		{
			get
			{
				// Formats through FormatClusterCount, so the text follows the current
				// cluster-count display option; a null count leaves the cache empty, and it is
				// checked again on every read.
				if (String.IsNullOrEmpty(this.m_ClusterCountText))
				{
					if (this.m_Info.ClusterCountValue != null)
					{
						this.m_ClusterCountText = FolderContentFSDisplayItem.FormatClusterCount(this.m_Info.ClusterCountValue.Value);
					}
				}

				return (this.m_ClusterCountText);
			}
		}

		// Fragment count

		public String FragmentCountText
		{
			get
			{
				if (String.IsNullOrEmpty(this.m_FragmentCountText))
				{
					UInt32? TmpVal = this.m_Info.FragmentCountValue;
					if (TmpVal != null)
					{
						this.m_FragmentCountText = String.Format("{0:N0}", TmpVal.Value);
					}
				}

				return (this.m_FragmentCountText);
			}
		}


		// Sizes

		public String FileSizeText
		{
			get
			{
				// Directories never get a size text here. A formatting failure stores "???", which
				// is non-empty, so it stays until a reset or an update clears the cache.
				if (String.IsNullOrEmpty(this.m_SizeText) && (!this.m_Info.IsDirectory))
				{
					// Some editions XP can throw DivideByZero exceptions for some really small file/loop
					// case files on iSCSI volumes!!!! We'll need to catch them and work around it
					// (otherwise vast majority of files and folders on such a volume cannot be displayed
					// by this program).
					try
					{
						this.m_SizeText = FolderContentFSDisplayItem.FormatSizeValue(this.m_Info.FileSize);
					}
					catch
					{
						// Any exception from the size lookup or the formatting ends up here.
						this.m_SizeText = "???";
					}
				}

				return (this.m_SizeText);
			}
		}

		public String VolumeUsedText
		{
			get
			{
				if (String.IsNullOrEmpty(this.m_VolumeUsedText))
				{
					if (this.m_Info.VolumeUsed != null)
					{
						try
						{
							this.m_VolumeUsedText = FolderContentFSDisplayItem.FormatSizeValue(this.m_Info.VolumeUsed.Value);
						}
						catch
						{
							this.m_VolumeUsedText = "???";
						}
					}
				}

				return (this.m_VolumeUsedText);
			}
		}

		public String QuotaChargedText
		{
			get
			{
				// All three conditions must hold before the text is built: cache empty,
				// quota-charge feature supported, and quotas enabled on the wrapped object.
				// Otherwise the current cache, usually empty, is returned.
				if (String.IsNullOrEmpty(this.m_QuotaChargeText) && FileSLink.AppFeatureSupported(AppFeature.FeatureQuotaCharges) && this.m_Info.QuotasEnabled)
				{
					UInt64? TmpValue = this.QuotaRatioChargeValue;
					if (TmpValue != null)
					{
						// Some editions XP can throw DivideByZero exceptions for some really small file/loop
						// case files on iSCSI volumes!!!! We'll need to catch them and work around it
						// (otherwise vast majority of files and folders on such a volume cannot be displayed
						// by this program).
						try
						{
							this.m_QuotaChargeText = FSUtil.GetLargeByteNonDecimalString(this.m_Info.QuotaCharge.Value, "{0:N0} B", false);
						}
						catch
						{
							this.m_QuotaChargeText = "???";
						}
					}
				}

				return (this.m_QuotaChargeText);
			}
		}

		public String SizeRatioText
		{
			get
			{
				if (String.IsNullOrEmpty(this.m_SizeRatioText))
				{
					double TmpRatioValue = this.RatioValue;
					// Any non-zero ratio is formatted here, with the same N3 rounding used by
					// AssignUpdateInfo.
					if (TmpRatioValue != 0.0)
					{
						this.m_SizeRatioText = String.Format("{0:N3}", TmpRatioValue);
					}
				}

				return (this.m_SizeRatioText);
			}
		}

		public String QuotaRatioText
		{
			get
			{
				if (String.IsNullOrEmpty(this.m_QuotaRatioText))
				{
					double TmpRatioValue = this.QuotaRatioValue;
					if (TmpRatioValue != 0.0)
					{
						this.m_QuotaRatioText = String.Format("{0:N3}", TmpRatioValue);
					}
				}

				return (this.m_QuotaRatioText);
			}
		}


		// items requiring UpdateInfo

		public String InfoText
		{
			get
			{
				if (String.IsNullOrEmpty(this.m_InfoText))
				{
					this.m_InfoText = this.m_Info.NoteText;
				}

				return (this.m_InfoText);
			}
		}

		public String LastChangeText
		{
			get { return (this.m_Info.LastWriteText); }
		}

		// Type Image
		public BitmapImage TypeImage
		{
			get
			{
				return (FSUtil.GetItemTypeImageInstance(this.m_Info.ImageType));
			}
		}

		#region Equality and ordering

		/// <summary>
		/// Two items are equal when their wrapped objects have the same display name, compared with
		/// case-sensitive string equality; objects of another type, and null, are never equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			// In-memory exact same object => equal...
			if (Object.ReferenceEquals(this, obj))
			{
				return (true);
			}

			FolderContentFSDisplayItem OtherItem = obj as FolderContentFSDisplayItem;
			if (Object.ReferenceEquals(null, OtherItem))
			{
				// (Not an object of the same type => not equal)
				return (false);
			}

			// Objects are not the same => return true if the display names are exactly the same
			return (this.m_Info.DispName == OtherItem.m_Info.DispName);
		}

		/// <summary>
		/// Hashes the same display name that Equals compares, so items that are equal always hash
		/// alike; this requires DispName to be non-null.
		/// </summary>
		public override int GetHashCode()
		{
			return this.m_Info.DispName.GetHashCode();
		}


		/// <summary>
		/// Null-safe: two nulls are equal, a single null is unequal, and otherwise Equals decides.
		/// </summary>
		public static bool operator ==(FolderContentFSDisplayItem Op1, FolderContentFSDisplayItem Op2)
		{
			// If both are null, or both are same instance, return true
			// Use ReferenceEquals to avoid infinite loop (System.Object bases will infinitely call ==)
			if (Object.ReferenceEquals(Op1, Op2))
			{
				return true;
			}

			// If one is null, but not both, return false.
			if (Object.ReferenceEquals(Op1, null) || Object.ReferenceEquals(Op2, null))
			{
				return false;
			}

			return Op1.Equals(Op2);
		}


		public static bool operator !=(FolderContentFSDisplayItem Op1, FolderContentFSDisplayItem Op2)
		{
			return (!(Op1 == Op2));
		}

		/// <summary>
		/// A null left operand is less than any non-null right operand. A null right operand makes
		/// CompareTo return 1, so a non-null item is never less than null.
		/// </summary>
		public static bool operator <(FolderContentFSDisplayItem Op1, FolderContentFSDisplayItem Op2)
		{
			if (Object.ReferenceEquals(Op1, Op2))
			{
				return false;
			}
			if (Object.ReferenceEquals(Op1, null))
			{
				return true;
			}
			if (Op1.CompareTo(Op2) >= 0)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// A null left operand is never greater; a non-null item is greater than null because
		/// CompareTo returns 1 for it.
		/// </summary>
		public static bool operator >(FolderContentFSDisplayItem Op1, FolderContentFSDisplayItem Op2)
		{
			if (Object.ReferenceEquals(Op1, Op2))
			{
				return false;
			}

			if (Object.ReferenceEquals(Op1, null))
			{
				return false;
			}

			if (Op1.CompareTo(Op2) <= 0)
			{
				return false;
			}

			return true;
		}

		public static bool operator <=(FolderContentFSDisplayItem Op1, FolderContentFSDisplayItem Op2)
		{
			if (Object.ReferenceEquals(Op1, Op2))
			{
				return true;
			}
			if (Object.ReferenceEquals(Op1, null))
			{
				return true;
			}
			if (Op1.CompareTo(Op2) > 0)
			{
				return false;
			}
			return true;
		}

		public static bool operator >=(FolderContentFSDisplayItem Op1, FolderContentFSDisplayItem Op2)
		{
			if (Object.ReferenceEquals(Op1, Op2))
			{
				return true;
			}
			if (Object.ReferenceEquals(Op1, null))
			{
				return false;
			}

			if (Op1.CompareTo(Op2) < 0)
			{
				return false;
			}

			return true;
		}

		//
		// X.CompareTo(Y) returns:
		//		
		//			0 --: X equals Y
		//
		//			positive value: X is greater than Y
		//			negative value: X is less than Y
		//
		public int CompareTo(object obj)
		{
			// Items are ordered by their wrapped FSInfoObject, not by display name, so this order
			// does not have to agree with Equals.
			if (Object.ReferenceEquals(this, obj))
			{
				return (0);
			}

			// If the specified object is not a FolderContentFSDisplayItem instance, it compares less than.
			FolderContentFSDisplayItem ObjArg = obj as FolderContentFSDisplayItem;
			if (Object.ReferenceEquals(null, ObjArg))
			{
				// Null and objects of other types return 1, so this item sorts after them.
				return 1;
			}

			return this.m_Info.CompareTo(ObjArg.m_Info);
		}

		#endregion

		#region Utility methods

		/// <summary>
		/// Raises PropertyChanged with the given name only when a handler is attached; the name
		/// must match the public property exactly for the binding to react.
		/// </summary>
		private void NotifyPropertyChanged(String ChangeInfo)
		{
			if (null != this.PropertyChanged)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(ChangeInfo));
			}
		}

		/// <summary>
		/// Drops only the size-ratio and fragment brushes and raises no notification, so a bound
		/// view gets the new colours only when it reads these properties again.
		/// </summary>
		public void ResetDisplay()
		{
			this.m_RatioBrush = null;
			this.m_FragmentBrush = null;
		}

		/// <summary>
		/// Shared by every size text, so switching DisplayHexSizes changes all of them once the
		/// caches are cleared.
		/// </summary>
		private static String FormatSizeValue(UInt64 SizeValue)
		{
			if (AppOptions.DisplayHexSizes)
			{
				// Hex form, for example 4096 becomes "0x1000 B".
				return (String.Format("0x{0:X} B", SizeValue));
			}

			return (FSUtil.GetLargeByteNonDecimalString(SizeValue, "{0:N0} B", false));
		}

		/// <summary>
		/// The format string comes from AppOptions, starting from "{0}" with argument index 0; the
		/// count is then passed to it as argument 0.
		/// </summary>
		private static String FormatClusterCount(UInt32 CountValue)
		{
			int[] FormatArgIndexes = new int[1] { 0 };

			return (String.Format(AppOptions.GetDisplayClusterCountsFormatString("{0}", FormatArgIndexes, null), CountValue));
		}

		#endregion
	}
}
