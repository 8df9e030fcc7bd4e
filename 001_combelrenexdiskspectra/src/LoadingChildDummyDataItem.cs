/*
 * Placeholder child item shown under a parent while the parent's real children load. It displays
 * only the note "Loading...", and has no name, path, image or children. It cannot expand and
 * reports itself as never processing. Most overrides return fixed values or do nothing, so the
 * tree can hold it as an ordinary ItemListData without it joining sorting, child lookup or size
 * processing. Its note brush is white while a data updater exists, unless a DiskFolder parent has
 * no status brush; otherwise the base brush is used.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    class LoadingChildDummyDataItem : ItemListData
    {
        /// <summary>
        /// Shared backing list for both ChildItems and InternalChildItems; it starts empty, and
        /// either protected setter replaces it for both.
        /// </summary>
        ObservableCollection<ItemListData> m_ChildList = new ObservableCollection<ItemListData>();

        public LoadingChildDummyDataItem(ItemListData ItemParent)
            : base(ItemParent)
        {
        }

        /// <summary>
        /// Returns null when no static DataUpdater is set, or when the parent is a DiskFolder whose
        /// own status brush is null; in every other case it returns white.
        /// </summary>
        SolidColorBrush DataProcessingStatusBrush
        {
            get
            {
                if (null != ItemListData.DataUpdater)
                {
                    // If this is a Folder Updater, determine whether to use brush or not
                    if ((null != ParentItem) && (ParentItem is DiskFolder))
                    {
                        if (null == ((DiskFolder)ParentItem).DataProcessingStatusBrush)
                        {
                            return null;
                        }
                    }
                    return Brushes.White;
                }
                return null;
            }
        }

        public override bool Equals(object obj)
        {
            // Identity only, so two placeholders are never equal to each other.
            return (Object.ReferenceEquals(this, obj));
        }

        public override int GetHashCode()
        {
            // NoteText is constant, so every placeholder shares one hash code; this stays
            // consistent with reference equality.
            return NoteText.GetHashCode();
        }

        protected override int IndexOf(ItemListData ChildItem)
        {
            // -1 means not found, which fits because the placeholder never holds children.
            return -1;
        }

        public override void CheckChildExists(ItemListData CheckChildItem)
        {
        }

        public override bool IsDisplayEnabled
        {
            get { return false; }
        }

        public virtual double DisplayOpacity
        {
            // Fixed half opacity marks the placeholder as inactive.
            get { return 0.5; }
        }

        public override bool IsExpandable
        {
            get { return false; }
        }

        /// <summary>
        /// Empty, so every notification routed through this overload is dropped.
        /// </summary>
        protected override void TriggerPropertyChanged(String propertyName, bool ForceAsynchNotify)
        {
        }

        internal override void OnAllDisplayPropsChanged(bool DoResetData)
        {
            // Only DisplayNameBrush is signalled, and DoResetData is ignored.
            TriggerPropertyChanged("DisplayNameBrush");
        }

        internal override void ResetHasChild(bool ReloadChildList)
        {
        }

        /// <summary>
        /// The untracked status update has nothing to do for a placeholder.
        /// </summary>
        internal override void UpdateDataProcessorStatus(bool UpdateAllChildItems, bool RegisterChildrenAsWaitItems, bool TrackUpates, ItemListData.ProcessingPriority CallPriority)
        {
        }


        internal override void UpdateDataProcessorStatus(bool UpdateAllChildItems, bool RegisterChildrenAsWaitItems, ItemListData.ItemListUpdaterGUIUpdateTracker Tracker, int CallDepth, ItemListData.ProcessingPriority CallPriority, EventsMonitor EventsTimer)
        {
            // The tracked variant touches only the tracker, calling DecUpdateItem once per call; a
            // null tracker means nothing to report.
            if (null != Tracker)
            {
                Tracker.DecUpdateItem();
            }
        }

        public override bool SortStatusChanged(DateTime SinceTime)
        {
            // A placeholder never reports a sort change, whatever SinceTime is.
            return false;
        }

        public override void ClearChildren()
        {
        }

        public override bool UpdateInternalChildList(Nullable<bool> ForceInlineSort, bool SortWhileProcessing, bool AllowFullSort, int MaxSubfolderDisplay, out bool MidListStop)
        {
            // No list work is done; the out parameter must still be assigned, and true is
            // returned.
            MidListStop = false;
            return true;
        }

        public override String DisplayName
        {
            get { return String.Empty; }
        }

        public override String FullPathName
        {
            get { return String.Empty; }
        }

        public override String TitleText
        {
            get { return String.Empty; }
        }

        public override String NoteText
        {
            get { return "Loading..."; }
        }

        /// <summary>
        /// Returns -1 against any item, including itself.
        /// </summary>
        protected override int DataProcessingCompareTo(ItemListData CmpItem)
        {
            return -1;
        }

        protected override VolumeSizeProcessingResult LoadProcessingResult(bool ResortParent)
        {
            // An all-zero result, since no size processing happens for the placeholder.
            return new VolumeSizeProcessingResult(0, 0, 0, 0);
        }

        public override SolidColorBrush DisplayNoteBrush
        {
            get
            {
                // With an updater running under a DiskFolder that has a status brush, the result
                // is white; without an updater, the base brush is used.
                SolidColorBrush ProcessingStatusBrush = DataProcessingStatusBrush;
                if (null == ProcessingStatusBrush)
                {
                    return base.DisplayNoteBrush;
                }
                return ProcessingStatusBrush;
            }
        }
        
        public override String TipText
        {
            get { return String.Empty;}
        }

        public override bool DisplayChildItems
        {
            get { return false; }
        }
        
        public override bool HasChildren
        {
            get { return false; }
        }
        
        public override bool Expanded
        {
            get { return false; }
            set { }
        }

        public override bool RecentUpdate
        {
            get { return false; }
        }

        public override bool IsDataProcessing
        {
            get { return false; }
            // The setter discards its value, so IsDataProcessing stays false.
            protected set { }
        }

        public override bool IsDataProcessingOrPending
        {
            get { return false; }
        }

        public override bool IsDataProcessingRoot
        {
            get { return false; }
        }
        
        public override bool HasDataProcessingResult
        {
            get { return false; }
        }

        public override bool ChildListSorted
        {
            // Reported as sorted because the list is always empty.
            get { return true; }
        }

        public override ObservableCollection<ItemListData> ChildItems
        {
            get
            {
                return m_ChildList;
            }

            protected set
            {
                m_ChildList = value;
            }
        }

        public override ObservableCollection<ItemListData> InternalChildItems
        {
            get
            {
                return m_ChildList;
            }
            protected set
            {
                m_ChildList = value;
            }
        }

        public override BitmapImage Image
        {
            // No icon: a null image, collapsed visibility and size 0 keep the image slot hidden.
            get
            {
                return null;
            }
        }

        public override Visibility ImageVisibility
        {
            get
            {
                return Visibility.Collapsed;
            }
        }

        public override double ImageSize
        {
            get
            {
                return 0;
            }
        }
    }
}
