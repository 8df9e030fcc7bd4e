/*
 * Defines the abstract base for items shown in a hierarchical list, the abstract contract of the
 * background updater that processes them, and a reference-counted tracker that ties a batch of GUI
 * updates to that updater. Each item holds a parent link, write-once processing IDs, a
 * pending-update counter kept at or above zero, and display properties whose visibility follows
 * whether their text is empty. Items order themselves by a subclass-defined processing comparison
 * once a result is loaded, and otherwise by upper-cased display name. The equality and relational
 * operators all go through that ordering. A single updater is shared by all items through a
 * lock-guarded static property, and item replacements are broadcast through a static event, so one
 * subscription hears replacements of any item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows;
using System.Threading;
using System.Windows.Controls;

namespace com.belrenex.diskspectra
{
    #region ItemListData class

    /// <summary>
    /// Abstract contract for the background processor. In this file the GUI update tracker calls
    /// its tracker and pending-sort counters, and items reach the active instance through the
    /// static DataUpdater property.
    /// </summary>
    public abstract class ItemListDataUpdater
    {
        public abstract bool SortsPending { get; }
        public abstract bool DataUpdatesPending { get; }
        public abstract bool QueueDataItem(ItemListData Item);
        public abstract void RegisterDataItem(ItemListData Item);
        public abstract void RegisterDataItems(List<ItemListData> ItemList);
        public abstract void UnRegisterDataItem(ItemListData Item);
        public abstract void UnRegisterDataItems(List<ItemListData> ItemList);
        public abstract bool ItemIsProcessingRoot(ItemListData Item);
        public abstract bool ItemIsProcessing(ItemListData Item);
        public abstract bool ParentIsProcessing(ItemListData ChkChildItem);
        public abstract bool ItemIsProcessing(ItemListData Item, ref int Updated);
        public abstract object GetItemProcessingData(ItemListData Item, out bool StillProcessing);
        public abstract void IncGUIUpdateTrackers();
        public abstract void DecGUIUpdateTrackers();
        public abstract void DecGUIUpdateTrackers(Exception ErrInstance);
        public abstract void IncGUIUpdatePendingSorts();
        public abstract void DecGUIUpdatePendingSorts(Int32 DecCount);
        public abstract void IncDataUpdatesPending();
        public abstract void DecDataUpdatesPending();
        public abstract void SetItemDataSortsPending(string ItemName);
        public abstract void RemoveItemDataSortsPending(string ItemName);
        public abstract bool IsItemDataSortPending(string ItemName);
        public abstract void PauseProcessing();
        public abstract void ContinueProcessing();
    }

    /// <summary>
    /// Base node of the item hierarchy. The debugger shows each instance by its full path, through
    /// DebuggerDisplayString and ToString.
    /// </summary>
    [DebuggerDisplay("{DebuggerDisplayString,nq}")]
    public abstract class ItemListData : IComparable, IDisposable
    {
        /// <summary>
        /// Count of outstanding data updates for this item; it is changed only through Interlocked
        /// calls in IncPendingDataUpdates and DecPendingDataUpdates and is brought back to zero
        /// whenever it drops below.
        /// </summary>
        int m_PendingDataUpdates = 0;

        /// <summary>
        /// Releases the parent link once, and m_Disposed makes any repeat call from Dispose or the
        /// finalizer do nothing. The Disposing flag does not change what is done.
        /// </summary>
        private void Dispose(bool Disposing)
        {
            if (!m_Disposed)
            {
                // Free unmanaged and managed resources
                m_ParentItem = null;

                m_Disposed = true;
            }
        }

        /// <summary>
        /// Static event raised by ReplacingDataItem when one item takes another's place.
        /// Synchronized accessors on a static member lock on the type, so concurrent add and remove
        /// calls do not lose handlers.
        /// </summary>
        public static event ItemReplacementNotifyFunc ItemReplacement
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_ItemUpdateFunc += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_ItemUpdateFunc -= value;
            }
        }

        #region Static members

        /// <summary>
        /// Lock for class-wide state; it is created in the static constructor and guards
        /// s_ActiveDataUpdater.
        /// </summary>
        static object s_ClassLock;
        static SolidColorBrush s_DefaultNameDisplayBrush = null;
        static SolidColorBrush s_DefaultTitleDisplayBrush = null;
        static SolidColorBrush s_DefaultNoteDisplayBrush = null;
        static ItemListDataUpdater s_ActiveDataUpdater = null;

        /// <summary>
        /// Processing priorities, ordered from lowest to highest by value. The three combined
        /// values carry a start level and a later level, which InitialPriority and PromotePriority
        /// split apart.
        /// </summary>
        public enum ProcessingPriority
        {
            Low = 0,        // Used to process non-leaf items without needing to process their child objects
            LowNormal = 1,  // Used to process non-leaf items with their child objects
            Normal = 2,     // Used to process leaf items, or to queue a task after another task completes
            ImmediateNormal = 3,
            ImmediateLowNormal = 4,
            Immediate = 5
        };

        static ItemListData()
        {
            s_ClassLock = new object();

        }

        public delegate void ItemReplacementNotifyFunc(object sender, ItemReplacementEventArgs args);
        private static ItemReplacementNotifyFunc m_ItemUpdateFunc;

        /// <summary>
        /// Event data for ItemReplacement; ForceCollapse tells handlers whether the displayed node
        /// should be collapsed after the swap.
        /// </summary>
        public class ItemReplacementEventArgs : EventArgs
        {
            public bool ForceCollapse { get; private set; }
            public ItemListData OrigItem { get; private set; }
            public ItemListData NewItem { get; private set; }

            public ItemReplacementEventArgs(ItemListData CurrentItem, ItemListData ReplacementItem)
            {
                OrigItem = CurrentItem;
                NewItem = ReplacementItem;
                // The two-argument form always asks for a collapse.
                ForceCollapse = true;
            }

            public ItemReplacementEventArgs(ItemListData CurrentItem, ItemListData ReplacementItem, bool CollapseDisplayItem)
            {
                OrigItem = CurrentItem;
                NewItem = ReplacementItem;
                // Collapses unless the caller declined it and the new item both has children and
                // is expanded. For example, CollapseDisplayItem false with an expanded item that
                // holds children gives false, while the same call for a childless item gives true.
                // NewItem must not be null here, because its properties are read.
                ForceCollapse = (CollapseDisplayItem || !(NewItem.HasChildren && NewItem.Expanded));
            }


        }

        /// <summary>
        /// Raises ItemReplacement with a null sender, since the event is static, and returns
        /// quietly when either item is null or nobody is subscribed.
        /// </summary>
        internal static void ReplacingDataItem(ItemListData CurrentItem, ItemListData NewItem, bool ForceCollapse)
        {
            // Assert: Parameters are not null

            if (object.ReferenceEquals(null, CurrentItem) || object.ReferenceEquals(null, NewItem))
            {
                return;
            }

            // Copies the delegate first, so a handler removed on another thread between the null
            // check and the call cannot leave a null to invoke.
            ItemReplacementNotifyFunc LocalCall = m_ItemUpdateFunc;
            if (object.ReferenceEquals(null, LocalCall))
            {
                return;
            }

            ItemReplacementEventArgs NotifyArgs = new ItemReplacementEventArgs(CurrentItem, NewItem, ForceCollapse);

            LocalCall(null, NotifyArgs);
        }

        #endregion

        /// <summary>
        /// Per-instance lock, exposed to subclasses through ObjLock.
        /// </summary>
        private object m_LockObj = new object();
        /// <summary>
        /// Handlers for ExpandedCompleted, invoked by FireExpandedComplete.
        /// </summary>
        private AsyncCompletedEventHandler m_ExpandedCompletedFunc;

        /// <summary>
        /// Stores the parent; a null parent makes this a root, for which ParentIndex returns -1.
        /// </summary>
        protected ItemListData(ItemListData ItemParent)
        {
            m_ParentItem = ItemParent;
        }

        ~ItemListData()
        {
            Dispose(false);
            GC.SuppressFinalize(this);
        }

        internal abstract void UpdateDataProcessorStatus(bool UpdateAllChildItems, bool RegisterChildrenAsWaitItems, bool TrackUpates, ProcessingPriority CallPriority);
        internal abstract void UpdateDataProcessorStatus(bool UpdateAllChildItems, bool RegisterChildrenAsWaitItems, ItemListUpdaterGUIUpdateTracker Tracker, int CallDepth, ProcessingPriority CallPriority, EventsMonitor EventsTimer);
        /// <summary>
        /// Ordering that CompareTo uses once HasDataProcessingResult is true; subclasses define it.
        /// </summary>
        protected abstract int DataProcessingCompareTo(ItemListData CmpItem);
        /// <summary>
        /// Position of a child in this item's list, used by the child's ParentIndex.
        /// </summary>
        protected abstract int IndexOf(ItemListData ChildItem);
        protected abstract void TriggerPropertyChanged(string propertyName, bool ForceAsynchNotify);
        internal abstract void ResetHasChild(bool ReloadChildList);
        protected abstract com.belrenex.diskspectra.link.VolumeSizeProcessingResult LoadProcessingResult(bool ResortParent);

        #region Static helpers

        /// <summary>
        /// Builds a parenthesised percent suffix, with more decimals for small values, fewer for
        /// large ones, and the shown value capped at 99. Traces: 0 gives an empty string; 0.00005
        /// gives " (&lt;0.0001%)"; 0.0005 uses N4; 0.005 uses N3; 5 uses N2; 25 uses N1 and shows
        /// 25.0; 75 uses N with the culture's default decimals.
        /// </summary>
        protected static string GetPercentValueString(double PercentValue)
        {
            double UsePercentDisplayVal;
            string StringVal;

            // Anything below 0.0001 is too small to print, so only zero is told apart from it, and
            // zero gets an empty suffix.
            if (PercentValue < 0.0001)
            {
                if (PercentValue == 0.0)
                {
                    return string.Empty;
                }
                return " (<0.0001%)";
            }

            StringVal = "{0:N2}";
            if (PercentValue <= 0.001)
            {
                StringVal = "{0:N4}";
            }
            else if (PercentValue <= 0.01)
            {
                StringVal = "{0:N3}";
            }
            else if (PercentValue >= 50.0)
            {
                StringVal = "{0:N}";
            }
            else if (PercentValue >= 10.0)
            {
                StringVal = "{0:N1}";
            }

            UsePercentDisplayVal = PercentValue;
            // Values at or above 99 print as 99, so even 100 is shown as 99 under the N pattern.
            if (PercentValue >= 99.0)
            {
                UsePercentDisplayVal = 99.0;
            }

            // The inner Format puts the chosen pattern into " ({0}%)", giving for example "
            // ({0:N3}%)"; the outer one then formats the value with that pattern under the current
            // culture.
            return (string.Format(string.Format(" ({0}%)", StringVal), UsePercentDisplayVal));
        }

        #endregion

        #region Static properties

        /// <summary>
        /// Class-wide lock shared with subclasses; the same object guards the active data updater.
        /// </summary>
        protected static object ClassLock
        {
            get
            {
                return s_ClassLock;
            }
        }

        protected object ObjLock
        {
            get
            {
                return m_LockObj;
            }
        }

        /// <summary>
        /// The updater shared by every item. Reads and writes are taken under ClassLock, and the
        /// value is null until one has been set.
        /// </summary>
        public static ItemListDataUpdater DataUpdater
        {
            get
            {
                ItemListDataUpdater RetUpdater;
                Monitor.Enter(ClassLock);
                try
                {
                    RetUpdater = s_ActiveDataUpdater;
                }
                finally
                {
                    Monitor.Exit(ClassLock);
                }
                return RetUpdater;
            }

            set
            {
                Monitor.Enter(ClassLock);
                try
                {
                    s_ActiveDataUpdater = value;
                }
                finally
                {
                    Monitor.Exit(ClassLock);
                }
            }

        }


        #endregion

        /// <summary>
        /// Per-instance event fired by FireExpandedComplete; Synchronized accessors on an instance
        /// member lock on this item.
        /// </summary>
        public event AsyncCompletedEventHandler ExpandedCompleted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_ExpandedCompletedFunc += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_ExpandedCompletedFunc -= value;
            }
        }

        #region Static methods

        /// <summary>
        /// Maps a priority to the level at which work starts. LowNormal starts at Low, both
        /// Immediate combinations start at Immediate, and Low, Normal and Immediate pass through
        /// unchanged.
        /// </summary>
        public static ProcessingPriority InitialPriority(ProcessingPriority CheckPriority)
        {
            switch (CheckPriority)
            {

                case ProcessingPriority.LowNormal:
                    return ProcessingPriority.Low;
                case ProcessingPriority.ImmediateNormal:
                    return ProcessingPriority.Immediate;
                case ProcessingPriority.ImmediateLowNormal:
                    return ProcessingPriority.Immediate;
            }

            return CheckPriority;
        }

        /// <summary>
        /// Maps a priority to the level it moves to after the first stage. LowNormal and
        /// ImmediateNormal become Normal, ImmediateLowNormal becomes LowNormal, and others are
        /// unchanged. Applying it twice to ImmediateLowNormal goes to LowNormal, then Normal.
        /// </summary>
        public static ProcessingPriority PromotePriority(ProcessingPriority CheckPriority)
        {
            switch (CheckPriority)
            {
                case ProcessingPriority.LowNormal:
                    return ProcessingPriority.Normal;
                case ProcessingPriority.ImmediateNormal:
                    return ProcessingPriority.Normal;
                case ProcessingPriority.ImmediateLowNormal:
                    return ProcessingPriority.LowNormal;
            }

            return CheckPriority;
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Clears both write-once IDs; this is the only shown way to let ProcessingID and
        /// ParentProcessingID be assigned again.
        /// </summary>
        protected void ResetProcessingID()
        {
            m_ProcessingID = null;
            m_ParentProcessingID = null;
        }

        protected void FireExpandedComplete(object sender, AsyncCompletedEventArgs Args)
        {
            // Copied to a local for the same reason as in ReplacingDataItem; nothing happens when
            // no handler is attached.
            AsyncCompletedEventHandler LocalCall = m_ExpandedCompletedFunc;
            if (!object.ReferenceEquals(null, LocalCall))
            {
                LocalCall(sender, Args);
            }
        }

        /// <summary>
        /// Shorthand that raises the change notification without forcing it to be asynchronous.
        /// </summary>
        protected void TriggerPropertyChanged(string propertyName)
        {
            TriggerPropertyChanged(propertyName, false);
        }

        #endregion

        #region Data processing event handler methods

        /// <summary>
        /// Reference count for a batch of GUI updates bound to one updater. It starts at 1 for its
        /// creator, IncUpdateItem adds work and DecUpdateItem removes it. When the count reaches
        /// zero the tracker detaches, hands its queued child sorts to the updater and reports its
        /// own release. Reset and the finalizer can detach earlier, and each detach path notifies
        /// only if m_Updater was still set, because it is cleared under the lock before notifying.
        /// </summary>
        public class ItemListUpdaterGUIUpdateTracker
        {
            private ItemListDataUpdater m_Updater = null;
            /// <summary>
            /// Starts at 1, standing for the creator's own hold on the tracker.
            /// </summary>
            private int m_ItemCount = 1;
            private object m_LockObj = new object();
            /// <summary>
            /// Items whose child lists are to be sorted once the batch ends; the list is created on
            /// first use and handed over on release.
            /// </summary>
            private List<ItemListData> m_PendingSortItems;

            private object ObjLock
            {
                get
                {
                    return m_LockObj;
                }
            }

            public ItemListUpdaterGUIUpdateTracker(ItemListDataUpdater Updater)
            {
                m_Updater = Updater;

                // Notify the updater that this tracker was allocated
                if (!object.ReferenceEquals(null, m_Updater))
                {
                    m_Updater.IncGUIUpdateTrackers();
                }
            }

            /// <summary>
            /// Finalizer path: detaches and notifies the updater only if no earlier release has
            /// already cleared m_Updater.
            /// </summary>
            ~ItemListUpdaterGUIUpdateTracker()
            {
                ItemListDataUpdater NotifyUpdater = null;

                // Get a reference to the data updater interface and reset the counter.
                Monitor.Enter(ObjLock);
                try
                {
                    NotifyUpdater = m_Updater;
                    m_Updater = null;
                    m_ItemCount = 0;
                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }

                // Notify the updater that this tracker was released
                if (!object.ReferenceEquals(null, NotifyUpdater))
                {
                    NotifyUpdater.DecGUIUpdateTrackers();
                }
            }

            /// <summary>
            /// Adds outstanding work. Zero or negative counts are ignored, so the count can fall
            /// only through DecUpdateItem or Reset.
            /// </summary>
            public void IncUpdateItem(int UpdateCount)
            {
                if (UpdateCount <= 0)
                {
                    return;
                }

                Monitor.Enter(ObjLock);
                try
                {
                    m_ItemCount += UpdateCount;
                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
            }

            /// <summary>
            /// Removes one unit of work, and calls at zero are ignored. The call that brings the
            /// count to zero while the tracker is attached takes the updater and the sort list
            /// under the lock. The updater is called only after the lock is released, so the
            /// tracker lock is not held during updater work.
            /// </summary>
            public void DecUpdateItem()
            {
                ItemListDataUpdater NotifyUpdater = null;
                List<ItemListData> LocalSortItems = null;

                Monitor.Enter(ObjLock);
                try
                {
                    if (m_ItemCount > 0)
                    {
                        if (--m_ItemCount == 0 && !object.ReferenceEquals(null, m_Updater))
                        {
                            NotifyUpdater = m_Updater;
                            LocalSortItems = m_PendingSortItems;

                            m_Updater = null;
                            m_PendingSortItems = null;
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }

                // Notify the updater that this tracker was released
                if (!object.ReferenceEquals(null, NotifyUpdater))
                {
                    // Queued sorts are forwarded only when the updater is a ProcessVolumeSizes.
                    // Each item is queued, and the pending-sort count is lowered by the list size,
                    // which matches the one increment made per distinct item in
                    // QueueChildItemSort.
                    if (!object.ReferenceEquals(null, LocalSortItems))
                    {
                        {
                            ProcessVolumeSizes SortPendingUpdater = NotifyUpdater as ProcessVolumeSizes;
                            if (!object.ReferenceEquals(null, SortPendingUpdater))
                            {
                                foreach (ItemListData SortItem in LocalSortItems)
                                {
                                    SortPendingUpdater.QueueChildItemSort(SortItem, false);
                                }
                                SortPendingUpdater.DecGUIUpdatePendingSorts(LocalSortItems.Count);
                            }
                        }
                    }
                    // Balances the IncGUIUpdateTrackers made in the constructor.
                    NotifyUpdater.DecGUIUpdateTrackers();
                }

            }

            /// <summary>
            /// Records a child sort for the end of the batch, once per item. Duplicates are found
            /// by reference, not by the overloaded equality, so two distinct items with the same
            /// name both stay queued. The updater's pending-sort count is raised only for a newly
            /// added item and only while the tracker is attached.
            /// </summary>
            public void QueueChildItemSort(ItemListData ItemInstance)
            {
                Monitor.Enter(ObjLock);
                try
                {
                    if (object.ReferenceEquals(null, m_PendingSortItems))
                    {
                        m_PendingSortItems = new List<ItemListData>();
                    }
                    if (!m_PendingSortItems.Exists(delegate(ItemListData Queued) { return object.ReferenceEquals(Queued, ItemInstance); }))
                    {
                        if (!object.ReferenceEquals(null, m_Updater))
                        {
                            m_Updater.IncGUIUpdatePendingSorts();
                        }
                        m_PendingSortItems.Add(ItemInstance);
                    }
                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }

            }

            /// <summary>
            /// Ends the batch early: the count goes to zero, so later DecUpdateItem calls do
            /// nothing, and ErrInstance is passed to the updater. Queued sorts are not forwarded on
            /// this path.
            /// </summary>
            public void Reset(Exception ErrInstance)
            {
                ItemListDataUpdater NotifyUpdater = null;

                // Get a reference to the data updater interface and reset the counter.
                Monitor.Enter(ObjLock);
                try
                {
                    m_ItemCount = 0;

                    if (!object.ReferenceEquals(null, m_Updater))
                    {
                        NotifyUpdater = m_Updater;
                        m_Updater = null;
                    }
                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }

                // Notify the updater that this tracker was released
                if (!object.ReferenceEquals(null, NotifyUpdater))
                {
                    NotifyUpdater.DecGUIUpdateTrackers(ErrInstance);
                }

            }

        }

        #endregion

        #region Implementation: Members

        #region Instance Member Variables

        /// <summary>
        /// Parent link; null for a root and after Dispose.
        /// </summary>
        ItemListData m_ParentItem;
        bool m_Disposed = false;


        #endregion

        /// <summary>
        /// Write-once IDs: the setters ignore any assignment while a value is already held.
        /// </summary>
        ulong? m_ProcessingID = null;
        ulong? m_ParentProcessingID = null;

        #region Virtual methods

        protected virtual bool DataProcessingUpdated
        {
            get
            {
                return false;
            }
        }

        public virtual void UpdateDisplayableProperty()
        {
        }

        #endregion

        #region Inline properties

        /// <summary>
        /// Position among the parent's children, or -1 for a root.
        /// </summary>
        public int ParentIndex
        {
            get
            {
                if (object.ReferenceEquals(null, ParentItem))
                {
                    return -1;
                }
                return ParentItem.IndexOf(this);
            }
        }

        /// <summary>
        /// True while at least one data update is outstanding for this item.
        /// </summary>
        public bool DataUpdatesPending
        {
            get
            {
                return (m_PendingDataUpdates > 0);
            }
        }

        public virtual void IncPendingDataUpdates()
        {
            Interlocked.Increment(ref m_PendingDataUpdates);
        }

        public virtual void DecPendingDataUpdates()
        {
            // Brings the count back to zero: if this decrement goes below zero, the increment
            // undoes it, so a counter at 0 goes to -1 and back to 0. Another thread may briefly
            // see -1, which DataUpdatesPending reports as false.
            if (Interlocked.Decrement(ref m_PendingDataUpdates) < 0)
            {
                Interlocked.Increment(ref m_PendingDataUpdates);
            }
        }

        public virtual bool ChildListFullSorted
        {
            get
            {
                return false;
            }
        }

        public virtual bool IsDisplayEnabled
        {
            get
            {
                return true;
            }
        }

        public virtual bool IsExpandable
        {
            get
            {
                return true;
            }
        }

        public virtual double DisplayOpacity { get { return 1.0; } }
        /// <summary>
        /// Each text element shows only when its text is non-empty and is collapsed otherwise, so
        /// it takes no layout space.
        /// </summary>
        public virtual Visibility DisplayNameVisibility { get { return (!string.IsNullOrEmpty(DisplayName)) ? Visibility.Visible : Visibility.Collapsed; } }
        public virtual Visibility TitleTextVisibility { get { return (!string.IsNullOrEmpty(TitleText)) ? Visibility.Visible : Visibility.Collapsed; } }
        public virtual Visibility NoteTextVisibility { get { return (!string.IsNullOrEmpty(NoteText)) ? Visibility.Visible : Visibility.Collapsed; } }
        public virtual SolidColorBrush ItemBackgroundBrush { get { return Brushes.Transparent; } }
        public virtual SolidColorBrush DisplayNameBrush { get { return s_DefaultNameDisplayBrush; } }
        public virtual SolidColorBrush DisplayTitleBrush { get { return s_DefaultTitleDisplayBrush; } }
        public virtual SolidColorBrush DisplayNoteBrush { get { return s_DefaultNoteDisplayBrush; } }
        public ItemListData ParentItem
        {
            get
            {
                return m_ParentItem;
            }
            protected set
            {
                m_ParentItem = value;
            }
        }
        /// <summary>
        /// Returns the item itself.
        /// </summary>
        public object Tag
        {
            get
            {
                return this;
            }
        }
        /// <summary>
        /// Assignment is ignored while an ID is held; for example, setting 5 and then 7 leaves 5
        /// until ResetProcessingID clears it.
        /// </summary>
        internal ulong? ProcessingID
        {
            get
            {
                return m_ProcessingID;
            }
            set
            {
                if (m_ProcessingID != null)
                {
                    return;
                }
                m_ProcessingID = value;
            }
        }
        internal ulong? ParentProcessingID
        {
            get
            {
                return m_ParentProcessingID;
            }
            set
            {
                if (m_ParentProcessingID != null)
                {
                    return;
                }
                m_ParentProcessingID = value;
            }
        }
        /// <summary>
        /// Hidden when there is no image or its size is zero.
        /// </summary>
        public virtual Visibility ImageVisibility
        {
            get
            {
                if (object.ReferenceEquals(null, Image))
                {
                    return Visibility.Collapsed;
                }

                if (ImageSize == 0.0)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        #endregion

        #region Inline operators

        /// <summary>
        /// The same reference is equal and a single null is unequal; otherwise Equals decides,
        /// which means CompareTo returning 0. Before results load, two different items whose
        /// display names match in any letter case therefore compare equal.
        /// </summary>
        public static bool operator ==(ItemListData Op1, ItemListData Op2)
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
        public static bool operator !=(ItemListData Op1, ItemListData Op2)
        {
            return !(Op1 == Op2);
        }
        /// <summary>
        /// A null left operand is less than any non-null right operand. A non-null left with a null
        /// right gives false, because CompareTo(null) returns 1. Otherwise the result is true only
        /// when CompareTo is negative.
        /// </summary>
        public static bool operator <(ItemListData Op1, ItemListData Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
            {
                return false;
            }
            if (object.ReferenceEquals(Op1, null))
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
        /// A null left operand is never greater; otherwise the result is true only when CompareTo
        /// is positive, which includes a null right operand.
        /// </summary>
        public static bool operator >(ItemListData Op1, ItemListData Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
            {
                return false;
            }
            if (object.ReferenceEquals(Op1, null))
            {
                return false;
            }
            if (Op1.CompareTo(Op2) <= 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same null rules as &lt;, with equality allowed.
        /// </summary>
        public static bool operator <=(ItemListData Op1, ItemListData Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
            {
                return true;
            }
            if (object.ReferenceEquals(Op1, null))
            {
                return true;
            }
            if (Op1.CompareTo(Op2) > 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same null rules as &gt;, with equality allowed.
        /// </summary>
        public static bool operator >=(ItemListData Op1, ItemListData Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
            {
                return true;
            }
            if (object.ReferenceEquals(Op1, null))
            {
                return false;
            }
            if (Op1.CompareTo(Op2) < 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Equal whenever CompareTo returns 0, which can happen for distinct items.
        /// </summary>
        public override bool Equals(object obj)
        {
            return (0 == CompareTo(obj));
        }

        /// <summary>
        /// Calls GetHashCode on FullPathName, so that property must return a non-null string.
        /// </summary>
        public override int GetHashCode()
        {
            return this.FullPathName.GetHashCode();
        }

        public override string ToString()
        {
            return this.FullPathName;
        }

        private string DebuggerDisplayString
        {
            get
            {
                return ToString();
            }
        }


        /// <summary>
        /// Null and non-item arguments sort after this item, with result 1. Which ordering applies
        /// depends only on this item's HasDataProcessingResult, not on the other item's.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (object.ReferenceEquals(null, obj))
            {
                return 1;
            }

            ItemListData AltItem = obj as ItemListData;
            if (object.ReferenceEquals(null, AltItem))
            {
                return 1;
            }

            // Compare by data processing result if it has been loaded
            if (HasDataProcessingResult)
            {
                return DataProcessingCompareTo(AltItem);
            }

            // Compare base class by display name
            string CompareLeft = DisplayName.ToUpper();
            string CompareRight = AltItem.DisplayName.ToUpper();
            // Upper-casing makes the comparison ignore letter case, and string.CompareTo compares
            // under the current culture, so "alpha" and "ALPHA" give 0.
            return CompareLeft.CompareTo(CompareRight);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases only the parent link; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        #endregion

        #region Abstract methods

        public abstract bool UpdateInternalChildList(bool? ForceInlineSort, bool SortWhileProcessing, bool AllowFullSort, 
            int MaxSubfolderDisplay, out bool MidListStop);
        public abstract bool SortStatusChanged(DateTime SinceTime);
        public abstract void ClearChildren();
        internal abstract void OnAllDisplayPropsChanged(bool DoResetData);


        public abstract string TipText { get; }

        public abstract bool HasChildren { get; }

        public abstract void CheckChildExists(ItemListData CheckChildItem);

        public abstract string DisplayName { get; }
        public abstract string TitleText { get; }
        public abstract bool DisplayChildItems { get; }
        public abstract string NoteText { get; }

        #endregion

        #region Abstract Inline properties

        public abstract string FullPathName { get; }

        public abstract bool Expanded { get; set; }

        public abstract bool IsDataProcessing { get; protected set; }

        public abstract bool IsDataProcessingOrPending { get; }

        public abstract bool IsDataProcessingRoot { get; }

        public abstract bool RecentUpdate { get; }

        public abstract bool HasDataProcessingResult { get; }

        public abstract bool ChildListSorted { get; }

        public abstract ObservableCollection<ItemListData> ChildItems { get; protected set; }

        public abstract ObservableCollection<ItemListData> InternalChildItems { get; protected set; }

        public abstract BitmapImage Image { get; }

        public abstract double ImageSize { get; }

        #endregion

    }

    #endregion

    #region Detail UI Object Generator

    /// <summary>
    /// Abstract factory for a WPF control that shows an item's detail data with a given style.
    /// </summary>
    public abstract class ItemDetailUIGenerator
    {
        public abstract Control GenerateDetailElement(ItemListData DataInstance, object DetailData, System.Windows.Style ApplyStyle);

    }

    #endregion
}
