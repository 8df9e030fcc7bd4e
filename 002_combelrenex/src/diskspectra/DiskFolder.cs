/*
 * Models one disk directory as a tree node that can load its subfolders, cache their folder-size
 * results and keep the child list ordered by size while a shared size processor is running. Size
 * state comes from the processor held in the static FolderDataUpdater and is cached per folder,
 * and cleared caches are re-queried on the next read. Status refreshes run either inline or
 * through static queues drained by one background thread. While processing, a folder with more
 * children than the display limit shows only the top entries, and UpdateDisplayChildList copies
 * the sorted full list into that display list. Most state changes happen under ObjLock,
 * ChildListLock and ChildSortDataLock, and ChildSortLock guards the sorts themselves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Input;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;

using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    [DebuggerDisplay("{DebuggerDisplayString,nq}")]
    class DiskFolder : FolderChild
    {
        /// <summary>
        /// Lists of items waiting for a status refresh, filled by QueuePendingUpdate and drained by
        /// ProcessPendingUpdates; the queue is set back to null once it has stayed empty through an
        /// idle wait.
        /// </summary>
        private static Queue<UpdateDataProcessingListOptions> s_PendingUpdateQueue = null;
        /// <summary>
        /// Single-folder refresh requests; the worker takes these before list requests.
        /// </summary>
        private static Queue<UpdateDataProcessingItemOptions> s_PendingUpdateItemQueue = null;
        /// <summary>
        /// Folders whose placeholder child entry still has to be checked; the worker takes these
        /// first, but only while no folder expander is active.
        /// </summary>
        private static Queue<DiskFolder> s_PendingCheckChildQueue = null;
        /// <summary>
        /// Full paths of the folders in s_PendingCheckChildQueue. It blocks duplicate queuing, and
        /// taking a path out of it makes the worker skip that queued folder.
        /// </summary>
        private static HashSet<string> s_PendingCheckChildNames = null;
        /// <summary>
        /// The single background worker, or null when none is running; only changed under
        /// ClassLock.
        /// </summary>
        private static Thread s_ProcessingThread = null;
        /// <summary>
        /// Signalled whenever work is queued so an idle worker wakes before its timeout; recreated
        /// on demand after the worker exits.
        /// </summary>
        private static AutoResetEvent s_PendingUpdateQueueEvent = null;

        public delegate void DataProcessorCleanup(ProcessVolumeSizes Processor);
        /// <summary>
        /// Optional handler that takes ownership of a processor being replaced; when null the old
        /// processor is disposed directly.
        /// </summary>
        private static DataProcessorCleanup s_UpdaterCleanupCallback = null;
        public static DataProcessorCleanup FolderDataUpdaterCleanup
        {
            get { return s_UpdaterCleanupCallback; }
            set { s_UpdaterCleanupCallback = value; }
        }

        /// <summary>
        /// Shared size processor for every folder, stored in ItemListData.DataUpdater and cast on
        /// read, so another updater type reads back as null.
        /// </summary>
        public static ProcessVolumeSizes FolderDataUpdater
        {
            get { return ItemListData.DataUpdater as ProcessVolumeSizes; }
            set
            {
                ItemListDataUpdater Updater = ItemListData.DataUpdater;
                // Setting the same instance again returns here, so a live processor is never
                // disposed by being reassigned to itself.
                if (object.ReferenceEquals(Updater, value))
                    return;

                ProcessVolumeSizes OldUpdater = Updater as ProcessVolumeSizes;
                // The new processor is installed before the old one is released, so readers never
                // see a disposed processor as current.
                ItemListData.DataUpdater = value;
                if (!object.ReferenceEquals(null, OldUpdater))
                {
                    DataProcessorCleanup del = FolderDataUpdaterCleanup;
                    if (object.ReferenceEquals(null, del))
                        OldUpdater.Dispose();
                    else
                        del(OldUpdater);
                } // if (!object.ReferenceEquals(null, OldUpdater))
            } // set
        } // public static ProcessVolumeSizes FolderDataUpdater

        /// <summary>
        /// Text shown in the debugger: the folder name alone, or name and size title joined by a
        /// colon.
        /// </summary>
        private string DebuggerDisplayString
        {
            get
            {
                string sTitle = TitleText;
                if (string.IsNullOrEmpty(sTitle))
                    return DisplayName;

                return string.Format("{0}:{1}", DisplayName, sTitle);
            } // get
        } // private string DebuggerDisplayString

        /// <summary>
        /// The constructor passes a cursor id of 0 to ResetChildItems, so the check that adds a
        /// placeholder child goes to the background queue and is not done here.
        /// </summary>
        public DiskFolder(ItemListData ParentFolder, DirectoryInfo DirInfo)
            : base(ParentFolder)
        {
            m_DirInfo = DirInfo;
            ResetChildItems(0);
        } // public DiskFolder(ItemListData ParentFolder, DirectoryInfo DirInfo)

        /// <summary>
        /// Discards the cached size result, status flags and brush so the next read asks the
        /// processor again; folders not registered with the processor return at once.
        /// </summary>
        public void ClearProcessingResults(bool ResortChildList)
        {
            if (!DataProcessorRegistered)
                return;

            // A non-root folder marks its parent as processing too, so the parent's cached state
            // is re-queried and the effect climbs the tree.
            if (!IsDataProcessingRoot)
            {
                // Probable parent that filters up as a processing folder.
                DiskFolder ParentFolder = ParentItem as DiskFolder;
                if (!object.ReferenceEquals(null, ParentFolder))
                    ParentFolder.IsDataProcessing = true;
            } // if (!IsDataProcessingRoot)

            lock (ObjLock)
            {
                lock (ChildSortDataLock)
                {
                    m_ProcessingUpdated = 0;
                    m_DataStillProcessing = null;
                    m_ParentStillProcessing = null;
                    m_LastProcessingResult = null;
                    m_DataProcessingBrush = null;

                    // Marking dirty only pays off with two or more children; a single item is
                    // always sorted.
                    if (ResortChildList)
                    {
                        m_ChildListDirty = InternalChildItems.Count > 1;
                        m_LastSortCheckIndex = -1;
                    } // if (ResortChildList)
                } // lock (ChildSortDataLock)
            } // lock (ObjLock)
        } // public void ClearProcessingResults(bool ResortChildList)
        
        /// <summary>
        /// m_ChildListFullSorted holds the TickCount of the last full sort, and 0 means never.
        /// While processing, a stored sort time older than the last size update, or no update time
        /// at all, counts as stale and is cleared. For example, sorted at tick 5000 and updated at
        /// 7000 returns false and resets the field.
        /// </summary>
        public override bool ChildListFullSorted
        {
            get
            {
                lock (ObjLock)
                {
                    if (m_ChildListFullSorted == 0)
                        return false; // never sorted
                    if (!DataProcessorRegistered)
                        return true; // only sorted once
                    if (!IsDataProcessing)
                        return true; // Completed (last) processing will have sorted
                    if ((m_ProcessingUpdated == 0) || (m_ProcessingUpdated > m_ChildListFullSorted))
                    {
                        m_ChildListFullSorted = 0;
                        return false;
                    }
                    return true;
                } // lock (ObjLock)
            } // get
        } // public override bool ChildListFullSorted

        /// <summary>
        /// Whether this folder is queued with the size processor. Changing it resets root status,
        /// completion time and sorted state, and turns the limited child display on or off.
        /// </summary>
        public bool DataProcessorRegistered
        {
            get
            {
                bool bRtn;
                lock (ObjLock)
                    bRtn = m_ProcessorRegistered;
                return bRtn;
            } // get
            private set
            {
                lock (ObjLock)
                {
                    if (m_ProcessorRegistered == value)
                        return;
                    m_ProcessorRegistered = value;
                    m_IsDataProcessingRoot = null;
                    m_ProcessingCompleted = 0;
                    m_ChildListFullSorted = 0;

                    // Called from inside ObjLock; the nested lock on the same object is
                    // re-entrant, so this does not deadlock.
                    ClearProcessingResults(true);
                    
                    ProcessVolumeSizes Processor = FolderDataUpdater;
                    
                    if (value)
                    {
                        // Activate subfolder size display restrictions
                        if (!object.ReferenceEquals(null, Processor))
                        {
                            lock (ChildListLock)
                            {
                                // Splits the children only when there are more than the display
                                // limit. With a limit of 3 and 5 children, m_InternalChildList
                                // keeps all 5 and the display list gets the first 3, mapped as
                                // name to 0, 1 and 2.
                                if (m_ChildList.Count > Processor.MaxDisplaySubfolders)
                                {
                                    // Sort child list once: that will move large
                                    // items to top within Processor.MaxDisplaySubfolders
                                    // before final sort based on sizes sorts all
                                    // diplayed items to the top.
                                    SortedObservableCollection<ItemListData> DisplayOnlyChildList = new SortedObservableCollection<ItemListData>();
                                    m_InternalChildList = new SortedObservableCollection<ItemListData>(m_ChildList);
                                    m_SublistIndexMap = new Dictionary<string, int>();
                                    for (int i = 0; i < Processor.MaxDisplaySubfolders; i++)
                                    {
                                        ItemListData Item = m_InternalChildList[i];
                                        DisplayOnlyChildList.Add(Item);
                                        m_SublistIndexMap.Add(Item.DisplayName, i);
                                    } // for (int i = 0; i < Processor.MaxDisplaySubfolders; i++)
                                    ChildItems = DisplayOnlyChildList;
                                } // if (m_ChildList.Count > Processor.MaxDisplaySubfolders)
                                lock (ChildSortDataLock)
                                {
                                    m_MaxSortInsertIndex = -1;
                                    m_SortItemsMoved = false;
                                    m_LastSortCheckIndex = -1;
                                    m_ChildListFullSorted = 0;
                                } // lock (ChildSortDataLock)
                            } // lock (ChildListLock)
                        } // if (!object.ReferenceEquals(null, Processor)))
                    }
                    else
                    {
                        // Deactivate subfolder size display restrictions
                        lock (ChildListLock)
                        {
                            // Unregistering puts the full list back as the visible list and drops
                            // the name-to-index map, so every child shows again.
                            if (!object.ReferenceEquals(null, m_InternalChildList))
                            {
                                ChildItems = m_InternalChildList;
                                m_InternalChildList = null;
                                m_SublistIndexMap = null;
                            }
                            m_ChildListDirty = true;
                            m_LastSortCheckIndex = -1;
                        } // lock (ChildListLock)
                        if (!object.ReferenceEquals(null, Processor))
                        {
                            // And queue for sort so that displayed
                            // items are sorted in position.
                            lock (ChildSortDataLock)
                            {
                                m_ChildListDirty = true;
                                m_LastSortCheckIndex = -1;
                            } // lock (ChildSortDataLock)
                            // Queues a sort so the restored full list is ordered by size again and
                            // not left in its pre-limit order.
                            Processor.QueueChildItemSort(this, false);
                        } // if (!object.ReferenceEquals(null, Processor))
                        // Make sure that stale celled is reset as idle.
                        ResetIsProcessing();
                    } // else if (value)
                } // lock (ObjLock)
            } // set
        } // public bool DataProcessorRegistered

        /// <summary>
        /// True while no size result is cached, meaning the next read of ProcessingResult will
        /// fetch a fresh one.
        /// </summary>
        protected override bool DataProcessingUpdated
        {
            get
            {
                lock (ObjLock)
                    return object.ReferenceEquals(null, m_LastProcessingResult);
            } // get
        } // protected override bool DataProcessingUpdated

        /// <summary>
        /// True for 10 seconds after the last size update. Updated at tick 5000 and read at 12000
        /// gives 7000 ms, so true; read at 16000 gives false. A stored value above the current
        /// tick, as after the counter wraps, counts only when it equals int.MaxValue; 0 means no
        /// update.
        /// </summary>
        public override bool RecentUpdate
        {
            get
            {
                lock (ObjLock)
                    return (m_ProcessingUpdated > 0) ? ((m_ProcessingUpdated <= Environment.TickCount) ? (((Environment.TickCount - m_ProcessingUpdated) <= 10000) ? true : false) : ((m_ProcessingUpdated == int.MaxValue) ? true : false)) : false;
            } // get
        } // public bool RecentUpdate

        /// <summary>
        /// Reads the parent's live processing state; a folder with no parent is never counted as
        /// under a processing parent.
        /// </summary>
        protected override bool IsParentProcessing
        {
            get
            {
                lock (ObjLock)
                {
                    ItemListData Parent = ParentItem;
                    if (object.ReferenceEquals(null, Parent))
                        return false;
                    return Parent.IsDataProcessing;
                } // lock (ObjLock)
            } // get
        } // protected override bool IsParentProcessing

        private bool IsParentProcessingOrPending
        {
            get
            {
                lock (ObjLock)
                {
                    ItemListData Parent = ParentItem;
                    if (object.ReferenceEquals(null, Parent))
                        return false;
                    return Parent.IsDataProcessingOrPending;
                } // lock (ObjLock)
            } // get
        } // private bool IsParentProcessingOrPending

        private Nullable<bool> m_DataStillProcessing = null;
        private Nullable<bool> m_ParentStillProcessing = null;
        private Nullable<bool> m_IsDataProcessingRoot = null;

        /// <summary>
        /// Asks the processor once whether this folder is the processing root and caches the answer
        /// until registration changes; unregistered folders are never roots.
        /// </summary>
        public override bool IsDataProcessingRoot
        {
            get
            {
                bool IsRoot = false;
                ProcessVolumeSizes CurProcessor = null;

                lock (ObjLock)
                {
                    if (!m_IsDataProcessingRoot.HasValue)
                    {
                        CurProcessor = FolderDataUpdater;
                        if (DataProcessorRegistered && (!object.ReferenceEquals(null, CurProcessor)))
                            m_IsDataProcessingRoot = CurProcessor.ItemIsProcessingRoot(this);
                        else
                            m_IsDataProcessingRoot = false;
                    }
                    IsRoot = m_IsDataProcessingRoot.Value;
                } // lock (ObjLock)

                return IsRoot;
            } // get
        } // public override bool IsDataProcessingRoot

        /// <summary>
        /// Pending refresh requests count as processing, so the UI dims a folder before the
        /// processor has even seen it.
        /// </summary>
        public override bool IsDataProcessingOrPending
        {
            get
            {
                if (DataUpdatesPending)
                    return true;

                return IsDataProcessing;
            } // get
        } // public override bool IsDataProcessingOrPending

        /// <summary>
        /// Processing state from the previous read, used to spot the change from processing to
        /// done.
        /// </summary>
        private Nullable<bool> m_LastDataStillProcessingValue = null;

        public override bool IsDataProcessing
        {
            get
            {
                bool IsStillProcessing = false;
                bool ReloadChildList = false;
                ProcessVolumeSizes CurProcessor = null;

                bool TriggerGetSortInserts = false;

                lock (ObjLock)
                {
                    // The cached state is re-queried only after something cleared it. The
                    // processor call also fills in m_ProcessingUpdated by reference with its last
                    // update tick.
                    if (!m_DataStillProcessing.HasValue)
                    {
                        CurProcessor = FolderDataUpdater;
                        if (DataProcessorRegistered && (!object.ReferenceEquals(null, CurProcessor)))
                        {
                            m_ProcessingCompleted = 0;
                            TriggerGetSortInserts = true; // on return to activation, after outside GUI lock
                            m_DataStillProcessing = CurProcessor.ItemIsProcessing(this, ref m_ProcessingUpdated);
                        }
                        else
                        {
                            m_ProcessingCompleted = Environment.TickCount;
                            m_DataStillProcessing = false;
                        }
                    }
                    IsStillProcessing = m_DataStillProcessing.Value;

                    // Catches the step to not processing, either after a previous read that was
                    // still processing or on the first read when a processor exists. Only lists of
                    // more than 2 children are re-sorted at that point.
                    if (((m_LastDataStillProcessingValue.HasValue && m_LastDataStillProcessingValue.Value)
                      || ((!m_LastDataStillProcessingValue.HasValue) && (!object.ReferenceEquals(null, CurProcessor))))
                     && (!IsStillProcessing))
                    {
                        // Folder has just completed processing.
                        ObservableCollection<ItemListData> ListData = InternalChildItems;
                        if ((!object.ReferenceEquals(null, ListData)) && (ListData.Count > 2))
                        {
                            // Resort the processed folder.
                            if (object.ReferenceEquals(null, CurProcessor))
                                CurProcessor = FolderDataUpdater;
                            ReloadChildList = true;
                        } // if ((!object.ReferenceEquals(null, ListData)) && (ListData.Count > 2))
                    } // if (... && (!IsStillProcessing))
                    m_LastDataStillProcessingValue = IsStillProcessing;
                } // lock (ObjLock)

                // The sort is queued outside ObjLock, and only on reads that re-queried the
                // processor; a cached result never requeues a sort.
                if (TriggerGetSortInserts)
                {
                    if (ReloadChildList && (!object.ReferenceEquals(null, CurProcessor)))
                    {
                        lock (ChildSortDataLock)
                        {
                            m_ChildListDirty = true;
                            m_LastSortCheckIndex = -1;
                        } // lock (ChildSortDataLock)
                        CurProcessor.QueueChildItemSort(this, false);
                    } // if (ReloadChildList && (!object.ReferenceEquals(null, CurProcessor)))
                } // if (TriggerGetSortInserts)

                return IsStillProcessing;
            } // get
            // Only setting true has any effect. It clears the cached state so the next read asks
            // the processor again, and it does nothing for unregistered folders or ones already
            // marked as processing.
            protected set
            {
                if (!value)
                    return;

                if (!DataProcessorRegistered)
                    return;

                bool WasProcessing = false;
                Dispatcher CurDispatch;

                lock (ObjLock)
                {
                    WasProcessing = m_DataStillProcessing ?? false;
                    if (WasProcessing)
                        return;
                    m_DataStillProcessing = null;
                    m_ProcessingCompleted = 0;
                } // lock (ObjLock)
                // Notifications go to the calling thread's dispatcher, run directly when access is
                // allowed and posted with BeginInvoke otherwise.
                CurDispatch = Dispatcher.CurrentDispatcher;

                if (IsDataProcessing && PropertyChangeNotifiable)
                {
                    if (CurDispatch.CheckAccess())
                        OnAllDisplayPropsChanged(false);
                    else
                        CurDispatch.BeginInvoke((ThreadStart)delegate()
                        {
                            OnAllDisplayPropsChanged(false);
                        });
                } // if (IsDataProcessing && PropertyChangeNotifiable)

                // Climbs toward the processing root, marking each non-root ancestor as processing
                // until a root, a non-folder parent or a folder that is already processing stops
                // the walk.
                if (!IsDataProcessingRoot)
                {
                    DiskFolder Parent = ParentItem as DiskFolder;
                    if (!object.ReferenceEquals(null, Parent))
                        Parent.IsDataProcessing = true;
                } // if (!IsDataProcessingRoot)
            } // set
        } // public override bool IsDataProcessing

        public override bool HasDataProcessingResult
        {
            get { return !object.ReferenceEquals(null, ProcessingResult); }
        } // public override bool HasDataProcessingResult

        /// <summary>
        /// Reading this property may queue a re-sort of the parent once a new result arrives.
        /// </summary>
        VolumeSizeProcessingResult ProcessingResult
        {
            get { return LoadProcessingResult(true); }
        } // private VolumeSizeProcessingResult ProcessingResult

        /// <summary>
        /// Returns the cached result or fetches one from the processor outside the lock. Under the
        /// lock, the fetched value is stored only if no other thread stored one first. A
        /// still-processing answer that disagrees with the cached state clears that state, and a
        /// finished answer also clears the update tick.
        /// </summary>
        protected override VolumeSizeProcessingResult LoadProcessingResult(bool ResortParent)
        {
            VolumeSizeProcessingResult Result = m_LastProcessingResult;
            if (object.ReferenceEquals(null, Result))
            {
                bool StillProcessing = false;
                DiskFolder ResortFolder = null;
                VolumeSizeProcessingResult NewResult = null;
                ProcessVolumeSizes Processor = FolderDataUpdater;
                if (DataProcessorRegistered && (!object.ReferenceEquals(null, Processor)))
                {
                    NewResult = Processor.GetItemProcessingData(this, out StillProcessing) as VolumeSizeProcessingResult;
                    if (!object.ReferenceEquals(null, NewResult))
                    {
                        // A new result changes this folder's size rank, so the parent folder needs
                        // re-sorting, but only if that parent is itself registered with the
                        // processor.
                        ResortFolder = ParentItem as DiskFolder;
                        if ((!object.ReferenceEquals(null, ResortFolder)) && (!ResortFolder.DataProcessorRegistered))
                            ResortFolder = null;
                    } // if (!object.ReferenceEquals(null, NewResult))
                } // if (DataProcessorRegistered && (!object.ReferenceEquals(null, Processor)))

                lock (ObjLock)
                {
                    if (object.ReferenceEquals(null, m_LastProcessingResult))
                    {
                        m_LastProcessingResult = NewResult;
                        if (m_DataStillProcessing.HasValue && (m_DataStillProcessing.Value != StillProcessing))
                        {
                            if (!StillProcessing)
                                m_ProcessingUpdated = 0;
                            m_DataStillProcessing = null;
                        }
                    } // if (object.ReferenceEquals(null, m_LastProcessingResult))
                    Result = m_LastProcessingResult;
                } // lock (ObjLock)

                // The parent sort is queued after the lock is released; callers that reload many
                // children pass false here and request a single sort themselves.
                if (ResortParent && (!object.ReferenceEquals(null, ResortFolder)))
                    Processor.QueueChildItemSort(ResortFolder, false);
            } // if (object.ReferenceEquals(null, Result))
            return Result;
        } // protected override VolumeSizeProcessingResult LoadProcessingResult(bool ResortParent)

        /// <summary>
        /// Rebuilds DirectoryInfo from the same path so cached attributes and times are read fresh.
        /// With ResetChildData it also forgets the mount point, junction and child-existence
        /// caches.
        /// </summary>
        internal override void ResetData(bool ResetChildData)
        {
            ResetPropsUpdatedTime();
            lock (ObjLock)
            {
                m_DirInfo = new DirectoryInfo(m_DirInfo.FullName);
                if (ResetChildData)
                {
                    m_MountPointName = null;
                    m_JuntionName = null;
                    m_HasChildren = null;
                    m_HasAnyChildren = null;
                }
            } // lock (ObjLock)
            ClearProcessingResults(true);
            base.ResetData(ResetChildData);
        } // internal override void ResetData(bool ResetChildData)

        /// <summary>
        /// Clears this class's processing flags before the base reset so no stale status survives
        /// it.
        /// </summary>
        protected override void ResetIsProcessing()
        {
            lock (ObjLock)
            {
                m_ProcessingUpdated = 0;
                m_DataStillProcessing = null;
                m_ParentStillProcessing = null;
            } // lock (ObjLock)
            base.ResetIsProcessing();
        } // protected override void ResetIsProcessing()

        /// <summary>
        /// Brush cached for the size color; cleared by ClearProcessingResults.
        /// </summary>
        private SolidColorBrush m_DataProcessingBrush = null;
        /// <summary>
        /// Color for the folder's relative usage. The root gets null, and registered folders with
        /// no result yet or with no used space get white. Otherwise the UsageOffset value picks a
        /// band and the color is interpolated within it, and the result is cached until the next
        /// clear.
        /// </summary>
        public SolidColorBrush DataProcessingStatusBrush
        {
            get
            {
                // Don't return value for root folder.
                if (object.ReferenceEquals(null, ParentItem))
                    return null;

                lock (ObjLock)
                {
                    if (!object.ReferenceEquals(null, m_DataProcessingBrush))
                        return m_DataProcessingBrush;
                    VolumeSizeProcessingResult CurValue = ProcessingResult;
                    if (object.ReferenceEquals(null, CurValue))
                    {
                        if (DataProcessorRegistered)
                            m_DataProcessingBrush = Brushes.White;
                    }
                    else if (CurValue.SpaceIsUsed)
                    {
                        double ResultPercent = CurValue.UsageOffset;
                        // double.MinValue is treated as having no usable value and shows white.
                        if (ResultPercent == double.MinValue)
                            m_DataProcessingBrush = Brushes.White;
                        else if (ResultPercent >= 1.0)
                            m_DataProcessingBrush = new SolidColorBrush(Color.FromRgb(255, 64, 64));
                        else if (ResultPercent <= 0.0)
                            m_DataProcessingBrush = new SolidColorBrush(Color.FromRgb(192, 255, 255));
                        else if (ResultPercent >= 0.714)
                            m_DataProcessingBrush = new SolidColorBrush(Color.FromRgb(255, Convert.ToByte(64 + Math.Round(64 * (1.0 - ((ResultPercent - 0.714) / 0.286)))), 64));
                        else if (ResultPercent >= 0.428)
                            m_DataProcessingBrush = new SolidColorBrush(Color.FromRgb(255, Convert.ToByte(128 + Math.Round(127 * (1.0 - ((ResultPercent - 0.428) / 0.286)))), 64));
                        else if (ResultPercent >= 0.285)
                            m_DataProcessingBrush = new SolidColorBrush(Color.FromRgb(Convert.ToByte(64 + Math.Round(191 * ((ResultPercent - 0.285) / 0.143))), 255, 64));
                        else if (ResultPercent <= 0.142)
                            m_DataProcessingBrush = new SolidColorBrush(Color.FromRgb(Convert.ToByte(64 + Math.Round(127 * (1.0 - (ResultPercent / 0.142)))), 255, 255));
                        else
                            m_DataProcessingBrush = new SolidColorBrush(Color.FromRgb(64, 255, Convert.ToByte(64 + Math.Round(191 * (1.0 - ((ResultPercent - 0.142) / 0.143))))));
                    }
                    else
                        m_DataProcessingBrush = Brushes.White;
                    return m_DataProcessingBrush;
                } // lock (ObjLock)
            } // get
        } // public SolidColorBrush DataProcessingStatusBrush

        /// <summary>
        /// Two folders are equal when their full path strings match exactly, with case counting,
        /// whatever the tree node instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
                return true;
            if (object.ReferenceEquals(null, obj))
                return false;

            DiskFolder folder = obj as DiskFolder;
            if (object.ReferenceEquals(null, folder))
                return false;

            return m_DirInfo.FullName.Equals(folder.m_DirInfo.FullName);
        } // public override bool Equals(object obj)

        /// <summary>
        /// Hashes the same full path that Equals compares, so equal folders hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return m_DirInfo.FullName.GetHashCode();
        } // public override int GetHashCode()

        /// <summary>
        /// Must run under ClassLock. It forgets the worker when every queue is null, and starts a
        /// new background worker when work exists and none is running, creating the wake event
        /// first if needed.
        /// </summary>
        private static void CheckPendingUpdatesThread()
        {
            lock (ClassLock)
            {
                if (object.ReferenceEquals(null, s_PendingUpdateQueue)
                 && object.ReferenceEquals(null, s_PendingUpdateItemQueue)
                 && object.ReferenceEquals(null, s_PendingCheckChildQueue))
                    s_ProcessingThread = null;
                else if (object.ReferenceEquals(null, s_ProcessingThread))
                {
                    if (object.ReferenceEquals(null, s_PendingUpdateQueueEvent))
                        s_PendingUpdateQueueEvent = new AutoResetEvent(false);
                    s_ProcessingThread = new Thread(ProcessPendingUpdates);
                    s_ProcessingThread.Name = "Pending Item Data Updates";
                    // A background thread does not keep the process alive when the application
                    // shuts down.
                    s_ProcessingThread.IsBackground = true;
                    s_ProcessingThread.Start();
                } // else if (object.ReferenceEquals(null, s_ProcessingThread))
            } // lock (ClassLock)
        } // private static void CheckPendingUpdatesThread()

        /// <summary>
        /// Adds a list request, signals the event and makes sure a worker exists. All of it happens
        /// under ClassLock, so the worker cannot null the queue between creation and enqueue.
        /// </summary>
        private static void QueuePendingUpdate(UpdateDataProcessingListOptions ListOptionsItems)
        {
            lock (ClassLock)
            {
                if (object.ReferenceEquals(null, s_PendingUpdateQueue))
                    s_PendingUpdateQueue = new Queue<UpdateDataProcessingListOptions>();
                if (object.ReferenceEquals(null, s_PendingUpdateQueueEvent))
                    s_PendingUpdateQueueEvent = new AutoResetEvent(false);
                s_PendingUpdateQueue.Enqueue(ListOptionsItems);
                s_PendingUpdateQueueEvent.Set();
                CheckPendingUpdatesThread(); // May restart sleeping thread.
            } // lock (ClassLock)
        } // private static void QueuePendingUpdate(UpdateDataProcessingListOptions ListOptionsItems)

        /// <summary>
        /// Same as the list overload, for a single-folder request.
        /// </summary>
        private static void QueuePendingUpdate(UpdateDataProcessingItemOptions ListOptionsItems)
        {
            lock (ClassLock)
            {
                if (object.ReferenceEquals(null, s_PendingUpdateItemQueue))
                    s_PendingUpdateItemQueue = new Queue<UpdateDataProcessingItemOptions>();
                if (object.ReferenceEquals(null, s_PendingUpdateQueueEvent))
                    s_PendingUpdateQueueEvent = new AutoResetEvent(false);
                s_PendingUpdateItemQueue.Enqueue(ListOptionsItems);
                s_PendingUpdateQueueEvent.Set();
                CheckPendingUpdatesThread(); // May restart sleeping thread.
            } // lock (ClassLock)
        } // private static void QueuePendingUpdate(UpdateDataProcessingItemOptions ListOptionsItems)

        /// <summary>
        /// Worker loop. Each pass takes one job in priority order: folder checks, then single
        /// folders, then lists, and runs it outside the lock. When nothing is found it waits up to
        /// 10 seconds; a timeout drops the empty queues and ends the thread once all are gone.
        /// </summary>
        private static void ProcessPendingUpdates()
        {
            UpdateDataProcessingListOptions ListOptionsItems = null;
            UpdateDataProcessingItemOptions ItemOptions = null;
            DiskFolder CheckChildItem = null;

            bool bQuitThread = false;

            const int IDLE_WAIT_MSEC = 10000;
            
            try
            {
                do
                {
                    ListOptionsItems = null;
                    ItemOptions = null;
                    CheckChildItem = null;
                    lock (ClassLock)
                    {
                        if (object.ReferenceEquals(null, s_PendingUpdateQueue)
                         && object.ReferenceEquals(null, s_PendingUpdateItemQueue)
                         && object.ReferenceEquals(null, s_PendingCheckChildQueue))
                            s_ProcessingThread = null;
                        else if ((!object.ReferenceEquals(null, s_PendingCheckChildQueue)) && (s_PendingCheckChildQueue.Count > 0) && (!FolderExpander.ExpandersActive))
                        {
                            // Update existing (only saved) child item.
                            CheckChildItem = s_PendingCheckChildQueue.Dequeue();
                        }
                        else if ((!object.ReferenceEquals(null, s_PendingUpdateItemQueue)) && (s_PendingUpdateItemQueue.Count > 0))
                        {
                            // Single item custom updates more likely to be unique and focused for performance.
                            ItemOptions = s_PendingUpdateItemQueue.Dequeue();
                        }
                        else if ((!object.ReferenceEquals(null, s_PendingUpdateQueue)) && (s_PendingUpdateQueue.Count > 0))
                        {
                            ListOptionsItems = s_PendingUpdateQueue.Dequeue();
                        }
                    } // lock (ClassLock)

                    if (object.ReferenceEquals(null, ListOptionsItems) && object.ReferenceEquals(null, ItemOptions) && object.ReferenceEquals(null, CheckChildItem))
                    {
                        // Idle queue suspends the thread.
                        if (!s_PendingUpdateQueueEvent.WaitOne(IDLE_WAIT_MSEC))
                        {
                            lock (ClassLock)
                            {
                                // Checking if updates became active while this routine was busy closing out accumulated queues.
                                if ((!object.ReferenceEquals(null, s_PendingUpdateQueue)) && (s_PendingUpdateQueue.Count == 0))
                                    s_PendingUpdateQueue = null;
                                if ((!object.ReferenceEquals(null, s_PendingUpdateItemQueue)) && (s_PendingUpdateItemQueue.Count == 0))
                                    s_PendingUpdateItemQueue = null;
                                if ((!object.ReferenceEquals(null, s_PendingCheckChildQueue)) && (s_PendingCheckChildQueue.Count == 0))
                                {
                                    // The path set goes with its queue so a later
                                    // QueueCheckChildFolder starts both fresh.
                                    s_PendingCheckChildQueue = null;
                                    s_PendingCheckChildNames = null;
                                } // if ((!object.ReferenceEquals(null, s_PendingCheckChildQueue)) && (s_PendingCheckChildQueue.Count == 0))
                                if (object.ReferenceEquals(null, s_PendingUpdateQueue)
                                 && object.ReferenceEquals(null, s_PendingUpdateItemQueue)
                                 && object.ReferenceEquals(null, s_PendingCheckChildQueue))
                                    bQuitThread = true;
                            } // lock (ClassLock)
                        } // if (!s_PendingUpdateQueueEvent.WaitOne(IDLE_WAIT_MSEC))
                    }
                    else if (!object.ReferenceEquals(null, ItemOptions))
                    {
                        ((ItemOptions.UpdateItem as DiskFolder)).DoUpdateDataProcessorStatus(ItemOptions.UpdateAllChildItems,
                                                                                             ItemOptions.RegisterChildrenAsWaitItems,
                                                                                             ItemOptions.GUIUpdateTracker,
                                                                                             ItemOptions.CallDepth,
                                                                                             ItemOptions.CallPriority,
                                                                                             null);
                    }
                    else if (!object.ReferenceEquals(null, ListOptionsItems))
                    {
                        // Queued list work always passes false for ImmediateCall, so each pending
                        // count is released after the child's own refresh has been requested.
                        DoUpdateListDataProcessorStatus(ListOptionsItems.UpdateList,
                                                        true,
                                                        ListOptionsItems.RegisterChildrenAsWaitItems,
                                                        ListOptionsItems.GUIUpdateTracker,
                                                        ListOptionsItems.CallDepth,
                                                        ListOptionsItems.CallPriority,
                                                        false);
                    }
                    else if (!object.ReferenceEquals(null, CheckChildItem))
                    {
                        // Single queue item to update existing check child column (as necessary)
                        lock (ClassLock)
                        {
                            // A path missing from the set means RemoveCheckChildFolder cancelled
                            // this entry after it was queued, so it is skipped.
                            if (s_PendingCheckChildNames.Contains(CheckChildItem.FullPathName))
                                s_PendingCheckChildNames.Remove(CheckChildItem.FullPathName);
                            else
                                CheckChildItem = null;
                        } // lock (ClassLock)
                        if (!object.ReferenceEquals(null, CheckChildItem))
                            CheckChildItem.CheckChildList(0);
                    }

                    // Looping until we find nothing to process or itt is time to quit.
                } while (!bQuitThread);
            } // try
            finally
            {
                // Clears the worker and event on any exit, then restarts a worker if work was
                // queued after the final check.
                lock (ClassLock)
                {
                    s_ProcessingThread = null;
                    s_PendingUpdateQueueEvent = null;
                    CheckPendingUpdatesThread();
                } // lock (ClassLock)
            } // finally
        } // private static void ProcessPendingUpdates()

        /// <summary>
        /// Refreshes each listed item. An events monitor is made only on the dispatcher thread, to
        /// keep the UI responsive during long loops. With ImmediateCall the pending count raised by
        /// the caller is released before the child runs, because the child raises its own count
        /// again; queued calls release it afterwards.
        /// </summary>
        private static void DoUpdateListDataProcessorStatus(List<ItemListData> UpdateList,
                                                            bool UpdateAllChildItems,
                                                            bool RegisterChildrenAsWaitItems,
                                                            ItemListData.ItemListUpdaterGUIUpdateTracker GUIUpdateTracker,
                                                            int CallDepth, ItemListData.ProcessingPriority CallPriority,
                                                            bool ImmediateCall)
        {
            EventsMonitor EventsTimer = (System.Windows.Threading.Dispatcher.CurrentDispatcher.CheckAccess()) ? new EventsMonitor(500) : null;
            foreach (ItemListData ChildItem in UpdateList)
            {
                if (ImmediateCall)
                    ChildItem.DecPendingDataUpdates();
                ChildItem.UpdateDataProcessorStatus(true, RegisterChildrenAsWaitItems, GUIUpdateTracker, CallDepth, CallPriority, EventsTimer);
                if (!ImmediateCall)
                    ChildItem.DecPendingDataUpdates();
            } // foreach (ItemListData ChildItem in UpdateList)
        } // private static void DoUpdateListDataProcessorStatus()

        /// <summary>
        /// Used for child lists during recursion. An empty list, or a single item that is not a
        /// folder, does nothing. Each item's pending count is raised first, then the list runs
        /// inline for Immediate priority or wait-item registration and is queued for the worker
        /// otherwise.
        /// </summary>
        private static void UpdateListDataProcessorStatus(List<ItemListData> UpdateList, bool UpdateAllChildItems, bool RegisterChildrenAsWaitItems, ItemListData.ItemListUpdaterGUIUpdateTracker Tracker, int CallDepth, ItemListData.ProcessingPriority CallPriority, EventsMonitor EventsTimer)
        {
            if (UpdateList.Count == 0)
                return;

            if ((UpdateList.Count == 1) && (!(UpdateList[0] is DiskFolder)))
                return;

            // The tracker counts every child as an outstanding update, and each child's refresh
            // releases one.
            if (!object.ReferenceEquals(null, Tracker))
                Tracker.IncUpdateItem(UpdateList.Count);

            foreach (ItemListData ListItem in UpdateList)
                ListItem.IncPendingDataUpdates();
            ItemListData.ProcessingPriority InitialPriority = ItemListData.InitialPriority(CallPriority);
            if ((InitialPriority == ItemListData.ProcessingPriority.Immediate) || RegisterChildrenAsWaitItems)
                DoUpdateListDataProcessorStatus(UpdateList, UpdateAllChildItems, RegisterChildrenAsWaitItems, Tracker, CallDepth, CallPriority, true);
            else
            {
                QueuePendingUpdate(new UpdateDataProcessingListOptions(UpdateList, UpdateAllChildItems, RegisterChildrenAsWaitItems, Tracker, CallDepth, CallPriority));
            } // if ((InitialPriority == ItemListData.ProcessingPriority.Immediate) || RegisterChildrenAsWaitItems) {} else 
        } // private void UpdateListDataProcessorStatus()

        /// <summary>
        /// Entry point for an outside caller. It makes its own tracker, raises it by the item count
        /// and at once releases one of those counts. Call depth starts at 0.
        /// </summary>
        internal static void UpdateListDataProcessorStatus(List<ItemListData> UpdateList, bool UpdateAllChildItems, bool RegisterChildrenAsWaitItems, bool TrackUpdates, ItemListData.ProcessingPriority CallPriority)
        {
            if (UpdateList.Count == 0)
                return;

            if ((UpdateList.Count == 1) && (!(UpdateList[0] is DiskFolder)))
                return;

            // Due to immediate callback, tracking won't matter.
            ItemListData.ItemListUpdaterGUIUpdateTracker Tracker = (TrackUpdates) ? new ItemListData.ItemListUpdaterGUIUpdateTracker(ItemListData.DataUpdater) : null;
            if (!object.ReferenceEquals(null, Tracker))
            {
                Tracker.IncUpdateItem(UpdateList.Count);
                Tracker.DecUpdateItem();
            } // if (!object.ReferenceEquals(null, Tracker))

            foreach (ItemListData ListItem in UpdateList)
                ListItem.IncPendingDataUpdates();
            ItemListData.ProcessingPriority InitialPriority = ItemListData.InitialPriority(CallPriority);
            if ((InitialPriority == ItemListData.ProcessingPriority.Immediate) || RegisterChildrenAsWaitItems)
                DoUpdateListDataProcessorStatus(UpdateList, UpdateAllChildItems, RegisterChildrenAsWaitItems, Tracker, 0, CallPriority, true);
            else
            {
                QueuePendingUpdate(new UpdateDataProcessingListOptions(UpdateList, UpdateAllChildItems, RegisterChildrenAsWaitItems, Tracker, 0, CallPriority));
            } // if ((InitialPriority == ItemListData.ProcessingPriority.Immediate) || RegisterChildrenAsWaitItems) {} else 
        } // internal static void UpdateListDataProcessorStatus()

        /// <summary>
        /// Queues a folder for its placeholder check unless its path is already waiting; a null
        /// folder is ignored.
        /// </summary>
        private static void QueueCheckChildFolder(DiskFolder FolderInstance)
        {
            if (object.ReferenceEquals(null, FolderInstance))
                return;

            string FolderFullPathName = FolderInstance.FullPathName;

            lock (ClassLock)
            {
                if (object.ReferenceEquals(null, s_PendingCheckChildQueue))
                    s_PendingCheckChildQueue = new Queue<DiskFolder>();
                if (object.ReferenceEquals(null, s_PendingCheckChildNames))
                    s_PendingCheckChildNames = new HashSet<string>();
                if (object.ReferenceEquals(null, s_PendingUpdateQueueEvent))
                    s_PendingUpdateQueueEvent = new AutoResetEvent(false);
                if (s_PendingCheckChildNames.Contains(FolderFullPathName))
                    return;
                s_PendingCheckChildQueue.Enqueue(FolderInstance);
                s_PendingCheckChildNames.Add(FolderFullPathName);
                s_PendingUpdateQueueEvent.Set();
                CheckPendingUpdatesThread(); // May restart sleeping thread.
            } // lock (ClassLock)
        } // private static void QueueCheckChildFolder(DiskFolder FolderInstance)

        /// <summary>
        /// Cancels a waiting check by removing only the path, which makes the worker skip the queue
        /// entry when it reaches it.
        /// </summary>
        private static void RemoveCheckChildFolder(DiskFolder FolderInstance)
        {
            if (object.ReferenceEquals(null, FolderInstance))
                return;

            string FolderFullPathName = FolderInstance.FullPathName;

            lock (ClassLock)
            {
                if (object.ReferenceEquals(null, s_PendingCheckChildNames))
                    return;
                if (!s_PendingCheckChildNames.Contains(FolderFullPathName))
                    return;
                s_PendingCheckChildNames.Remove(FolderFullPathName);
            } // lock (ClassLock)
        } // private static void RemoveCheckChildFolder(DiskFolder FolderInstance)

        /// <summary>
        /// Recursive refresh path. It raises the pending count, then runs inline for Immediate
        /// priority or for depth below 2 with priority not Low. Otherwise it is queued. Starting at
        /// depth 0, this folder runs at depth 1 and its children reach here with depth 1, so
        /// grandchildren at depth 2 go to the queue unless Immediate.
        /// </summary>
        internal override void UpdateDataProcessorStatus(bool UpdateAllChildItems,
                                                         bool RegisterChildrenAsWaitItems,
                                                         ItemListData.ItemListUpdaterGUIUpdateTracker Tracker,
                                                         int CallDepth,
                                                         ItemListData.ProcessingPriority CallPriority,
                                                         EventsMonitor EventsTimer)
        {
            Dispatcher CurDispatch = Dispatcher.CurrentDispatcher;

            ItemListData.ProcessingPriority InitialPriority = ItemListData.InitialPriority(CallPriority);
            IncPendingDataUpdates();
            // Inline calls pass PromotePriority's result on, while queued calls store the starting
            // priority.
            if ((InitialPriority == ItemListData.ProcessingPriority.Immediate) || ((CallDepth < 2) && (InitialPriority != ItemListData.ProcessingPriority.Low)))
                DoUpdateDataProcessorStatus(UpdateAllChildItems, RegisterChildrenAsWaitItems, Tracker, CallDepth + 1, ItemListData.PromotePriority(CallPriority), EventsTimer);
            else
            {
                QueuePendingUpdate(new UpdateDataProcessingItemOptions(this, UpdateAllChildItems, RegisterChildrenAsWaitItems, Tracker, CallDepth + 1, InitialPriority));
            } // if ((InitialPriority == ItemListData.ProcessingPriority.Immediate) || ... ) {} else 
        } // internal override void UpdateDataProcessorStatus()

        /// <summary>
        /// Top-level refresh for one folder. It runs inline for Immediate priority or when all
        /// children are refreshed and registered as wait items; everything else is queued with
        /// depth 0.
        /// </summary>
        internal override void UpdateDataProcessorStatus(bool UpdateAllChildItems, bool RegisterChildrenAsWaitItems, bool TrackUpdates, ItemListData.ProcessingPriority CallPriority)
        {
            ItemListData.ItemListUpdaterGUIUpdateTracker Tracker = (TrackUpdates) ? new ItemListData.ItemListUpdaterGUIUpdateTracker(ItemListData.DataUpdater) : null;
            ItemListData.ProcessingPriority InitialPriority = ItemListData.InitialPriority(CallPriority);
            EventsMonitor EventsTimer = null;

            IncPendingDataUpdates();
            if ((InitialPriority == ItemListData.ProcessingPriority.Immediate) || ((UpdateAllChildItems == true) && (RegisterChildrenAsWaitItems != false)))
                DoUpdateDataProcessorStatus(UpdateAllChildItems, RegisterChildrenAsWaitItems, Tracker, 0, ItemListData.PromotePriority(CallPriority), EventsTimer);
            else
            {
                QueuePendingUpdate(new UpdateDataProcessingItemOptions(this, UpdateAllChildItems, RegisterChildrenAsWaitItems, Tracker, 0, InitialPriority));
            } // if ((InitialPriority == ItemListData.ProcessingPriority.Immediate) || ((UpdateAllChildItems == true) && (RegisterChildrenAsWaitItems != false))) {} else 
        } // internal override void UpdateDataProcessorStatus(bool UpdateAllChildItems, bool RegisterChildrenAsWaitItems, bool TrackUpdates, ItemListData.ProcessingPriority CallPriority)

        /// <summary>
        /// Does one refresh. A registered folder refreshes its children, and unregisters if the
        /// processor has gone. An unregistered folder is queued with the processor. Then the child
        /// list is sorted or a sort is queued. The pending count raised by the caller is released
        /// exactly once, tracked by PendingDecremented.
        /// </summary>
        private void DoUpdateDataProcessorStatus(bool UpdateAllChildItems,
                                                 bool RegisterChildrenAsWaitItems,
                                                 ItemListData.ItemListUpdaterGUIUpdateTracker UpdateTracker,
                                                 int CallDepth,
                                                 ItemListData.ProcessingPriority CallPriority,
                                                 EventsMonitor EventsTimer)
        {
            Dispatcher CurDispatch = Dispatcher.CurrentDispatcher;
            List<ItemListData> UpdateChildList = null;
            bool PendingDecremented = false;
            ProcessVolumeSizes Processor = FolderDataUpdater;

            if (!object.ReferenceEquals(null, EventsTimer))
                EventsTimer.CheckEvents();

            try
            {
                try
                {
                    // Only the top call, depth 0, asks for a re-sort; deeper calls just clear the
                    // cached results.
                    ClearProcessingResults(CallDepth < 1);
                    if (DataProcessorRegistered)
                    {
                        lock (ObjLock)
                        {
                            if (object.ReferenceEquals(null, Processor))
                            {
                                DataProcessorRegistered = false;
                                UpdateChildList = new List<ItemListData>(InternalChildItems);
                            }
                            else if (UpdateAllChildItems)
                            {
                                if (IsDataProcessing)
                                {
                                    // While processing, at most the first 1000 children are
                                    // refreshed; once done, all of them are.
                                    int MaxItems = 1000;
                                    UpdateChildList = new List<ItemListData>(Math.Min(MaxItems, InternalChildItems.Count));
                                    foreach (ItemListData ChildItem in InternalChildItems)
                                    {
                                        UpdateChildList.Add(ChildItem);
                                        if (--MaxItems == 0)
                                            break;
                                    } // foreach (ItemListData ChildItem in InternalChildItems)
                                }
                                else
                                    UpdateChildList = new List<ItemListData>(InternalChildItems);
                            } // else if (UpdateAllChildItems)
                        } // lock (ObjLock)

                        // The count is released before the children run, so this folder's own
                        // pending state does not block display while they work.
                        DecPendingDataUpdates();
                        PendingDecremented = true;
                        if (!object.ReferenceEquals(null, UpdateChildList))
                            UpdateListDataProcessorStatus(UpdateChildList, true, RegisterChildrenAsWaitItems, UpdateTracker, CallDepth, CallPriority, EventsTimer);
                        if (PropertyChangeNotifiable)
                        {
                            if (CurDispatch.CheckAccess())
                                OnAllDisplayPropsChanged(false);
                            else
                                CurDispatch.BeginInvoke((ThreadStart)delegate()
                                {
                                    OnAllDisplayPropsChanged(false);
                                });
                        } // if (PropertyChangeNotifiable)
                    }
                    else
                    {
                        bool NotifyUnregistered = false;
                        if (!object.ReferenceEquals(null, Processor))
                        {
                            lock (ObjLock)
                            {
                                // Children are captured before queuing so they can be registered
                                // as wait items and then refreshed in turn.
                                UpdateChildList = new List<ItemListData>(InternalChildItems);
                                NotifyUnregistered = true;
                            } // lock (ObjLock)

                            if (RegisterChildrenAsWaitItems)
                                Processor.AddProcessingWaitForItems(UpdateChildList);
                            // Registration is what the processor's QueueDataItem returns; on
                            // success the displays are notified with true and the unregistered
                            // notice below is skipped.
                            DataProcessorRegistered = Processor.QueueDataItem(this);
                            if (DataProcessorRegistered)
                            {
                                DecPendingDataUpdates();
                                PendingDecremented = true;
                                if (PropertyChangeNotifiable)
                                {
                                    if (CurDispatch.CheckAccess())
                                        OnAllDisplayPropsChanged(true);
                                    else
                                        CurDispatch.BeginInvoke((ThreadStart)delegate()
                                        {
                                            OnAllDisplayPropsChanged(true);
                                        });
                                    NotifyUnregistered = false;
                                } // if (PropertyChangeNotifiable)
                            } // if (DataProcessorRegistered)
                        } // if (!object.ReferenceEquals(null, Processor))

                        if (!object.ReferenceEquals(null, UpdateChildList))
                            UpdateListDataProcessorStatus(UpdateChildList, true, RegisterChildrenAsWaitItems, UpdateTracker, CallDepth, CallPriority, EventsTimer);

                        // Reached when a processor exists but this folder did not become
                        // registered, or registered without change notifications allowed.
                        if (NotifyUnregistered)
                        {
                            if (!PendingDecremented)
                            {
                                DecPendingDataUpdates();
                                PendingDecremented = true;
                            }
                            if (PropertyChangeNotifiable)
                            {
                                if (CurDispatch.CheckAccess())
                                    OnAllDisplayPropsChanged(false);
                                else
                                    CurDispatch.BeginInvoke((ThreadStart)delegate()
                                    {
                                        OnAllDisplayPropsChanged(false);
                                    });
                            } // if (PropertyChangeNotifiable)
                        } // if (NotifyUnregistered)
                    } // else if (DataProcessorRegistered)

                    ObservableCollection<ItemListData> ChildList = InternalChildItems;
                    // Fewer than 2 children are sorted by definition, so the sort time is simply
                    // recorded.
                    if (object.ReferenceEquals(null, ChildList) || (ChildList.Count < 2))
                    {
                        lock (ChildSortDataLock)
                        {
                            m_ChildListDirty = false;
                            m_ChildListFullSorted = Environment.TickCount;
                            m_LastSortCheckIndex = -1;
                        } // lock (ChildSortDataLock)
                    }
                    else if (!ChildListSorted)
                    {
                        // Without a processor the sort runs here with a wait cursor. Off the
                        // dispatcher thread, the sort is told so through its third argument.
                        if (object.ReferenceEquals(null, Processor))
                        {
                            lock (ChildSortDataLock)
                            {
                                DateTime LastSortTime = m_LastChildSortTime;
                                long CursorID = FSUtil.IncMouseOverride(Cursors.Wait);
                                try
                                {
                                    m_LastChildSortTime = DateTime.UtcNow;
                                    m_MaxSortInsertIndex = -1;
                                    lock (ChildSortLock)
                                        m_ChildList.Sort(true, true, !CurDispatch.CheckAccess(), LastSortTime, true, false, EventsTimer, ref m_LastSortCheckIndex, ref m_MaxSortInsertIndex, ref m_SortItemsMoved);
                                    m_SortItemsMoved = false;
                                    m_ChildListDirty = false;
                                    m_ChildListFullSorted = Environment.TickCount;
                                    m_LastSortCheckIndex = -1;
                                } // try
                                finally
                                {
                                    FSUtil.DecMouseOverride(CursorID);
                                } // finally
                            } // lock (ChildSortDataLock)
                        }
                        else if (!object.ReferenceEquals(null, UpdateTracker))
                            UpdateTracker.QueueChildItemSort(this);
                        else
                            Processor.QueueChildItemSort(this, false);
                    } // else if (!ChildListSorted)
                } // try
                catch (Exception ex)
                {
                    // On failure the tracker is reset with the exception and then dropped, so the
                    // finally block does not release it a second time; without a tracker the error
                    // goes to the processor.
                    if (object.ReferenceEquals(null, UpdateTracker))
                        Processor.OnProcessingError(ex);
                    else
                    {
                        UpdateTracker.Reset(ex);
                        UpdateTracker = null;
                    }
                } // catch
            } // try
            finally
            {
                if (!PendingDecremented)
                    DecPendingDataUpdates();
                // Every refresh that reached here releases one tracker count, matching the count
                // added when it was scheduled.
                if (!object.ReferenceEquals(null, UpdateTracker))
                    UpdateTracker.DecUpdateItem();
            } // finally
        } // private void DoUpdateDataProcessorStatus()

        /// <summary>
        /// Linear search through the full child list using Equals, so a different instance with the
        /// same path is still found.
        /// </summary>
        protected override int IndexOf(ItemListData ChildItem)
        {
            if (object.ReferenceEquals(null, ChildItem))
                return -1;

            int Index = 0;
            foreach (ItemListData Item in InternalChildItems)
            {
                if (Item.Equals(ChildItem))
                    return Index;
                Index++;
            } // foreach (ItemListData Item in InternalChildItems)
            return -1;
        } // protected override int IndexOf(ItemListData ChildItem)

        /// <summary>
        /// Sorts this folder inline without a full sort and then recurses into every child folder.
        /// A folder that cannot finish marks its path as sort-pending and stops descending. The
        /// pending mark is removed only after this folder's own sort completed.
        /// </summary>
        private void CallbackInternalChildListFinalSort(int MaxSubfolderDisplay)
        {
            bool SortCompleted = false;
            bool MidListStop = false;
            ProcessVolumeSizes Processor = FolderDataUpdater;

            try
            {
                try
                {
                    if (UpdateInternalChildList(true, false, false, MaxSubfolderDisplay, out MidListStop))
                        SortCompleted = true;
                    else
                    {
                        if (!object.ReferenceEquals(null, Processor))
                            Processor.SetItemDataSortsPending(FullPathName);
                        return;
                    }
                } // try
                catch
                {
                } // catch

                SortedObservableCollection<ItemListData> ChildList = null;
                // The children are copied under the lock so the recursion does not iterate a list
                // that another thread may change.
                lock (ChildListLock)
                    ChildList = new SortedObservableCollection<ItemListData>(InternalChildItems);
                foreach (ItemListData ChildItem in ChildList)
                {
                    DiskFolder ChildFolder = ChildItem as DiskFolder;
                    if (!object.ReferenceEquals(null, ChildFolder))
                    {
                        ChildFolder.CallbackInternalChildListFinalSort(MaxSubfolderDisplay);
                        if (!object.ReferenceEquals(null, Processor))
                            Processor.SetItemDataSortsPending(FullPathName);
                    } // if (!object.ReferenceEquals(null, ChildFolder))
                } // foreach (ItemListData ChildItem in ChildList)
            } // try
            finally
            {
                if (SortCompleted && (!object.ReferenceEquals(null, Processor)))
                    Processor.RemoveItemDataSortsPending(FullPathName);
            } // finally
        } // private void CallbackInternalChildListFinalSort(int MaxSubfolderDisplay)

        /// <summary>
        /// Orders the children by size and returns true once the list is clean. It takes one of
        /// three paths: a full sort on a copy, a reload of child results, or an in-place partial
        /// sort that resumes from saved indexes. MidListStop reports a partial sort that stopped
        /// inside the list.
        /// </summary>
        public override bool UpdateInternalChildList(Nullable<bool> ForceInlineSort, bool SortWhileProcessing, bool AllowFullSort, int MaxSubfolderDisplay, out bool MidListStop)
        {
            MidListStop = false;
            bool IsProcessing = IsDataProcessing;
            bool SortRequired = false;
            Nullable<DateTime> LastSortTime;

            lock (ChildSortDataLock)
            {
                // Once a full sort has happened, sorting during processing is no longer allowed,
                // so only the final sort after processing runs.
                if (m_ChildListFullSorted > 0)
                    SortWhileProcessing = false;
                SortRequired = (SortWhileProcessing || (!IsProcessing)) && m_ChildListDirty;
                LastSortTime = m_LastChildSortTime;
                // The dirty flag is claimed up front so a second caller does not sort the same
                // list at once; failure paths below set it again.
                if (SortRequired)
                    m_ChildListDirty = false;
            } // lock (ChildSortDataLock)

            if (!SortRequired)
                return true;

            SortedObservableCollection<ItemListData> ChildList = (SortedObservableCollection<ItemListData>)InternalChildItems;
            DateTime SortStartTime = DateTime.UtcNow;
            // int.MaxValue means no display limit.
            bool LimitedDisplay = (MaxSubfolderDisplay != int.MaxValue) ? (ChildList.Count > MaxSubfolderDisplay) : false;
            // A full sort needs permission and no pending updates, and during processing also
            // needs ForceInlineSort set to false. For example, processing with ForceInlineSort
            // null gives false, and with false gives true.
            bool FullSort = (AllowFullSort) ? ((!DataUpdatesPending) && ((IsProcessing) ? ((ForceInlineSort.HasValue) ? (!ForceInlineSort.Value) : false) : true)) : false;
            // Inline sorting is never used when the display is limited; otherwise ForceInlineSort
            // decides, and failing that the processing state does.
            bool InlineSort = (!LimitedDisplay) && ((ForceInlineSort.HasValue) ? ForceInlineSort.Value : IsProcessing);
            bool SortIncomplete = false;
            bool UpdateDisplay = false;
            bool Rtn = true;

            // Sorts a copy, so the bound list is swapped in only if something moved and stays
            // untouched otherwise.
            if (FullSort && (!InlineSort) && (!LimitedDisplay))
            {
                SortedObservableCollection<ItemListData> SortedList = null;
                bool ItemsMoved = false;
                lock (ChildSortLock)
                {
                    int LastSortCheck = m_LastSortCheckIndex;
                    int MaxSortInsert = m_MaxSortInsertIndex;
                    SortedList = new SortedObservableCollection<ItemListData>(InternalChildItems);
                    SortedList.Sort(FullSort, InlineSort, false, DateTime.UtcNow, !SortWhileProcessing, false, EventsMonitor.GetGUIMonitor(-1), ref LastSortCheck, ref MaxSortInsert, ref ItemsMoved);
                    if (ItemsMoved)
                    {
                        m_SortItemsMoved = ItemsMoved;
                        m_LastSortCheckIndex = LastSortCheck;
                        m_MaxSortInsertIndex = MaxSortInsert;
                    }
                    else
                        SortedList = null;
                    UpdateDisplayChildList();
                } // lock (ChildSortLock)
                if (!object.ReferenceEquals(null, SortedList))
                    InternalChildItems = SortedList;
            }
            else
            {
                // Instead of sorting now, every child folder reloads its result without asking for
                // a parent re-sort. The list stays dirty with the check index set to int.MinValue,
                // and the folder is marked as having a sort pending.
                if (FullSort && InlineSort)
                {
                    ProcessVolumeSizes Processor = FolderDataUpdater;
                    List<ItemListData> ReloadList = null;
                    lock (ChildSortDataLock)
                    {
                        m_LastSortCheckIndex = int.MinValue;
                        m_ChildListDirty = true;
                    } // lock (ChildSortDataLock)
                    lock (ChildListLock)
                        ReloadList = new List<ItemListData>(InternalChildItems);
                    if (!object.ReferenceEquals(null, ReloadList))
                    {
                        foreach (ItemListData ChildItem in ReloadList)
                        {
                            DiskFolder ChildFolder = ChildItem as DiskFolder;
                            if (!object.ReferenceEquals(ChildFolder, null))
                                ChildFolder.LoadProcessingResult(false);
                        } // foreach (ItemListData ChildItem in ReloadList)
                    } // if (!object.ReferenceEquals(null, ReloadList))
                    if (!object.ReferenceEquals(null, Processor))
                        Processor.SetItemDataSortsPending(FullPathName);
                    MidListStop = false;
                    return true;
                } // if (FullSort && InlineSort)

                lock (ChildSortLock)
                {
                    // In-place sort that resumes from and updates the saved check index, insert
                    // index and moved flag; a true return means it stopped before finishing.
                    SortIncomplete = ChildList.Sort(FullSort, InlineSort, !LimitedDisplay, LastSortTime.Value, !SortWhileProcessing, false, EventsMonitor.GetGUIMonitor(-1), ref m_LastSortCheckIndex, ref m_MaxSortInsertIndex, ref m_SortItemsMoved);
                    if (m_SortItemsMoved || FullSort)
                        UpdateDisplayChildList();
                } // lock (ChildSortLock)
            } // else if (FullSort && (!InlineSort) && (!LimitedDisplay))

            lock (ChildSortDataLock)
            {
                if (SortIncomplete)
                    m_ChildListDirty = true;
                else
                {
                    // A partial sort that moved items is not proof of order, so it stays dirty; a
                    // full sort that finished is clean.
                    m_ChildListDirty = (!FullSort) && m_SortItemsMoved;
                    if (FullSort && (!IsProcessing))
                        m_ChildListFullSorted = Environment.TickCount;
                    m_SortItemsMoved = false;
                }
                if (!m_ChildListDirty)
                {
                    m_LastChildSortTime = SortStartTime;
                    m_LastSortCheckIndex = -1;
                    if (FullSort)
                        UpdateDisplay = true;
                }
                else if (m_LastSortCheckIndex >= -1)
                    MidListStop = true;
                Rtn = !m_ChildListDirty;
            } // lock (ChildSortDataLock)

            if (UpdateDisplay && PropertyChangeNotifiable)
                UpdateDisplayableProperty();
            return Rtn;
        } // public override bool UpdateInternalChildList()

        /// <summary>
        /// True only for a folder with a used-space result created at or after SinceTime.
        /// </summary>
        public override bool SortStatusChanged(DateTime SinceTime)
        {
            VolumeSizeProcessingResult Result = ProcessingResult;
            if (object.ReferenceEquals(null, Result))
                return false;
            if (!Result.SpaceIsUsed)
                return false;
            return Result.CreateTime >= SinceTime;
        } // public override bool SortStatusChanged(DateTime SinceTime)

        /// <summary>
        /// Refreshes the dimming property here and in every visible child, down the tree.
        /// </summary>
        public override void UpdateDisplayableProperty()
        {
            List<ItemListData> ChildList = new List<ItemListData>(ChildItems);
            TriggerPropertyChanged("DisplayOpacity");
            foreach (ItemListData ChildItem in ChildList)
                ChildItem.UpdateDisplayableProperty();
        } // public override void UpdateDisplayableProperty()

        /// <summary>
        /// Size order for sorting. Folders with results come before those without, and larger
        /// UsageSize comes first. For example, 20 against 10 gives 20.CompareTo(10) = 1, so the
        /// smaller one sorts after. Ties and pairs with no results fall back to name order, and a
        /// null or non-folder item sorts before this one.
        /// </summary>
        protected override int DataProcessingCompareTo(ItemListData CmpItem)
        {
            if (object.ReferenceEquals(null, CmpItem))
                return 1;

            DiskFolder CmpFolder = CmpItem as DiskFolder;
            if (object.ReferenceEquals(null, CmpFolder))
                return 1;

            VolumeSizeProcessingResult CurValue = ProcessingResult;
            VolumeSizeProcessingResult CmpValue = CmpFolder.ProcessingResult;
            if (object.ReferenceEquals(null, CurValue))
            {
                if (object.ReferenceEquals(null, CmpValue))
                    return DisplayName.CompareTo(CmpFolder.DisplayName);
                return 1;
            } // if (object.ReferenceEquals(null, CurValue))
            if (object.ReferenceEquals(null, CmpValue))
                return -1;
            int rtn = CmpValue.UsageSize.CompareTo(CurValue.UsageSize);
            if (rtn != 0)
                return rtn;
            return DisplayName.CompareTo(CmpFolder.DisplayName);
        } // internal override int DataProcessingCompareTo(ItemListData CmpItem)

        /// <summary>
        /// Clearing always goes through the synchronous reload, which shows a wait cursor that the
        /// reset releases.
        /// </summary>
        public override void ClearChildren()
        {
            ResetChildItems(FSUtil.IncMouseOverride(Cursors.Wait));
        } // public override void ClearChildren()

        /// <summary>
        /// Raises the shared processor's pending count along with this item's own, so the processor
        /// knows when refreshes are still outstanding.
        /// </summary>
        public override void IncPendingDataUpdates()
        {
            ProcessVolumeSizes Updater = FolderDataUpdater;
            if (!object.ReferenceEquals(null, Updater))
                Updater.IncDataUpdatesPending();
            base.IncPendingDataUpdates();
        } // public override int IncPendingDataUpdates()

        /// <summary>
        /// Ignored when nothing is pending, so neither count can drop below what was added.
        /// </summary>
        public override void DecPendingDataUpdates()
        {
            if (!DataUpdatesPending)
                return;
            base.DecPendingDataUpdates();
            ProcessVolumeSizes Updater = FolderDataUpdater;
            if (!object.ReferenceEquals(null, Updater))
                Updater.DecDataUpdatesPending();
        } // public override int DecPendingDataUpdates()

        /// <summary>
        /// Subscribes once per process so the worker can be woken when folder checks become allowed
        /// again.
        /// </summary>
        static DiskFolder()
        {
            FolderExpander.ExpandersStateChanged += FolderExpander_ExpandersStateChanged;
        } // static DiskFolder()

        /// <summary>
        /// Folder checks wait while expanders are active, so the end of that state signals the
        /// worker.
        /// </summary>
        private static void FolderExpander_ExpandersStateChanged(object sender, EventArgs e)
        {
            if (FolderExpander.ExpandersActive)
                return;

            lock (ClassLock)
            {
                if (!object.ReferenceEquals(null, s_PendingUpdateQueueEvent))
                    s_PendingUpdateQueueEvent.Set();
            } // lock (ClassLock)
        } // private static void FolderExpander_ExpandersStateChanged(object sender, EventArgs e)
        
        #region Folder Only Properties

        #region Read Only Base Data
        private Nullable<bool> m_HasChildren = null;
        /// <summary>
        /// Asked once from the file system and cached until reset. The same call records whether
        /// the folder is a mount point or a junction, and the Image property is refreshed only when
        /// both names are found.
        /// </summary>
        public override bool HasChildren
        {
            get
            {
                if (!m_HasChildren.HasValue)
                {
                    string ParentJunctionName;
                    m_HasChildren = FileSLink.FolderHasChildObj(m_DirInfo.FullName, out ParentJunctionName, out m_JuntionName);
                    if (string.IsNullOrEmpty(ParentJunctionName))
                        m_MountPointName = null;
                    else
                        m_MountPointName = FSUtil.FormatVolumeDisplay(ParentJunctionName);
                    if ((!string.IsNullOrEmpty(m_MountPointName)) && (!string.IsNullOrEmpty(m_JuntionName)))
                        TriggerPropertyChanged("Image");
                } // if (!HasChildrenStatus.HasValue)
                return m_HasChildren.Value;
            } // get
        } // public override bool HasChildren

        private Nullable<bool> m_HasAnyChildren = null;
        /// <summary>
        /// Cached check for any child entry at all, used to decide whether an expander arrow is
        /// shown.
        /// </summary>
        private bool HasAnyChildObj
        {
            get
            {
                if (!m_HasAnyChildren.HasValue)
                {
                    m_HasAnyChildren = FileSLink.FolderHasAnyChildObj(m_DirInfo.FullName);
                } // if (!m_HasChildren.HasValue)
                return m_HasAnyChildren.Value;
            } // get
        } // private bool HasAnyChildObj

        /// <summary>
        /// Raises a property change and always releases the given cursor, even if a handler throws.
        /// </summary>
        private void CallPropertyChanged(string PropertyName, long CursorID)
        {
            try
            {
                TriggerPropertyChanged(PropertyName);
            } // try
            finally
            {
                FSUtil.DecMouseOverride(CursorID);
            } // finally
        } // private void CallPropertyChanged(string PropertyName, long CursorID)

        /// <summary>
        /// Forgets the child-existence caches. Only an expanded folder reloads its children, and
        /// the list change is announced only if a cached value was actually dropped.
        /// </summary>
        internal override void ResetHasChild(bool ReloadChildList)
        {
            lock (ObjLock)
            {
                bool PublishPropChange = ((m_HasChildren.HasValue) || m_HasAnyChildren.HasValue);
                m_HasChildren = null;
                m_HasAnyChildren = null;
                if (ReloadChildList && m_Expanded)
                    LoadChildItems();
                if (PublishPropChange)
                    TriggerPropertyChanged("ChildItems", true);
            } // lock (ObjLock)
        } // internal override void ResetHasChild(bool ReloadChildList)

        /// <summary>
        /// Adds or removes one child entry to match the disk. This applies only to an expanded
        /// folder that is not being processed, and only to a child whose parent path equals this
        /// folder's path.
        /// </summary>
        public override void CheckChildExists(ItemListData CheckChildItem)
        {
            if (DataProcessorRegistered)
                return;
            if (!Expanded)
                return;
            if (object.ReferenceEquals(null, CheckChildItem))
                return;
            if (CheckChildItem.ParentItem.FullPathName != FullPathName)
                return;

            bool PropsChanged = false;

            if (Directory.Exists(CheckChildItem.FullPathName))
            {
                lock (ChildListLock)
                {
                    int ChildIndex = m_ChildList.IndexOf(CheckChildItem.FullPathName);

                    // A missing folder is created, made notifiable like its siblings, and sorted
                    // into place.
                    if (ChildIndex < 0)
                    {
                        int SortInsert = 0;
                        int LastCheckIndex = -1;
                        bool ItemsMoved = false;
                        DiskFolder AddFolder = new DiskFolder(CheckChildItem.ParentItem, new DirectoryInfo(CheckChildItem.FullPathName));
                        PropsChanged = true;
                        if (PropertyChangeNotifiable)
                            AddFolder.PropertyChangeNotifiable = true;
                        m_ChildList.Add(AddFolder);
                        m_ChildList.Sort(true, false, false, DateTime.UtcNow, false, false, EventsMonitor.GetGUIMonitor(-1), ref SortInsert, ref LastCheckIndex, ref ItemsMoved);
                    } // if (ChildIndex < 0)
                } // lock (m_ChildListLock)
            }
            else
            {
                lock (ChildListLock)
                {
                    int ChildIndex = m_ChildList.IndexOf(CheckChildItem.FullPathName);
                    if (ChildIndex >= 0)
                    {
                        PropsChanged = true;
                        m_ChildList.RemoveAt(ChildIndex);
                    }
                } // lock (m_ChildListLock)
            } // else if (Directory.Exists(CheckChildItem.FullPathName))

            if (PropsChanged)
                TriggerPropertyChanged("ChildItems");
        } // internal override void CheckChildExists(ItemListData ChildItem)

        /// <summary>
        /// Makes the limited display list match the top of the sorted full list, position by
        /// position. An item already shown is moved to its new slot; an item not shown replaces the
        /// one there. The name-to-index map is kept in step, and the walk stops if the UI refuses a
        /// move or set.
        /// </summary>
        private void UpdateDisplayChildList()
        {
            SortedObservableCollection<ItemListData> DisplayList = null;
            SortedObservableCollection<ItemListData> FullList = null;
            lock (ChildListLock)
            {
                DisplayList = m_ChildList;
                FullList = m_InternalChildList;
            } // lock (ChildListLock)

            if (object.ReferenceEquals(null, FullList))
                return;

            lock (ChildSortLock)
            {
                int ItemCount = Math.Min(FullList.Count, DisplayList.Count);
                for (int i = 0; i < ItemCount; i++)
                {
                    ItemListData Item = FullList[i];
                    if (DisplayList[i] != Item)
                    {
                        int OldIndex = -1;
                        if (m_SublistIndexMap.TryGetValue(Item.DisplayName, out OldIndex))
                        {
                            if (!DisplayList.UIMove(OldIndex, i, true))
                                break;
                            // Rebuilds the map for a move. Moving index 4 to 1 shifts entries 1 to
                            // 3 up to 2 to 4; moving 1 to 4 shifts entries 2 to 4 down to 1 to 3.
                            Dictionary<string, int> NewIndexMap = new Dictionary<string, int>();
                            foreach (string Key in m_SublistIndexMap.Keys)
                            {
                                int Index = m_SublistIndexMap[Key];
                                if (Index == OldIndex)
                                    Index = i;
                                else if (i < OldIndex)
                                {
                                    if ((Index >= i) && (Index < OldIndex))
                                        Index++;
                                }
                                else if ((Index > OldIndex) && (Index <= i))
                                    Index--;
                                NewIndexMap.Add(Key, Index);
                            } // foreach (string Key in m_SublistIndexMap.Keys)
                            m_SublistIndexMap = NewIndexMap;
                        }
                        else
                        {
                            // The displaced item leaves the map before the new one is mapped to
                            // this slot.
                            m_SublistIndexMap.Remove(DisplayList[i].DisplayName);
                            if (!DisplayList.UISet(i, Item, true))
                                break;
                            m_SublistIndexMap.Add(Item.DisplayName, i);
                        } // else if (m_SublistIndexMap.TryGetValue(Item.DisplayName, out OldIndex))
                    } // if (DisplayList[i] != Item)
                } // for (int i = 0; i < ItemCount; i++)
            } // lock (ChildSortLock)
        } // private void UpdateDisplayChildList()
        #endregion
        #region Expand/Collapse/Data Load

        private bool m_Expanded = false;
        /// <summary>
        /// Expanding starts an asynchronous child load. Collapsing a folder that has items resets
        /// its children with a starting cursor and clears the flag. Collapsing while a load is
        /// still running cancels that load.
        /// </summary>
        public override bool Expanded
        {
            get
            {
                bool bRtn;
                lock (ObjLock)
                    bRtn = m_Expanded;
                return bRtn;
            } // get
            set
            {
                lock (ObjLock)
                {
                    if (value)
                    {
                        if (!m_Expanded)
                            LoadChildItems();
                    }
                    else
                    {
                        if (m_Expanded)
                        {
                            if (InternalChildItems.Count > 0)
                            {
                                ResetChildItems(FSUtil.IncMouseOverride(Cursors.AppStarting));
                                m_Expanded = false;
                            } // if (InternalChildItems.Count > 0)
                            TriggerPropertyChanged("Image");
                        }
                        else
                        {
                            // Async still working to filter subfolders in, so need to kill it.
                            if (!object.ReferenceEquals(null, m_Expander))
                            {
                                if (m_Expander.WorkerSupportsCancellation)
                                    m_Expander.CancelAsync();

                                // Unhooking before dropping the reference means a cancelled
                                // loader's completion never reaches this folder.
                                m_Expander.ExpandCompleted -= Expander_ExpandCompleted;
                                m_Expander = null;
                            } // if (!object.ReferenceEquals(null, m_Expander))
                        } // else if (m_Expanded)
                    } // if (value)
                } // lock (ObjLock)
            } // set
        } // public override bool Expanded

        /// <summary>
        /// Only one loader runs at a time; a second expand while loading does nothing.
        /// </summary>
        private void LoadChildItems()
        {
            if (object.ReferenceEquals(null, m_Expander))
            {
                m_Expander = new FolderExpander(this, m_DirInfo, FolderDataUpdater);
                m_Expander.ExpandCompleted += Expander_ExpandCompleted;
                m_Expander.Start();
            } // if (object.ReferenceEquals(null, m_Expander))
        } // private void LoadChildItems()

        /// <summary>
        /// Acts only for the current loader, so results from a replaced or cancelled one are
        /// ignored. An error installs an empty list. A normal finish installs the result and marks
        /// the folder expanded. The loader is disposed after the handler's work is done.
        /// </summary>
        private void Expander_ExpandCompleted(object sender, RunWorkerCompletedEventArgs ResultArgs)
        {
            FolderExpander expanderToDispose = null;

            try
            {
                if (object.ReferenceEquals(sender, m_Expander))
                {
                    m_Expander.ExpandCompleted -= Expander_ExpandCompleted;
                    // Dispose after the event handling is done.
                    expanderToDispose = m_Expander;
                    m_Expander = null;

                    if (!object.ReferenceEquals(null, ResultArgs.Error))
                    {
                        ProcessVolumeSizes Updater = FolderDataUpdater;
                        lock (ChildSortDataLock)
                        {
                            m_LastChildSortTime = DateTime.UtcNow;
                            m_MaxSortInsertIndex = -1;
                            m_SortItemsMoved = false;
                            lock (ChildListLock)
                                InternalChildItems = new SortedObservableCollection<ItemListData>();
                        } // lock (ChildSortDataLock)
                        // With a processor, the new empty list still gets a refresh so processing
                        // state and display are recomputed.
                        if (!object.ReferenceEquals(null, Updater))
                            UpdateDataProcessorStatus(true, false, true, ItemListData.ProcessingPriority.Normal);
                        TriggerPropertyChanged("ChildItems");
                    }
                    else
                    {
                        if (!ResultArgs.Cancelled)
                        {
                            SortedObservableCollection<ItemListData> ExpandResult = ResultArgs.Result as SortedObservableCollection<ItemListData>;
                            if (!object.ReferenceEquals(null, ExpandResult))
                            {
                                // If there are no items, that is okay.
                                ProcessVolumeSizes Updater = FolderDataUpdater;
                                lock (ChildSortDataLock)
                                {
                                    m_LastChildSortTime = DateTime.UtcNow;
                                    // An insert index of 0 is recorded for a newly loaded list,
                                    // where other resets use -1.
                                    m_MaxSortInsertIndex = 0;
                                    m_SortItemsMoved = false;
                                    lock (ChildListLock)
                                        InternalChildItems = ExpandResult;
                                } // lock (ChildSortDataLock)
                                if (!object.ReferenceEquals(null, Updater))
                                {
                                    // A loaded list is refreshed at LowNormal priority, where the
                                    // error path uses Normal.
                                    UpdateDataProcessorStatus(true, false, true, ItemListData.ProcessingPriority.LowNormal);
                                    OnAllDisplayPropsChanged(true);
                                }
                                else
                                    TriggerPropertyChanged("ChildItems");
                            }
                            m_Expanded = true;
                        }
                    } // if (!object.ReferenceEquals(null, ResultArgs.Error)) {} else
                    TriggerPropertyChanged("Image");

                    FireExpandedComplete(this, ResultArgs);
                } // if (object.ReferenceEquals(sender, m_Expander))
            } // try
            finally
            {
                if (!object.ReferenceEquals(null, expanderToDispose))
                    expanderToDispose.Dispose();
            } // finally
        } // private void Expander_ExpandCompleted(object sender, RunWorkerCompletedEventArgs e)

        private SortedObservableCollection<ItemListData> m_ChildList = new SortedObservableCollection<ItemListData>();
        /// <summary>
        /// Returns the full list when the display is limited, otherwise the visible list, so size
        /// logic always sees every child.
        /// </summary>
        public override ObservableCollection<ItemListData> InternalChildItems
        {
            get
            {
                ObservableCollection<ItemListData> Rtn;
                lock (ChildListLock)
                    Rtn = (object.ReferenceEquals(null, m_InternalChildList)) ? m_ChildList : m_InternalChildList;
                return Rtn;
            } // get
            protected set
            {
                lock (ChildListLock)
                {
                    // Null ends the limited display: the full list becomes visible and the split
                    // state is dropped.
                    if (object.ReferenceEquals(null, value))
                    {
                        if (!object.ReferenceEquals(null, m_InternalChildList))
                        {
                            ChildItems = m_InternalChildList;
                            m_InternalChildList = null;
                            m_SublistIndexMap = null;
                        } // if (!object.ReferenceEquals(null, m_InternalChildList))
                        return;
                    } // if (object.ReferenceEquals(null, value))

                    ProcessVolumeSizes Processor = FolderDataUpdater;
                    SortedObservableCollection<ItemListData> ChildListValue = value as SortedObservableCollection<ItemListData>;
                    // Children of a notifying folder are made notifying too, so their display
                    // updates reach the UI.
                    if (PropertyChangeNotifiable)
                    {
                        foreach (ItemListData ChildItem in ChildListValue)
                        {
                            DiskFolder ChildFolder = ChildItem as DiskFolder;
                            if (!object.ReferenceEquals(null, ChildFolder))
                                ChildFolder.PropertyChangeNotifiable = true;
                        } // foreach (ItemListData ChildItem in ChildListValue)
                    } // if (PropertyChangeNotifiable)
                    
                    // Processing reverts to MaxDisplaySubfolders logic for final display sort
                    if ((!object.ReferenceEquals(null, ChildListValue))
                     && (!object.ReferenceEquals(null, Processor))
                     && DataProcessorRegistered
                     && Processor.LimitSubfolderDisplay
                     && (ChildListValue.Count > Processor.MaxDisplaySubfolders))
                    {
                        // Sort child list once: that will move large
                        // items to top within Processor.MaxDisplaySubfolders
                        // before final sort based on sizes sorts all
                        // diplayed items to the top.
                        int SortInsert = 0;
                        int LastSortCheck = -1;
                        bool ItemsMoved = false;
                        m_InternalChildList = ChildListValue;
                        m_InternalChildList.Sort(true, false, false, DateTime.UtcNow, true, false, EventsMonitor.GetGUIMonitor(-1), ref SortInsert, ref LastSortCheck, ref ItemsMoved);
                        lock (ChildSortDataLock)
                        {
                            m_MaxSortInsertIndex = -1;
                            m_SortItemsMoved = false;
                            m_LastSortCheckIndex = -1;
                            m_ChildListDirty = false;
                            m_ChildListFullSorted = Environment.TickCount;
                        } // lock (ChildSortDataLock)

                        if (object.ReferenceEquals(null, m_SublistIndexMap))
                        {
                            SortedObservableCollection<ItemListData> DisplayOnlyChildList = new SortedObservableCollection<ItemListData>();
                            m_SublistIndexMap = new Dictionary<string, int>();
                            for (int i = 0; i < Processor.MaxDisplaySubfolders; i++)
                            {
                                ItemListData Item = m_InternalChildList[i];
                                DisplayOnlyChildList.Add(Item);
                                m_SublistIndexMap.Add(Item.DisplayName, i);
                            } // for (int i = 0; i < Processor.MaxDisplaySubfolders; i++)
                            ChildItems = DisplayOnlyChildList;
                        } // if (object.ReferenceEquals(null, m_SublistIndexMap))
                        UpdateDisplayChildList();
                    }
                    else
                    {
                        // Without a limit the new list is shown directly and any split state is
                        // dropped.
                        m_InternalChildList = null;
                        m_SublistIndexMap = null;
                        ChildItems = value;
                    } // else if ((!object.ReferenceEquals(null, Processor)) && Processor.LimitSubfolderDisplay
                } // lock (ChildListLock)
            } // set
        } // public override ObservableCollection<ItemListData> InternalChildItems

        /// <summary>
        /// Clean means the last sort left nothing to redo.
        /// </summary>
        public override bool ChildListSorted
        {
            get
            {
                lock (ChildSortDataLock)
                    return (m_ChildListDirty) ? false : true;
            } // get
        } // public override bool ChildListSorted

        /// <summary>
        /// Reading an empty list of a folder that has children adds a placeholder entry first, so
        /// the tree shows an expander arrow before loading.
        /// </summary>
        public override ObservableCollection<ItemListData> ChildItems
        {
            get
            {
                bool ReloadChildList = false;
                bool HasChild = HasChildren;
                lock (ChildListLock)
                {
                    if (object.ReferenceEquals(null, m_ChildList) || (m_ChildList.Count == 0))
                    {
                        if (HasChild)
                            ReloadChildList = true;
                    } // if (object.ReferenceEquals(null, m_ChildList) || (m_ChildList.Count == 0))
                } // lock (ChildListLock)

                if (ReloadChildList)
                    CheckChildList(0);

                ObservableCollection<ItemListData> Rtn;
                lock (ChildListLock)
                    Rtn = m_ChildList;
                return Rtn;
            } // get
            protected set
            {
                lock (ChildListLock)
                {
                    if (!object.ReferenceEquals(null, value))
                    {
                        // Only sorted collections are accepted; anything else is ignored and the
                        // current list stays.
                        SortedObservableCollection<ItemListData> newChildList = value as SortedObservableCollection<ItemListData>;
                        if (object.ReferenceEquals(null, newChildList))
                            return;
                        m_ChildList = newChildList;
                        lock (ChildSortDataLock)
                        {
                            m_MaxSortInsertIndex = -1;
                            m_SortItemsMoved = false;
                            m_LastSortCheckIndex = -1;
                            // A list with fewer than 2 items counts as fully sorted from the
                            // start.
                            m_ChildListFullSorted = (newChildList.Count < 2) ? Environment.TickCount : 0;
                        } // lock (ChildSortDataLock)
                        TriggerPropertyChanged("ChildItems", true);
                    } // if (!object.ReferenceEquals(null, value))
                } // lock (ChildListLock)
            } // set
        } // public override ObservableCollection<ItemListData> ChildItems

        /// <summary>
        /// Adds a loading placeholder when the folder has subfolders and no children are listed
        /// yet. Existence is re-read from disk first, and the list is checked again under the locks
        /// so a list set meanwhile by another thread wins.
        /// </summary>
        private void CheckChildList(long CursorID)
        {
            try
            {
                // Doing an initial check of state to determine if outside GUI has set children
                lock (ObjLock)
                {
                    lock (ChildListLock)
                    {
                        if (InternalChildItems.Count > 0)
                            return;
                    } // lock (ChildListLock)

                    m_HasChildren = null;
                    m_HasAnyChildren = null;
                } // lock (ObjLock)

                SortedObservableCollection<ItemListData> UpdateChildList = new SortedObservableCollection<ItemListData>();
                if (HasChildren)
                    UpdateChildList.Add(new LoadingChildDummyDataItem(this));
                else
                    return; // no point in checking further: no children

                lock (ChildSortDataLock)
                {
                    // making sure while locking, things haven't been set externally at same time.
                    lock (ChildListLock)
                    {
                        if (InternalChildItems.Count > 0)
                            return;
                        InternalChildItems = UpdateChildList;
                    } // lock (ChildListLock)
                    m_LastChildSortTime = DateTime.UtcNow;
                    m_MaxSortInsertIndex = 0;
                    m_SortItemsMoved = false;
                } // lock (ChildSortDataLock)
                // Do property update outside locks just to be safe.
                CallPropertyChanged("ChildItems", CursorID);
                // The cursor was released by CallPropertyChanged, so it is zeroed to keep the
                // finally block from releasing it again.
                CursorID = 0;
            } // try
            finally
            {
                FSUtil.DecMouseOverride(CursorID);
            } // finally
        } // private void CheckChildList(long CursorID)

        /// <summary>
        /// Replaces the children with an empty list and then checks for a placeholder, either here
        /// when a cursor id is given or on the worker when it is 0. The old children are
        /// unregistered and disposed later at DataBind priority.
        /// </summary>
        private void ResetChildItems(long CursorID)
        {
            Dispatcher CurDispatch = Dispatcher.CurrentDispatcher;
            try
            {
                ProcessVolumeSizes CurProcessor = FolderDataUpdater;
                // Get the original child list for update release 
                List<ItemListData> UpdateChildList = new List<ItemListData>();

                lock (ObjLock)
                {
                    lock (ChildListLock)
                    {
                        UpdateChildList = new List<ItemListData>(InternalChildItems);
                        // Setting null first makes the full list visible, so the next assignment
                        // replaces the whole child set and not just the limited display.
                        InternalChildItems = null;
                        ChildItems = new SortedObservableCollection<ItemListData>();
                    } // lock (ChildListLock)
                    if (CursorID > 0)
                        CheckChildList(CursorID);
                } // lock (ObjLock)

                // Without a cursor, the child check is queued to the background thread.
                if (CursorID == 0)
                {
                    QueueCheckChildFolder(this);
                } // if (CursorID == 0)

                if (UpdateChildList.Count > 0)
                {
                    CurDispatch.BeginInvoke(DispatcherPriority.DataBind, (ThreadStart)delegate()
                    {
                        ClearChildList(CurProcessor, UpdateChildList);
                    });
                } // if (UpdateChildList.Count > 0)
            }
            finally
            {
                // With a cursor, the list-change notice is posted at ContextIdle priority and the
                // cursor is released once that notice runs.
                if (CursorID > 0)
                    CurDispatch.BeginInvoke(DispatcherPriority.ContextIdle, (ThreadStart)delegate()
                    {
                        CallPropertyChanged("ChildItems", CursorID);
                    });
            } // finally
        } // private void ResetChildItems(long CursorID)

        /// <summary>
        /// Runs on the dispatcher after a reset: unregisters the old children from the processor,
        /// cancels their pending checks, then disposes them.
        /// </summary>
        private static void ClearChildList(ProcessVolumeSizes SizeProcessor, List<ItemListData> ChildList)
        {
            if (!object.ReferenceEquals(null, SizeProcessor))
                SizeProcessor.UnRegisterDataItems(ChildList);
            foreach (ItemListData ChildItem in ChildList)
            {
                RemoveCheckChildFolder(ChildItem as DiskFolder);
                ChildItem.Dispose();
            } // foreach (ItemListData ChildItem in ChildList)
        } // private void ClearChildList(List<ItemListData> ChildList)
        #endregion
        #region Custom Processing Integration

        /// <summary>
        /// Volatile so lock-free reads see the latest registration state.
        /// </summary>
        private volatile bool m_ProcessorRegistered = false;

        /// <summary>
        /// TickCount of the last size update from the processor, filled by ItemIsProcessing; 0
        /// means none, and int.MaxValue always reads as recent.
        /// </summary>
        private int m_ProcessingUpdated = 0;
        /// <summary>
        /// Set to the current tick when the folder is found not processing, and to 0 when
        /// processing is queried or restarted.
        /// </summary>
        private int m_ProcessingCompleted = 0;

        /// <summary>
        /// Cached size result; null means the next read fetches a new one from the processor.
        /// </summary>
        private volatile VolumeSizeProcessingResult m_LastProcessingResult = null;
        /// <summary>
        /// Maps each displayed child's DisplayName to its index in the limited display list; null
        /// when the display is not limited.
        /// </summary>
        private Dictionary<string, int> m_SublistIndexMap = null;
        private int m_ChildListFullSorted = 0;
        private bool m_SortItemsMoved = false;

        /// <summary>
        /// A registered folder is dimmed while it or its parent is processing or pending, while its
        /// list is unsorted, and while the processor has updates, sorts or activity outstanding or
        /// has not done its final root update. Otherwise the answer comes from the parent, and the
        /// root counts as enabled.
        /// </summary>
        public override bool IsDisplayEnabled
        {
            get
            {
                if (DataProcessorRegistered)
                {
                    if (IsDataProcessingOrPending)
                        return false;
                    // Parent might not be DataProcessor registered but IsParentProcessing can
                    // change to true without any event notifying a change to this child
                    // causing it Text and Brush to change.
                    if (IsParentProcessing)
                        return false;
                    // Want this folder to wait until sorting is completed before showing normal display.
                    lock (ChildSortDataLock)
                    {
                        if (DataProcessorRegistered && m_ChildListDirty)
                            return false; // declare unclear even though actual sort may have completed at same time
                    } // lock (ChildSortDataLock)
                    ProcessVolumeSizes Updater = FolderDataUpdater;
                    if (!object.ReferenceEquals(null, Updater))
                    {
                        if (Updater.DataUpdatesPending
                         || Updater.SortsPending
                         || Updater.IsActiveState
                         || (!Updater.FinalRootUpdateCalled))
                            return false;
                    } // if (!object.ReferenceEquals(null, Updater))
                } // if (DataProcessorRegistered)

                ItemListData Parent = ParentItem;
                if (!object.ReferenceEquals(null, Parent))
                    return Parent.IsDisplayEnabled;
                return true;
            } // get
        } // public override bool IsDisplayEnabled

        /// <summary>
        /// Dimmed folders are drawn at 60 percent opacity.
        /// </summary>
        public override double DisplayOpacity
        {
            get { return (IsDisplayEnabled) ? 1.0 : 0.6; }
        } // public override double DisplayOpacity

        public override string DisplayName
        {
            get { return m_DirInfo.Name; }
        } // public override string DisplayName

        /// <summary>
        /// Registered folders with no result show "[0...]" and unregistered ones show nothing. A
        /// result shows its size and percent, then the alternate size after a slash when one
        /// exists, and a trailing ellipsis while processing.
        /// </summary>
        public override string TitleText
        {
            get
            {
                VolumeSizeProcessingResult Results = ProcessingResult;
                if (object.ReferenceEquals(null, Results))
                    return (DataProcessorRegistered) ? "[0...]" : string.Empty;
                else if (Results.AltUsageSize != null)
                {
                    return string.Format("[{0}{1}/{2}{3}]",
                                         FSUtil.GetLargeByteString(Results.UsageSize, AppOptions.GetDisplaySizesFormatString("{0}")),
                                         GetPercentValueString(Results.PercentUsage),
                                         FSUtil.GetLargeByteString(Results.AltUsageSize.Value, AppOptions.GetDisplaySizesFormatString("{0}")),
                                         (IsDataProcessing) ? "..." : string.Empty);
                } // if (Results.AltUsageSize != null)
                
                return string.Format("[{0}{1}{2}]",
                                     FSUtil.GetLargeByteString(Results.UsageSize, AppOptions.GetDisplaySizesFormatString("{0}")),
                                     GetPercentValueString(Results.PercentUsage),
                                     (IsDataProcessing) ? "..." : string.Empty);
            } // get
        } // public override string TitleText

        /// <summary>
        /// The processing root gets a blue background; the processor is asked on every read and its
        /// answer is not cached.
        /// </summary>
        public override SolidColorBrush ItemBackgroundBrush
        {
            get
            {
                if (DataProcessorRegistered 
                    && (!object.ReferenceEquals(null, FolderDataUpdater)) 
                    && FolderDataUpdater.ItemIsProcessingRoot(this)) 
                    return Brushes.Blue; 
                return base.ItemBackgroundBrush;
            } // get
        } // public override SolidColorBrush ItemBackgroundBrush

        /// <summary>
        /// The name, note and title brushes all use the size color when there is one and fall back
        /// to the base brushes otherwise.
        /// </summary>
        public override SolidColorBrush DisplayNameBrush
        {
            get
            {
                SolidColorBrush ProcessingBrush = DataProcessingStatusBrush;
                if (object.ReferenceEquals(null, ProcessingBrush))
                    return base.DisplayNameBrush;
                return ProcessingBrush;
            } // get
        } // public override SolidColorBrush DisplayNameBrush

        public override SolidColorBrush DisplayNoteBrush
        {
            get
            {
                SolidColorBrush ProcessingBrush = DataProcessingStatusBrush;
                if (object.ReferenceEquals(null, ProcessingBrush))
                    return base.DisplayNoteBrush;
                return ProcessingBrush;
            } // get
        } // public override SolidColorBrush DisplayNoteBrush

        public override SolidColorBrush DisplayTitleBrush
        {
            get
            {
                SolidColorBrush ProcessingBrush = DataProcessingStatusBrush;
                if (object.ReferenceEquals(null, ProcessingBrush))
                    return base.DisplayTitleBrush;
                return ProcessingBrush;
            } // get
        } // public override SolidColorBrush DisplayTitleBrush

        /// <summary>
        /// Mount points and junctions never show children, nor do folders with no child entries.
        /// </summary>
        public override bool DisplayChildItems
        {
            get
            {
                if (!HasAnyChildObj)
                    return false;
                if (!string.IsNullOrEmpty(m_MountPointName))
                    return false;
                if (!string.IsNullOrEmpty(m_JuntionName))
                    return false;
                return true;
            } // get
        } // public override bool DisplayChildItems

        public override string FullPathName
        {
            get { return m_DirInfo.FullName; }
        } // public string FullPathName

        /// <summary>
        /// Follows a mount point first, then a junction, returning the first target that exists.
        /// Errors are swallowed and null means neither resolves.
        /// </summary>
        public DirectoryInfo RepraseToDir
        {
            get
            {
                DirectoryInfo RtnDir;
                if (!string.IsNullOrEmpty(m_MountPointName))
                {
                    try
                    {
                        RtnDir = new DirectoryInfo(FSUtil.UnFormatVolumeDisplay(m_MountPointName));
                        if (RtnDir.Exists)
                            return RtnDir;
                    } // try
                    catch
                    {
                    } // catch
                } // if (!string.IsNullOrEmpty(m_MountPointName))

                if (!string.IsNullOrEmpty(m_JuntionName))
                {
                    try
                    {
                        DirectoryInfo JuntionDir = new DirectoryInfo(m_JuntionName);
                        if (JuntionDir.Exists)
                            return JuntionDir;
                    } // try
                    catch
                    {
                    } // catch
                } // if (!string.IsNullOrEmpty(m_JuntionName))

                return null;
            } // get
        } // public DirInfo RepraseToDir

        private string m_MountPointName = null;
        private string m_JuntionName = null;

        #endregion
        #region Display Set Properties

        public DirectoryInfo DirInfo
        {
            get { return m_DirInfo; }
        } // public DirectoryInfo DirInfo        
        
        public bool IsCompressed
        {
            get { return (0 != (DirInfo.Attributes & FileAttributes.Compressed)); }
        } // public bool IsCompressed

        public bool IsEncrypted
        {
            get { return (0 != (DirInfo.Attributes & FileAttributes.Encrypted)); }
        } // public bool IsEncrypted

        private bool m_ChildListDirty = false; // set to init-clean so that adding 2nd item will cause a sort.
        private int m_LastSortCheckIndex = -1;
        private int m_MaxSortInsertIndex = -1;
        private DateTime m_LastChildSortTime = DateTime.UtcNow;

        private FolderExpander m_Expander = null;
        private DirectoryInfo m_DirInfo;
        #endregion
        #region Calculated Properties

        private SortedObservableCollection<ItemListData> m_InternalChildList = null;

        /// <summary>
        /// Folders cannot be expanded only while dimmed, registered and with the processor limiting
        /// the subfolder display.
        /// </summary>
        public override bool IsExpandable
        {
            get
            {
                if ((!IsDisplayEnabled)
                 && DataProcessorRegistered)
                {
                    ProcessVolumeSizes Processor = FolderDataUpdater;
                    if ((!object.ReferenceEquals(null, Processor)) && Processor.LimitSubfolderDisplay)
                        return false; // Please try again later...
                } // if ((!IsDisplayEnabled) && ...
                return true;
            } // get
        } // public override bool IsExpandable

        public override Visibility ImageVisibility
        {
            get { return Visibility.Visible; }
        } // public override Visibility ImageVisibility

        /// <summary>
        /// Mount and junction icons are used only when the folder has no children of its own.
        /// Registered folders show processing icons, marked when updated in the last 10 seconds, or
        /// a done icon. Otherwise the icon depends on expanded state and on compression, which is
        /// checked before encryption.
        /// </summary>
        public override BitmapImage Image
        {
            get
            {
                if (!HasChildren)
                {
                    if (!string.IsNullOrEmpty(m_MountPointName))
                        return FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.MountFolder);
                    if (!string.IsNullOrEmpty(m_JuntionName))
                        return FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.JunctionFolder);
                } // if (!HasChildren)

                if (DataProcessorRegistered)
                {
                    ProcessVolumeSizes Updater = FolderDataUpdater;
                    if (!object.ReferenceEquals(null, Updater))
                    {
                        if (IsDataProcessing)
                            return (RecentUpdate) ? FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.UpdatedFillSizeFolder) : FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.FillSizeFolder);
                        return FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.DoneFillSizeFolder);
                    }
                } // if (DataProcessorRegistered)
                
                return FSUtil.GetItemTypeImageInstance((Expanded) ? ((IsCompressed) ? ItemImageInstanceType.ZandOFolder : (IsEncrypted) ? ItemImageInstanceType.OandEFolder : ItemImageInstanceType.OpenFolder) :
                                                                    ((IsCompressed) ? ItemImageInstanceType.ZandEFolder : (IsEncrypted) ? ItemImageInstanceType.EandEFolder : ItemImageInstanceType.ClosedFolder));
            } // get
        } // public override BitmapImage Image

        /// <summary>
        /// The tooltip is the full path, followed by the size title when there is one.
        /// </summary>
        public override string TipText
        {
            get
            {
                string TitleString = TitleText;
                return (string.IsNullOrEmpty(TitleString)) ? FullPathName : string.Format("{0} {1}", FullPathName, TitleString);
            } // get
        } // public override string TipText

        public override string NoteText
        {
            get
            {
                // A mount point takes precedence over a junction; neither gives an empty note.
                return ((string.IsNullOrEmpty(m_MountPointName)) ? ((string.IsNullOrEmpty(m_JuntionName)) ? string.Empty : string.Format("({0} junction)", m_JuntionName)) : string.Format("({0} mount point)", m_MountPointName));
            } // get
        } // public override string NoteText

        public override double ImageSize
        {
            get { return 16.0; }
        } // public override double ImageSize

        /// <summary>
        /// Each time is read in its own try, so one unreadable time shows its error message in
        /// error style without losing the other rows.
        /// </summary>
        public override List<ItemDataDetailItem> DataDetailList
        {
            get
            {
                List<ItemDataDetailItem> rtnList = new List<ItemDataDetailItem>();
                rtnList.Add(new ItemDataDetailItem("Attributes", FSUtil.GetFSAttrs(m_DirInfo, false)));
                try { rtnList.Add(new ItemDataDetailItem("Last Access", m_DirInfo.LastAccessTime, new ItemDetailStrFormatLabelUIGenerator("{0:F}"))); }
                catch (Exception ex) { rtnList.Add(new ItemDataDetailItem("Last Access", ex.Message, (Style)App.Current.FindResource("ItemDetailErrorLabelStyle"))); }
                try { rtnList.Add(new ItemDataDetailItem("Last Write", m_DirInfo.LastWriteTime, new ItemDetailStrFormatLabelUIGenerator("{0:F}"))); }
                catch (Exception ex) { rtnList.Add(new ItemDataDetailItem("Last Write", ex.Message, (Style)App.Current.FindResource("ItemDetailErrorLabelStyle"))); }
                try { rtnList.Add(new ItemDataDetailItem("Created", m_DirInfo.CreationTime, new ItemDetailStrFormatLabelUIGenerator("{0:F}"))); }
                catch (Exception ex) { rtnList.Add(new ItemDataDetailItem("Created", ex.Message, (Style)App.Current.FindResource("ItemDetailErrorLabelStyle"))); }
                return rtnList;
            } // get
        } // public override List<ItemDataDetailItem> DataDetailList
        #endregion
        #endregion

        #region Available Only For Custom Updates

        /// <summary>
        /// Arguments of a deferred refresh, saved so the worker can replay the call with the same
        /// flags, depth, priority and tracker.
        /// </summary>
        private class UpdateDataProcessingOptions
        {
            public bool UpdateAllChildItems { get; private set; }
            public bool RegisterChildrenAsWaitItems { get; private set; }
            public int CallDepth { get; private set; }
            public ItemListData.ProcessingPriority CallPriority { get; private set; }
            public ItemListData.ItemListUpdaterGUIUpdateTracker GUIUpdateTracker { get; private set; }

            public UpdateDataProcessingOptions(bool UpdateAllChildren, bool RegisterWaitChildren, ItemListData.ItemListUpdaterGUIUpdateTracker Tracker, int ChildCallDepth, ItemListData.ProcessingPriority UpdateCallPriority)
            {
                UpdateAllChildItems = UpdateAllChildren;
                RegisterChildrenAsWaitItems = RegisterWaitChildren;
                CallDepth = ChildCallDepth;
                GUIUpdateTracker = Tracker;
                CallPriority = UpdateCallPriority;
            } // public UpdateDataProcessingOptions(...
        } // private class UpdateDataProcessingOptions

        /// <summary>
        /// Deferred refresh of a list of items, replayed through DoUpdateListDataProcessorStatus.
        /// </summary>
        private class UpdateDataProcessingListOptions : UpdateDataProcessingOptions
        {
            public List<ItemListData> UpdateList { get; private set; }

            public UpdateDataProcessingListOptions(List<ItemListData> ItemUpdateList, bool UpdateAllChildren, bool RegisterWaitChildren, ItemListData.ItemListUpdaterGUIUpdateTracker Tracker, int ChildCallDepth, ItemListData.ProcessingPriority UpdateCallPriority)
                : base(UpdateAllChildren, RegisterWaitChildren, Tracker, ChildCallDepth, UpdateCallPriority)
            {
                UpdateList = ItemUpdateList;
            } // public UpdateDataProcessingListOptions(...
        } // private class UpdateDataProcessingListOptions : UpdateDataProcessingOptions

        /// <summary>
        /// Deferred refresh of one folder, replayed through DoUpdateDataProcessorStatus.
        /// </summary>
        private class UpdateDataProcessingItemOptions : UpdateDataProcessingOptions
        {
            public ItemListData UpdateItem { get; private set; }

            public UpdateDataProcessingItemOptions(ItemListData ItemUpdate, bool UpdateAllChildren, bool RegisterWaitChildren, ItemListData.ItemListUpdaterGUIUpdateTracker Tracker, int ChildCallDepth, ItemListData.ProcessingPriority UpdateCallPriority)
                : base(UpdateAllChildren, RegisterWaitChildren, Tracker, ChildCallDepth, UpdateCallPriority)
            {
                UpdateItem = ItemUpdate;
            } // public UpdateDataProcessingItemOptions(...
        } // private class UpdateDataProcessingItemOptions : UpdateDataProcessingOptions
        #endregion
    } // class DiskFolder : FolderChild
} // namespace com.belrenex.diskspectra
