/*
 * Computes folder space use for one volume in the background and feeds the results to a tree of
 * DiskFolder display items through the ItemListDataUpdater overrides. StartProcessing starts a
 * dedicated thread. That thread waits until the items on its start-wait list have been queued,
 * walks the directory tree recursively into ProcessVolumeSizeProcessItem entries, and hands those
 * entries to thread-pool workers that pull from a stack of queues. Folders the display registers
 * control how deep the walk goes, and folders registered after the start are added as late items
 * on a fresh queue level. The main loop is woken by an update event or a timeout; it moves through
 * the VolumeProcessingState values, throttles GUI refreshes with tick-count deadlines, and batches
 * child-list sorts on a timer that pauses processing while it runs. Most shared state is guarded
 * by one lock object, and Dispose runs ShutdownProcessing once to stop the workers and drop the
 * processing collections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.IO;
using com.belrenex.diskspectra.link;
using System.Windows.Input;
using System.Windows.Threading;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Disposal is one-shot: Dispose(bool) flips m_Disposed under the lock and only the first call
    /// reaches ShutdownProcessing.
    /// </summary>
    internal class ProcessVolumeSizes : ItemListDataUpdater, IDisposable
    {
        #region Constants
        /// <summary>
        /// Number of consecutive unregistered directory levels the initial walk enters. At that
        /// level a folder's item is created with the child-size flag set and recursion stops there.
        /// The constructor raises the working copy by one on larger machines.
        /// </summary>
        private const int c_UnregisteredProcessingDepth = 2;
        /// <summary>
        /// Main-loop wait timeout in milliseconds. Large registered sets stretch it, but it never
        /// drops below this value.
        /// </summary>
        private const int c_DefaultProcessingLoopWaitTime = 2500;
        /// <summary>
        /// Used two ways: as the 1000 ms delay before GUI updates are allowed again, and as the
        /// call count (every 1000th InitProcessing call) at which a mid-walk GUI refresh is tried.
        /// </summary>
        private const int c_InitProcessingUpdateFreq = 1000;
        #endregion

        #region Private Data members
        /// <summary>
        /// Worker cap, recomputed by the ProcessingState setter: 1 while Initializing or Updating,
        /// otherwise a multiple of the processor count.
        /// </summary>
        private int m_MaxPoolProcessingThreads = 1;
        private int m_UnregisteredProcessingDepth = c_UnregisteredProcessingDepth;
        private object m_ObjLock = new object();

        /// <summary>
        /// Always read and written under ObjLock through ProcessingState, whose setter may replace
        /// the requested state with a more accurate one.
        /// </summary>
        private VolumeProcessingState m_CurrentState = VolumeProcessingState.Created;
        private bool m_Disposed = false;
        private DriveInfo m_DriveInfo = null;
        private FileVolumeLinkInfo m_VolumeLink = null;
        private VolumeSpaceProcessor m_SpaceProcessor = null;
        private DiskFolder m_RootFolder = null;
        private List<DiskFolder> m_PendingChildItemUpdates = new List<DiskFolder>();
        private QuotaUserInfo m_QuotaUser = null;
        private SizeUseProcessType m_ProcessType = SizeUseProcessType.VolumeUse;
        private int m_MaxSubfolders = int.MaxValue;
        /// <summary>
        /// Starts true so that no final root update is pending before any work exists. Queuing a
        /// folder or starting a worker sets it false, which also turns the space processor on.
        /// </summary>
        private bool m_FinalRootUpdateCalled = true;
        private bool m_Started = false;
        private Thread m_ProcessingThread = null;
        /// <summary>
        /// Set only by ShutdownProcessing. Stopped polls it without taking the lock, and the main
        /// thread waits on it alongside the update and start events.
        /// </summary>
        private ManualResetEvent m_StopEvent = new ManualResetEvent(false);
        private int m_ActiveGUIUpdateTrackers = 0;
        /// <summary>
        /// Tick-count thresholds: 0 means disabled, and any other value lets the matching property
        /// report true once Environment.TickCount has passed it. Seeding both with the construction
        /// tick makes them true almost immediately.
        /// </summary>
        private int m_AllowGUIUpdates = Environment.TickCount;
        private int m_PushGUIUpdate = Environment.TickCount;
        /// <summary>
        /// Count of sorts the GUI side announced through IncGUIUpdatePendingSorts.
        /// DecGUIUpdatePendingSorts clamps it at zero, and the last DecGUIUpdateTrackers clears it.
        /// </summary>
        private int m_PendingGUIUpdateSorts = 0;
        /// <summary>
        /// Changed only with Interlocked. A non-zero value keeps the state at Calculating and holds
        /// back GUI update calls in GetGUIUpdateCallFolder.
        /// </summary>
        private int m_PendingDataUpdates = 0;
        /// <summary>
        /// Full path names of items whose internal data sort is running. Removing the last one
        /// while Sorting moves the state to Waiting.
        /// </summary>
        private HashSet<string> m_PendingItemInternalSorts = new HashSet<string>();
        /// <summary>
        /// The nesting count for PauseProcessing/ContinueProcessing. The monitor event is set only
        /// while the count is zero, so idle workers return from their waits immediately unless
        /// processing is paused.
        /// </summary>
        private int m_ProcessingPauseCounts = 0;
        private ManualResetEvent m_ProcessingPauseMonitor = new ManualResetEvent(true);
        /// <summary>
        /// True while this instance holds a pause on behalf of active folder expanders. It prevents
        /// a second pause, and the state setter forces Updating while it is set.
        /// </summary>
        private bool m_ExpandersPaused = false;

        private System.Timers.Timer m_PendingChildSortTimer = null;
        /// <summary>
        /// Items waiting for the next timed child-list sort batch. The timer callback swaps in a
        /// new list rather than clearing this one, so items added during a batch go into the next
        /// batch.
        /// </summary>
        private List<ItemListData> m_PendingChildSortItems = new List<ItemListData>();
        private bool m_PendingChildSortProcessing = false;
        private bool m_SortWhileProcessing = true;

        /// <summary>
        /// Auto-reset wake-up for the main loop. Workers, registration, pause release and sort
        /// completion set it so the loop re-evaluates state without waiting out its timeout.
        /// </summary>
        private AutoResetEvent m_UpdateEvent = new AutoResetEvent(false);
        private bool m_Stopped = false;
        /// <summary>
        /// The register queue and the name set are kept in step: QueueRegisterItem adds to both and
        /// DequeueRegisterItem removes from both, so each path is queued at most once at a time.
        /// </summary>
        private Queue<DiskFolder> m_RegisterQueue = new Queue<DiskFolder>();
        private HashSet<string> m_QueueNames = new HashSet<string>();
        /// <summary>
        /// Folders the display registered, keyed by DirectoryInfo.FullName. A registered directory
        /// resets the unregistered depth count during the walk and is reported as processing before
        /// it has an item.
        /// </summary>
        private Dictionary<string, DiskFolder> m_RegisteredItems = new Dictionary<string, DiskFolder>();
        /// <summary>
        /// Folders registered after processing started. The main loop drains them onto a new
        /// pending level and walks each one from its parent item.
        /// </summary>
        private Queue<DiskFolder> m_LateAddItems = new Queue<DiskFolder>();

        /// <summary>
        /// Per root-child-depth counters built during Initializing and dropped when the state
        /// leaves Initializing. ProcessingProgress reads them.
        /// </summary>
        private Dictionary<int, ProgressCountTracker> m_InitProcProgressTracking = null;

        private int m_UpdatedItemsCount = 0;
        private int m_PoolThreadCount = 0;
        private int m_InitProcCalledCount = 0;
        private int m_ActiveProcessingItems = 0;
        /// <summary>
        /// Items InitiateProcessing must see queued before the walk starts, grouped by GetHashCode.
        /// The start event is set when QueueDataItem empties the whole dictionary.
        /// </summary>
        private Dictionary<int, List<ItemListData>> m_ProcessingStartWaitItemList = new Dictionary<int, List<ItemListData>>();
        private ManualResetEvent m_ProcessingStartWaitEvent = new ManualResetEvent(false);
        /// <summary>
        /// Each scanned directory's item is stored in both maps, once by full path and once by its
        /// ProcessingID, so display items that cached an ID can skip the path lookup.
        /// </summary>
        private Dictionary<string, ProcessVolumeSizeProcessItem> m_ProcessItems = new Dictionary<string, ProcessVolumeSizeProcessItem>();
        private Dictionary<ulong, ProcessVolumeSizeProcessItem> m_ProcessIDItems = new Dictionary<ulong, ProcessVolumeSizeProcessItem>();
        /// <summary>
        /// The top queue is consumed first and emptied levels are popped lazily. A new level pushed
        /// for late additions therefore runs ahead of the older backlog, while items within one
        /// level keep FIFO order.
        /// </summary>
        private Stack<Queue<ProcessVolumeSizeProcessItem>> m_PendingItems = new Stack<Queue<ProcessVolumeSizeProcessItem>>();
        #endregion

        #region Enums
        /// <summary>
        /// Created and None appear only before the first state change; Done is set last in
        /// ShutdownProcessing and raises no ProcessingStateChanged event.
        /// </summary>
        internal enum VolumeProcessingState
        {
            None,
            Created,
            Initializing,
            Calculating,
            Updating,
            Waiting,
            Sorting,
            ShuttingDown,
            Done
        }
        #endregion

        #region Low-level utility classes
        /// <summary>
        /// Scoped pause: the constructor calls PauseProcessing and the first Dispose, or the
        /// finalizer, calls ContinueProcessing exactly once. A using block therefore holds the
        /// pause for its duration.
        /// </summary>
        internal class VolumeProcessingPauser : IDisposable
        {
            private ProcessVolumeSizes m_Processor;
            private bool m_Disposed = false;
            private object m_LockObj = new object();

            private object ObjLock
            {
                get
                {
                    return m_LockObj;
                }
            }

            private void Dispose(bool Disposing)
            {
                lock (ObjLock)
                {
                    if (!m_Disposed)
                    {
                        m_Processor.ContinueProcessing();
                        m_Disposed = true;
                    }
                }
            }

            public VolumeProcessingPauser(ProcessVolumeSizes Processor)
            {
                m_Processor = Processor;
                m_Processor.PauseProcessing();
            }

            ~VolumeProcessingPauser()
            {
                this.Dispose(false);
                GC.SuppressFinalize(this);
            }

            public void Dispose()
            {
                this.Dispose(true);
            }
        }
        #endregion

        #region Event Handlers
        public delegate void ProcessingStateUpdateFunc(object sender, ProcessStateChangeEventArgs args);
        public event ProcessingStateUpdateFunc ProcessingStateChanged;

        public event EventHandler ProcessingItemsGUIUpdated;

        public delegate void ProcessingErrorNoticeFunc(object sender, ErrorEventArgs args);
        public event ProcessingErrorNoticeFunc ProcessingError;
        #endregion

        #region Private Properties
        private object ObjLock
        {
            get
            {
                return m_ObjLock;
            }
        }

        /// <summary>
        /// Checks the stop event first so that most calls avoid the lock; m_Stopped is also set by
        /// shutdown under the lock.
        /// </summary>
        private bool Stopped
        {
            get
            {
                if (m_StopEvent.WaitOne(0))
                {
                    return true;
                }

                lock (ObjLock)
                {
                    return m_Stopped;
                }
            }
        }

        /// <summary>
        /// A forced-push deadline: true once six seconds have passed since it was armed. Setting it
        /// true arms it only when no GUI update trackers are active and no deadline is already
        /// running. Setting it false, or setting it while a tracker is active, clears the deadline.
        /// </summary>
        private bool GUIUpdateDue
        {
            get
            {
                lock (ObjLock)
                {
                    if (m_PushGUIUpdate == 0)
                    {
                        return false;
                    }

                    return (m_PushGUIUpdate < Environment.TickCount);
                }
            }
            set
            {
                lock (ObjLock)
                {
                    if ((value) && (m_ActiveGUIUpdateTrackers == 0))
                    {
                        if (m_PushGUIUpdate == 0)
                        {
                            m_PushGUIUpdate = Environment.TickCount + (6 * 1000);
                        }
                    }
                    else
                    {
                        m_PushGUIUpdate = 0;
                    }
                }
            }
        }

        /// <summary>
        /// A throttle: true once the armed tick threshold has passed. Setting it true with no
        /// active trackers arms the threshold 1000 ms ahead if it was disabled, and gives pending
        /// child sorts a timer. Any other set disables updates until re-armed.
        /// </summary>
        private bool GUIUpdatesAllowed
        {
            get
            {
                lock (ObjLock)
                {
                    if (m_AllowGUIUpdates == 0)
                    {
                        return false;
                    }

                    return (m_AllowGUIUpdates < Environment.TickCount);
                }
            }
            set
            {
                lock (ObjLock)
                {
                    if ((value) && (m_ActiveGUIUpdateTrackers == 0))
                    {
                        if (m_AllowGUIUpdates == 0)
                        {
                            m_AllowGUIUpdates = Environment.TickCount  + c_InitProcessingUpdateFreq;

                            CreatePendingSortTimer(false, false);
                        }
                    }
                    else
                    {
                        m_AllowGUIUpdates = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Marks whether the last root refresh after all work finished has been issued. Changing it
        /// toggles the space processor's IsActive to the opposite value, and setting it true wakes
        /// the main loop.
        /// </summary>
        public bool FinalRootUpdateCalled
        {
            get
            {
                lock (ObjLock)
                {
                    return m_FinalRootUpdateCalled;
                }
            }
            private set
            {
                lock (ObjLock)
                {
                    if (m_FinalRootUpdateCalled == value)
                    {
                        return;
                    }

                    m_FinalRootUpdateCalled = value;

                    m_SpaceProcessor.IsActive = (! m_FinalRootUpdateCalled);

                    if (value)
                    {
                        m_UpdateEvent.Set();
                    }
                }
            }
        }

        /// <summary>
        /// True while any GUI or item sort is queued or a timed sort batch is running. The
        /// ProcessingState setter uses it to choose Sorting over Waiting.
        /// </summary>
        public override bool SortsPending
        {
            get
            {
                lock (ObjLock)
                {
                    if (this.SortItemsPending)
                    {
                        return true;
                    }

                    return this.m_PendingChildSortProcessing;
                }
            }
        }

        /// <summary>
        /// Reads the active-item counter without the lock as a fast path, then counts all pending
        /// levels under the lock.
        /// </summary>
        public bool ItemsPendingOrProcessing
        {
            get
            {
                if (m_ActiveProcessingItems > 0)
                {
                    return true;
                }

                lock (ObjLock)
                {
                    bool PendingItems = (this.PendingItemsCount > 0);

                    return PendingItems;
                }
            }
        }

        public override bool DataUpdatesPending
        {
            get
            {
                {
                    if (m_PendingDataUpdates > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// True only when MaxSubfoldersDisplayed was applied, which the constructor does only when
        /// sorting while processing.
        /// </summary>
        public bool LimitSubfolderDisplay
        {
            get
            {
                return (! (m_MaxSubfolders == int.MaxValue));
            }
        }

        private bool SortItemsPending
        {
            get
            {
                lock (ObjLock)
                {
                    if (m_PendingGUIUpdateSorts > 0)
                    {
                        return true;
                    }

                    if (m_PendingChildSortItems.Count > 0)
                    {
                        return true;
                    }

                    return DataItemsSorting;
                }
            }
        }

        public bool ActiveFolderSorting
        {
            get
            {
                return m_SortWhileProcessing;
            }
        }

        public int MaxDisplaySubfolders
        {
            get
            {
                return m_MaxSubfolders;
            }
        }

        public DiskFolder BaseFolder
        {
            get
            {
                return m_RootFolder;
            }
        }

        /// <summary>
        /// NaN in every state other than Initializing and Calculating. During Initializing the
        /// value is capped at 0.95, and during Calculating at 0.99.
        /// </summary>
        public double ProcessingProgress
        {
            get
            {
                double Result = Double.NaN;

                lock (ObjLock)
                {
                    switch (this.ProcessingState)
                    {
                        case VolumeProcessingState.Initializing:
                            // Before any depth has been counted, Initializing reports 0 rather
                            // than NaN.
                            if (object.ReferenceEquals(null, this.m_InitProcProgressTracking))
                            {
                                return 0.0;
                            }

                            Result = 0.0;
                            foreach (int Depth in this.m_InitProcProgressTracking.Keys)
                            {
                                ProgressCountTracker ProgressInfo = this.m_InitProcProgressTracking[Depth];
                                int SearchDepth;

                                if (ProgressInfo.ItemsDone == 0)
                                {
                                    continue;
                                }

                                // Each depth adds (ItemsDone - 1) / ItemsToDo, divided by
                                // (ItemsToDo + 1) of every shallower depth. For example, with
                                // depth 0 at 1 to do and depth 1 at 5 done of 10, depth 0 adds 0
                                // and depth 1 adds 4 / 10 / 2 = 0.2.
                                double FractionStep = (double)ProgressInfo.ItemsDone - 1.0;
                                SearchDepth = Depth;

                                FractionStep /= ProgressInfo.ItemsToDo;

                                while (SearchDepth > 0)
                                {
                                    ProgressCountTracker DepthInfo = this.m_InitProcProgressTracking[SearchDepth - 1];

                                    FractionStep /= ((double)DepthInfo.ItemsToDo + 1.0);
                                    SearchDepth--;
                                }

                                Result += FractionStep;
                            }

                            if (Result > 0.95)
                            {
                                Result = 0.95;
                            }

                            break;

                        case VolumeProcessingState.Calculating:
                            // Items neither pending nor held by a running worker, as a share of
                            // all items. With 200 items, 50 pending and 4 workers, the result is
                            // 146 / 200 = 0.73.
                            Result = (this.m_ProcessItems.Count - this.PendingItemsCount - m_PoolThreadCount);
                            Result /= this.m_ProcessItems.Count;

                            if (Result > 0.99)
                            {
                                Result = 0.99;
                            }

                            break;

                        default:
                            break;
                    }
                }

                return Result;
            }
        }


        private bool DataItemsSorting
        {
            get
            {
                lock (ObjLock)
                {
                    return (m_PendingItemInternalSorts.Count > 0);
                }
            }
        }

        public bool IsActiveState
        {
            get
            {
                lock (ObjLock)
                {
                    switch (this.m_CurrentState)
                    {
                        case VolumeProcessingState.Calculating:
                        case VolumeProcessingState.Initializing:
                        case VolumeProcessingState.Sorting:
                        case VolumeProcessingState.Updating:
                            return true;
                        default:
                            return false;
                    }
                }
            }
        }

        /// <summary>
        /// The setter takes the requested state as a hint. A change is raised to listeners outside
        /// the lock, except for Done. The root's displayable property is refreshed whenever Waiting
        /// is entered or left.
        /// </summary>
        public VolumeProcessingState ProcessingState
        {
            get
            {
                lock (ObjLock)
                {
                    return this.m_CurrentState;
                }
            }
            private set
            {
                VolumeProcessingState UpdateState = value;
                VolumeProcessingState OldState = VolumeProcessingState.None;

                lock (ObjLock)
                {
                    // Queued registrations, late additions or an expander pause force Updating. A
                    // request for Waiting is refined in order to Updating when items are pending,
                    // Calculating when data updates or workers are active, or Sorting when sorts
                    // or child-list changes are outstanding.
                    if (UpdateState != VolumeProcessingState.Updating)
                    {
                        if ((this.m_RegisterQueue.Count > 0) ||
                            (this.m_LateAddItems.Count > 0) ||
                            (this.m_ExpandersPaused))
                        {
                            UpdateState = VolumeProcessingState.Updating;
                        }
                        else if (UpdateState == VolumeProcessingState.Waiting)
                        {
                            if (this.PendingItemsCount > 0)
                            {
                                UpdateState = VolumeProcessingState.Updating;
                            }
                            else if ((this.DataUpdatesPending) ||
                                     (m_ActiveProcessingItems > 0))
                            {
                                UpdateState = VolumeProcessingState.Calculating;
                            }
                            else if ((this.SortsPending) ||
                                     (this.m_PendingChildItemUpdates.Count > 0))
                            {
                                UpdateState = VolumeProcessingState.Sorting;
                            }
                        }
                    }
                    
                    // Re-setting the current state is a no-op, so callers can assign freely from
                    // the loops without raising duplicate events.
                    if (this.m_CurrentState == UpdateState)
                    {
                        return;
                    }

                    OldState = this.m_CurrentState;
                    this.m_CurrentState = UpdateState;

                    // The init progress counters are only meaningful during the walk, so they are
                    // dropped when Initializing ends.
                    if (OldState == VolumeProcessingState.Initializing)
                    {
                        this.m_InitProcProgressTracking = null;
                    }

                    if ((UpdateState == VolumeProcessingState.Initializing) ||
                        (UpdateState == VolumeProcessingState.Updating))
                    {
                        this.m_MaxPoolProcessingThreads = 1;
                    }
                    else
                    {
                        // The walk and late additions run one worker; other states allow 2 workers
                        // on a single-processor machine or three per processor otherwise, for
                        // example 12 on four processors.
                        this.m_MaxPoolProcessingThreads = Environment.ProcessorCount *
                                                         ((Environment.ProcessorCount == 1) ? 2 : 3);
                    }
                }

                if (UpdateState != VolumeProcessingState.Done)
                {
                    this.OnProcessingStateChanged(OldState, UpdateState);
                }

                if ((UpdateState == VolumeProcessingState.Waiting) ||
                    (OldState == VolumeProcessingState.Waiting))
                {
                    this.m_RootFolder.UpdateDisplayableProperty();
                }
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// The flag is tested and set under the lock, so concurrent or repeated calls run shutdown
        /// only once.
        /// </summary>
        private void Dispose(bool Disposing)
        {
            lock (ObjLock)
            {
                if (this.m_Disposed)
                {
                    return;
                }

                this.m_Disposed = true;
            }

            // dispose managed retainers
            this.ShutdownProcessing();
        }

        ~ProcessVolumeSizes()
        {
            this.Dispose(false);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Event Support Methods
        /// <summary>
        /// Each raiser copies the handler under the lock and invokes it outside, so a handler that
        /// calls back into this object does not do so while the lock is held, and
        /// ShutdownProcessing can null the events concurrently.
        /// </summary>
        private void OnProcessingItemsGUIUpdated()
        {
            EventHandler EventTrigger = null;
            EventArgs e = new EventArgs();

            lock (this.ObjLock)
            {
                EventTrigger = this.ProcessingItemsGUIUpdated;
            }

            if (object.ReferenceEquals(null, EventTrigger))
            {
                return;
            }

            EventTrigger(this, e);
        }

        public void OnProcessingError(Exception Err)
        {
            ProcessingErrorNoticeFunc EventTrigger = null;
            ErrorEventArgs e = new ErrorEventArgs("Volume Use Processing", Err);

            lock (this.ObjLock)
            {
                EventTrigger = this.ProcessingError;
            }

            if (object.ReferenceEquals(null, EventTrigger))
            {
                return;
            }

            EventTrigger(this, e);
        }

        private void OnProcessingStateChanged(VolumeProcessingState OldState, VolumeProcessingState NewState)
        {
            ProcessingStateUpdateFunc EventTrigger = null;
            ProcessStateChangeEventArgs e = new ProcessStateChangeEventArgs(OldState, NewState);

            lock (this.ObjLock)
            {
                EventTrigger = this.ProcessingStateChanged;
            }

            if (object.ReferenceEquals(null, EventTrigger))
            {
                return;
            }

            EventTrigger(this, e);
        }
        #endregion

        #region Processing Utility Methods
        /// <summary>
        /// Registration is decided by DirectoryInfo.FullName, matching the key RegisterDataItem
        /// stores.
        /// </summary>
        private bool IsRegistered(DirectoryInfo DirInfo)
        {
            lock (ObjLock)
            {
                if (object.ReferenceEquals(null, DirInfo))
                {
                    return false;
                }

                return m_RegisteredItems.ContainsKey(DirInfo.FullName);
            }
        }

        private bool IsRegistered(DiskFolder FolderInfo)
        {
            if (object.ReferenceEquals(null, FolderInfo))
            {
                return false;
            }

            return IsRegistered(FolderInfo.DirInfo);
        }

        /// <summary>
        /// Counts one finished walk step for progress. Only every 1000th call tries a GUI refresh;
        /// when one is warranted, it disables further updates until re-armed and re-enables them if
        /// the update call throws.
        /// </summary>
        private void InitProcessingCalled(int AtProcessingDepth, int AtRootChildDepth)
        {
            DiskFolder GUIUpdateCallInstance = null;

            this.IncInitProcessingProgressDoneItems(AtRootChildDepth);

            if ((Interlocked.Increment(ref this.m_InitProcCalledCount) % c_InitProcessingUpdateFreq) != 0)
            {
                return;
            }

            lock (this.ObjLock)
            {
                GUIUpdateCallInstance = this.GetGUIUpdateCallFolder();

                if (!object.ReferenceEquals(null, GUIUpdateCallInstance))
                {
                    GUIUpdatesAllowed = false;
                }
            }

            if (object.ReferenceEquals(null, GUIUpdateCallInstance))
            {
                return;
            }

            try
            {
                GUIUpdateCallInstance.UpdateDataProcessorStatus(true, false, true, ItemListData.ProcessingPriority.Normal);
            }
            catch
            {
                this.GUIUpdatesAllowed = true;
            }
        }

        /// <summary>
        /// Both lookups return null for unknown keys, and callers treat null as "not yet scanned".
        /// </summary>
        private ProcessVolumeSizeProcessItem FindProcessItem(string ItemName)
        {
            ProcessVolumeSizeProcessItem Result = null;

            lock (ObjLock)
            {
                if (m_ProcessItems.TryGetValue(ItemName, out Result))
                {
                    return Result;
                }
            }

            return null;
        }

        private ProcessVolumeSizeProcessItem FindProcessItem(ulong ItemID)
        {
            ProcessVolumeSizeProcessItem Result = null;

            lock (ObjLock)
            {
                if (m_ProcessIDItems.TryGetValue(ItemID, out Result))
                {
                    return Result;
                }
            }

            return null;
        }

        /// <summary>
        /// Pushes an empty queue so that items queued afterwards are taken before anything already
        /// waiting on lower levels.
        /// </summary>
        private void PreparePendingItemLevel()
        {
            lock (ObjLock)
            {
                m_PendingItems.Push(new Queue<ProcessVolumeSizeProcessItem>());
            }
        }

        /// <summary>
        /// Creates a first level when the stack is empty. The Queued flag is set after the lock is
        /// released.
        /// </summary>
        private void QueueVolumeSizeItem(ProcessVolumeSizeProcessItem NewItem)
        {
            lock (ObjLock)
            {
                if (m_PendingItems.Count == 0)
                {
                    PreparePendingItemLevel();
                }

                m_PendingItems.Peek().Enqueue(NewItem);
            }

            NewItem.Queued = true;
        }

        /// <summary>
        /// Pops exhausted levels on the way down, so the stack never keeps an empty level in front
        /// of a non-empty one. Returns null only when every level is empty.
        /// </summary>
        private ProcessVolumeSizeProcessItem DequeuVolumeSizeItem()
        {
            lock (ObjLock)
            {
                while (m_PendingItems.Count > 0)
                {
                    if (m_PendingItems.Peek().Count == 0)
                    {
                        m_PendingItems.Pop();
                        continue;
                    }

                    return m_PendingItems.Peek().Dequeue();
                }
            }

            return null;
        }

        /// <summary>
        /// Same level pruning as the dequeue, but leaves the item in place. Callers use it to test
        /// readiness before dequeuing.
        /// </summary>
        private ProcessVolumeSizeProcessItem TopVolumeSizeItem
        {
            get
            {
                lock (ObjLock)
                {
                    while (m_PendingItems.Count > 0)
                    {
                        if (m_PendingItems.Peek().Count == 0)
                        {
                            m_PendingItems.Pop();
                            continue;
                        }

                        return m_PendingItems.Peek().Peek();
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Sums every level. The cost grows with the stack depth and the sum is taken under the
        /// lock.
        /// </summary>
        private int PendingItemsCount
        {
            get
            {
                int Result = 0;

                lock (ObjLock)
                {
                    foreach (Queue<ProcessVolumeSizeProcessItem> Level in m_PendingItems)
                    {
                        Result += Level.Count;
                    }
                }

                return Result;
            }
        }

        /// <summary>
        /// Its callers in this class hold ObjLock when they call it.
        /// </summary>
        private bool IsItemQueued(string ItemName)
        {
            return m_QueueNames.Contains(ItemName);
        }

        private bool IsItemQueued(DiskFolder CheckItem)
        {
            return IsItemQueued(CheckItem.FullPathName);
        }

        /// <summary>
        /// Re-queuing a folder means the final root update has to be redone, so it is cleared here.
        /// </summary>
        private void QueueRegisterItem(DiskFolder NewItem)
        {
            if (IsItemQueued(NewItem))
            {
                return;
            }

            m_QueueNames.Add(NewItem.FullPathName);
            m_RegisterQueue.Enqueue(NewItem);

            this.FinalRootUpdateCalled = false;
        }

        private DiskFolder DequeueRegisterItem()
        {
            DiskFolder Result = null;

            if (m_RegisterQueue.Count == 0)
            {
                return null;
            }

            Result = m_RegisterQueue.Dequeue();

            m_QueueNames.Remove(Result.FullPathName);

            return Result;
        }

        /// <summary>
        /// Counts ignore non-positive additions and negative depths. A depth's tracker is created
        /// on first use with the given count.
        /// </summary>
        private void UpdateInitProcessingProgressToDoItems(int ProcessingDepth, int AddCount)
        {
            if (AddCount < 1)
            {
                return;
            }

            if (ProcessingDepth < 0)
            {
                return;
            }

            lock (this.ObjLock)
            {
                if (object.ReferenceEquals(null, this.m_InitProcProgressTracking))
                {
                    this.m_InitProcProgressTracking = new Dictionary<int, ProgressCountTracker>();
                }

                if (!this.m_InitProcProgressTracking.ContainsKey(ProcessingDepth))
                {
                    this.m_InitProcProgressTracking.Add(ProcessingDepth, new ProgressCountTracker(AddCount));
                    return;
                }

                this.m_InitProcProgressTracking[ProcessingDepth].ItemsToDo += AddCount;
            }
        }

        /// <summary>
        /// Completion for a depth that was never given a to-do count is dropped, so progress only
        /// reflects depths with known totals.
        /// </summary>
        private void IncInitProcessingProgressDoneItems(int ProcessingDepth)
        {
            if (ProcessingDepth < 0)
            {
                return;
            }

            lock (this.ObjLock)
            {
                if (object.ReferenceEquals(null, this.m_InitProcProgressTracking))
                {
                    return;
                }

                if (!this.m_InitProcProgressTracking.ContainsKey(ProcessingDepth))
                {
                    return;
                }

                this.m_InitProcProgressTracking[ProcessingDepth].ItemsDone++;
            }
        }

        /// <summary>
        /// Depth-first walk that creates or reuses an item per directory, links it to its parent,
        /// queues it, and marks it ready only after its children were walked, so parents become
        /// processable after their subtrees. Returns false only when processing stopped, which ends
        /// the whole recursion.
        /// </summary>
        private bool InitProcessing(DirectoryInfo AddInfo, ProcessVolumeSizeProcessItem ParentItem,
                                    int NonRegisteredDepth, int RootChildDepth)
        {
            if (object.ReferenceEquals(null, AddInfo))
            {
                return (! this.Stopped);
            }

            // A call without a parent starts a walk at its own directory, which counts as one item
            // at depth 0.
            if (object.ReferenceEquals(null, ParentItem))
            {
                lock (this.ObjLock)
                {
                    UpdateInitProcessingProgressToDoItems(RootChildDepth = 0, 1);
                }
            }

            // Reaching a registered folder, or the walk's start, arms the forced GUI push.
            if (NonRegisteredDepth == 0)
            {
                this.GUIUpdateDue = true;
            }

            // The count restarts at every registered directory. With a limit of 2, an unregistered
            // child of a registered folder is at 1 and its unregistered grandchild is at 2, where
            // the walk stops descending.
            if (IsRegistered(AddInfo))
            {
                NonRegisteredDepth = 0;
            }
            else
            {
                NonRegisteredDepth++;
            }

            // Progress depth is counted from the root's children, so the root and its direct
            // children share level 0 for a parented call.
            InitProcessingCalled(NonRegisteredDepth, (object.ReferenceEquals(null, ParentItem)) ? 0 : 
                                                                    GetRootChildDepth(AddInfo, true));

            // The last constructor argument is true when the unregistered limit is reached or the
            // directory is a reparse point, the same cases in which the walk does not enter the
            // directory.
            ProcessVolumeSizeProcessItem NewItem =
                        new ProcessVolumeSizeProcessItem(ParentItem, this.m_SpaceProcessor, AddInfo,
                                               ((NonRegisteredDepth >= m_UnregisteredProcessingDepth) ||
                                                ((AddInfo.Attributes & FileAttributes.ReparsePoint) ==
                                                            FileAttributes.ReparsePoint))
                                                           );

            bool FoundExisting = false;

            lock (ObjLock)
            {
                if (Stopped)
                {
                    return false;
                }

                ProcessVolumeSizeProcessItem ExistItem = FindProcessItem(AddInfo.FullName);

                FoundExisting = (!object.ReferenceEquals(null, ExistItem));

                // A directory already known keeps its existing item; it is re-queued only if the
                // flag changed and it is not already waiting.
                if (FoundExisting)
                {
                    if (ExistItem.UpdateIncludeChildFolderSizes(NewItem.IncludeChildFolderSizes))
                    {
                        if (!ExistItem.Queued)
                        {
                            QueueVolumeSizeItem(ExistItem);
                        }
                    }

                    NewItem = ExistItem;
                }
                else
                {
                    // New items are entered into both lookup maps before being queued, so workers
                    // and display lookups can find them at once.
                    m_ProcessItems.Add(AddInfo.FullName, NewItem);
                    m_ProcessIDItems.Add(NewItem.ProcessingID, NewItem);

                    QueueVolumeSizeItem(NewItem);
                }
            }

            if ((!FoundExisting) && (!object.ReferenceEquals(null, ParentItem)))
            {
                ParentItem.AddChild(NewItem);
            }

            // Enumeration or recursion failures are swallowed, so one unreadable subtree does not
            // end the walk. A false return from a child is passed up unchanged.
            if ((NonRegisteredDepth < m_UnregisteredProcessingDepth) &&
                ((AddInfo.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint))
            {
                try
                {
                    DirectoryInfo[] ChildDirs = AddInfo.GetDirectories();

                    if (!object.ReferenceEquals(null, ParentItem))
                    {
                        RootChildDepth++;
                    }

                    // The child count is registered as work at the next root-child depth before
                    // recursing, so progress has a denominator before any child completes.
                    UpdateInitProcessingProgressToDoItems(RootChildDepth, ChildDirs.Length);

                    foreach (DirectoryInfo Child in ChildDirs)
                    {
                        if (!InitProcessing(Child, NewItem, NonRegisteredDepth, RootChildDepth))
                        {
                            return false;
                        }
                    }
                }
                catch { }
            }

            // Marking the item ready and checking the pool together under the lock lets a worker
            // start as soon as the top item can be processed.
            lock (this.ObjLock)
            {
                NewItem.ReadyForProcessing = true;
                this.CheckPoolThreads();
            }

            return true;
        }

        /// <summary>
        /// Thread-pool worker that keeps taking ready items from the top of the pending stack until
        /// none is ready, processing stops, or a walk-phase worker sees the walk end. Items whose
        /// processing reports unfinished are re-queued. The worker count is always decremented and
        /// the loop woken on exit.
        /// </summary>
        private void ProcessingPoolRun(object StateInfo)
        {
            bool Looping = true;
            bool TestInit = false;

            try
            {
                try
                {
                    try
                    {
                        // Workers started during the walk or during late additions run at lower
                        // priority and are marked so they can retire early.
                        if ((this.ProcessingState == VolumeProcessingState.Initializing) || 
                            (this.ProcessingState == VolumeProcessingState.Updating))
                        {
                            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                            TestInit = true;
                        }
                    }
                    catch { }

                    long LoopCount = 0;

                    while (Looping)
                    {
                        ProcessVolumeSizeProcessItem TestItem = null;

                        // A walk-phase worker checks the state on its first pass and every 100th
                        // pass after that, and exits once the state is no longer Initializing.
                        if (((TestInit) && ((LoopCount % 100) == 0) &&
                            (this.ProcessingState != VolumeProcessingState.Initializing)) ||
                            (Stopped))
                        {
                            break;
                        }

                        lock (ObjLock)
                        {
                            // Items are taken only when processing is not paused and the top item
                            // is ready; the ready check is evaluated under the same lock as the
                            // dequeue.
                            if ((m_ProcessingPauseCounts == 0) &&
                                (PendingItemsCount > 0) &&
                                (TopVolumeSizeItem.GetReadyForProcessingAndClearQueued()))
                            {
                                TestItem = DequeuVolumeSizeItem();
                            }
                        }

                        // With nothing to do, the worker wakes the main loop if all work is
                        // finished, then retries twice. The pause monitor makes these waits
                        // instant when not paused, or up to 400 and 500 ms when paused. The worker
                        // exits if both retries find nothing.
                        if (object.ReferenceEquals(null, TestItem))
                        {
                            if (!ItemsPendingOrProcessing)
                            {
                                m_UpdateEvent.Set();
                            }

                            Looping = false;
                            m_ProcessingPauseMonitor.WaitOne(400);

                            lock (ObjLock)
                            {
                                if ((m_ProcessingPauseCounts == 0) &&
                                    (PendingItemsCount > 0) &&
                                    (TopVolumeSizeItem.GetReadyForProcessingAndClearQueued()))
                                {
                                    TestItem = DequeuVolumeSizeItem();
                                }
                            }

                            if (object.ReferenceEquals(null, TestItem))
                            {
                                m_ProcessingPauseMonitor.WaitOne(500);

                                lock (ObjLock)
                                {
                                    if ((m_ProcessingPauseCounts == 0) &&
                                        (PendingItemsCount > 0) &&
                                        (TopVolumeSizeItem.GetReadyForProcessingAndClearQueued()))
                                    {
                                        TestItem = DequeuVolumeSizeItem();
                                    }
                                }
                            }
                        }

                        if (Stopped)
                        {
                            Looping = false;
                        }
                        else if (!object.ReferenceEquals(null, TestItem))
                        {
                            Looping = true;

                            Interlocked.Increment(ref m_ActiveProcessingItems);

                            try
                            {
                                // An item that reports unfinished and is neither done nor already
                                // queued goes back on the current top level.
                                if ((! TestItem.DoProcessing(m_QuotaUser, m_ProcessType)) && 
                                    (! TestItem.ThisItemDoneProcessing) &&
                                    (! TestItem.Queued))
                                {
                                    QueueVolumeSizeItem(TestItem);
                                }
                            }
                            finally
                            {
                                Interlocked.Decrement(ref m_ActiveProcessingItems);
                            }

                            lock (ObjLock)
                            {
                                // Counts processed items since the last GUI refresh;
                                // GetGUIUpdateCallFolder treats a non-zero count as a reason to
                                // refresh.
                                m_UpdatedItemsCount++;
                            }
                        }

                        LoopCount++;
                    }
                }
                catch { }
            }
            finally
            {
                lock (ObjLock)
                {
                    m_PoolThreadCount--;
                    m_UpdateEvent.Set();
                }
            }
        }

        /// <summary>
        /// Starts at most one worker per call, and only while pending items outnumber workers, the
        /// cap allows more, and the top item is ready. A started worker also clears
        /// FinalRootUpdateCalled.
        /// </summary>
        private void CheckPoolThreads()
        {
            lock (ObjLock)
            {
                if ((PendingItemsCount > m_PoolThreadCount) &&
                    (m_PoolThreadCount < m_MaxPoolProcessingThreads) &&
                    (TopVolumeSizeItem.ReadyForProcessing) &&
                    (ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessingPoolRun))))
                {
                    m_PoolThreadCount++;

                    this.FinalRootUpdateCalled = false;
                }
            }
        }

        /// <summary>
        /// Returns the root when a GUI refresh should run, or null otherwise. Nothing is returned
        /// while updates are throttled. When updates are allowed, the checks run in order: all work
        /// done without a final update; a forced push is due; data updates are pending (null); not
        /// yet started, or items updated since the last refresh.
        /// </summary>
        private DiskFolder GetGUIUpdateCallFolder()
        {
            lock (this.ObjLock)
            {
                if (this.GUIUpdatesAllowed)
                {
                    if ((!ItemsPendingOrProcessing) && (!m_FinalRootUpdateCalled))
                    {
                        return m_RootFolder;
                    }

                    if (GUIUpdateDue)
                    {
                        return m_RootFolder;
                    }

                    if (DataUpdatesPending)
                    {
                        return null;
                    }

                    if (((! m_Started) ||
                        (m_UpdatedItemsCount > 0)))
                    {
                        return m_RootFolder;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Body of the primary processing thread. It waits for the start signal, registers queued
        /// folders, walks the tree, and then loops on the update event: draining registrations and
        /// late additions, choosing the state, issuing GUI refreshes and detecting completion until
        /// stopped. Any exception ends the thread and is reported through ProcessingError.
        /// </summary>
        private void ProcessingRun()
        {
            int CurWaitTime = c_DefaultProcessingLoopWaitTime;

            try
            {
                // WaitAny returns 0 for the start event and 1 for the stop event.
                int Signal = WaitHandle.WaitAny(new WaitHandle[] { m_ProcessingStartWaitEvent, m_StopEvent });

                if ((Signal > 0) && Stopped)
                {
                    return;
                }

                // Items queued before the start are only recorded here because m_Started is still
                // false. The walk then sees them as registered and descends deeper beneath them.
                lock (ObjLock)
                {
                    while (m_RegisterQueue.Count > 0)
                    {
                        RegisterDataItem(DequeueRegisterItem());
                    }

                    m_Started = true;
                }

                this.InitProcessing(m_RootFolder.DirInfo, null, 0, 0);

                this.ProcessingState = VolumeProcessingState.Calculating;
                WaitHandle[] ProcessingEvents = new WaitHandle[] { m_StopEvent, m_UpdateEvent };

                while (!Stopped)
                {
                    // Index 0 is the stop event, and the loop condition then ends the thread. An
                    // update signal or a timeout both fall through to a full pass.
                    int Signalled = WaitHandle.WaitAny(ProcessingEvents, CurWaitTime);

                    CurWaitTime = c_DefaultProcessingLoopWaitTime;

                    if (Signalled == 0)
                    {
                        continue;
                    }

                    DiskFolder GUIUpdateFolder = null;
                    List<DiskFolder> LateAddList = null;

                    this.CheckPoolThreads();

                    lock (this.ObjLock)
                    {
                        if (Stopped)
                        {
                            break;
                        }

                        // While paused, registrations and late additions stay queued; the state
                        // setter keeps reporting Updating because the queues are non-empty.
                        if (m_ProcessingPauseCounts == 0)
                        {
                            while (m_RegisterQueue.Count > 0)
                            {
                                FinalRootUpdateCalled = false;

                                ProcessingState = VolumeProcessingState.Updating;

                                RegisterDataItem(DequeueRegisterItem());
                            }

                            if (m_LateAddItems.Count > 0)
                            {
                                // Late additions get a fresh pending level so their items run
                                // ahead of the existing backlog.
                                this.PreparePendingItemLevel();

                                FinalRootUpdateCalled = false;

                                ProcessingState = VolumeProcessingState.Updating;

                                while (m_LateAddItems.Count > 0)
                                {
                                    ((LateAddList == null) ? (LateAddList = new List<DiskFolder>()) : (LateAddList)).Add(m_LateAddItems.Dequeue());
                                }
                            }
                        }

                        // Once the final root update has been issued, the loop only settles the
                        // state, and the setter may turn Waiting into Sorting or Calculating.
                        if (FinalRootUpdateCalled)
                        {
                            ProcessingState = VolumeProcessingState.Waiting;
                        }
                        else
                        {
                            bool FinalUpdate = false;

                            ProcessingState = ((LateAddList != null) && (LateAddList.Count > 0)) ||
                                              m_ExpandersPaused ?
                                                        VolumeProcessingState.Updating : VolumeProcessingState.Calculating;

                            GUIUpdateFolder = GetGUIUpdateCallFolder();

                            // Completion requires a refresh to be warranted, no item pending or
                            // running, and the root directory's own item to be done. It then
                            // issues the last Immediate refresh and queues the root's child sort.
                            if ((GUIUpdateFolder != null) && (! ItemsPendingOrProcessing) &&
                                (m_ProcessItems[m_RootFolder.DirInfo.FullName].DoneProcessing))
                            {
                                FinalUpdate = true;
                            }

                            if (FinalUpdate)
                            {
                                ProcessingState = VolumeProcessingState.Sorting;

                                FinalRootUpdateCalled = true;

                                GUIUpdateFolder = m_RootFolder;

                                GUIUpdateFolder.ClearProcessingResults(true);
                                QueueChildItemSort(GUIUpdateFolder, false);
                            }
                            else if (m_ProcessingPauseCounts > 0)
                            {
                                GUIUpdateFolder = null;
                            }
                        }

                        // Large trees slow the loop: above 1024 registered folders the wait
                        // becomes half the count in milliseconds, for example 4000 ms for 8000
                        // folders, never below the default.
                        if (m_RegisteredItems.Count > 1024)
                        {
                            CurWaitTime = Math.Max(m_RegisteredItems.Count >> 1, c_DefaultProcessingLoopWaitTime);
                        }

                        if (!object.ReferenceEquals(null, GUIUpdateFolder))
                        {
                            m_UpdatedItemsCount = 0;
                        }
                    }

                    if (!object.ReferenceEquals(null, LateAddList))
                    {
                        this.ProcessingState = VolumeProcessingState.Updating;

                        foreach (DiskFolder AddItem in LateAddList)
                        {
                            ProcessVolumeSizeProcessItem ParentItem = null;

                            // Folders outside the root give -1 and are skipped.
                            int RootChildDepth = this.GetRootChildDepth(AddItem.DirInfo, true);

                            if (RootChildDepth < 0)
                            {
                                continue;
                            }

                            lock (ObjLock)
                            {
                                try
                                {
                                    // The parent is found by the cached processing ID or by the
                                    // parent path. A missing key throws inside the try and leaves
                                    // the parent null, so the folder is walked as a new top.
                                    ParentItem = (AddItem.ParentProcessingID.HasValue) ? 
                                                  m_ProcessIDItems[AddItem.ParentProcessingID.Value] :
                                                  m_ProcessItems[AddItem.DirInfo.Parent.FullName];
                                }
                                catch 
                                {
                                    ParentItem = null;
                                }
                            }

                            // Clearing the parent's child-size flag and re-queuing it makes the
                            // parent be recomputed now that the child is walked on its own.
                            if (!object.ReferenceEquals(null, ParentItem) &&
                                ParentItem.UpdateIncludeChildFolderSizes(false))
                            {
                                if (!ParentItem.Queued)
                                {
                                    QueueVolumeSizeItem(ParentItem);
                                }
                            }

                            this.InitProcessing(AddItem.DirInfo, ParentItem, 0, RootChildDepth);

                            if (!object.ReferenceEquals(null, ParentItem))
                            {
                                ParentItem.ReadyForProcessing = true;
                            }
                        }
                    }

                    // Updates are disabled before the call, and the GUI side re-enables them
                    // through DecGUIUpdateTrackers. If the call throws, they are re-enabled here.
                    if (!object.ReferenceEquals(null, GUIUpdateFolder))
                    {
                        this.GUIUpdatesAllowed = false;

                        try
                        {
                            // Priority is Immediate once all work is done, ImmediateNormal when a forced push
                            // is due, and Normal otherwise.
                            GUIUpdateFolder.UpdateDataProcessorStatus(true, false, true,
                                                (this.ItemsPendingOrProcessing) ?
                                                    ((this.GUIUpdateDue) ?
                                                        ItemListData.ProcessingPriority.ImmediateNormal :
                                                        ItemListData.ProcessingPriority.Normal) :
                                                    ItemListData.ProcessingPriority.Immediate);
                        }
                        catch
                        {
                            this.GUIUpdatesAllowed = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Clearing the thread and started flag lets InitiateProcessing create a new
                // processing thread later.
                lock (ObjLock)
                {
                    m_Started = false;
                    m_ProcessingThread = null;
                }

                this.OnProcessingError(ex);
            }

        }

        /// <summary>
        /// Starts the primary thread at most once while one exists or processing is marked started.
        /// The root is put on the start-wait list first, so the walk waits until the root has been
        /// queued through QueueDataItem.
        /// </summary>
        private void InitiateProcessing()
        {
            lock (ObjLock)
            {
                if (m_Started)
                {
                    return;
                }

                if (!object.ReferenceEquals(null, m_ProcessingThread))
                {
                    return;
                }

                AddProcessingWaitForItem(m_RootFolder);

                m_ProcessingThread = new Thread(new ThreadStart(ProcessingRun));

                m_ProcessingThread.IsBackground = true;
                m_ProcessingThread.Name = "Primary Volume Size Processor";
                
                m_ProcessingThread.Start();

                // Tells the root that processing has begun; the lock is held for the call.
                m_RootFolder.UpdateDataProcessorStatus(true, true, false, ItemListData.ProcessingPriority.Normal);
            }
        }

        /// <summary>
        /// The order matters: handlers are detached and collections replaced before the stop event
        /// is set, so workers see Stopped and exit. The method then waits up to 500 × 200 ms, 100
        /// seconds, for pool workers to finish before reporting Done.
        /// </summary>
        private void ShutdownProcessing()
        {
            this.ProcessingState = VolumeProcessingState.ShuttingDown;

            // Remove from events to clean up memory near-term
            FolderExpander.ExpandersStateChanged -= 
                new EventHandler(FolderExpander_ExpandersStateChanged);

            FolderChild.ChildItemsChanging -=
                new FolderChild.FolderChildItemNotify(DiskFolder_ChildItemsChanging);

            FolderChild.ChildItemsChanged -=
                new FolderChild.FolderChildItemNotify(DiskFolder_ChildItemsChanged);

            lock (ObjLock)
            {
                ProcessingStateChanged = null;
                ProcessingItemsGUIUpdated = null;
                ProcessingError = null;

                this.m_SpaceProcessor.IsActive = false;

                if (!object.ReferenceEquals(null, m_PendingChildSortTimer))
                {
                    m_PendingChildSortTimer.Stop();
                    m_PendingChildSortTimer = null;
                }
                this.m_PendingChildSortItems = new List<ItemListData>();
                this.m_PendingChildSortProcessing = false;

                // Call Dispose() methods for containers that hold disposable contents
                foreach (ProcessVolumeSizeProcessItem CItem in this.m_ProcessItems.Values)
                {
                    FSUtil.DisposeItem(CItem);
                }

                // Clear container data
                this.m_ProcessItems = new Dictionary<string, ProcessVolumeSizeProcessItem>();
                this.m_ProcessIDItems = new Dictionary<ulong, ProcessVolumeSizeProcessItem>();
                this.m_RegisteredItems = new Dictionary<string, DiskFolder>();
                this.m_PendingItems = new Stack<Queue<ProcessVolumeSizeProcessItem>>();
                this.m_LateAddItems = new Queue<DiskFolder>();

                // Setting the stop event releases the primary thread from its WaitAny and makes
                // every Stopped check true without taking the lock.
                this.m_StopEvent.Set();
                FSUtil.DisposeItem(this.m_SpaceProcessor);

                this.m_ProcessingThread = null;
                this.m_SpaceProcessor = null;
                this.m_Stopped = true;

                m_RootFolder.UpdateDataProcessorStatus(true, false, false, ItemListData.ProcessingPriority.Immediate);

                this.ProcessingStateChanged = null;
                this.ProcessingItemsGUIUpdated = null;
            }

            // The lock is taken only for each check, so workers can take it to decrement the count
            // while shutdown sleeps.
            for (int Count = 0; Count < 500; Count++)
            {
                lock (ObjLock)
                {
                    if (this.m_PoolThreadCount == 0)
                    {
                        break;
                    }
                }

                Thread.Sleep(200);
            }

            this.ProcessingState = VolumeProcessingState.Done;
        }
        #endregion

        #region ItemListDataUpdater Overrides
        /// <summary>
        /// When sorting while processing is off, the subfolder limit is ignored and int.MaxValue is
        /// used, which keeps LimitSubfolderDisplay false.
        /// </summary>
        public ProcessVolumeSizes(FileVolumeLinkInfo VolumeInfo, DriveInfo Drive, DiskFolder Root,
                                  QuotaUserInfo QuotaUser,
                                  SizeUseProcessType ComputeProcessType, bool SortWhileProcessing,
                                  int MaxSubfoldersDisplayed)
        {
            if (Environment.ProcessorCount > 1)
            {
                ulong PhysMem = FSUtil.PhysicalMemSize;

                // Machines with more than one processor and at least 3584 MiB of physical memory
                // walk one more unregistered level.
                if (PhysMem >= 3584UL * 1024UL * 1024UL)
                {
                    m_UnregisteredProcessingDepth++;
                }
            }

            m_SpaceProcessor = VolumeInfo.GetSpaceProcessor(!object.ReferenceEquals(null, QuotaUser));
            m_DriveInfo = Drive;
            m_RootFolder = Root;
            m_QuotaUser = QuotaUser;
            m_ProcessType = ComputeProcessType;
            m_SortWhileProcessing = SortWhileProcessing;
            m_MaxSubfolders = m_SortWhileProcessing ? MaxSubfoldersDisplayed : int.MaxValue;

            FolderChild.ChildItemsChanging += 
                        new FolderChild.FolderChildItemNotify(DiskFolder_ChildItemsChanging);

            FolderChild.ChildItemsChanged += 
                        new FolderChild.FolderChildItemNotify(DiskFolder_ChildItemsChanged);

            // Make this last to avoid pause calls and GUI update lock
            FolderExpander.ExpandersStateChanged += new EventHandler(FolderExpander_ExpandersStateChanged);
        }

        /// <summary>
        /// Pauses processing once while any folder expander is active and wakes the loop so the
        /// state shows Updating. The pause is released when expanders go inactive.
        /// m_ExpandersPaused keeps the pause count balanced across repeated notifications.
        /// </summary>
        private void FolderExpander_ExpandersStateChanged(object sender, EventArgs e)
        {
            lock (ObjLock)
            {
                if (FolderExpander.ExpandersActive)
                {
                    if (this.m_ExpandersPaused)
                    {
                        return;
                    }

                    PauseProcessing();
                    this.m_ExpandersPaused = true;
                    this.m_UpdateEvent.Set();
                }
                else if (this.m_ExpandersPaused)
                {
                    this.ContinueProcessing();
                    this.m_ExpandersPaused = false;
                }
            }
        }

        /// <summary>
        /// Pairs with DiskFolder_ChildItemsChanging: when the last tracked child-list change under
        /// the root completes while Sorting, the state returns to Waiting.
        /// </summary>
        private void DiskFolder_ChildItemsChanged(FolderChild ChildItem)
        {
            DiskFolder TestFolder = ChildItem as DiskFolder;
            
            if (object.ReferenceEquals(null, TestFolder))
            {
                return;
            }

            if (IsChildOfRoot(TestFolder.DirInfo))
            {
                lock (this.ObjLock)
                {
                    if (this.m_PendingChildItemUpdates.Contains(TestFolder))
                    {
                        this.m_PendingChildItemUpdates.Remove(TestFolder);

                        if ((this.m_PendingChildItemUpdates.Count == 0) &&
                            (this.ProcessingState == VolumeProcessingState.Sorting))
                        {
                            this.ProcessingState = VolumeProcessingState.Waiting;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tracks folders under the root whose child lists are being rebuilt; the state setter
        /// treats a non-empty list as a reason for Sorting.
        /// </summary>
        private void DiskFolder_ChildItemsChanging(FolderChild ChildItem)
        {
            DiskFolder TestFolder = ChildItem as DiskFolder;

            if (object.ReferenceEquals(null, TestFolder))
            {
                return;
            }

            if (IsChildOfRoot(TestFolder.DirInfo))
            {
                lock (this.ObjLock)
                {
                    this.m_PendingChildItemUpdates.Add(TestFolder);
                }
            }
        }

        /// <summary>
        /// Setting Initializing first makes the single-worker cap apply before the primary thread
        /// starts.
        /// </summary>
        public void StartProcessing()
        {
            this.ProcessingState = VolumeProcessingState.Initializing;
            this.InitiateProcessing();
        }

        /// <summary>
        /// Adds an item to the timed sort batch. Null items, a started application shutdown, and
        /// lists already sorted are ignored. Items are accepted only when sorting while processing,
        /// after the final update, or in Sorting or Waiting.
        /// </summary>
        public void QueueChildItemSort(ItemListData ItemInstance, bool CreateMidListResumeTimer)
        {
            if (object.ReferenceEquals(null, ItemInstance))
            {
                return;
            }

            if (FSUtil.ShutdownStarted)
            {
                return;
            }

            if (ItemInstance.ChildListSorted)
            {
                return;
            }

            lock (ObjLock)
            {
                if (this.m_SortWhileProcessing || this.m_FinalRootUpdateCalled ||
                    this.m_CurrentState == VolumeProcessingState.Sorting ||
                    this.m_CurrentState == VolumeProcessingState.Waiting)
                {
                    // An item is added once by reference, and not at all while its internal data
                    // sort is already pending.
                    if ((!this.m_PendingChildSortItems.Exists(CurItem => object.ReferenceEquals(CurItem, ItemInstance))) &&
                        (! IsItemDataSortPending(ItemInstance.FullPathName)))
                    {
                        this.m_PendingChildSortItems.Add(ItemInstance);
                    }

                    // Passing the mid-list flag for both timer choices selects the fast partial
                    // interval. The timer is started here only when no batch is running; a running
                    // batch starts it from its finally block.
                    this.CreatePendingSortTimer(CreateMidListResumeTimer, CreateMidListResumeTimer);

                    if ((!this.m_PendingChildSortProcessing) &&
                        (!object.ReferenceEquals(null, this.m_PendingChildSortTimer)))
                    {
                        this.m_PendingChildSortTimer.Start();
                    }
                }
            }
        }

        private void ProcessPendingChildSort(object StateInfo)
        {
            this.ProcessPendingChildSortTimer();
        }

        /// <summary>
        /// Ensures a one-shot timer exists for pending sorts. An existing timer's interval is only
        /// ever shortened, never lengthened. The timer is not started here. It also moves Waiting
        /// to Sorting.
        /// </summary>
        private void CreatePendingSortTimer(bool UseRenewInterval, bool UseFastTurnaround)
        {
            bool Restart = false;
            TimeSpan Span;

            lock (ObjLock)
            {
                if (this.m_PendingChildSortItems.Count == 0)
                {
                    return;
                }

                Restart = false;

                // Once all work is finished, the full final interval applies. Otherwise, a renewal
                // uses the partial intervals (mid-list if fast turnaround), and a fresh batch uses
                // the update interval, or the large-tree interval above 1024 pending items.
                Span = (!this.ItemsPendingOrProcessing) ?
                            Constants.TreeViewSortFullFinalSubfolderTimeSpan :
                            UseRenewInterval ?
                                UseFastTurnaround ?
                                    Constants.TreeViewSortPartialMidListTimeSpan :
                                    Constants.TreeViewSortPartialTimeSpan :
                                (this.PendingItemsCount > 1024) ?
                                    Constants.LargeTreeViewSortUpdateTimeSpan :
                                    Constants.TreeViewSortUpdateTimeSpan;

                // AutoReset is false, so each start fires once; the callback discards the timer
                // and a new one is created for the next batch.
                if (object.ReferenceEquals(null, this.m_PendingChildSortTimer))
                {
                    this.m_PendingChildSortTimer = new System.Timers.Timer();
                    this.m_PendingChildSortTimer.AutoReset = false;
                    this.m_PendingChildSortTimer.Elapsed +=
                            new System.Timers.ElapsedEventHandler(PendingChildSortTimer_Elapsed);

                    Restart = true;
                }
                else
                {
                    Restart = (Span.TotalMilliseconds < m_PendingChildSortTimer.Interval);
                }

                if (this.ProcessingState == VolumeProcessingState.Waiting)
                {
                    this.ProcessingState = VolumeProcessingState.Sorting;
                }

                if (!Restart)
                {
                    return;
                }

                this.m_PendingChildSortTimer.Interval = Span.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Runs one sort batch on a timer thread. It drops the current timer, defers while GUI
        /// updates are throttled before the final update, then sorts the swapped-out item list
        /// while processing is paused. Items that cannot finish are re-queued for a partial resume,
        /// and the finally block re-arms the timer or wakes the main loop.
        /// </summary>
        private void ProcessPendingChildSortTimer()
        {
            List<ItemListData> ProcessingItems = null;
            bool UpdateProcessSuspended = false;
            bool PartialDisplay = false;
            long MouseOverride = 0;

            try
            {
                lock (ObjLock)
                {
                    if (!object.ReferenceEquals(null, this.m_PendingChildSortTimer))
                    {
                        this.m_PendingChildSortTimer.Stop();
                        this.m_PendingChildSortTimer = null;
                    }

                    // Deferring re-creates a timer, and the finally block starts it because the
                    // pending list is still non-empty.
                    if ((!this.GUIUpdatesAllowed) && (!this.FinalRootUpdateCalled))
                    {
                        Thread.Sleep(50);

                        CreatePendingSortTimer(!LimitSubfolderDisplay, false);
                        return;
                    }

                    // Setting the flag and swapping the list together under the lock makes new
                    // requests go into a fresh list and stops QueueChildItemSort from starting the
                    // timer mid-batch.
                    this.m_PendingChildSortProcessing = true;
                    ProcessingItems = this.m_PendingChildSortItems;
                    this.m_PendingChildSortItems = new List<ItemListData>();
                }

                if ((!object.ReferenceEquals(null, ProcessingItems)) && (ProcessingItems.Count > 0))
                {
                    // The app-starting cursor is shown only while a non-empty batch runs; a
                    // non-zero override handle is released in the finally block.
                    MouseOverride = FSUtil.IncMouseOverride(Cursors.AppStarting);

                    using (VolumeProcessingPauser ProcessPauser = this.GetPauser())
                    {
                        foreach (ItemListData Item in ProcessingItems)
                        {
                            // A false result means the list update stopped early. The item is
                            // re-queued, and its PartialDisplay output selects the fast mid-list
                            // interval when no subfolder limit applies.
                            if (!Item.UpdateInternalChildList(true, this.m_SortWhileProcessing, true,
                                                              this.MaxDisplaySubfolders,
                                                              out PartialDisplay))
                            {
                                UpdateProcessSuspended = true;

                                this.QueueChildItemSort(Item, PartialDisplay);
                            }
                        }
                    }
                }
            }
            finally
            {
                lock (ObjLock)
                {
                    this.m_PendingChildSortProcessing = false;

                    if (UpdateProcessSuspended)
                    {
                        this.CreatePendingSortTimer(!this.LimitSubfolderDisplay,
                                                     (this.LimitSubfolderDisplay) ?
                                                            false : PartialDisplay);
                    }
                    else if (this.m_PendingChildSortItems.Count > 0)
                    {
                        this.CreatePendingSortTimer(false, false);
                    }

                    // Without a further batch, the main loop is woken to re-evaluate state;
                    // otherwise the timer created above is started here.
                    if (object.ReferenceEquals(null, this.m_PendingChildSortTimer))
                    {
                        this.m_UpdateEvent.Set();
                    }
                    else
                    {
                        this.m_PendingChildSortTimer.Start();
                    }

                    if (this.ProcessingState == VolumeProcessingState.Sorting)
                    {
                        this.ProcessingState = VolumeProcessingState.Waiting;
                    }
                }

                if (MouseOverride > 0)
                {
                    FSUtil.DecMouseOverride(MouseOverride);
                }
            }
        }

        /// <summary>
        /// Ignores ticks from timers that have since been replaced or cleared, so only the current
        /// timer runs a batch.
        /// </summary>
        private void PendingChildSortTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            System.Timers.Timer TestTimer = sender as System.Timers.Timer;

            if (object.ReferenceEquals(null, TestTimer))
            {
                return;
            }

            lock (ObjLock)
            {
                if (!object.ReferenceEquals(TestTimer, this.m_PendingChildSortTimer))
                {
                    return;
                }
            }

            this.ProcessPendingChildSortTimer();
        }

        private void PendingChildSortTimer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer TestTimer = sender as DispatcherTimer;

            if (object.ReferenceEquals(null, TestTimer))
            {
                return;
            }

            lock (ObjLock)
            {
                if (!object.ReferenceEquals(TestTimer, this.m_PendingChildSortTimer))
                {
                    return;
                }
            }

            this.ProcessPendingChildSortTimer();
        }

        /// <summary>
        /// Case-insensitive prefix test on full paths with a trailing separator. With the root
        /// C:\Data, the path C:\Data\A matches, but C:\DataX does not, because the prefix compared
        /// is "C:\DATA\".
        /// </summary>
        internal bool IsChildOfRoot(DirectoryInfo CheckDir)
        {
            string TreeRoot = this.m_RootFolder.DirInfo.FullName.ToUpper();
            string TestDir = CheckDir.FullName.ToUpper();

            if (TreeRoot == TestDir)
            {
                return true;
            }

            if (TreeRoot[TreeRoot.Length - 1] != '\\')
            {
                TreeRoot += '\\';
            }

            if (TestDir.Length < TreeRoot.Length)
            {
                return false;
            }

            if (TestDir.Substring(0, TreeRoot.Length) == TreeRoot)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Number of path segments below the root, minus one when TreatRootChildAtRoot is set. With
        /// the root C:\Data, C:\Data\A\B gives 2, or 1 with the flag; the root itself gives 0 and
        /// paths outside it give -1.
        /// </summary>
        private int GetRootChildDepth(DirectoryInfo CheckDir, bool TreatRootChildAtRoot)
        {
            string TreeRoot = this.m_RootFolder.DirInfo.FullName.ToUpper();
            string TestDir = CheckDir.FullName.ToUpper();

            if (TreeRoot == TestDir)
            {
                return 0;
            }

            if (TreeRoot[TreeRoot.Length - 1] != '\\')
            {
                TreeRoot += '\\';
            }

            if (TestDir.Length < TreeRoot.Length)
            {
                return -1;
            }

            if (TestDir.Substring(0, TreeRoot.Length) == TreeRoot)
            {
                int Result =
                    TestDir.Substring(TreeRoot.Length).Split(new char[] { '\\' },
                                                             StringSplitOptions.RemoveEmptyEntries).Length;

                if (TreatRootChildAtRoot && (Result > 0))
                {
                    Result--;
                }

                return Result;
            }

            return -1;
        }

        /// <summary>
        /// Returns the bucket for a hash code, or null when it is missing and CreateNew is false.
        /// With CreateNew it builds the dictionary and the bucket on demand.
        /// </summary>
        private List<ItemListData> GetItemStartWaitListInstance(int CodeIndex, bool CreateNew)
        {
            if (object.ReferenceEquals(null, m_ProcessingStartWaitItemList))
            {
                if (CreateNew)
                {
                    m_ProcessingStartWaitItemList = new Dictionary<int, List<ItemListData>>();
                }
                else
                {
                    return null;
                }
            }

            if (m_ProcessingStartWaitItemList.ContainsKey(CodeIndex))
            {
                return m_ProcessingStartWaitItemList[CodeIndex];
            }

            if (!CreateNew)
            {
                return null;
            }

            m_ProcessingStartWaitItemList.Add(CodeIndex, new List<ItemListData>());

            return m_ProcessingStartWaitItemList[CodeIndex];
        }

        /// <summary>
        /// Returns true whenever a bucket exists for the item's hash code, and removes the bucket
        /// once it is empty so the dictionary count reflects outstanding waits.
        /// </summary>
        private bool FindAndRemoveWaitItem(ItemListData Item)
        {
            if (object.ReferenceEquals(null, Item))
            {
                return false;
            }

            List<ItemListData> List = GetItemStartWaitListInstance(Item.GetHashCode(), false);

            if (object.ReferenceEquals(null, List))
            {
                return false;
            }

            List.Remove(Item);

            if (List.Count == 0)
            {
                m_ProcessingStartWaitItemList.Remove(Item.GetHashCode());
            }

            return true;
        }

        /// <summary>
        /// Accepts only DiskFolder items under the root while not stopped. The folder is queued for
        /// registration on the main thread. Once the last start-wait item is queued, the walk is
        /// released.
        /// </summary>
        public override bool QueueDataItem(ItemListData Item)
        {
            DiskFolder NewDiskFolder = Item as DiskFolder;

            if (object.ReferenceEquals(null, NewDiskFolder))
            {
                return false;
            }

            lock (ObjLock)
            {
                if (this.Stopped)
                {
                    return false;
                }

                if (!IsChildOfRoot(NewDiskFolder.DirInfo))
                {
                    return false;
                }

                QueueRegisterItem(NewDiskFolder);

                if (FindAndRemoveWaitItem(Item) && (m_ProcessingStartWaitItemList.Count == 0))
                {
                    m_ProcessingStartWaitEvent.Set();
                }
            }

            m_UpdateEvent.Set();

            return true;
        }

        /// <summary>
        /// Records the folder by full path once. After processing has started, it also becomes a
        /// late addition that the main loop walks from its parent.
        /// </summary>
        public override void RegisterDataItem(ItemListData Item)
        {
            DiskFolder NewDiskFolder = Item as DiskFolder;

            if (object.ReferenceEquals(null, NewDiskFolder))
            {
                return;
            }

            lock (ObjLock)
            {
                if (this.Stopped)
                {
                    return;
                }

                if (!IsChildOfRoot(NewDiskFolder.DirInfo))
                {
                    return;
                }

                if (!m_RegisteredItems.ContainsKey(NewDiskFolder.DirInfo.FullName))
                {
                    m_RegisteredItems.Add(NewDiskFolder.DirInfo.FullName, NewDiskFolder);
                }

                if (m_Started)
                {
                    m_LateAddItems.Enqueue(NewDiskFolder);
                    m_UpdateEvent.Set();
                }
            }
        }

        /// <summary>
        /// While any tracker is active, GUI refreshes are blocked and the forced push is disarmed;
        /// both setters refuse to re-arm until the count returns to zero.
        /// </summary>
        public override void IncGUIUpdateTrackers()
        {
            lock (this.ObjLock)
            {
                m_ActiveGUIUpdateTrackers++;
                this.GUIUpdatesAllowed = false;
                this.GUIUpdateDue = false;
            }
        }

        /// <summary>
        /// The count never goes below zero. When it reaches zero, updates are re-armed 1000 ms
        /// ahead, the forced push gets a 6 s deadline, announced sorts are cleared, and
        /// ProcessingItemsGUIUpdated is raised while the lock is held.
        /// </summary>
        public override void DecGUIUpdateTrackers()
        {
            lock (this.ObjLock)
            {
                if (m_ActiveGUIUpdateTrackers > 0)
                {
                    m_ActiveGUIUpdateTrackers--;
                }

                if (m_ActiveGUIUpdateTrackers == 0)
                {
                    this.GUIUpdatesAllowed = true;
                    this.GUIUpdateDue = true;
                    m_PendingGUIUpdateSorts = 0;

                    OnProcessingItemsGUIUpdated();
                }
            }
        }

        public override void DecGUIUpdateTrackers(Exception ErrInstance)
        {
            this.DecGUIUpdateTrackers();

            if (!object.ReferenceEquals(null, ErrInstance))
            {
                this.OnProcessingError(ErrInstance);
            }
        }

        public override void IncGUIUpdatePendingSorts()
        {
            lock (this.ObjLock)
            {
                m_PendingGUIUpdateSorts++;
            }
        }

        /// <summary>
        /// Subtracts DecCount and clamps the result at zero; with nothing outstanding it returns
        /// without change.
        /// </summary>
        public override void DecGUIUpdatePendingSorts(int DecCount)
        {
            lock (this.ObjLock)
            {
                if (m_PendingGUIUpdateSorts == 0)
                {
                    return;
                }

                if (DecCount >= m_PendingGUIUpdateSorts)
                {
                    m_PendingGUIUpdateSorts = 0;
                }
                else
                {
                    m_PendingGUIUpdateSorts -= DecCount;
                }
            }
        }

        /// <summary>
        /// Only the transition from zero to one moves a Waiting state back to Calculating.
        /// </summary>
        public override void IncDataUpdatesPending()
        {
            if (Interlocked.Increment(ref m_PendingDataUpdates) == 1)
            {
                if (this.ProcessingState == VolumeProcessingState.Waiting)
                {
                    this.ProcessingState = VolumeProcessingState.Calculating;
                }
            }
        }

        /// <summary>
        /// A decrement below zero is undone, which keeps the counter at zero or above. Reaching
        /// zero with no items pending or running wakes the main loop so completion can be detected.
        /// </summary>
        public override void DecDataUpdatesPending()
        {
            int NewValue = Interlocked.Decrement(ref m_PendingDataUpdates);

            if (NewValue < 0)
            {
                Interlocked.Increment(ref m_PendingDataUpdates);
            }

            if ((NewValue == 0) && (! this.ItemsPendingOrProcessing))
            {
                m_UpdateEvent.Set();
            }
        }

        public override bool IsItemDataSortPending(string ItemName)
        {
            lock (ObjLock)
            {
                return m_PendingItemInternalSorts.Contains(ItemName);
            }
        }

        /// <summary>
        /// Null or empty names are ignored; the set keeps each name once.
        /// </summary>
        public override void SetItemDataSortsPending(string ItemName)
        {
            if (string.IsNullOrEmpty(ItemName))
            {
                return;
            }

            lock (ObjLock)
            {
                m_PendingItemInternalSorts.Add(ItemName);
            }
        }

        public override void RemoveItemDataSortsPending(string ItemName)
        {
            if (string.IsNullOrEmpty(ItemName))
            {
                return;
            }

            lock (ObjLock)
            {
                if (m_PendingItemInternalSorts.Remove(ItemName) && 
                    (m_PendingItemInternalSorts.Count == 0) &&
                    (this.ProcessingState == VolumeProcessingState.Sorting))
                {
                    this.ProcessingState = VolumeProcessingState.Waiting;
                }
            }
        }

        /// <summary>
        /// Batch form of RegisterDataItem. It assumes every list entry is a DiskFolder, checks
        /// m_Stopped directly, and wakes the loop once for the whole list.
        /// </summary>
        public override void RegisterDataItems(List<ItemListData> ItemList)
        {
            if (object.ReferenceEquals(null, ItemList))
            {
                return;
            }

            lock (ObjLock)
            {
                if (m_Stopped)
                {
                    return;
                }

                foreach (DiskFolder Item in ItemList)
                {
                    if (!IsChildOfRoot(Item.DirInfo))
                    {
                        continue;
                    }

                    if (!m_RegisteredItems.ContainsKey(Item.DirInfo.FullName))
                    {
                        m_RegisteredItems.Add(Item.DirInfo.FullName, Item);
                    }

                    if (m_Started)
                    {
                        m_LateAddItems.Enqueue(Item);
                    }
                }

                m_UpdateEvent.Set();
            }
        }

        /// <summary>
        /// Removes only the registration record; an item already created for the folder stays in
        /// the processing maps.
        /// </summary>
        public override void UnRegisterDataItem(ItemListData Item)
        {
            DiskFolder NewDiskFolder = Item as DiskFolder;

            if (object.ReferenceEquals(null, NewDiskFolder))
            {
                return;
            }

            lock (ObjLock)
            {
                if (m_RegisteredItems.ContainsKey(NewDiskFolder.DirInfo.FullName))
                {
                    m_RegisteredItems.Remove(NewDiskFolder.DirInfo.FullName);
                }
            }
        }

        public override void UnRegisterDataItems(List<ItemListData> ItemList)
        {
            if (object.ReferenceEquals(null, ItemList))
            {
                return;
            }

            lock (ObjLock)
            {
                foreach (DiskFolder Item in ItemList)
                {
                    if (m_RegisteredItems.ContainsKey(Item.DirInfo.FullName))
                    {
                        m_RegisteredItems.Remove(Item.DirInfo.FullName);
                    }
                }
            }
        }

        /// <summary>
        /// Compares full paths exactly, case included, unlike IsChildOfRoot.
        /// </summary>
        public override bool ItemIsProcessingRoot(ItemListData Item)
        {
            DiskFolder NewDiskFolder = Item as DiskFolder;

            if (object.ReferenceEquals(null, NewDiskFolder))
            {
                return false;
            }

            return m_RootFolder.DirInfo.FullName == NewDiskFolder.DirInfo.FullName;
        }

        /// <summary>
        /// Finds the parent's item by the child's cached parent ID or by the parent path, and
        /// caches the ID when found. Without an item, a parent that is registered or queued counts
        /// as processing; otherwise the result is whether the parent's item is not yet done.
        /// </summary>
        public override bool ParentIsProcessing(ItemListData ChkChildItem)
        {
            DiskFolder NewDiskFolder = ChkChildItem as DiskFolder;

            if (object.ReferenceEquals(null, NewDiskFolder))
            {
                return false;
            }

            ProcessVolumeSizeProcessItem FolderItem = null;

            lock (ObjLock)
            {
                FolderItem = (ChkChildItem.ParentProcessingID != null) ?
                                FindProcessItem(ChkChildItem.ParentProcessingID.Value) :
                                FindProcessItem(NewDiskFolder.DirInfo.Parent.FullName);

                if (object.ReferenceEquals(null, FolderItem))
                {
                    if (m_RegisteredItems.ContainsKey(NewDiskFolder.DirInfo.Parent.FullName))
                    {
                        return true;
                    }

                    if (IsItemQueued(NewDiskFolder.DirInfo.Parent.FullName))
                    {
                        return true;
                    }
                }
                else
                {
                    ChkChildItem.ParentProcessingID = FolderItem.ProcessingID;
                }
            }

            if (!object.ReferenceEquals(null, FolderItem))
            {
                return (!FolderItem.DoneProcessing);
            }

            return false;
        }

        /// <summary>
        /// Same lookup for the item itself, caching its ProcessingID; a registered or queued folder
        /// without an item is reported as processing.
        /// </summary>
        public override bool ItemIsProcessing(ItemListData Item)
        {
            DiskFolder NewDiskFolder = Item as DiskFolder;

            if (object.ReferenceEquals(null, NewDiskFolder))
            {
                return false;
            }

            ProcessVolumeSizeProcessItem FolderItem = null;

            lock (ObjLock)
            {
                FolderItem = (NewDiskFolder.ProcessingID != null) ?
                                FindProcessItem(NewDiskFolder.ProcessingID.Value) :
                                FindProcessItem(NewDiskFolder.FullPathName);

                if (object.ReferenceEquals(null, FolderItem))
                {
                    if (m_RegisteredItems.ContainsKey(NewDiskFolder.DirInfo.FullName))
                    {
                        return true;
                    }

                    if (IsItemQueued(NewDiskFolder))
                    {
                        return true;
                    }
                }
                else
                {
                    NewDiskFolder.ProcessingID = FolderItem.ProcessingID;
                }
            }

            if (!object.ReferenceEquals(null, FolderItem))
            {
                return (!FolderItem.DoneProcessing);
            }

            return false;
        }

        /// <summary>
        /// Also returns the item's Updated value while it is still processing; Updated is 0 in
        /// every other case.
        /// </summary>
        public override bool ItemIsProcessing(ItemListData Item, ref int Updated)
        {
            DiskFolder NewDiskFolder = Item as DiskFolder;
            Updated = 0;

            if (object.ReferenceEquals(null, NewDiskFolder))
            {
                return false;
            }

            ProcessVolumeSizeProcessItem FolderItem = null;

            lock (ObjLock)
            {
                FolderItem = (NewDiskFolder.ProcessingID != null) ?
                                FindProcessItem(NewDiskFolder.ProcessingID.Value) :
                                FindProcessItem(NewDiskFolder.FullPathName);

                if (object.ReferenceEquals(null, FolderItem))
                {
                    if (m_RegisteredItems.ContainsKey(NewDiskFolder.DirInfo.FullName))
                    {
                        return true;
                    }

                    if (IsItemQueued(NewDiskFolder))
                    {
                        return true;
                    }
                }
                else
                {
                    NewDiskFolder.ProcessingID = FolderItem.ProcessingID;
                }
            }

            if ((!object.ReferenceEquals(null, FolderItem)) && (!FolderItem.DoneProcessing))
            {
                Updated = FolderItem.Updated;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the item's current result and whether it is unfinished. A registered folder that
        /// has no item yet gets a zero result marked as still processing; anything else unknown
        /// gets null.
        /// </summary>
        public override object GetItemProcessingData(ItemListData Item, out bool StillProcessing)
        {
            StillProcessing = false;
            DiskFolder NewDiskFolder = Item as DiskFolder;

            ProcessVolumeSizeProcessItem FolderItem = null;

            lock (ObjLock)
            {
                if (object.ReferenceEquals(null, NewDiskFolder))
                {
                    return null;
                }

                FolderItem = (NewDiskFolder.ProcessingID != null) ?
                                FindProcessItem(NewDiskFolder.ProcessingID.Value) :
                                FindProcessItem(NewDiskFolder.FullPathName);

                if (object.ReferenceEquals(null, FolderItem))
                {
                    if (m_RegisteredItems.ContainsKey(NewDiskFolder.DirInfo.FullName))
                    {
                        StillProcessing = true;

                        return new VolumeSizeProcessingResult(0, 0, 0, 0);
                    }

                    return null;
                }

                NewDiskFolder.ProcessingID = FolderItem.ProcessingID;
            }

            StillProcessing = (!FolderItem.DoneProcessing);

            return FolderItem.ProcessingResult;
        }

        /// <summary>
        /// Pauses nest: each call adds one, and the monitor is reset so idle workers wait instead
        /// of spinning.
        /// </summary>
        public override void PauseProcessing()
        {
            lock (this.ObjLock)
            {
                this.m_ProcessingPauseCounts++;
                this.m_ProcessingPauseMonitor.Reset();
            }
        }

        /// <summary>
        /// Extra calls at zero are ignored. Only the release that reaches zero sets the monitor and
        /// wakes the main loop.
        /// </summary>
        public override void ContinueProcessing()
        {
            lock (this.ObjLock)
            {
                if (this.m_ProcessingPauseCounts == 0)
                {
                    return;
                }

                if ((--this.m_ProcessingPauseCounts) > 0)
                {
                    return;
                }

                this.m_ProcessingPauseMonitor.Set();
                this.m_UpdateEvent.Set();
            }
        }

        public VolumeProcessingPauser GetPauser()
        {
            return new VolumeProcessingPauser(this);
        }

        /// <summary>
        /// Only FolderChild items are added, once each, into the bucket for their hash code.
        /// </summary>
        public void AddProcessingWaitForItem(ItemListData AddItem)
        {
            if (object.ReferenceEquals(null, AddItem))
            {
                return;
            }

            lock (ObjLock)
            {
                if (AddItem is FolderChild)
                {
                    List<ItemListData> List = GetItemStartWaitListInstance(AddItem.GetHashCode(), true);

                    if (!List.Contains(AddItem))
                    {
                        List.Add(AddItem);
                    }
                }
            }
        }

        /// <summary>
        /// Each item goes through AddProcessingWaitForItem while the lock is held for the whole
        /// list.
        /// </summary>
        public void AddProcessingWaitForItems(List<ItemListData> AddItems)
        {
            lock (ObjLock)
            {
                foreach (ItemListData Item in AddItems)
                {
                    this.AddProcessingWaitForItem(Item);
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
        }
        #endregion
        #region Subclasses
        /// <summary>
        /// Carries the state before and after a change to ProcessingStateChanged listeners.
        /// </summary>
        internal class ProcessStateChangeEventArgs : EventArgs
        {
            private VolumeProcessingState m_OldState;
            private VolumeProcessingState m_NewState;

            internal ProcessStateChangeEventArgs(VolumeProcessingState OldState, VolumeProcessingState NewState)
                : base()
            {
                m_OldState = OldState;
                m_NewState = NewState;
            }

            public VolumeProcessingState OldState
            {
                get
                {
                    return m_OldState;
                }
            }

            public VolumeProcessingState NewState
            {
                get
                {
                    return m_NewState;
                }
            }
        }

        /// <summary>
        /// Counters for one root-child depth during the walk. ItemsToDo grows as directories are
        /// enumerated, and ItemsDone grows as InitProcessing reaches each one.
        /// </summary>
        internal class ProgressCountTracker
        {
            public long ItemsToDo;
            public long ItemsDone;

            public ProgressCountTracker()
            {
                this.ItemsToDo = this.ItemsDone = 0;
            }

            public ProgressCountTracker(int InitItemsToDo)
            {
                this.ItemsToDo = InitItemsToDo;
                this.ItemsDone = 0;
            }
        }
        #endregion
    }
}
