/*
 * Represents one directory as a node of the folder tree. It keeps a displayed child list, a child
 * list loaded by a background expander, and cached size results read from a shared
 * ProcessVolumeSizes processor. Expanding starts a FolderExpander whose completion installs the
 * children. Registering with the processor can split a large child list into a full sorted list
 * and a capped display list, kept aligned through a name-to-index map. Status updates travel down
 * the tree either inline or through static queues drained by one background thread, which also
 * checks unexpanded folders for subfolders. Each item's pending-update count is mirrored on the
 * processor, and the icon, colours, opacity and title text are derived from the cached processing
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Windows.Input;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// The debugger shows the folder name, followed by the size title text when there is one.
    /// Shared state is guarded by ObjLock, ChildListLock, ChildSortDataLock and ChildSortLock from
    /// the base class, and these are often nested inside each other. Properties that can reach the
    /// file system or the processor are usually read before a lock is taken.
    /// </summary>
    [DebuggerDisplay("{DebuggerDisplayString,nq}")]
    internal class DiskFolder : FolderChild
    {
        /// <summary>
        /// Receives the previous processor when FolderDataUpdater is replaced, so the caller
        /// decides how to shut it down. When no callback is set, the setter disposes the old
        /// processor itself.
        /// </summary>
        public delegate void DataProcessorCleanup(ProcessVolumeSizes Processor);

        /// <summary>
        /// Holds the arguments of one deferred status update so the background thread can replay
        /// the call later with the same flags, tracker, call depth and priority. All properties are
        /// set once in the constructor.
        /// </summary>
        private class UpdateDataProcessingOptions
        {
            public Boolean UpdateAllChildItems
            {
                get;
                private set;
            }

            public Boolean RegisterChildrenAsWaitItems
            {
                get;
                private set;
            }

            public Int32 CallDepth
            {
                get;
                private set;
            }

            public ProcessingPriority CallPriority
            {
                get;
                private set;
            }

            public ItemListUpdaterGUIUpdateTracker GUIUpdateTracker
            {
                get;
                private set;
            }

            public UpdateDataProcessingOptions(Boolean UpdateAllChildren, Boolean RegisterWaitChildren, ItemListUpdaterGUIUpdateTracker Tracker, Int32 ChildCallDepth, ProcessingPriority UpdateCallPriority)
            {
                UpdateAllChildItems = UpdateAllChildren;
                RegisterChildrenAsWaitItems = RegisterWaitChildren;
                CallDepth = ChildCallDepth;
                GUIUpdateTracker = Tracker;
                CallPriority = UpdateCallPriority;
            }
        }

        /// <summary>
        /// Deferred update for a whole list of items; the worker replays it through
        /// DoUpdateListDataProcessorStatus with ImmediateCall false.
        /// </summary>
        private class UpdateDataProcessingListOptions : UpdateDataProcessingOptions
        {
            public List<ItemListData> UpdateList
            {
                get;
                private set;
            }

            public UpdateDataProcessingListOptions(List<ItemListData> ItemUpdateList, Boolean UpdateAllChildren, Boolean RegisterWaitChildren, ItemListUpdaterGUIUpdateTracker Tracker, Int32 ChildCallDepth, ProcessingPriority UpdateCallPriority)
                : base(UpdateAllChildren, RegisterWaitChildren, Tracker, ChildCallDepth, UpdateCallPriority)
            {
                UpdateList = ItemUpdateList;
            }
        }

        /// <summary>
        /// Deferred update for one item; the worker casts UpdateItem to DiskFolder and calls
        /// DoUpdateDataProcessorStatus on it without an EventsMonitor.
        /// </summary>
        private class UpdateDataProcessingItemOptions : UpdateDataProcessingOptions
        {
            public ItemListData UpdateItem
            {
                get;
                private set;
            }

            public UpdateDataProcessingItemOptions(ItemListData ItemUpdate, Boolean UpdateAllChildren, Boolean RegisterWaitChildren, ItemListUpdaterGUIUpdateTracker Tracker, Int32 ChildCallDepth, ProcessingPriority UpdateCallPriority)
                : base(UpdateAllChildren, RegisterWaitChildren, Tracker, ChildCallDepth, UpdateCallPriority)
            {
                UpdateItem = ItemUpdate;
            }
        }

        /// <summary>
        /// Cached answers from FileSLink about subfolders and about any child objects. Null means
        /// not queried yet; ResetHasChild, CheckChildList and ResetData clear them so the next read
        /// queries the file system again.
        /// </summary>
        private Boolean? m_HasChildren = null;
        private Boolean? m_HasAnyChildren = null;
        /// <summary>
        /// Set to true only when an expansion completes without error or cancellation. It is
        /// cleared when the folder collapses with children loaded.
        /// </summary>
        private Boolean m_Expanded = false;
        /// <summary>
        /// Read and written through DataProcessorRegistered under ObjLock; the setter body resets
        /// most processing caches on each change.
        /// </summary>
        private volatile Boolean m_ProcessorRegistered = false;
        /// <summary>
        /// Cached processing answers; null means ask the processor again.
        /// m_LastDataStillProcessingValue keeps the previous IsDataProcessing result so a change
        /// from processing to finished can trigger a resort of the children.
        /// </summary>
        private Boolean? m_DataStillProcessing = null;
        private Boolean? m_ParentStillProcessing = null;
        private Boolean? m_IsDataProcessingRoot = null;
        private Boolean? m_LastDataStillProcessingValue = null;
        private DirectoryInfo m_DirInfo = null;
        /// <summary>
        /// Static work queues shared by every folder and guarded by ItemListData.ClassLock: list
        /// updates, single-item updates, and folders waiting for a child check. Each queue is
        /// created on first use and released by the worker after an idle timeout.
        /// </summary>
        private static Queue<UpdateDataProcessingListOptions> s_PendingUpdateQueue = null;
        private static Queue<UpdateDataProcessingItemOptions> s_PendingUpdateItemQueue = null;
        private static Queue<DiskFolder> s_PendingCheckChildQueue = null;
        /// <summary>
        /// Mirrors the child-check queue by full path. A folder is queued at most once per path,
        /// and it can be withdrawn by removing its name without searching the queue.
        /// </summary>
        private static HashSet<String> s_PendingCheckChildNames = null;
        /// <summary>
        /// The single worker thread and the event that wakes it. Both are null while no worker
        /// runs, and the worker's finally block resets them.
        /// </summary>
        private static Thread s_ProcessingThread = null;
        private static AutoResetEvent s_PendingUpdateQueueEvent = null;
        private static DataProcessorCleanup s_UpdaterCleanupCallback = null;
        private FolderExpander m_Expander = null;
        /// <summary>
        /// The list bound to the tree view. While the display is capped it holds only the first
        /// MaxDisplaySubfolders entries, and m_InternalChildList holds every child.
        /// </summary>
        private SortedObservableCollection<ItemListData> m_ChildList = new SortedObservableCollection<ItemListData>();
        private SolidColorBrush m_DataProcessingBrush = null;
        /// <summary>
        /// Mount point display name and junction target reported by FileSLink in HasChildren. They
        /// select the icon, the note text and whether children are shown.
        /// </summary>
        private String m_MountPointName = null;
        private String m_JuntionName = null;
        /// <summary>
        /// Environment.TickCount stamps, where zero means unset. m_ProcessingUpdated is filled by
        /// the processor through ItemIsProcessing and drives RecentUpdate and ChildListFullSorted.
        /// m_ProcessingCompleted records when processing was seen as finished.
        /// </summary>
        private Int32 m_ProcessingUpdated = 0;
        private Int32 m_ProcessingCompleted = 0;
        /// <summary>
        /// Incremental sort position passed by ref into SortedObservableCollection.Sort so a later
        /// sort can continue. The value -1 means start over, and UpdateInternalChildList stores
        /// Int32.MinValue when it defers a final sort to the dispatcher.
        /// </summary>
        private Int32 m_LastSortCheckIndex = -1;
        private Int32 m_MaxSortInsertIndex = -1;
        /// <summary>
        /// Cached result for this folder. It is volatile because LoadProcessingResult reads it
        /// without a lock first; null makes the next read ask the processor.
        /// </summary>
        private volatile VolumeSizeProcessingResult m_LastProcessingResult = null;
        /// <summary>
        /// The full child list while the display is capped, or null when ChildItems already holds
        /// every child.
        /// </summary>
        private SortedObservableCollection<ItemListData> m_InternalChildList = null;
        /// <summary>
        /// Maps a child's DisplayName to its position in the displayed list while the display is
        /// capped. UpdateDisplayChildList rebuilds or edits it after each move or replacement.
        /// </summary>
        private Dictionary<String, Int32> m_SublistIndexMap = null;
        private DateTime m_LastChildSortTime = DateTime.UtcNow;
        /// <summary>
        /// Dirty means the child order may no longer match the sort order. m_ChildListFullSorted
        /// holds the TickCount of the last complete sort, or 0 when no complete sort is known.
        /// </summary>
        private bool m_ChildListDirty = false;
        private Int32 m_ChildListFullSorted = 0;        
        /// <summary>
        /// Whether the last incremental sort moved any items; together with AllowSortReset it
        /// decides if the list stays dirty.
        /// </summary>
        private Boolean m_SortItemsMoved = false;           

        /// <summary>
        /// Subscribes once for the whole type. The worker skips child checks while expanders are
        /// active, and this wakes it when they stop instead of leaving it in its 10 second wait.
        /// </summary>
        static DiskFolder()
        {
            FolderExpander.ExpandersStateChanged += new EventHandler(FolderExpander_ExpandersStateChanged);
        }

        /// <summary>
        /// Acts only once no expander is active. The event may be null when no worker has run yet,
        /// in which case there is nothing to wake.
        /// </summary>
        private static void FolderExpander_ExpandersStateChanged(object sender, EventArgs e)
        {
            if (FolderExpander.ExpandersActive)
                return;
            lock (ItemListData.ClassLock)
            {
                if (s_PendingUpdateQueueEvent != null)
                    s_PendingUpdateQueueEvent.Set();
            }
        }

        /// <summary>
        /// Passing cursor id 0 to ResetChildItems does not check children inline. It queues the
        /// folder for the background child check, which later inserts a loading placeholder if the
        /// directory has subfolders. Application.Current must exist because its dispatcher is read.
        /// </summary>
        public DiskFolder(ItemListData ParentFolder, DirectoryInfo DirInfo)
            : base(ParentFolder)
        {
            m_DirInfo = DirInfo;
            ResetChildItems(0);
        }

        /// <summary>
        /// Reading returns the flag under ObjLock. Setting true loads children, and setting false
        /// collapses the folder or cancels a load that is still running.
        /// </summary>
        public override Boolean Expanded
        {
            get
            {
                lock (ObjLock)
                    return m_Expanded;
            }
            set
            {
                lock (ObjLock)
                {
                    if (value)
                    {
                        // Repeated expand requests while a load runs start nothing new, because
                        // LoadChildItems starts an expander only when m_Expander is null.
                        if (!m_Expanded)
                            LoadChildItems();
                    }
                    else
                    {
                        if (m_Expanded)
                        {
                            // Collapsing a loaded folder drops its children and returns to the
                            // placeholder state. ResetChildItems gets a cursor id, so it checks
                            // children inline and releases the AppStarting cursor through a posted
                            // ChildItems change. When the list is already empty, m_Expanded stays
                            // as it is.
                            if (InternalChildItems.Count > 0)
                            {
                                ResetChildItems(FSUtil.IncMouseOverride(Cursors.AppStarting));
                                m_Expanded = false;
                            }

                            TriggerPropertyChanged("Image");
                        }
                        else
                        {
                            // Collapsing before the load completes cancels the running expander
                            // when it supports cancellation and detaches the handler. A late
                            // completion from it is then ignored because it no longer matches
                            // m_Expander.
                            if (m_Expander != null)
                            {
                                if (m_Expander.WorkerSupportsCancellation)
                                    m_Expander.CancelAsync();
                                m_Expander.ExpandCompleted -= new ItemDataThreadExpander<DirectoryInfo>.ExpandComplete(Expander_ExpandCompleted);
                                m_Expander = null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts at most one background expander that reads the directory; the current processor
        /// is handed to it. Results come back through Expander_ExpandCompleted, which installs the
        /// children and sets m_Expanded.
        /// </summary>
        private void LoadChildItems()
        {
            if (m_Expander == null)
            {
                m_Expander = new FolderExpander(this, m_DirInfo, FolderDataUpdater);
                m_Expander.ExpandCompleted += new ItemDataThreadExpander<DirectoryInfo>.ExpandComplete(Expander_ExpandCompleted);
                m_Expander.Start();
            }
        }

        /// <summary>
        /// Handles only the completion of the current expander; a completion from any other sender
        /// changes nothing and is not disposed here. The expander is detached and cleared before
        /// its result is used, and it is disposed in the finally block even if handling throws.
        /// </summary>
        private void Expander_ExpandCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs ResultArgs)
        {
            FolderExpander TargExpander = null;
            try
            {
                if (object.ReferenceEquals(sender, m_Expander))
                {
                    m_Expander.ExpandCompleted -= new ItemDataThreadExpander<DirectoryInfo>.ExpandComplete(Expander_ExpandCompleted);
                    TargExpander = m_Expander;
                    m_Expander = null;

                    // On error the folder gets an empty child list and sort tracking resets with
                    // m_MaxSortInsertIndex at -1. When a processor exists, a status update at
                    // Normal priority refreshes registration and children.
                    if (ResultArgs.Error != null)
                    {
                        ProcessVolumeSizes CurProcessor = FolderDataUpdater;
                        lock (ChildSortDataLock)
                        {
                            m_LastChildSortTime = DateTime.UtcNow;
                            m_MaxSortInsertIndex = -1;
                            m_SortItemsMoved = false;
                            lock (ChildListLock)
                                InternalChildItems = new SortedObservableCollection<ItemListData>();
                        }
                        if (CurProcessor != null)
                            UpdateDataProcessorStatus(true, false, true, ProcessingPriority.Normal);
                        TriggerPropertyChanged("ChildItems");
                    }
                    else if (!ResultArgs.Cancelled)
                    {
                        // A result that is not a SortedObservableCollection is ignored, yet the
                        // folder still counts as expanded. m_MaxSortInsertIndex starts at 0 for
                        // the fresh list, unlike -1 on the error path.
                        SortedObservableCollection<ItemListData> ExpandedItems = ResultArgs.Result as SortedObservableCollection<ItemListData>;
                        if (ExpandedItems != null)
                        {
                            ProcessVolumeSizes CurProcessor = FolderDataUpdater;
                            lock (ChildSortDataLock)
                            {
                                m_LastChildSortTime = DateTime.UtcNow;
                                m_MaxSortInsertIndex = 0;
                                m_SortItemsMoved = false;
                                lock (ChildListLock)
                                    InternalChildItems = ExpandedItems;
                            }
                            // With a processor, the update runs at LowNormal and all display
                            // properties are raised; without one only ChildItems changes.
                            if (CurProcessor != null)
                            {
                                UpdateDataProcessorStatus(true, false, true, ProcessingPriority.LowNormal);
                                OnAllDisplayPropsChanged(true);
                            }
                            else
                            {
                                TriggerPropertyChanged("ChildItems");
                            }
                        }
                        m_Expanded = true;
                    }
                    // Image is raised after every outcome, including cancellation, so the open or
                    // closed icon matches m_Expanded. Listeners then receive the expander's
                    // original completion arguments.
                    TriggerPropertyChanged("Image");
                    FireExpandedComplete(this, ResultArgs);
                }
            }
            finally
            {
                if (TargExpander != null)
                    TargExpander.Dispose();
            }
        }

        /// <summary>
        /// Reads return the full list when the display is capped and the displayed list otherwise,
        /// so sorting and status code always see every child.
        /// </summary>
        public override ObservableCollection<ItemListData> InternalChildItems
        {
            get
            {
                lock (ChildListLock)
                    return object.ReferenceEquals(null, m_InternalChildList) ? m_ChildList : m_InternalChildList;
            }
            protected set
            {
                lock (ChildListLock)
                {
                    // Assigning null removes the cap: the full list is bound again and the index
                    // map is dropped. When no cap is active, nothing changes.
                    if (object.ReferenceEquals(null, value))
                    {
                        if (!object.ReferenceEquals(null, m_InternalChildList))
                        {
                            ChildItems = m_InternalChildList;
                            m_InternalChildList = null;
                            m_SublistIndexMap = null;
                        }
                    }
                    else
                    {
                        ProcessVolumeSizes CurProcessor = FolderDataUpdater;
                        SortedObservableCollection<ItemListData> NewList = value as SortedObservableCollection<ItemListData>;
                        // Child folders inherit PropertyChangeNotifiable so they raise change
                        // events once they are shown.
                        if (PropertyChangeNotifiable)
                        {
                            foreach (ItemListData CurItem in NewList)
                            {
                                DiskFolder ChildFolder = CurItem as DiskFolder;
                                if (!object.ReferenceEquals(null, ChildFolder))
                                    ChildFolder.PropertyChangeNotifiable = true;
                            }
                        }
                        // The cap applies only while the folder is registered with a processor
                        // that limits subfolder display and the list exceeds the maximum. Example:
                        // with MaxDisplaySubfolders 50 and 120 children, all 120 stay in
                        // m_InternalChildList, are sorted, and 50 are bound for display.
                        if (!object.ReferenceEquals(null, NewList) && !object.ReferenceEquals(null, CurProcessor) && DataProcessorRegistered && CurProcessor.LimitSubfolderDisplay && NewList.Count > CurProcessor.MaxDisplaySubfolders)
                        {
                            Int32 CheckSortedIndex = 0;
                            Int32 MaxSortedInserted = -1;
                            Boolean ItemsMoved = false;
                            m_InternalChildList = NewList;
                            // The full list is sorted once here, and the sort tracking then
                            // records it as completely sorted at the current tick.
                            m_InternalChildList.Sort(true, false, false, DateTime.UtcNow, true, false, EventsMonitor.GetGUIMonitor(-1), ref CheckSortedIndex, ref MaxSortedInserted, ref ItemsMoved);
                            lock (ChildSortDataLock)
                            {
                                m_MaxSortInsertIndex = -1;
                                m_SortItemsMoved = false;
                                m_LastSortCheckIndex = -1;
                                m_ChildListDirty = false;
                                m_ChildListFullSorted = Environment.TickCount;
                            }
                            // The display list and map are built only on the first capped
                            // assignment. Later assignments keep the existing display list and
                            // rely on UpdateDisplayChildList to bring it into line with the new
                            // order. Dictionary.Add throws if two of the first entries share a
                            // DisplayName.
                            if (object.ReferenceEquals(null, m_SublistIndexMap))
                            {
                                SortedObservableCollection<ItemListData> DisplayList = new SortedObservableCollection<ItemListData>();
                                m_SublistIndexMap = new Dictionary<String, Int32>();
                                for (Int32 si = 0; si < CurProcessor.MaxDisplaySubfolders; si++)
                                {
                                    ItemListData CheckItem = m_InternalChildList[si];
                                    DisplayList.Add(CheckItem);
                                    m_SublistIndexMap.Add(CheckItem.DisplayName, si);
                                }
                                ChildItems = DisplayList;
                            }
                            UpdateDisplayChildList();
                        }
                        else
                        {
                            // Uncapped: the assigned list becomes the displayed list directly,
                            // through the ChildItems setter.
                            m_InternalChildList = null;
                            m_SublistIndexMap = null;
                            ChildItems = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True unless the list has been marked dirty; a clean flag does not by itself mean a
        /// complete sort has run.
        /// </summary>
        public override Boolean ChildListSorted
        {
            get
            {
                lock (ChildSortDataLock)
                    return !m_ChildListDirty;
            }
        }

        /// <summary>
        /// Reading an empty displayed list for a folder that has subfolders calls CheckChildList,
        /// which inserts a loading placeholder so the tree can show an expander. HasChildren is
        /// read before ChildListLock is taken because it may query the file system.
        /// </summary>
        public override ObservableCollection<ItemListData> ChildItems
        {
            get
            {
                Boolean CheckChildren = false;
                Boolean HasChildItems = HasChildren;
                lock (ChildListLock)
                {
                    if (object.ReferenceEquals(null, m_ChildList) || m_ChildList.Count == 0)
                    {
                        if (HasChildItems)
                            CheckChildren = true;
                    }
                }
                if (CheckChildren)
                    CheckChildList(0);
                lock (ChildListLock)
                    return m_ChildList;
            }
            // Null and non-sorted collections are ignored. Replacing the list resets incremental
            // sort state; a list with fewer than two items counts as fully sorted at the current
            // tick, and any larger list as not fully sorted.
            protected set
            {
                lock (ChildListLock)
                {
                    if (!object.ReferenceEquals(null, value))
                    {
                        SortedObservableCollection<ItemListData> NewList = value as SortedObservableCollection<ItemListData>;
                        if (object.ReferenceEquals(null, NewList))
                            return;
                        m_ChildList = NewList;
                        lock (ChildSortDataLock)
                        {
                            m_MaxSortInsertIndex = -1;
                            m_SortItemsMoved = false;
                            m_LastSortCheckIndex = -1;
                            m_ChildListFullSorted = NewList.Count < 2 ? Environment.TickCount : 0;
                        }
                        TriggerPropertyChanged("ChildItems", true);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the dispatcher after children are replaced. It unregisters the old children from
        /// the processor and withdraws each folder from the pending child-check set so the worker
        /// skips it. It then disposes every item.
        /// </summary>
        private static void ClearChildList(ProcessVolumeSizes SizeProcessor, List<ItemListData> ChildList)
        {
            if (!object.ReferenceEquals(null, SizeProcessor))
                SizeProcessor.UnRegisterDataItems(ChildList);
            foreach (ItemListData CurList in ChildList)
            {
                RemoveCheckChildFolder(CurList as DiskFolder);
                CurList.Dispose();
            }
        }

        /// <summary>
        /// Queried once and cached. The same FileSLink call reports a mount point name, formatted
        /// for display, and a junction name, which feed Image, NoteText and DisplayChildItems.
        /// Image is raised here only when both names are non-empty.
        /// </summary>
        public override Boolean HasChildren
        {
            get
            {
                if (!m_HasChildren.HasValue)
                {
                    String MountName;
                    m_HasChildren = FileSLink.FolderHasChildObj(m_DirInfo.FullName, out MountName, out m_JuntionName);
                    if (String.IsNullOrEmpty(MountName))
                        m_MountPointName = null;
                    else
                        m_MountPointName = FSUtil.FormatVolumeDisplay(MountName);
                    if (!String.IsNullOrEmpty(m_MountPointName) && !String.IsNullOrEmpty(m_JuntionName))
                        TriggerPropertyChanged("Image");
                }
                return m_HasChildren.Value;
            }
        }

        /// <summary>
        /// Cached like HasChildren but counts any child object; only DisplayChildItems uses it.
        /// </summary>
        private Boolean HasAnyChildObj
        {
            get
            {
                if (!m_HasAnyChildren.HasValue)
                {
                    m_HasAnyChildren = FileSLink.FolderHasAnyChildObj(m_DirInfo.FullName);
                }
                return m_HasAnyChildren.Value;
            }
        }

        /// <summary>
        /// Raises the change and always releases the cursor override, even when a handler throws.
        /// Callers post it to the dispatcher so the busy cursor stays until the UI has handled the
        /// change.
        /// </summary>
        private void CallPropertyChanged(String PropertyName, Int64 CursorID)
        {
            try
            {
                TriggerPropertyChanged(PropertyName);
            }
            finally
            {
                FSUtil.DecMouseOverride(CursorID);
            }
        }

        /// <summary>
        /// Forgets the cached child flags. An expanded folder reloads when asked to, but only if no
        /// expander is already running. ChildItems is raised only if a cached answer existed, so
        /// bound readers query again.
        /// </summary>
        internal override void ResetHasChild(Boolean ReloadChildList)
        {
            Boolean SendPropertyChange;
            lock (ObjLock)
            {
                SendPropertyChange = m_HasChildren.HasValue || m_HasAnyChildren.HasValue;
                m_HasChildren = null;
                m_HasAnyChildren = null;
                if (ReloadChildList && m_Expanded)
                    LoadChildItems();
                if (SendPropertyChange)
                    TriggerPropertyChanged("ChildItems", true);
            }
        }

        /// <summary>
        /// Brings an expanded, unregistered folder in line with one child path that may have been
        /// created or deleted. Registered folders return early because the processor path manages
        /// their lists. The item must be a direct child, which is checked by comparing the parent's
        /// full path with this folder's.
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

            Boolean SendPropertyChange = false;        

            // Directory.Exists decides the action. An existing directory with no entry is added as
            // a new DiskFolder and the list is sorted again. An entry whose directory has vanished
            // is removed by index. The lookup in the list is by full path string.
            if (Directory.Exists(CheckChildItem.FullPathName))
            {
                lock (ChildListLock)
                {
                    Int32 CurChildIndex = m_ChildList.IndexOf(CheckChildItem.FullPathName);
                    if (CurChildIndex < 0)
                    {
                        Int32 CheckSortedIndex = 0;
                        Int32 MaxSortedInserted = -1;
                        Boolean ItemsMoved = false;
                        DiskFolder NewChild = new DiskFolder(CheckChildItem.ParentItem, new DirectoryInfo(CheckChildItem.FullPathName));
                        SendPropertyChange = true;
                        if (PropertyChangeNotifiable)
                            NewChild.PropertyChangeNotifiable = true;
                        m_ChildList.Add(NewChild);
                        m_ChildList.Sort(true, false, false, DateTime.UtcNow, false, false, EventsMonitor.GetGUIMonitor(-1), ref CheckSortedIndex, ref MaxSortedInserted, ref ItemsMoved);
                    }
                }
            }
            else
            {
                lock (ChildListLock)
                {
                    Int32 CurChildIndex = m_ChildList.IndexOf(CheckChildItem.FullPathName);
                    if (CurChildIndex >= 0)
                    {
                        SendPropertyChange = true;
                        m_ChildList.RemoveAt(CurChildIndex);
                    }
                }
            }

            // One change event is raised after the lock is released, and only when the list was
            // edited.
            if (SendPropertyChange)
                TriggerPropertyChanged("ChildItems");
        }

        /// <summary>
        /// Aligns the capped displayed list, slot by slot, with the first entries of the full
        /// sorted list. If the wanted item is already shown at another slot it is moved; otherwise
        /// the item in the slot is replaced. The loop stops early when UIMove or UISet returns
        /// false, leaving the rest for a later call. Nothing happens when no cap is active.
        /// </summary>
        private void UpdateDisplayChildList()
        {
            SortedObservableCollection<ItemListData> UpdateChildList = null;
            SortedObservableCollection<ItemListData> UpdateDisplayList = null;

            lock (ChildListLock)
            {
                UpdateChildList = m_ChildList;
                UpdateDisplayList = m_InternalChildList;
            }

            if (object.ReferenceEquals(null, UpdateDisplayList))
                return;

            lock (ChildSortLock)
            {
                // Only positions present in both lists are compared, so a shorter displayed list
                // is never extended here.
                Int32 UImaxcount = Math.Min(UpdateDisplayList.Count, UpdateChildList.Count);
                for (Int32 uii = 0; uii < UImaxcount; ++uii)
                {
                    ItemListData UpdateDataItem = UpdateDisplayList[uii];

                    if (UpdateChildList[uii] != UpdateDataItem)
                    {
                        Int32 DataMoveIndex = -1;
                        if (m_SublistIndexMap.TryGetValue(UpdateDataItem.DisplayName, out DataMoveIndex))
                        {
                            // After the item moves from DataMoveIndex to uii, every map entry
                            // shifts the way a list move does. Example: moving index 5 to 2 puts
                            // that item at 2 and shifts entries 2, 3 and 4 to 3, 4 and 5. Moving 1
                            // to 3 puts it at 3 and shifts entries 2 and 3 to 1 and 2.
                            if (!UpdateChildList.UIMove(DataMoveIndex, uii, true))
                                break;
                            Dictionary<String, Int32> UltimateIndexMap = new Dictionary<String, Int32>();
                            foreach (String MapKey in m_SublistIndexMap.Keys)
                            {
                                Int32 MapValue = m_SublistIndexMap[MapKey];
                                if (MapValue == DataMoveIndex)
                                    MapValue = uii;
                                else if (uii < DataMoveIndex && MapValue >= uii && MapValue < DataMoveIndex)
                                    MapValue += 1;
                                else if (MapValue > DataMoveIndex && MapValue <= uii)
                                    MapValue -= 1;
                                UltimateIndexMap.Add(MapKey, MapValue);
                            }
                            m_SublistIndexMap = UltimateIndexMap;
                        }
                        else
                        {
                            // The item in this slot leaves the display and its map entry is
                            // dropped, and the new item takes the slot. The removed item remains
                            // in the full list.
                            m_SublistIndexMap.Remove(UpdateChildList[uii].DisplayName);
                            if (!UpdateChildList.UISet(uii, UpdateDataItem, true))
                                break;
                            m_SublistIndexMap.Add(UpdateDataItem.DisplayName, uii);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gives an empty folder a single LoadingChildDummyDataItem when the directory has
        /// subfolders, so the tree shows an expand arrow without reading the directory. It returns
        /// early if any children exist. The count is checked again under the locks because both the
        /// worker and the UI thread call this.
        /// </summary>
        private void CheckChildList(Int64 CursorID)
        {
            try
            {
                lock (ObjLock)
                {
                    lock (ChildListLock)
                    {
                        if (InternalChildItems.Count > 0)
                            return;
                    }
                    // The cached flags are cleared so HasChildren asks the file system again
                    // instead of reusing an old answer.
                    m_HasChildren = null;
                    m_HasAnyChildren = null;
                }
                SortedObservableCollection<ItemListData> UpdateChildList = new SortedObservableCollection<ItemListData>();
                if (HasChildren)
                    UpdateChildList.Add(new LoadingChildDummyDataItem(this));
                else
                    return;
                lock (ChildSortDataLock)
                {
                    lock (ChildListLock)
                    {
                        if (InternalChildItems.Count > 0)
                            return;
                        InternalChildItems = UpdateChildList;
                    }
                    m_LastChildSortTime = DateTime.UtcNow;
                    m_MaxSortInsertIndex = 0;
                    m_SortItemsMoved = false;
                }
                // CallPropertyChanged releases the cursor, so CursorID is set to 0 and the finally
                // block does not release the same id a second time. Early returns release it in
                // the finally block instead.
                CallPropertyChanged("ChildItems", CursorID);
                CursorID = 0;
            }
            finally
            {
                FSUtil.DecMouseOverride(CursorID);
            }
        }

        /// <summary>
        /// Returns the folder to its unloaded state. The old children are copied, the cap is
        /// removed, and an empty display list is set. Disposal of the old children is posted to the
        /// dispatcher at DataBind priority. A cursor id above 0 marks a UI caller: children are
        /// checked inline and a ChildItems change that releases the cursor is posted at
        /// ContextIdle. Id 0 queues the folder for the worker's child check instead.
        /// </summary>
        private void ResetChildItems(Int64 CursorID)
        {
            Dispatcher CurDispatch = Application.Current.Dispatcher;            

            try
            {
                ProcessVolumeSizes CurProcessor = FolderDataUpdater;
                List<ItemListData> UpdateChildList = new List<ItemListData>();
                lock (ObjLock)
                {
                    lock (ChildListLock)
                    {
                        UpdateChildList = new List<ItemListData>(InternalChildItems);
                        InternalChildItems = null;
                        ChildItems = new SortedObservableCollection<ItemListData>();
                    }
                    if (CursorID > 0)
                        CheckChildList(CursorID);
                }
                if (CursorID == 0)
                    QueueCheckChildFolder(this);
                if (UpdateChildList.Count > 0)
                    CurDispatch.BeginInvoke(DispatcherPriority.DataBind, new ThreadStart(() => ClearChildList(CurProcessor, UpdateChildList)));
            }
            finally
            {
                if (CursorID > 0)
                    CurDispatch.BeginInvoke(DispatcherPriority.ContextIdle, new ThreadStart(() => CallPropertyChanged("ChildItems", CursorID)));
            }
        }

        /// <summary>
        /// Performs one status update for this folder. It registers the folder with the current
        /// processor or detaches it, pushes the update down to the children, raises display changes
        /// on the dispatcher thread, and settles child sorting. Each call consumes exactly one
        /// pending-update count, taken earlier by UpdateDataProcessorStatus and tracked by
        /// DecrementRequired, and one tracker item when a tracker is given.
        /// </summary>
        private void DoUpdateDataProcessorStatus(Boolean UpdateAllChildItems, Boolean RegisterChildrenAsWaitItems, ItemListUpdaterGUIUpdateTracker UpdateTracker, Int32 CallDepth, ProcessingPriority CallPriority, EventsMonitor EventsTimer)
        {
            Dispatcher CurDispatch = Application.Current.Dispatcher;
            List<ItemListData> UpdateInternalList = null;
            Boolean DecrementRequired = false;
            ProcessVolumeSizes UpdateDataProcessor = FolderDataUpdater;
            ItemListData UpdateParent = ParentItem;
            if (!object.ReferenceEquals(null, EventsTimer))
                EventsTimer.CheckEvents();
            try
            {
                // Cached results are dropped first. The child list is marked for a resort only
                // when CallDepth is 0, which happens only on the overload that takes TrackUpdates.
                ClearProcessingResults(CallDepth < 1);
                if (DataProcessorRegistered)
                {
                    lock (ObjLock)
                    {
                        // The processor is gone, so the folder unregisters and every child is
                        // collected so that the children detach as well.
                        if (object.ReferenceEquals(null, UpdateDataProcessor))
                        {
                            DataProcessorRegistered = false;
                            UpdateInternalList = new List<ItemListData>(InternalChildItems.Count);
                            foreach (ItemListData CheckUpdate in InternalChildItems)
                                UpdateInternalList.Add(CheckUpdate);
                        }
                        else 
                        {
                            if (UpdateAllChildItems)
                            {
                                // While the folder is still processing, CollectIndex counts down
                                // from 1000, so at most the first 1000 children are collected.
                                // Once the folder has finished, every child is collected.
                                if (IsDataProcessing)
                                {
                                    Int32 CollectIndex = 1000;
                                    UpdateInternalList = new List<ItemListData>(Math.Min(CollectIndex, InternalChildItems.Count));
                                    foreach (ItemListData CheckUpdate in InternalChildItems)
                                    {
                                        UpdateInternalList.Add(CheckUpdate);
                                        if (--CollectIndex == 0)
                                            break;
                                    }
                                }
                                else
                                {
                                    UpdateInternalList = new List<ItemListData>(InternalChildItems.Count);
                                    foreach (ItemListData CheckUpdate in InternalChildItems)
                                        UpdateInternalList.Add(CheckUpdate);
                                }
                            }
                        }
                    }
                    // This folder's pending count is released before its children's updates start,
                    // so the children's own counts are the only ones left pending.
                    DecPendingDataUpdates();
                    DecrementRequired = true;
                    if (!object.ReferenceEquals(null, UpdateInternalList))
                        UpdateListDataProcessorStatus(UpdateInternalList, true, RegisterChildrenAsWaitItems, UpdateTracker, CallDepth, CallPriority, EventsTimer);
                    // Display changes are raised directly on the dispatcher thread or posted to it
                    // from other threads.
                    if (PropertyChangeNotifiable)
                    {
                        if (CurDispatch.CheckAccess())
                            OnAllDisplayPropsChanged(false);
                        else
                            CurDispatch.BeginInvoke(new ThreadStart(() => OnAllDisplayPropsChanged(false)));
                    }
                }
                else
                {
                    // An unregistered folder tries to register with the processor, and all of its
                    // children are collected so they follow. AllParentItemsChanged stays true when
                    // registration fails or the folder is not notifiable, and the later block then
                    // still releases the count and refreshes the display when allowed.
                    Boolean AllParentItemsChanged = false;
                    if (!object.ReferenceEquals(null, UpdateDataProcessor))
                    {
                        lock (ObjLock)
                        {
                            if (!object.ReferenceEquals(null, UpdateDataProcessor))
                            {
                                UpdateInternalList = new List<ItemListData>(InternalChildItems.Count);
                                AllParentItemsChanged = true;
                            }
                            else if (UpdateAllChildItems)
                                UpdateInternalList = new List<ItemListData>(InternalChildItems.Count);

                            if (!object.ReferenceEquals(null, UpdateInternalList))
                            {
                                foreach (ItemListData CheckUpdate in InternalChildItems)
                                    UpdateInternalList.Add(CheckUpdate);
                            }
                        }

                        // Children are registered as wait items before this folder is queued with
                        // the processor; the processor's answer becomes the registration flag.
                        if (RegisterChildrenAsWaitItems)
                            UpdateDataProcessor.AddProcessingWaitForItems(UpdateInternalList);
                        DataProcessorRegistered = UpdateDataProcessor.QueueDataItem(this);
                        if (DataProcessorRegistered)
                        {
                            DecPendingDataUpdates();
                            DecrementRequired = true;
                            if (PropertyChangeNotifiable)
                            {
                                if (CurDispatch.CheckAccess())
                                    OnAllDisplayPropsChanged(true);
                                else
                                    CurDispatch.BeginInvoke(new ThreadStart(() => OnAllDisplayPropsChanged(true)));
                                AllParentItemsChanged = false;
                            }
                        }
                    }
                    if (!object.ReferenceEquals(null, UpdateInternalList))
                        UpdateListDataProcessorStatus(UpdateInternalList, true, RegisterChildrenAsWaitItems, UpdateTracker, CallDepth, CallPriority, EventsTimer);
                    if (AllParentItemsChanged)
                    {
                        if (!DecrementRequired)
                        {
                            DecPendingDataUpdates();
                            DecrementRequired = true;
                        }
                        if (PropertyChangeNotifiable)
                        {
                            if (CurDispatch.CheckAccess())
                                OnAllDisplayPropsChanged(false);
                            else
                                CurDispatch.BeginInvoke(new ThreadStart(() => OnAllDisplayPropsChanged(false)));
                        }
                    }
                }
                // Lists with fewer than two items count as sorted. Without a processor, a dirty
                // list is sorted inline under a wait cursor, continuing from m_LastSortCheckIndex.
                // With a processor the sort is queued on the tracker, or on the processor when
                // there is no tracker.
                ObservableCollection<ItemListData> CheckFolderList = InternalChildItems;
                if (object.ReferenceEquals(null, CheckFolderList) || CheckFolderList.Count < 2)
                {
                    lock (ChildSortDataLock)
                    {
                        m_ChildListDirty = false;
                        m_ChildListFullSorted = Environment.TickCount;
                        m_LastSortCheckIndex = -1;
                    }
                }
                else if (!ChildListSorted)
                {
                    if (object.ReferenceEquals(null, UpdateDataProcessor))
                    {
                        lock (ChildSortDataLock)
                        {
                            DateTime UTCSortTime = m_LastChildSortTime;
                            Int64 CursorID = FSUtil.IncMouseOverride(Cursors.Wait);
                            try
                            {
                                m_LastChildSortTime = DateTime.UtcNow;
                                m_MaxSortInsertIndex = -1;
                                lock (ChildSortLock)
                                    m_ChildList.Sort(true, true, !CurDispatch.CheckAccess(), UTCSortTime, true, false, EventsTimer, ref m_LastSortCheckIndex, ref m_MaxSortInsertIndex, ref m_SortItemsMoved);
                                m_SortItemsMoved = false;
                                m_ChildListDirty = false;
                                m_ChildListFullSorted = Environment.TickCount;
                                m_LastSortCheckIndex = -1;
                            }
                            finally
                            {
                                FSUtil.DecMouseOverride(CursorID);
                            }
                        }
                    }
                    else
                    {
                        if (!object.ReferenceEquals(null, UpdateTracker))
                            UpdateTracker.QueueChildItemSort(this);
                        else
                            UpdateDataProcessor.QueueChildItemSort(this, false);
                    }
                }
            }
            catch (Exception UpdateError)
            {
                // Errors go to the processor's error handler, or to the tracker. The tracker is
                // reset and set to null so the finally block does not count it down.
                if (object.ReferenceEquals(null, UpdateTracker))
                    UpdateDataProcessor.OnProcessingError(UpdateError);
                else
                {
                    UpdateTracker.Reset(UpdateError);
                    UpdateTracker = null;
                }
            }
            finally
            {
                // Releases the pending count if no branch has done so, for example after an
                // exception, and counts down one tracker item.
                if (!DecrementRequired)
                    DecPendingDataUpdates();
                if (!object.ReferenceEquals(null, UpdateTracker))
                    UpdateTracker.DecUpdateItem();
            }
        }

        /// <summary>
        /// Linear search over the full child list using Equals, which compares full paths; the
        /// result is -1 for null or absent items.
        /// </summary>
        protected override Int32 IndexOf(ItemListData ChildItem)
        {
            if (object.ReferenceEquals(null, ChildItem))
                return -1;

            Int32 ChildListIndex = 0;
            foreach (ItemListData ExistingChild in InternalChildItems)
            {
                if (ExistingChild.Equals(ChildItem))
                    return ChildListIndex;
                ++ChildListIndex;
            }
            return -1;
        }

        /// <summary>
        /// Final sort on the dispatcher for this folder and then, depth first, for all its child
        /// folders. UpdateInternalChildList runs with full sorting disallowed. If it reports the
        /// sort unfinished, the folder stays marked sort-pending and the method posts itself again
        /// at Normal priority instead of continuing to the children. Exceptions from the sort are
        /// swallowed and the walk moves on to the children.
        /// </summary>
        private void CallbackInternalChildListFinalSort(Int32 MaxSubfolderDisplay)
        {
            Boolean UpdatedProcessorItem = false, UpdateComplete = false;
            ProcessVolumeSizes UpdateProcessor = FolderDataUpdater;
            try
            {
                try
                {
                    UpdateComplete = UpdateInternalChildList(true, false, false, MaxSubfolderDisplay, out UpdatedProcessorItem);
                    if (!UpdateComplete)
                    {
                        if (!object.ReferenceEquals(null, UpdateProcessor))
                            UpdateProcessor.SetItemDataSortsPending(FullPathName);
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => CallbackInternalChildListFinalSort(MaxSubfolderDisplay)));
                        return;
                    }
                }
                catch  { }
                // A snapshot of the children is taken so the recursion does not iterate a
                // collection that sorting may change.
                SortedObservableCollection<ItemListData> UpdatedChildList = null;
                lock (ChildListLock)
                    UpdatedChildList = new SortedObservableCollection<ItemListData>(InternalChildItems);
                foreach (ItemListData CheckItem in UpdatedChildList)
                {
                    if (CheckItem is DiskFolder)
                    {
                        ((DiskFolder)CheckItem).CallbackInternalChildListFinalSort(MaxSubfolderDisplay);
                        if (!object.ReferenceEquals(null, UpdateProcessor))
                            UpdateProcessor.SetItemDataSortsPending(FullPathName);
                    }
                }
            }
            finally
            {
                // The pending mark for this path is removed only when this folder's own sort has
                // finished; a failed or reposted run leaves it in place.
                if (UpdateComplete && !object.ReferenceEquals(null, UpdateProcessor))
                    UpdateProcessor.RemoveItemDataSortsPending(FullPathName);
            }
        }

        /// <summary>
        /// Runs one sorting step on the full child list and reports whether the list is now sorted.
        /// MidListStop is set when an incremental sort stopped partway with a position it can
        /// continue from. A clean list returns true at once. A dirty list is handled only when not
        /// processing or when SortWhileProcessing is allowed. The dirty flag is cleared first and
        /// set again if the step does not finish.
        /// </summary>
        public override Boolean UpdateInternalChildList(Boolean? ForceInlineSort, Boolean SortWhileProcessing, Boolean AllowFullSort, Int32 MaxSubfolderDisplay, out Boolean MidListStop)
        {
            MidListStop = false;
            bool DataProcessing = IsDataProcessing;
            Boolean CheckChildDataDirty = false;
            DateTime UTCSortTime = DateTime.MinValue;
            lock (ChildSortDataLock)
            {
                // Once a complete sort is recorded, sorting while processing is turned off for
                // this call.
                if (m_ChildListFullSorted > 0)
                    SortWhileProcessing = false;
                CheckChildDataDirty = (SortWhileProcessing || !DataProcessing) && m_ChildListDirty;
                UTCSortTime = m_LastChildSortTime;
                if (CheckChildDataDirty)
                    m_ChildListDirty = false;
            }
            if (CheckChildDataDirty)
            {
                SortedObservableCollection<ItemListData> CheckObjChildList = (SortedObservableCollection<ItemListData>)InternalChildItems;
                DateTime ThisUpdateStartTime = DateTime.UtcNow;
                // LimitedSortActive means a real cap exists and is exceeded. AllowSortReset needs
                // AllowFullSort and no pending updates; during processing it also needs
                // ForceInlineSort to be explicitly false. SortBackToDefault needs no cap, with
                // ForceInlineSort true, or null while processing. Example: not processing,
                // ForceInlineSort null, full sort allowed, nothing pending and no cap give
                // AllowSortReset true and SortBackToDefault false, which takes the copy-and-swap
                // branch.
                Boolean LimitedSortActive = MaxSubfolderDisplay != Int32.MaxValue ? CheckObjChildList.Count > MaxSubfolderDisplay : false;
                Boolean AllowSortReset = (AllowFullSort && !DataUpdatesPending && ((DataProcessing) ? !(ForceInlineSort ?? true) : true));
                Boolean SortBackToDefault = !LimitedSortActive && (ForceInlineSort ?? DataProcessing);
                Boolean SortChildQueued = false, ListChanged = false;
                Boolean ListSorted = true;
                // A copy is sorted under ChildSortLock. If anything moved, the sort position is
                // saved and the copy is installed through InternalChildItems, which rebinds or
                // caps it; otherwise the copy is discarded.
                if (AllowSortReset && !SortBackToDefault && !LimitedSortActive)
                {
                    SortedObservableCollection<ItemListData> NewList = null;
                    Boolean ItemMoved = false;
                    lock (ChildSortLock)
                    {
                        Int32 SortIndexCheck = m_LastSortCheckIndex;
                        Int32 SortIndexInsertMax = m_MaxSortInsertIndex;
                        NewList = new SortedObservableCollection<ItemListData>(InternalChildItems);
                        NewList.Sort(AllowSortReset, SortBackToDefault, false, DateTime.UtcNow, !SortWhileProcessing, false, EventsMonitor.GetGUIMonitor(-1), ref SortIndexCheck, ref SortIndexInsertMax, ref ItemMoved);
                        if (ItemMoved)
                        {
                            m_SortItemsMoved = ItemMoved;
                            m_LastSortCheckIndex = SortIndexCheck;
                            m_MaxSortInsertIndex = SortIndexInsertMax;
                        }
                        else
                            NewList = null;
                        UpdateDisplayChildList();
                    }
                    if (!object.ReferenceEquals(null, NewList))
                        InternalChildItems = NewList;
                }
                else
                {
                    if (AllowSortReset)
                    {
                        // Off the UI thread, a back-to-default reset is deferred. The list is
                        // marked dirty with position Int32.MinValue, each child folder's result is
                        // loaded without resorting its parent, the processor marks the path
                        // sort-pending, and CallbackInternalChildListFinalSort is posted at
                        // ContextIdle. True is returned even though the sort is still queued.
                        if (SortBackToDefault && !Application.Current.Dispatcher.CheckAccess())
                        {
                            ProcessVolumeSizes CurProcessor = FolderDataUpdater;
                            List<ItemListData> UpdateInterface = null;
                            lock (ChildSortDataLock)
                            {
                                m_LastSortCheckIndex = Int32.MinValue;
                                m_ChildListDirty = true;
                            }
                            lock (ChildListLock)
                                UpdateInterface = new List<ItemListData>(InternalChildItems);
                            if (!object.ReferenceEquals(null, UpdateInterface))
                            {
                                foreach (ItemListData CheckItem in UpdateInterface)
                                {
                                    DiskFolder CheckFolder = CheckItem as DiskFolder;
                                    if (!object.ReferenceEquals(CheckFolder, null))
                                        CheckFolder.LoadProcessingResult(false);
                                }
                            }
                            if (!object.ReferenceEquals(null, CurProcessor))
                                CurProcessor.SetItemDataSortsPending(FullPathName);
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new ThreadStart(() => CallbackInternalChildListFinalSort(MaxSubfolderDisplay)));
                            MidListStop = false;
                            return true;
                        }
                    }

                    // Sorts the bound collection in place from the saved position. The capped
                    // display is realigned when items moved or a reset was allowed.
                    lock (ChildSortLock)
                    {
                        SortChildQueued = CheckObjChildList.Sort(AllowSortReset, SortBackToDefault, !LimitedSortActive, UTCSortTime, !SortWhileProcessing, false, EventsMonitor.GetGUIMonitor(-1), ref m_LastSortCheckIndex, ref m_MaxSortInsertIndex, ref m_SortItemsMoved);
                        if (m_SortItemsMoved || AllowSortReset)
                            UpdateDisplayChildList();                        
                    }
                }
                // A queued child sort keeps the list dirty. Otherwise it stays dirty only when
                // items moved without a reset, and a reset while not processing records a complete
                // sort. A clean list stores this step's start time as the last sort time. A dirty
                // list whose position is -1 or higher reports MidListStop.
                lock (ChildSortDataLock)
                {
                    if (SortChildQueued)
                    {
                        m_ChildListDirty = true;
                    }
                    else
                    {
                        m_ChildListDirty = !AllowSortReset && m_SortItemsMoved;
                        if (AllowSortReset && !DataProcessing)
                            m_ChildListFullSorted = Environment.TickCount;
                        m_SortItemsMoved = false;
                    }
                    if (!m_ChildListDirty)
                    {
                        m_LastChildSortTime = ThisUpdateStartTime;
                        m_LastSortCheckIndex = -1;
                        if (AllowSortReset)
                            ListChanged = true;
                    }
                    else if (m_LastSortCheckIndex >= -1)
                        MidListStop = true;
                    ListSorted = !m_ChildListDirty;
                }
                // Only a clean list after a reset refreshes displayable properties, and only when
                // the folder raises change events.
                if (ListChanged && PropertyChangeNotifiable)
                    UpdateDisplayableProperty();
                return ListSorted;
            }
            return true;
        }

        /// <summary>
        /// True only when a result exists, that result marks space as used, and it was created at
        /// or after SinceTime.
        /// </summary>
        public override Boolean SortStatusChanged(DateTime SinceTime)
        {
            VolumeSizeProcessingResult CurResult = ProcessingResult;
            if (object.ReferenceEquals(null, CurResult))
                return false;
            if (!CurResult.SpaceIsUsed)
                return false;
            return CurResult.CreateTime >= SinceTime;
        }

        /// <summary>
        /// Refreshes opacity on this folder and on every displayed descendant, recursing through
        /// displayed lists only, so children hidden by the cap are skipped. Reading ChildItems may
        /// insert a loading placeholder.
        /// </summary>
        public override void UpdateDisplayableProperty()
        {
            List<ItemListData> UpdateList = new List<ItemListData>(ChildItems);
            TriggerPropertyChanged("DisplayOpacity");
            foreach (ItemListData CurItem in UpdateList)
                CurItem.UpdateDisplayableProperty();
        }

        /// <summary>
        /// Returns the cached result, or asks the processor when none is cached and the folder is
        /// registered. A null answer is not cached, so the next read asks again. The parent is
        /// queued for a resort only when a result was found, the parent is a registered DiskFolder,
        /// and ResortParent is true.
        /// </summary>
        protected override VolumeSizeProcessingResult LoadProcessingResult(Boolean ResortParent)
        {
            VolumeSizeProcessingResult RetResult = m_LastProcessingResult;
            if (object.ReferenceEquals(null, RetResult))
            {
                Boolean StillProcessing = false;
                DiskFolder ResortFolder = null;
                VolumeSizeProcessingResult NewResult = null;
                ProcessVolumeSizes CurProcessor = FolderDataUpdater;
                if (DataProcessorRegistered && !object.ReferenceEquals(null, CurProcessor))
                {
                    NewResult = CurProcessor.GetItemProcessingData(this, out StillProcessing) as VolumeSizeProcessingResult;
                    if (!object.ReferenceEquals(null, NewResult))
                    {
                        ResortFolder = ParentItem as DiskFolder;
                        if (!object.ReferenceEquals(null, ResortFolder) && !ResortFolder.DataProcessorRegistered)
                            ResortFolder = null;
                    }
                }
                // If two threads load at the same time, only the first stored result is kept. When
                // the processor's still-processing answer differs from the cached flag, the flag
                // is cleared so IsDataProcessing asks again; finishing also clears the update
                // stamp.
                lock (ObjLock)
                {
                    if (object.ReferenceEquals(null, m_LastProcessingResult))
                    {
                        m_LastProcessingResult = NewResult;
                        if (m_DataStillProcessing.HasValue && m_DataStillProcessing.Value != StillProcessing)
                        {
                            if (!StillProcessing)
                                m_ProcessingUpdated = 0;
                            m_DataStillProcessing = null;
                        }
                    }
                    RetResult = m_LastProcessingResult;
                }
                if (ResortParent && !object.ReferenceEquals(null, ResortFolder))
                    CurProcessor.QueueChildItemSort(ResortFolder, false);
            }
            return RetResult;
        }

        /// <summary>
        /// Typed view of the shared ItemListData.DataUpdater; it is null when the updater is absent
        /// or of another type. Setting a new instance passes a previous ProcessVolumeSizes to
        /// FolderDataUpdaterCleanup, or disposes it when no callback is set. Assigning the instance
        /// already in place does nothing.
        /// </summary>
        public static ProcessVolumeSizes FolderDataUpdater
        {
            get
            {
                return ItemListData.DataUpdater as ProcessVolumeSizes;
            }
            set
            {
                ItemListDataUpdater OldProcessor = ItemListData.DataUpdater;
                if (object.ReferenceEquals(OldProcessor, value))
                    return;
                ProcessVolumeSizes OldOSProcessor = OldProcessor as ProcessVolumeSizes;
                ItemListData.DataUpdater = value;
                if (!object.ReferenceEquals(null, OldOSProcessor))
                {
                    DataProcessorCleanup Cleanup = FolderDataUpdaterCleanup;
                    if (object.ReferenceEquals(null, Cleanup))
                        OldOSProcessor.Dispose();
                    else
                        Cleanup(OldOSProcessor);
                }
            }
        }

        /// <summary>
        /// Static callback used by the FolderDataUpdater setter; null means the old processor is
        /// disposed directly.
        /// </summary>
        public static DataProcessorCleanup FolderDataUpdaterCleanup
        {
            get
            {
                return s_UpdaterCleanupCallback;
            }
            set
            {
                s_UpdaterCleanupCallback = value;
            }
        }

        /// <summary>
        /// Gives the name alone, or the name and title joined by a colon while a size title exists.
        /// </summary>
        private String DebuggerDisplayString
        {
            get
            {
                String TElem = TitleText;
                if (String.IsNullOrEmpty(TElem))
                    return DisplayName;
                else
                    return String.Format("{0}:{1}", DisplayName, TElem);
            }
        }

        /// <summary>
        /// Drops the cached results of a registered folder so the next reads ask the processor. A
        /// non-root folder first marks its parent as processing, which climbs the tree through the
        /// IsDataProcessing setter. With ResortChildList, the list is marked dirty only when it has
        /// at least two children.
        /// </summary>
        public void ClearProcessingResults(Boolean ResortChildList)
        {
            if (!DataProcessorRegistered)
                return;

            if (!IsDataProcessingRoot)
            {
                DiskFolder DFParent = ParentItem as DiskFolder;
                if (!object.ReferenceEquals(null, DFParent))
                    DFParent.IsDataProcessing = true;
            }

            lock (ObjLock)
            {
                lock (ChildSortDataLock)
                {
                    m_ProcessingUpdated = 0;
                    m_DataStillProcessing = null;
                    m_ParentStillProcessing = null;
                    m_LastProcessingResult = null;
                    m_DataProcessingBrush = null;
                    if (ResortChildList)
                    {
                        m_ChildListDirty = InternalChildItems.Count > 1;
                        m_LastSortCheckIndex = -1;
                    }
                }
            }
        }

        /// <summary>
        /// True while the last complete sort is still valid. It stays valid when the folder is
        /// unregistered or not processing. During processing it is invalidated, and its stamp
        /// cleared, when no update stamp exists or the processor updated the folder after the sort.
        /// Example: sorted at tick 5000 and updated at 7000 gives false and resets the stamp to 0.
        /// </summary>
        public override Boolean ChildListFullSorted
        {
            get
            {
                lock (ObjLock)
                {
                    if (m_ChildListFullSorted == 0)
                        return false;
                    if (!DataProcessorRegistered)
                        return true;
                    if (!IsDataProcessing)
                        return true;
                    if (m_ProcessingUpdated == 0 || m_ProcessingUpdated > m_ChildListFullSorted)
                    {
                        m_ChildListFullSorted = 0;
                        return false;
                    }
                    return true;
                }
            }
        }

        public Boolean DataProcessorRegistered
        {
            get
            {
                lock (ObjLock)
                    return m_ProcessorRegistered;
            }
            // The body runs only on a real change. Each change resets root status, the completion
            // stamp, the full-sort stamp and the cached results before registration or detachment
            // is handled.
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
                    ClearProcessingResults(true);

                    ProcessVolumeSizes CurProcessor = FolderDataUpdater;
                    // Registering with a processor caps the display when the displayed list
                    // exceeds MaxDisplaySubfolders. The full list is copied to
                    // m_InternalChildList, and the first MaxDisplaySubfolders items are bound with
                    // their name map.
                    if (value)
                    {
                        if (!object.ReferenceEquals(null, CurProcessor))
                        {
                            lock (ChildListLock)
                            {
                                if (m_ChildList.Count > CurProcessor.MaxDisplaySubfolders)
                                {
                                    SortedObservableCollection<ItemListData> DisplayList = new SortedObservableCollection<ItemListData>();
                                    m_InternalChildList = new SortedObservableCollection<ItemListData>(m_ChildList);
                                    m_SublistIndexMap = new Dictionary<String, Int32>();
                                    for (Int32 si = 0; si < CurProcessor.MaxDisplaySubfolders; si++)
                                    {
                                        ItemListData CheckItem = m_InternalChildList[si];
                                        DisplayList.Add(CheckItem);
                                        m_SublistIndexMap.Add(CheckItem.DisplayName, si);
                                    }
                                    ChildItems = DisplayList;
                                }

                                lock (ChildSortDataLock)
                                {
                                    m_MaxSortInsertIndex = -1;
                                    m_SortItemsMoved = false;
                                    m_LastSortCheckIndex = -1;
                                    m_ChildListFullSorted = 0;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Unregistering binds the full list again and marks it dirty. If a
                        // processor still exists, a sort is queued. Processing flags are then
                        // cleared.
                        lock (ChildListLock)
                        {
                            if (!object.ReferenceEquals(null, m_InternalChildList))
                            {
                                ChildItems = m_InternalChildList;
                                m_InternalChildList = null;
                                m_SublistIndexMap = null;
                            }
                            m_ChildListDirty = true;
                            m_LastSortCheckIndex = -1;
                        }

                        if (!object.ReferenceEquals(null, CurProcessor))
                        {
                            lock (ChildSortDataLock)
                            {
                                m_ChildListDirty = true;
                                m_LastSortCheckIndex = -1;
                            }
                            CurProcessor.QueueChildItemSort(this, false);
                        }

                        ResetIsProcessing();
                    }
                }
            }
        }

        /// <summary>
        /// True when no result is cached, meaning the next read must ask the processor.
        /// </summary>
        protected override Boolean DataProcessingUpdated
        {
            get
            {
                lock (ObjLock)
                    return object.ReferenceEquals(null, m_LastProcessingResult);
            }
        }

        /// <summary>
        /// True for ten seconds after the processor's update stamp, and always when the stamp is
        /// Int32.MaxValue. Example: a stamp of 5000 at TickCount 12000 is 7000 ms old and counts as
        /// recent, while at 16000 it does not. A stamp ahead of TickCount is not recent unless it
        /// equals Int32.MaxValue.
        /// </summary>
        public override Boolean RecentUpdate
        {
            get
            {
                lock (ObjLock)
                {
                    return
                        (m_ProcessingUpdated > 0 && ((m_ProcessingUpdated <= Environment.TickCount && Environment.TickCount - m_ProcessingUpdated <= 10000) ||
                        (m_ProcessingUpdated == Int32.MaxValue)));
                }
            }
        }

        /// <summary>
        /// False for a folder without a parent; otherwise it asks the parent directly, without
        /// caching.
        /// </summary>
        protected override Boolean IsParentProcessing
        {
            get
            {
                lock (ObjLock)
                {
                    ItemListData CheckParent = ParentItem;
                    if (object.ReferenceEquals(null, CheckParent))
                        return false;
                    return CheckParent.IsDataProcessing;
                }
            }
        }

        /// <summary>
        /// Like IsParentProcessing, but pending updates on the parent also count.
        /// </summary>
        private Boolean IsParentProcessingOrPending
        {
            get
            {
                lock (ObjLock)
                {
                    ItemListData CheckParent = ParentItem;
                    if (object.ReferenceEquals(null, CheckParent))
                        return false;
                    return CheckParent.IsDataProcessingOrPending;
                }
            }
        }

        /// <summary>
        /// Asked once and cached; an unregistered folder is never a root. The
        /// DataProcessorRegistered setter clears the cache.
        /// </summary>
        public override Boolean IsDataProcessingRoot
        {
            get
            {
                Boolean RetVal = false;
                ProcessVolumeSizes CurProcessor = null;
                lock (ObjLock)
                {
                    if (!m_IsDataProcessingRoot.HasValue)
                    {
                        CurProcessor = FolderDataUpdater;
                        if (DataProcessorRegistered && !object.ReferenceEquals(null, CurProcessor))
                            m_IsDataProcessingRoot = CurProcessor.ItemIsProcessingRoot(this);
                        else
                            m_IsDataProcessingRoot = false;
                    }
                    RetVal = m_IsDataProcessingRoot.Value;
                }
                return RetVal;
            }
        }

        /// <summary>
        /// Pending updates are checked first, so a folder queued for an update counts as processing
        /// before the processor has seen it.
        /// </summary>
        public override Boolean IsDataProcessingOrPending
        {
            get
            {
                if (DataUpdatesPending)
                    return true;
                return IsDataProcessing;
            }
        }

        #region "Checking processing statuses"

        /// <summary>
        /// Asks the processor once and caches the answer; ItemIsProcessing also fills the update
        /// stamp. An unregistered folder counts as finished and gets a completion stamp. When the
        /// answer turns from processing to finished, or on the first fresh query with a processor,
        /// a list of more than two children is marked dirty and a child sort is queued. That
        /// happens only when this call made the query.
        /// </summary>
        public override Boolean IsDataProcessing
        {
            get
            {
                Boolean RetVal = false, ContentReset = false, NeedSort = false, CallbackProcessor = false;
                ProcessVolumeSizes CurProcessor = null;
                ObservableCollection<ItemListData> CheckObjChildList;
                lock (ObjLock)
                {
                    if (!m_DataStillProcessing.HasValue)
                    {
                        CurProcessor = FolderDataUpdater;
                        if (DataProcessorRegistered && !object.ReferenceEquals(null, CurProcessor))
                        {
                            m_ProcessingCompleted = 0;
                            CallbackProcessor = true;
                            m_DataStillProcessing = CurProcessor.ItemIsProcessing(this, ref m_ProcessingUpdated);
                        }
                        else
                        {
                            m_ProcessingCompleted = Environment.TickCount;
                            m_DataStillProcessing = false;
                        }
                    }
                    RetVal = m_DataStillProcessing.Value;
                    if ((m_LastDataStillProcessingValue.HasValue && m_LastDataStillProcessingValue.Value) ||
                        (!m_LastDataStillProcessingValue.HasValue && !object.ReferenceEquals(null, CurProcessor)))
                    {
                        if (!RetVal)
                        {
                            CheckObjChildList = InternalChildItems;
                            if (!object.ReferenceEquals(null, CheckObjChildList) && CheckObjChildList.Count > 2)
                            {
                                if (object.ReferenceEquals(null, CurProcessor))
                                    CurProcessor = FolderDataUpdater;
                                NeedSort = true;
                            }
                        }
                    }
                    m_LastDataStillProcessingValue = RetVal;
                }
                if (CallbackProcessor)
                {
                    if (NeedSort && !object.ReferenceEquals(null, CurProcessor))
                    {
                        lock (ChildSortDataLock)
                        {
                            m_ChildListDirty = true;
                            m_LastSortCheckIndex = -1;
                        }
                        CurProcessor.QueueChildItemSort(this, false);
                    }
                }
                return RetVal;
            }
            // Only true is acted on, and only for a registered folder not already known to be
            // processing. The cached flag is cleared so the next read asks the processor; if the
            // folder is processing, display properties are raised on the dispatcher thread. A
            // non-root folder passes the flag to its parent, so the chain up to the root is
            // checked again.
            protected set
            {
                if (!value) return;
                if (!DataProcessorRegistered) return;
                Boolean IsCurrentlyProcessing = false;
                lock (ObjLock)
                {
                    IsCurrentlyProcessing = m_DataStillProcessing ?? false;
                    if (IsCurrentlyProcessing)
                        return;
                    m_DataStillProcessing = null;
                    m_ProcessingCompleted = 0;
                }
                Dispatcher CurDispatch = Application.Current.Dispatcher;
                if (IsDataProcessing && PropertyChangeNotifiable)
                {
                    if (CurDispatch.CheckAccess())
                        OnAllDisplayPropsChanged(false);
                    else
                        CurDispatch.BeginInvoke(new ThreadStart(() => OnAllDisplayPropsChanged(false)));
                }
                if (!IsDataProcessingRoot)
                {
                    DiskFolder DFParent = ParentItem as DiskFolder;
                    if (!object.ReferenceEquals(null, DFParent))
                        DFParent.IsDataProcessing = true;
                }
            }
        }

        public override Boolean HasDataProcessingResult
        {
            get
            {
                // Reading this loads the result and may queue a resort of the parent.
                return !object.ReferenceEquals(null, ProcessingResult);
            }
        }

        /// <summary>
        /// Every read goes through LoadProcessingResult with parent resort enabled.
        /// </summary>
        private VolumeSizeProcessingResult ProcessingResult
        {
            get
            {
                return LoadProcessingResult(true);
            }
        }

        #endregion

        #region "GUI Updates"

        /// <summary>
        /// A new DirectoryInfo replaces the old one so attributes and times are read afresh. With
        /// ResetChildData, the mount point, junction and child flags are cleared so HasChildren
        /// queries FileSLink again. Processing results are cleared and the child list is marked for
        /// a resort before the base reset runs.
        /// </summary>
        internal override void ResetData(Boolean ResetChildData)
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
            }
            ClearProcessingResults(true);
            base.ResetData(ResetChildData);
        }

        /// <summary>
        /// Clears the update stamp and the cached processing flags before the base class resets its
        /// own state.
        /// </summary>
        protected override void ResetIsProcessing()
        {
            lock (ObjLock)
            {
                m_ProcessingUpdated = 0;
                m_DataStillProcessing = null;
                m_ParentStillProcessing = null;
            }
            base.ResetIsProcessing();
        }

        /// <summary>
        /// Cached until ClearProcessingResults clears it; null for a folder without a parent.
        /// Without a result, a registered folder is white. With a used-space result, UsageOffset
        /// picks the colour: 1 or more gives (255, 64, 64), 0 or less gives (192, 255, 255), and
        /// bands in between interpolate one channel. Example: 0.857 is in the 0.714 band;
        /// (0.857-0.714)/0.286 is 0.5, so green is 0x40+32 = 96 and the colour is (255, 96, 64).
        /// </summary>
        public SolidColorBrush DataProcessingStatusBrush
        {
            get
            {
                if (object.ReferenceEquals(null, ParentItem))
                    return null;

                lock (ObjLock)
                {
                    if (!object.ReferenceEquals(null, m_DataProcessingBrush))
                        return m_DataProcessingBrush;
                    VolumeSizeProcessingResult VResult = ProcessingResult;
                    if (object.ReferenceEquals(null, VResult))
                    {
                        if (DataProcessorRegistered)
                            m_DataProcessingBrush = Brushes.White;
                    }
                    else if (VResult.SpaceIsUsed)
                    {
                        // Double.MinValue gives white. The bands are tested from high to low,
                        // except that values from 0.142 to 0.285 fall through to the final else.
                        // Example: 0.5 is in the 0.428 band; 1-(0.072/0.286) is about 0.748, times
                        // 0x7F rounds to 95, so green is 223.
                        Double Percentage = VResult.UsageOffset;
                        if (Percentage == Double.MinValue)
                            m_DataProcessingBrush = Brushes.White;
                        else if (Percentage >= 1)
                            m_DataProcessingBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x40, 0x40));
                        else if (Percentage <= 0)
                            m_DataProcessingBrush = new SolidColorBrush(Color.FromRgb(0xC0, 0xFF, 0xFF));
                        else if (Percentage >= 0.714)
                            m_DataProcessingBrush = new SolidColorBrush(Color.FromRgb(0xFF, Convert.ToByte(0x40 + Math.Round(0x40 * (1 - ((Percentage - 0.714) / 0.286)))), 0x40));
                        else if (Percentage >= 0.428)
                            m_DataProcessingBrush = new SolidColorBrush(Color.FromRgb(0xFF, Convert.ToByte(0x80 + Math.Round(0x7F * (1 - ((Percentage - 0.428) / 0.286)))), 0x40));
                        else if (Percentage >= 0.285)
                            m_DataProcessingBrush = new SolidColorBrush(Color.FromRgb(Convert.ToByte(0x40 + Math.Round(0xBF * ((Percentage - 0.285) / 0.143))), 0xFF, 0x40));
                        else if (Percentage <= 0.142)
                            m_DataProcessingBrush = new SolidColorBrush(Color.FromRgb(Convert.ToByte(0x40 + Math.Round(0x7F * (1 - (Percentage / 0.142)))), 0xFF, 0xFF));
                        else
                            m_DataProcessingBrush = new SolidColorBrush(Color.FromRgb(0x40, 0xFF, Convert.ToByte(0x40 + Math.Round(0xBF * (1 - ((Percentage - 0.142) / 0.143))))));
                    }
                    else
                        m_DataProcessingBrush = Brushes.White;
                    return m_DataProcessingBrush;
                }
            }
        }

        #endregion

        /// <summary>
        /// Two folders are equal when their full paths match under String.Equals, which is ordinal
        /// and case-sensitive. GetHashCode hashes the same string, so hashing agrees with Equals.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            if (Object.ReferenceEquals(this, obj)) return true;
            if (Object.ReferenceEquals(null, obj)) return false;
            DiskFolder check = obj as DiskFolder;
            if (Object.ReferenceEquals(null, check)) return false;
            return m_DirInfo.FullName.Equals(check.m_DirInfo.FullName);
        }

        public override Int32 GetHashCode()
        {
            return m_DirInfo.FullName.GetHashCode();
        }

        #region "Data Update Thread"

        /// <summary>
        /// Called with ClassLock held. It starts a single background worker when some queue exists
        /// and none runs. When every queue is gone it only clears the thread reference.
        /// </summary>
        private static void CheckPendingUpdatesThread()
        {
            lock (ItemListData.ClassLock)
            {
                if (object.ReferenceEquals(null, s_PendingUpdateQueue) && object.ReferenceEquals(null, s_PendingUpdateItemQueue) && object.ReferenceEquals(null, s_PendingCheckChildQueue))
                    s_ProcessingThread = null;
                else if (object.ReferenceEquals(null, s_ProcessingThread))
                {
                    if (object.ReferenceEquals(null, s_PendingUpdateQueueEvent))
                        s_PendingUpdateQueueEvent = new AutoResetEvent(false);
                    s_ProcessingThread = new Thread(ProcessPendingUpdates);
                    s_ProcessingThread.Name = "Pending Item Data Updates";
                    s_ProcessingThread.IsBackground = true;
                    s_ProcessingThread.Start();
                }
            }
        }

        /// <summary>
        /// Creates the list queue and the event on first use, signals the worker, and makes sure
        /// one is running.
        /// </summary>
        private static void QueuePendingUpdate(UpdateDataProcessingListOptions ListOptionsItems)
        {
            lock (ItemListData.ClassLock)
            {
                if (object.ReferenceEquals(null, s_PendingUpdateQueue))
                    s_PendingUpdateQueue = new Queue<UpdateDataProcessingListOptions>();
                if (object.ReferenceEquals(null, s_PendingUpdateQueueEvent))
                    s_PendingUpdateQueueEvent = new AutoResetEvent(false);
                s_PendingUpdateQueue.Enqueue(ListOptionsItems);
                s_PendingUpdateQueueEvent.Set();
                CheckPendingUpdatesThread();
            }
        }

        /// <summary>
        /// Same as the list overload, for single-item updates, which the worker takes before list
        /// updates.
        /// </summary>
        private static void QueuePendingUpdate(UpdateDataProcessingItemOptions ListOptionsItems)
        {
            lock (ItemListData.ClassLock)
            {
                if (object.ReferenceEquals(null, s_PendingUpdateItemQueue))
                    s_PendingUpdateItemQueue = new Queue<UpdateDataProcessingItemOptions>();
                if (object.ReferenceEquals(null, s_PendingUpdateQueueEvent))
                    s_PendingUpdateQueueEvent = new AutoResetEvent(false);
                s_PendingUpdateItemQueue.Enqueue(ListOptionsItems);
                s_PendingUpdateQueueEvent.Set();
                CheckPendingUpdatesThread();
            }
        }

        /// <summary>
        /// Worker loop that takes one job per pass. Child checks come first, but only while no
        /// expander is active; then single-item updates, then list updates. With nothing to do it
        /// waits up to 10 seconds for a signal. On timeout it releases empty queues, and it exits
        /// once all of them are gone.
        /// </summary>
        private static void ProcessPendingUpdates()
        {
            Boolean ExitThread = false;
            UpdateDataProcessingListOptions PullOptionsList = null;
            UpdateDataProcessingItemOptions PullOptionsItem = null;
            DiskFolder PullDiskFolder = null;

            try
            {
                do
                {
                    PullOptionsList = null;
                    PullOptionsItem = null;
                    PullDiskFolder = null;
                    lock (ItemListData.ClassLock)
                    {
                        if (object.ReferenceEquals(null, s_PendingUpdateQueue) && object.ReferenceEquals(null, s_PendingUpdateItemQueue) && object.ReferenceEquals(null, s_PendingCheckChildQueue))
                            s_ProcessingThread = null;
                        else if (!object.ReferenceEquals(null, s_PendingCheckChildQueue) && s_PendingCheckChildQueue.Count > 0 && !FolderExpander.ExpandersActive)
                            PullDiskFolder = s_PendingCheckChildQueue.Dequeue();
                        else if (!object.ReferenceEquals(null, s_PendingUpdateItemQueue) && s_PendingUpdateItemQueue.Count > 0)
                            PullOptionsItem = s_PendingUpdateItemQueue.Dequeue();
                        else if (!object.ReferenceEquals(null, s_PendingUpdateQueue) && s_PendingUpdateQueue.Count > 0)
                            PullOptionsList = s_PendingUpdateQueue.Dequeue();
                    }
                    if (object.ReferenceEquals(null, PullOptionsList) && object.ReferenceEquals(null, PullOptionsItem) && object.ReferenceEquals(null, PullDiskFolder))
                    {
                        if (!s_PendingUpdateQueueEvent.WaitOne(10000))
                        {
                            lock (ItemListData.ClassLock)
                            {
                                if (!object.ReferenceEquals(null, s_PendingUpdateQueue) && s_PendingUpdateQueue.Count == 0)
                                    s_PendingUpdateQueue = null;
                                if (!object.ReferenceEquals(null, s_PendingUpdateItemQueue) && s_PendingUpdateItemQueue.Count == 0)
                                    s_PendingUpdateItemQueue = null;
                                if (!object.ReferenceEquals(null, s_PendingCheckChildQueue) && s_PendingCheckChildQueue.Count == 0)
                                {
                                    s_PendingCheckChildQueue = null;
                                    s_PendingCheckChildNames = null;
                                }
                                if (object.ReferenceEquals(null, s_PendingUpdateQueue) && object.ReferenceEquals(null, s_PendingUpdateItemQueue) && object.ReferenceEquals(null, s_PendingCheckChildQueue))
                                    ExitThread = true;
                            }
                        }
                    }
                    else if (!object.ReferenceEquals(null, PullOptionsItem))
                        ((DiskFolder)PullOptionsItem.UpdateItem).DoUpdateDataProcessorStatus(PullOptionsItem.UpdateAllChildItems, PullOptionsItem.RegisterChildrenAsWaitItems, PullOptionsItem.GUIUpdateTracker, PullOptionsItem.CallDepth, PullOptionsItem.CallPriority, null);
                    else if (!object.ReferenceEquals(null, PullOptionsList))
                        DoUpdateListDataProcessorStatus(PullOptionsList.UpdateList, true, PullOptionsList.RegisterChildrenAsWaitItems, PullOptionsList.GUIUpdateTracker, PullOptionsList.CallDepth, PullOptionsList.CallPriority, false);
                    else if (!object.ReferenceEquals(null, PullDiskFolder))
                    {
                        // A dequeued folder is checked only if its path is still in the name set.
                        // ClearChildList removes the names of disposed folders, so their old
                        // entries are skipped.
                        lock (ItemListData.ClassLock)
                        {
                            if (s_PendingCheckChildNames.Contains(PullDiskFolder.FullPathName))
                                s_PendingCheckChildNames.Remove(PullDiskFolder.FullPathName);
                            else
                                PullDiskFolder = null;
                        }
                        if (!object.ReferenceEquals(null, PullDiskFolder))
                            PullDiskFolder.CheckChildList(0);
                    }
                } while (!ExitThread);
            }
            finally
            {
                // Clears the thread and the event, then starts a new worker if jobs were queued
                // after the exit decision. CheckPendingUpdatesThread creates a new event in that
                // case.
                lock (ItemListData.ClassLock)
                {
                    s_ProcessingThread = null;
                    s_PendingUpdateQueueEvent = null;
                    CheckPendingUpdatesThread();
                }
            }
        }

        /// <summary>
        /// Runs the status update for each listed item, always passing true for
        /// UpdateAllChildItems. One EventsMonitor created with 500 is shared by all items.
        /// ImmediateCall decides when the caller's pending count is released: before the item's own
        /// update on inline calls, and after it on the worker.
        /// </summary>
        private static void DoUpdateListDataProcessorStatus(List<ItemListData> UpdateList, Boolean UpdateAllChildItems, Boolean RegisterChildrenAsWaitItems, ItemListUpdaterGUIUpdateTracker GUIUpdateTracker, Int32 CallDepth, ProcessingPriority CallPriority, Boolean ImmediateCall)
        {
            EventsMonitor UIMonitor = Dispatcher.CurrentDispatcher.CheckAccess() ? new EventsMonitor(500) : null;
            foreach (ItemListData CheckItem in UpdateList)
            {
                if (ImmediateCall)
                    CheckItem.DecPendingDataUpdates();
                CheckItem.UpdateDataProcessorStatus(true, RegisterChildrenAsWaitItems, GUIUpdateTracker, CallDepth, CallPriority, UIMonitor);
                if (!ImmediateCall)
                    CheckItem.DecPendingDataUpdates();
            }
        }

        /// <summary>
        /// Pushes an update down to children. An empty list, or one whose single item is not a
        /// DiskFolder, is skipped. Each item gets a pending count and the tracker gets the item
        /// count before the work runs. The work runs inline for Immediate priority or wait-item
        /// registration, and is otherwise queued for the worker.
        /// </summary>
        private static void UpdateListDataProcessorStatus(List<ItemListData> UpdateList, Boolean UpdateAllChildItems, Boolean RegisterChildrenAsWaitItems, ItemListUpdaterGUIUpdateTracker Tracker, Int32 CallDepth, ProcessingPriority CallPriority, EventsMonitor EventsTimer)
        {
            if (UpdateList.Count == 0) return;
            if (UpdateList.Count == 1 && !(UpdateList[0] is DiskFolder)) return;
            if (!Object.ReferenceEquals(null, Tracker))
                Tracker.IncUpdateItem(UpdateList.Count);
            foreach (ItemListData CurItem in UpdateList)
                CurItem.IncPendingDataUpdates();
            ProcessingPriority InitPriority = ItemListData.InitialPriority(CallPriority);
            if (InitPriority == ProcessingPriority.Immediate || RegisterChildrenAsWaitItems)
                DoUpdateListDataProcessorStatus(UpdateList, UpdateAllChildItems, RegisterChildrenAsWaitItems, Tracker, CallDepth, CallPriority, true);
            else
                QueuePendingUpdate(new UpdateDataProcessingListOptions(UpdateList, UpdateAllChildItems, RegisterChildrenAsWaitItems, Tracker, CallDepth, CallPriority));
        }

        /// <summary>
        /// Same as the private overload but starts at depth 0 and can create a tracker for the
        /// updater. That tracker is incremented by the list size and then decremented once right
        /// away.
        /// </summary>
        internal static void UpdateListDataProcessorStatus(List<ItemListData> UpdateList, Boolean UpdateAllChildItems, Boolean RegisterChildrenAsWaitItems, Boolean TrackUpdates, ProcessingPriority CallPriority)
        {
            if (UpdateList.Count == 0)
                return;
            if (UpdateList.Count == 1 && !(UpdateList[0] is DiskFolder)) return;

            ItemListUpdaterGUIUpdateTracker Tracker = TrackUpdates ? new ItemListUpdaterGUIUpdateTracker(DataUpdater) : null;
            if (!Object.ReferenceEquals(null, Tracker))
            {
                Tracker.IncUpdateItem(UpdateList.Count);
                Tracker.DecUpdateItem();
            }
            foreach (ItemListData CurItem in UpdateList)
                CurItem.IncPendingDataUpdates();
            ProcessingPriority InitPriority = ItemListData.InitialPriority(CallPriority);
            if (InitPriority == ProcessingPriority.Immediate || RegisterChildrenAsWaitItems)
                DoUpdateListDataProcessorStatus(UpdateList, UpdateAllChildItems, RegisterChildrenAsWaitItems, Tracker, 0, CallPriority, true);
            else
                QueuePendingUpdate(new UpdateDataProcessingListOptions(UpdateList, UpdateAllChildItems, RegisterChildrenAsWaitItems, Tracker, 0, CallPriority));
        }

        /// <summary>
        /// Queues a folder for the worker's child check. A path already pending is ignored, so
        /// repeated resets do not pile up checks for the same folder.
        /// </summary>
        private static void QueueCheckChildFolder(DiskFolder FolderInstance)
        {
            if (object.ReferenceEquals(null, FolderInstance))
                return;

            String FolderName = FolderInstance.FullPathName;

            lock (ItemListData.ClassLock)
            {
                if (object.ReferenceEquals(null, s_PendingCheckChildQueue))
                    s_PendingCheckChildQueue = new Queue<DiskFolder>();
                if (object.ReferenceEquals(null, s_PendingCheckChildNames))
                    s_PendingCheckChildNames = new HashSet<String>();
                if (object.ReferenceEquals(null, s_PendingUpdateQueueEvent))
                    s_PendingUpdateQueueEvent = new AutoResetEvent(false);
                if (s_PendingCheckChildNames.Contains(FolderName))
                    return;
                s_PendingCheckChildQueue.Enqueue(FolderInstance);
                s_PendingCheckChildNames.Add(FolderName);
                s_PendingUpdateQueueEvent.Set();
                CheckPendingUpdatesThread();
            }
        }

        /// <summary>
        /// Removes only the name. The folder stays in the queue and the worker skips it when it is
        /// dequeued.
        /// </summary>
        private static void RemoveCheckChildFolder(DiskFolder FolderInstance)
        {
            if (object.ReferenceEquals(null, FolderInstance))
                return;

            String FolderName = FolderInstance.FullPathName;

            lock (ItemListData.ClassLock)
            {
                if (object.ReferenceEquals(null, s_PendingCheckChildNames))
                    return;
                if (!s_PendingCheckChildNames.Contains(FolderName))
                    return;
                s_PendingCheckChildNames.Remove(FolderName);
            }
        }

        /// <summary>
        /// Takes one pending count. It runs inline for Immediate priority, or while CallDepth is
        /// under 2 with a priority other than Low, passing a promoted priority and depth plus one.
        /// Deeper or Low updates are queued for the worker with the initial priority. Example: a
        /// call at depth 1 with a non-Low priority runs inline at depth 2, and that folder's
        /// children then reach here with depth 2 and are queued.
        /// </summary>
        internal override void UpdateDataProcessorStatus(Boolean UpdateAllChildItems, Boolean RegisterChildrenAsWaitItems, ItemListUpdaterGUIUpdateTracker Tracker, Int32 CallDepth, ProcessingPriority CallPriority, EventsMonitor EventsTimer)
        {
            Dispatcher UpdateDispatcher = Application.Current.Dispatcher;
            ProcessingPriority InitPriority = ItemListData.InitialPriority(CallPriority);
            IncPendingDataUpdates();
            if (InitPriority == ProcessingPriority.Immediate || (CallDepth < 2 && InitPriority != ProcessingPriority.Low))
            {
                DoUpdateDataProcessorStatus(UpdateAllChildItems, RegisterChildrenAsWaitItems, Tracker, CallDepth + 1, ItemListData.PromotePriority(CallPriority), EventsTimer);
                return;
            }
            QueuePendingUpdate(new UpdateDataProcessingItemOptions(this, UpdateAllChildItems, RegisterChildrenAsWaitItems, Tracker, CallDepth + 1, InitPriority));
        }

        /// <summary>
        /// Top-level entry. It can create a tracker, and creates an EventsMonitor when called on
        /// the UI thread, then takes one pending count. It runs at depth 0 inline for Immediate
        /// priority, or when updating all children and registering them as wait items; anything
        /// else is queued.
        /// </summary>
        internal override void UpdateDataProcessorStatus(Boolean UpdateAllChildItems, Boolean RegisterChildrenAsWaitItems, Boolean TrackUpdates, ProcessingPriority CallPriority)
        {
            ItemListUpdaterGUIUpdateTracker Tracker = TrackUpdates ? new ItemListUpdaterGUIUpdateTracker(DataUpdater) : null;
            ProcessingPriority InitPriority = ItemListData.InitialPriority(CallPriority);
            EventsMonitor UIMonitor = Application.Current.Dispatcher.CheckAccess() ? new EventsMonitor(500) : null;
            IncPendingDataUpdates();
            if (InitPriority == ProcessingPriority.Immediate || (UpdateAllChildItems && RegisterChildrenAsWaitItems))
                DoUpdateDataProcessorStatus(UpdateAllChildItems, RegisterChildrenAsWaitItems, Tracker, 0, ItemListData.PromotePriority(CallPriority), UIMonitor);
            else
                QueuePendingUpdate(new UpdateDataProcessingItemOptions(this, UpdateAllChildItems, RegisterChildrenAsWaitItems, Tracker, 0, InitPriority));
        }

        #endregion

        /// <summary>
        /// Sorts folders with results before those without, larger UsageSize first, and ties by
        /// name. Two folders without results compare by name, and a non-folder always ranks before
        /// this one. Example: this 10 GB and the other 20 GB gives 1, so this folder sorts after
        /// the other.
        /// </summary>
        protected override Int32 DataProcessingCompareTo(ItemListData CmpItem)
        {
            if (object.ReferenceEquals(null, CmpItem))
                return 1;
            DiskFolder CmpFolder = CmpItem as DiskFolder;
            if (object.ReferenceEquals(null, CmpFolder))
                return 1;
            VolumeSizeProcessingResult ThisResult = ProcessingResult;
            VolumeSizeProcessingResult OtherResult = CmpFolder.ProcessingResult;
            if (object.ReferenceEquals(null, ThisResult))
            {
                if (object.ReferenceEquals(null, OtherResult))
                    return DisplayName.CompareTo(CmpFolder.DisplayName);
                return 1;
            }
            if (object.ReferenceEquals(null, OtherResult))
                return -1;
            Int32 CompareResult = OtherResult.UsageSize.CompareTo(ThisResult.UsageSize);
            if (CompareResult != 0)
                return CompareResult;
            return DisplayName.CompareTo(CmpFolder.DisplayName);
        }

        /// <summary>
        /// User-triggered clearing: the wait cursor id makes ResetChildItems check children inline
        /// and release the cursor once the UI has been updated.
        /// </summary>
        public override void ClearChildren()
        {
            ResetChildItems(FSUtil.IncMouseOverride(Cursors.Wait));
        }

        /// <summary>
        /// Mirrors the item's pending count on the processor, so processor-wide checks in
        /// IsDisplayEnabled see work under any folder.
        /// </summary>
        public override void IncPendingDataUpdates()
        {
            ProcessVolumeSizes CurFolderProc = FolderDataUpdater;
            if (!object.ReferenceEquals(null, CurFolderProc))
                CurFolderProc.IncDataUpdatesPending();
            base.IncPendingDataUpdates();
        }

        /// <summary>
        /// Returns early when nothing is pending, so an extra release changes neither this count
        /// nor the processor's.
        /// </summary>
        public override void DecPendingDataUpdates()
        {
            if (!DataUpdatesPending)
                return;
            base.DecPendingDataUpdates();
            ProcessVolumeSizes CurFolderProc = FolderDataUpdater;
            if (!object.ReferenceEquals(null, CurFolderProc))
                CurFolderProc.DecDataUpdatesPending();
        }

        #region "Display properties"

        public override Visibility ImageVisibility
        {
            get
            {
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Mount point and junction icons are used only for folders without subfolders. A
        /// registered folder shows a processing, recently updated or done icon. Otherwise the open
        /// or closed folder icon is chosen, with compressed taking precedence over encrypted.
        /// </summary>
        public override BitmapImage Image
        {
            get
            {
                if (!HasChildren)
                {
                    if (!String.IsNullOrEmpty(m_MountPointName))
                        return FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.MountFolder);
                    if (!String.IsNullOrEmpty(m_JuntionName))
                        return FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.JunctionFolder);
                }
                if (DataProcessorRegistered)
                {
                    ProcessVolumeSizes CurProcessor = FolderDataUpdater;
                    if (!object.ReferenceEquals(null, CurProcessor))
                    {
                        if (IsDataProcessing)
                        {
                            if (!RecentUpdate)
                                return FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.FillSizeFolder);
                            return FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.UpdatedFillSizeFolder);
                        }
                        return FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.DoneFillSizeFolder);
                    }
                }
                if (Expanded)
                {
                    if (IsCompressed)
                        return FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.CompressOpenFolder);
                    if (IsEncrypted)
                        return FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.EncryptOpenFolder);
                    return FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.OpenFolder);
                }
                if (IsCompressed)
                    return FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.CompressFolder);
                if (IsEncrypted)
                    return FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.EncryptFolder);
                return FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.Folder);
            }
        }

        /// <summary>
        /// The full path, followed by the size title when there is one.
        /// </summary>
        public override String TipText
        {
            get
            {
                String TElem = TitleText;
                if (String.IsNullOrEmpty(TElem))
                    return FullPathName;
                return String.Format("{0} {1}", FullPathName, TElem);
            }
        }

        /// <summary>
        /// A greyed-out registered folder cannot be expanded while the processor limits subfolder
        /// display; all other folders can.
        /// </summary>
        public override Boolean IsExpandable
        {
            get
            {
                if (!IsDisplayEnabled && DataProcessorRegistered)
                {
                    ProcessVolumeSizes CurProcessor = FolderDataUpdater;
                    if (!object.ReferenceEquals(null, CurProcessor) && CurProcessor.LimitSubfolderDisplay)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// A registered folder is disabled while it or its parent is processing, while its child
        /// list is dirty, or while the processor has pending updates or sorts, is active, or has
        /// not made its final root update. When those checks pass, and for unregistered folders,
        /// the answer comes from the parent chain, and a root is enabled.
        /// </summary>
        public override Boolean IsDisplayEnabled
        {
            get
            {
                if (DataProcessorRegistered)
                {
                    if (IsDataProcessingOrPending)
                        return false;
                    if (IsParentProcessing)
                        return false;
                    lock (ChildSortDataLock)
                    {
                        if (DataProcessorRegistered && m_ChildListDirty)
                            return false;
                    }
                    ProcessVolumeSizes CurProcessor = FolderDataUpdater;
                    if (!object.ReferenceEquals(null, CurProcessor))
                    {
                        if (CurProcessor.DataUpdatesPending || CurProcessor.SortsPending || CurProcessor.IsActiveState || !CurProcessor.FinalRootUpdateCalled)
                            return false;
                    }
                }
                ItemListData CurParent = ParentItem;
                if (!object.ReferenceEquals(null, CurParent))
                    return CurParent.IsDisplayEnabled;
                return true;
            }
        }

        /// <summary>
        /// Disabled folders are drawn at 0.6 opacity.
        /// </summary>
        public override Double DisplayOpacity
        {
            get
            {
                if (IsDisplayEnabled)
                    return 1;
                return 0.6;
            }
        }

        /// <summary>
        /// The last path segment as reported by DirectoryInfo.Name.
        /// </summary>
        public override String DisplayName
        {
            get
            {
                return m_DirInfo.Name;
            }
        }

        /// <summary>
        /// A registered folder without a result shows "[0...]". With a result it shows the size and
        /// the percentage, the alternate size after a slash when present, and "..." while
        /// processing. Sizes use the application's display format.
        /// </summary>
        public override String TitleText
        {
            get
            {
                VolumeSizeProcessingResult CurResult = ProcessingResult;
                if (object.ReferenceEquals(null, CurResult))
                {
                    if (DataProcessorRegistered)
                        return "[0...]";
                    return String.Empty;
                }
                if (CurResult.AltUsageSize.HasValue)
                {
                    return String.Format("[{0}{1}/{2}{3}]",
                        FSUtil.GetLargeByteString(CurResult.UsageSize, AppOptions.GetDisplaySizesFormatString("{0}", new Int32[] { 0 }, null), false),
                        ItemListData.GetPercentValueString(CurResult.PercentUsage),
                        FSUtil.GetLargeByteString(CurResult.AltUsageSize.Value, AppOptions.GetDisplaySizesFormatString("{0}", new Int32[] { 0 }, null), false),
                        IsDataProcessing ? "..." : String.Empty);
                }
                return String.Format("[{0}{1}{2}]",
                    FSUtil.GetLargeByteString(CurResult.UsageSize, AppOptions.GetDisplaySizesFormatString("{0}", new Int32[] { 0 }, null), false),
                    ItemListData.GetPercentValueString(CurResult.PercentUsage),
                    IsDataProcessing ? "..." : String.Empty);
            }
        }

        /// <summary>
        /// A processing root is painted blue. This asks the processor directly on each read rather
        /// than using the cached IsDataProcessingRoot.
        /// </summary>
        public override SolidColorBrush ItemBackgroundBrush
        {
            get
            {
                if (DataProcessorRegistered && !object.ReferenceEquals(null, FolderDataUpdater) && FolderDataUpdater.ItemIsProcessingRoot(this))
                    return Brushes.Blue;
                return base.ItemBackgroundBrush;
            }
        }

        /// <summary>
        /// The status colour replaces the default name colour whenever one is computed.
        /// </summary>
        public override SolidColorBrush DisplayNameBrush
        {
            get
            {
                SolidColorBrush StatusBrush = DataProcessingStatusBrush;
                if (object.ReferenceEquals(null, StatusBrush))
                    return base.DisplayNameBrush;
                return StatusBrush;
            }
        }

        /// <summary>
        /// The note text uses the same status colour as the name.
        /// </summary>
        public override SolidColorBrush DisplayNoteBrush
        {
            get
            {
                SolidColorBrush StatusBrush = DataProcessingStatusBrush;
                if (object.ReferenceEquals(null, StatusBrush))
                    return base.DisplayNoteBrush;
                return StatusBrush;
            }
        }

        /// <summary>
        /// The title text uses the same status colour as the name.
        /// </summary>
        public override SolidColorBrush DisplayTitleBrush
        {
            get
            {
                SolidColorBrush StatusBrush = DataProcessingStatusBrush;
                if (object.ReferenceEquals(null, StatusBrush))
                    return base.DisplayTitleBrush;
                return StatusBrush;
            }
        }

        /// <summary>
        /// Children are hidden for folders with no child objects, for mount points and for
        /// junctions.
        /// </summary>
        public override Boolean DisplayChildItems
        {
            get
            {
                if (!HasAnyChildObj)
                    return false;
                if (!String.IsNullOrEmpty(m_MountPointName))
                    return false;
                if (!String.IsNullOrEmpty(m_JuntionName))
                    return false;
                return true;
            }
        }

        public override String FullPathName
        {
            get
            {
                return m_DirInfo.FullName;
            }
        }

        /// <summary>
        /// Returns the existing directory behind a mount point, tried first, or a junction. Errors
        /// from building or probing either path are swallowed, and the result is null when neither
        /// exists.
        /// </summary>
        public DirectoryInfo RepraseToDir
        {
            get
            {
                if (!String.IsNullOrEmpty(m_MountPointName))
                {
                    try
                    {
                        DirectoryInfo MountDir = new DirectoryInfo(FSUtil.UnFormatVolumeDisplay(m_MountPointName));
                        if (MountDir.Exists)
                            return MountDir;
                    }
                    catch { }
                }
                if (!String.IsNullOrEmpty(m_JuntionName))
                {
                    try
                    {
                        DirectoryInfo JunctionDir = new DirectoryInfo(m_JuntionName);
                        if (JunctionDir.Exists)
                            return JunctionDir;
                    }
                    catch { }
                }
                return null;
            }
        }

        public DirectoryInfo DirInfo
        {
            get
            {
                return m_DirInfo;
            }
        }

        /// <summary>
        /// Reads the Compressed flag from the current attributes; ResetData refreshes them by
        /// creating a new DirectoryInfo.
        /// </summary>
        public Boolean IsCompressed
        {
            get
            {
                return (DirInfo.Attributes & FileAttributes.Compressed) == FileAttributes.Compressed;
            }
        }

        /// <summary>
        /// Reads the Encrypted flag from the current attributes.
        /// </summary>
        public Boolean IsEncrypted
        {
            get
            {
                return (DirInfo.Attributes & FileAttributes.Encrypted) == FileAttributes.Encrypted;
            }
        }

        /// <summary>
        /// Describes a mount point first, then a junction, and is otherwise empty.
        /// </summary>
        public override String NoteText
        {
            get
            {
                if (!String.IsNullOrEmpty(m_MountPointName))
                    return String.Format("({0} mount point)", m_MountPointName);
                if (!String.IsNullOrEmpty(m_JuntionName))
                    return String.Format("({0} junction)", m_JuntionName);
                return String.Empty;
            }
        }

        /// <summary>
        /// Fixed icon size, in the units the view uses.
        /// </summary>
        public override Double ImageSize
        {
            get
            {
                return 16;
            }
        }

        #endregion

        #region "Data detail list"

        /// <summary>
        /// Builds the detail rows: attributes, last access, last write and creation time. Each time
        /// value is read in its own try block, so a failure shows the exception message in the
        /// error style while the other rows still appear. The attributes row has no such guard.
        /// </summary>
        public override List<ItemDataDetailItem> DataDetailList
        {
            get
            {
                List<ItemDataDetailItem> RetList = new List<ItemDataDetailItem>();
                RetList.Add(new ItemDataDetailItem("Attributes", FSUtil.GetFSAttrs((FileSystemInfo)m_DirInfo, false)));
                try
                {
                    RetList.Add(new ItemDataDetailItem("Last Access", m_DirInfo.LastAccessTime, new ItemDetailStrFormatLabelUIGenerator("{0:F}")));
                }
                catch (Exception AttrsExcep)
                {
                    RetList.Add(new ItemDataDetailItem("Last Access", AttrsExcep.Message, (Style)Application.Current.FindResource("ItemDetailErrorLabelStyle")));
                }
                try
                {
                    RetList.Add(new ItemDataDetailItem("Last Write", m_DirInfo.LastWriteTime, new ItemDetailStrFormatLabelUIGenerator("{0:F}")));
                }
                catch (Exception AttrsExcep)
                {
                    RetList.Add(new ItemDataDetailItem("Last Write", AttrsExcep.Message, (Style)Application.Current.FindResource("ItemDetailErrorLabelStyle")));
                }
                try
                {
                    RetList.Add(new ItemDataDetailItem("Created", m_DirInfo.CreationTime, new ItemDetailStrFormatLabelUIGenerator("{0:F}")));
                }
                catch (Exception AttrsExcep)
                {
                    RetList.Add(new ItemDataDetailItem("Created", AttrsExcep.Message, (Style)Application.Current.FindResource("ItemDetailErrorLabelStyle")));
                }
                return RetList;
            }
        }

        #endregion
    }
}
