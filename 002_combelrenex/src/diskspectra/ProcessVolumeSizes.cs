using System;
using System.Collections.Generic;
using System.Threading;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
   internal class ProcessVolumeSizes : ItemListDataUpdater, IDisposable
   {
      #region private/protected members

      //  constants

        private const int c_UnregisteredProcessingDepth = 2;
        private const int c_DefaultProcessingLoopWaitTime = 2500;
        private const int c_InitProcessingUpdateFreq = 1000;

      //  variables

        private int m_MaxPoolProcessingThreads = 1;
        private int m_UnregisteredProcessingDepth = 2;

        private object m_ObjLock = new object();
        private VolumeProcessingState m_CurrentState = VolumeProcessingState.Created;
        private List<DiskFolder> m_PendingChildItemUpdates = new List<DiskFolder>();

        /// <summary>
        /// maximum number of folders displayable at any level
        /// taking into account sorting while
        /// processing must be turned on
        /// </summary>
        private int m_MaxSubfolders = int.MaxValue;

        /// <summary>
        /// using this to prevent repeat operations,
        /// waits pending based on races between GUI update
        /// and whether the processor tree is empty
        /// </summary>
        private bool m_FinalRootUpdateCalled = true;

        /// <summary>
        /// can call for disposal while CPU/IO intensive operation running,
        /// this ensures that they stop ASAP
        /// </summary>
        private System.Threading.ManualResetEvent m_StopEvent = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// used to suppress GUI updates
        /// during intial processing, initialised to the current tick count
        /// </summary>
        private int m_AllowGUIUpdates = Environment.TickCount;

        /// <summary>
        /// used to mark GUI field that it should be updated on finishing
        /// if during processing update delayed,
        /// or at smaller intervals for large lists,
        /// set to 0 when not in use
        /// </summary>
        private int m_PushGUIUpdate = Environment.TickCount;

        /// <summary>
        /// track data instances changing sorting
        /// this combined with not notifying about sorting done if any are remaining,
        /// prevents endless sort loop due to resort on sort done returning to fresh resort
        /// </summary>
        private HashSet<string> m_PendingItemInternalSorts = new HashSet<string>();

        /// <summary>
        /// pause setting allowing sorting after view source change
        /// </summary>
        private System.Threading.ManualResetEvent m_ProcessingPauseMonitor
            = new System.Threading.ManualResetEvent(true);

        /// <summary>
        /// list of pending item to update list sorting after internal list update
        /// </summary>
        private List<ItemListData> m_PendingChildSortItems = new List<ItemListData>();

        /// <summary>
        /// should sorting be active while processing
        /// </summary>
        private bool m_SortWhileProcessing = true;

        /// <summary>
        /// set to allow timer based checks
        /// </summary>
        private System.Threading.AutoResetEvent m_UpdateEvent = new System.Threading.AutoResetEvent(false);

        //  queues

        /// <summary>
        /// folders pending tree registration,
        /// processed management thread
        /// </summary>
        private Queue<DiskFolder> m_RegisterQueue
            = new Queue<DiskFolder>();

        /// <summary>
        /// supprts checking for queued items withouth
        /// full queue search
        /// </summary>
        private HashSet<string> m_QueueNames = new HashSet<string>();

        /// <summary>
        /// folders registered,
        /// processed management thread
        /// </summary>
        private Dictionary<string, DiskFolder> m_RegisteredItems
            = new Dictionary<string, DiskFolder>();

        /// <summary>
        /// items registered after initial processing queue run,
        /// using this to supply item update only processing pipeline
        /// </summary>
        private Queue<DiskFolder> m_LateAddItems
            = new Queue<DiskFolder>();

        /// <summary>
        /// directories pending processing
        /// </summary>
        private Stack<Queue<ProcessVolumeSizeProcessItem>> m_PendingItems
            = new Stack<Queue<ProcessVolumeSizeProcessItem>>();

        /// <summary>
        /// items waiting processing manager to start
        /// </summary>
        private Dictionary<int, List<ItemListData>> m_ProcessingStartWaitItemList
            = new Dictionary<int, List<ItemListData>>();

        /// <summary>
        /// event that releases waiting instance after wait list is empty
        /// </summary>
        private System.Threading.ManualResetEvent m_ProcessingStartWaitEvent
            = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// quick access by GUI tree structure reference
        /// </summary>
        private Dictionary<string, ProcessVolumeSizeProcessItem>
                m_ProcessItems =
                    new Dictionary<string, ProcessVolumeSizeProcessItem>();

        /// <summary>
        /// quick access by ID for re-targetting item child items without lookup
        /// </summary>
        private Dictionary<ulong, ProcessVolumeSizeProcessItem>
                m_ProcessIDItems =
                    new Dictionary<ulong, ProcessVolumeSizeProcessItem>();

        #endregion

      #region private/protected methods

      //  onevent

        /// <summary>
        /// route event to GUI
        /// </summary>
        public event ProcessingStateUpdateFunc ProcessingStateChanged;

      /// <summary>
      /// event classes
      /// </summary>
      internal class ProcessStateChangeEventArgs : EventArgs
      {
         private VolumeProcessingState m_OldState;
         private VolumeProcessingState m_NewState;

         internal ProcessStateChangeEventArgs(VolumeProcessingState OldState,
            VolumeProcessingState NewState)
         {
            m_OldState = OldState;
            m_NewState = NewState;
         }

         public VolumeProcessingState OldState { get { return m_OldState; } }
         public VolumeProcessingState NewState { get { return m_NewState; } }
      }

        /// <summary>
        /// support method to update GUI on items processed
        /// external classes can subscribe
        /// </summary>
        public event EventHandler ProcessingItemsGUIUpdated;

        /// <summary>
        /// event definitions
        /// </summary>
        public delegate void ProcessingErrorNoticeFunc(object sender, ErrorEventArgs args);
        public delegate void ProcessingStateUpdateFunc(object sender, ProcessStateChangeEventArgs args);

        /// <summary>
        /// route processing errors for capture and display
        /// </summary>
        public event ProcessingErrorNoticeFunc ProcessingError;

      //  set values with multiple references in single call and locks

        /// <summary>
        /// lock object for values referenced by multiple threads
        /// </summary>
        private Object ObjLock { get { return m_ObjLock; } }

        /// <summary>
        /// Stop checking is locked but part of disposal chain,
        /// so going to prevent this one from locking
        /// </summary>
        private bool Stopped
        {
            get
            {
                // The stop event is checked first and without the lock, so shutdown code that
                // holds or waits on the lock still sees the stop at once.
                if (m_StopEvent.WaitOne(0)) return true;

                lock (ObjLock)
                {
                    return m_Stopped;
                }
            }
        }

        /// <summary>
        /// GUI needs to be updated despite processing loop busy,
        /// setting it to true schedules the update 6 seconds ahead,
        /// setting it to false clears it
        /// </summary>
        private bool GUIUpdateDue
        {
            get
            {
                lock (ObjLock)
                {
                    // The field starts at the construction tick count, so an update counts as due
                    // from the first tick after construction until something clears it.
                    if (m_PushGUIUpdate == 0) return false;

                    return m_PushGUIUpdate < Environment.TickCount;
                }
            }
            set
            {
                lock (ObjLock)
                {
                    // Arming only sets a deadline when none is set, so repeated true values do not
                    // push it back. Any false value, or any active GUI update tracker, clears it
                    // to 0. Example: armed at tick 10000, it becomes due after tick 16000.
                    if (value && m_ActiveGUIUpdateTrackers == 0)
                    {
                        if (m_PushGUIUpdate == 0)
                            m_PushGUIUpdate = Environment.TickCount + 6000; ;
                    }
                    else
                        m_PushGUIUpdate = 0;
                }
            }
        }

        /// <summary>
        /// leave window to expand safely before allowing updates
        /// after processing initial creation
        /// or after abrupt expander action
        /// </summary>
        private bool GUIUpdatesAllowed
        {
            get
            {
                lock (ObjLock)
                {
                    // The field also starts at the construction tick count, so updates are allowed
                    // straight away until the first GUI update turns them off.
                    if (m_AllowGUIUpdates == 0) return false;

                    return m_AllowGUIUpdates < Environment.TickCount;
                }
            }
            set
            {
                lock (ObjLock)
                {
                    // 0 means off. Turning this on opens the window c_InitProcessingUpdateFreq ms
                    // ahead and re-arms the pending sort timer, so sorts that were held while
                    // updates were blocked get another chance.
                    if (value && m_ActiveGUIUpdateTrackers == 0)
                    {
                        if (m_AllowGUIUpdates == 0)
                        {
                            m_AllowGUIUpdates
                                = Environment.TickCount + c_InitProcessingUpdateFreq;
                            //  cleanup in case of update timeouts on exclusive lock
                            CreatePendingSortTimer(false, false);
                        }
                    }
                    else
                        m_AllowGUIUpdates = 0;
                }
            }
        }

        /// <summary>
        /// set when root sorted after last processing done
        /// or when last registered item processed
        /// or when query removal of lock on processing state check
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
                    // Setting the same value does nothing. A real change turns the space processor
                    // on while a final root update is outstanding and off once it has been done.
                    // Setting true wakes the management loop.
                    if (m_FinalRootUpdateCalled == value)
                        return;

                    m_FinalRootUpdateCalled = value;
                    m_SpaceProcessor.IsActive = !m_FinalRootUpdateCalled;
                    if (value) m_UpdateEvent.Set();
                }
            }
        }

        /// <summary>
        /// add sort checking
        /// </summary>
        public override bool SortsPending
        {
            get
            {
                lock (ObjLock)
                {
                    if (SortItemsPending) return true;

                    return m_PendingChildSortProcessing;
                }
            }
        }

        /// <summary>
        /// queued items or processing active,
        /// active item count checked without lock since called a lot
        /// </summary>
        public bool ItemsPendingOrProcessing
        {
            get
            {
                // The unlocked read is an atomic int read. Queue counts need the lock.
                if (m_ActiveProcessingItems > 0) return true;

                lock (ObjLock)
                {
                    return PendingItemsCount > 0;
                }
            }
        }

        /// <summary>
        /// data updates counted through Inc/DecDataUpdatesPending
        /// </summary>
        public override bool DataUpdatesPending { get { return m_PendingDataUpdates > 0; } }

        /// <summary>
        /// limit subfolder display while true
        /// </summary>
        public bool LimitSubfolderDisplay
        {
            // True only when sorting while processing was chosen with a limit other than
            // int.MaxValue.
            get { return !(m_MaxSubfolders == int.MaxValue); }
        }

        #endregion

      #region private processing state

      //  variables

        /// <summary>
        /// items in DataItem object markes as needing update sorting but don't
        /// appear as updating sorts yet in some race conditions
        /// </summary>
        private bool SortItemsPending
        {
            get
            {
                lock (ObjLock)
                {
                    if (m_PendingGUIUpdateSorts > 0) return true;

                    if (m_PendingChildSortItems.Count > 0) return true;

                    return DataItemsSorting;
                }
            }
        }

        /// <summary>
        /// manageable client process call in - allow user option
        /// to sort folders by usage while processing
        /// </summary>
        public bool ActiveFolderSorting { get { return m_SortWhileProcessing; } }

        /// <summary>
        /// allow open for max subfolder displayed during processing
        /// </summary>
        public int MaxDisplaySubfolders { get { return m_MaxSubfolders; } }

        /// <summary>
        /// allow access to root folder for scanning state
        /// without saving and rechecking root folder instance
        /// </summary>
        public DiskFolder BaseFolder { get { return m_RootFolder; } }

        /// <summary>
        /// method to return estimated folder processing percentage
        /// complete - this session - not attempting to guess remaining
        /// previous session
        /// </summary>
        public double ProcessingProgress
        {
            get
            {
                double PctProcDone = double.NaN;

                lock (ObjLock)
                {
                    switch (ProcessingState)
                    {
                        case VolumeProcessingState.Initializing:
                            // Tracking is dropped on leaving Initializing and created lazily by
                            // the first to-do count, so a missing table reads as 0 here.
                            if (object.ReferenceEquals(null, m_InitProcProgressTracking))
                            {
                                return 0.0;
                            }

                            PctProcDone = 0.0;

                            foreach (int Depth in m_InitProcProgressTracking.Keys)
                            {
                                ProgressCountTracker LevelCounter
                                    = m_InitProcProgressTracking[Depth];

                                if (LevelCounter.ItemsDone == 0)
                                    continue;

                                // During the initial walk each depth adds (done - 1) / to-do,
                                // scaled down by (to-do + 1) of every shallower depth. Example:
                                // depth 0 with 10 to do and 1 done adds 0. Depth 1 with 10 to do
                                // and 5 done adds 4 / 10 / 11, about 0.036. The total is capped at
                                // 0.95, so it never shows complete.
                                double LevelValue = (double)(LevelCounter.ItemsDone - 1);
                                int IterateDepth = Depth;
                                LevelValue /= (double)LevelCounter.ItemsToDo;
                                while (IterateDepth > 0)
                                {
                                    LevelValue /=
                                        (m_InitProcProgressTracking[--IterateDepth].ItemsToDo + 1);
                                }

                                PctProcDone += LevelValue;
                            }

                            if (PctProcDone > 0.95)
                                PctProcDone = 0.95;

                            break;
                        case VolumeProcessingState.Calculating:
                            // Items in the queues or held by pool threads count as unfinished.
                            // Example: 1000 items, 200 pending and 3 threads give 0.797. The value
                            // is capped at 0.99. With no process items this is 0.0 / 0.0, which is
                            // NaN, the same value returned for every other state.
                            PctProcDone
                                = (double)(m_ProcessItems.Count - PendingItemsCount - m_PoolThreadCount);
                            PctProcDone /= (double)m_ProcessItems.Count;

                            if (PctProcDone > 0.99)
                                PctProcDone = 0.99;

                            break;
                    }
                }

                return PctProcDone;
            }
        }

        /// <summary>
        /// signal for query wait status
        /// </summary>
        private bool DataItemsSorting
        {
            get
            {
                lock (ObjLock)
                {
                    return m_PendingItemInternalSorts.Count > 0;
                }
            }
        }

        /// <summary>
        /// processing states showing processing busy
        /// </summary>
        public bool IsActiveState
        {
            get
            {
                lock (ObjLock)
                {
                    switch (m_CurrentState)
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
        /// active volume processing state
        /// </summary>
        public VolumeProcessingState ProcessingState
        {
            get
            {
                lock (ObjLock)
                {
                    return m_CurrentState;
                }
            }
            private set
            {
                VolumeProcessingState NewState = value;
                VolumeProcessingState OldState = VolumeProcessingState.None;

                lock (ObjLock)
                {
                    // Every requested state except Updating is coerced to Updating while
                    // registrations or late additions are queued or expanders hold a pause. A
                    // requested Waiting is accepted only when nothing is left, and otherwise falls
                    // to the first match of Updating, then Calculating, then Sorting.
                    if (NewState != VolumeProcessingState.Updating)
                    {
                        if ((m_RegisterQueue.Count > 0) || (m_LateAddItems.Count > 0)
                            || m_ExpandersPaused)
                        {
                            NewState = VolumeProcessingState.Updating;
                        }
                        else if (NewState == VolumeProcessingState.Waiting)
                        {
                            if (PendingItemsCount > 0)
                            {
                                NewState = VolumeProcessingState.Updating;
                            }
                            else if (DataUpdatesPending || m_ActiveProcessingItems > 0)
                            {
                                NewState = VolumeProcessingState.Calculating;
                            }
                            else if (SortsPending || m_PendingChildItemUpdates.Count > 0)
                            {
                                NewState = VolumeProcessingState.Sorting;
                            }
                        }
                    }

                    if (m_CurrentState == NewState)
                        return;

                    OldState = m_CurrentState;
                    m_CurrentState = NewState;

                    //  progress tracking only used while initializing
                    if (OldState == VolumeProcessingState.Initializing)
                        m_InitProcProgressTracking = null;

                    //  only pool if processing on large calculations only
                    if ((NewState == VolumeProcessingState.Initializing)
                            || (NewState == VolumeProcessingState.Updating))
                    {
                        // Pool threads are capped at 1 while initializing or updating. Otherwise
                        // the cap is the processor count times 3, or times 2 on a single core.
                        // Example: 4 cores give 12 threads, 1 core gives 2.
                        m_MaxPoolProcessingThreads = 1;
                    }
                    else
                    {
                        m_MaxPoolProcessingThreads
                            = Environment.ProcessorCount * ((Environment.ProcessorCount == 1) ? 2 : 3);
                    }
                }

                // Done is never raised to listeners. Listeners are told outside the lock, after
                // the state is stored.
                if (NewState != VolumeProcessingState.Done)
                    OnProcessingStateChanged(OldState, NewState);

                //  tell the tree that status of DU label changed
                if ((NewState == VolumeProcessingState.Waiting)
                        || (OldState == VolumeProcessingState.Waiting))
                {
                    m_RootFolder.UpdateDisplayableProperty();
                }
            }
        }

        /// <summary>
        /// dispose once, shutting down processing
        /// </summary>
        private void Dispose(bool Disposing)
        {
            // The disposed flag is set under the lock, but shutdown runs outside it, so the pool
            // threads and timer that take this lock can still finish.
            lock (ObjLock)
            {
                if (m_Disposed)
                    return;

                m_Disposed = true;
            }

            ShutdownProcessing();
        }

        /// <summary>
        /// support GUI invokation
        /// </summary>
        private void OnProcessingItemsGUIUpdated()
        {
            EventHandler ach = null;
            EventArgs args = new EventArgs();

            lock (ObjLock)
            {
                // The handler is read under the lock because shutdown clears the events under the
                // same lock. It is invoked after the lock is released.
                ach = ProcessingItemsGUIUpdated;
            }

            if (object.ReferenceEquals(null, ach)) return;

            ach(this, args);
        }

        /// <summary>
        /// support GUI error method invocation
        /// </summary>
        /// <param name="Err">Exception instance to pass to ErrorEventArgs</param>
        public void OnProcessingError(Exception Err)
        {
            ProcessingErrorNoticeFunc ach = null;
            ErrorEventArgs args = new ErrorEventArgs("Volume Use Processing", Err);

            lock (ObjLock)
            {
                ach = ProcessingError;
            }

            if (object.ReferenceEquals(null, ach)) return;

            ach(this, args);
        }


      //  methods

        /// <summary>
        /// support GUI state monitoring during processing
        /// </summary>
        /// <param name="OldState">enum VolumeProcessingState old state</param>
        /// <param name="NewState">enum VolumeProcessingState new state</param>
        private void OnProcessingStateChanged(VolumeProcessingState OldState,
            VolumeProcessingState NewState)
        {
            ProcessingStateUpdateFunc ach = null;
            ProcessStateChangeEventArgs args
                = new ProcessStateChangeEventArgs(OldState, NewState);

            lock (ObjLock)
            {
                ach = ProcessingStateChanged;
            }

            if (object.ReferenceEquals(null, ach)) return;

            ach(this, args);
        }

        /// <summary>
        /// simple check helper for data handling
        /// </summary>
        private bool IsRegistered(System.IO.DirectoryInfo DirInfo)
        {
            lock (ObjLock)
            {
                if (object.ReferenceEquals(null, DirInfo)) return false;

                return m_RegisteredItems.ContainsKey(DirInfo.FullName);
            }
        }

        /// <summary>
        /// simple check helper for data handling
        /// </summary>
        /// <param name="FolderInfo"></param>
        /// <returns></returns>
        private bool IsRegistered(DiskFolder FolderInfo)
        {
            if (object.ReferenceEquals(null, FolderInfo)) return false;

            return IsRegistered(FolderInfo.DirInfo);
        }

        /// <summary>
        /// count initial processing calls, updating the GUI on progress
        /// every c_InitProcessingUpdateFreq calls
        /// </summary>
        private void InitProcessingCalled(int AtProcessingDepth, int AtRootChildDepth)
        {
            IncInitProcessingProgressDoneItems(AtRootChildDepth);

            // Every 1000th call triggers a GUI update attempt. Example: calls 1000, 2000 and 3000
            // qualify.
            if (Interlocked.Increment(ref m_InitProcCalledCount) % c_InitProcessingUpdateFreq == 0)
            {
                DiskFolder UpdateFolder = null;

                lock (ObjLock)
                {
                    UpdateFolder = GetGUIUpdateCallFolder();

                    if (!object.ReferenceEquals(null, UpdateFolder))
                    {
                      //  reset
                      GUIUpdatesAllowed = false;
                    }
                }

                if (!object.ReferenceEquals(null, UpdateFolder))
                {
                    try
                    {
                        UpdateFolder.UpdateDataProcessorStatus(true, false, true,
                            ItemListData.ProcessingPriority.Normal);
                    }
                    catch
                    {
                        GUIUpdatesAllowed = true;
                    }
                }
            }
        }

        /// <summary>
        /// convenience method to locate processing entry from name from processing child
        /// tree
        /// </summary>
        /// <param name="ItemName"></param>
        /// <returns></returns>
        private ProcessVolumeSizeProcessItem FindProcessItem(String ItemName)
        {
            ProcessVolumeSizeProcessItem FindItem = null;

            lock (ObjLock)
            {
                if (m_ProcessItems.TryGetValue(ItemName, out FindItem))
                {
                    return FindItem;
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// convenience method to locate processing item based on ID
        /// </summary>
        /// <param name="ItemID"></param>
        /// <returns></returns>
        private ProcessVolumeSizeProcessItem FindProcessItem(ulong ItemID)
        {
            ProcessVolumeSizeProcessItem FindItem = null;

            lock (ObjLock)
            {
                if (m_ProcessIDItems.TryGetValue(ItemID, out FindItem))
                {
                    return FindItem;
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// push a new queue at the top of the pending item queue stack
        /// </summary>
        private void PreparePendingItemLevel()
        {
            lock (ObjLock)
            {
                m_PendingItems.Push(new Queue<ProcessVolumeSizeProcessItem>());
            }
        }

        /// <summary>
        /// queue item at the current pending level, marking it queued
        /// </summary>
        private void QueueVolumeSizeItem(ProcessVolumeSizeProcessItem NewItem)
        {
            lock (ObjLock)
            {
                // A level is created if none exists. The Queued flag is set after the lock is
                // released.
                if (m_PendingItems.Count == 0)
                    PreparePendingItemLevel();

                m_PendingItems.Peek().Enqueue(NewItem);
            }

            NewItem.Queued = true;
        }

        /// <summary>
        /// multilevel queues
        /// </summary>
        private ProcessVolumeSizeProcessItem DequeuVolumeSizeItem()
        {
            // Pending work is a stack of FIFO levels. The newest level is drained first, and empty
            // levels are popped lazily here and in TopVolumeSizeItem.
            lock (ObjLock)
            {
                while (m_PendingItems.Count > 0)
                {
                    if (m_PendingItems.Peek().Count == 0)
                        m_PendingItems.Pop();
                    else
                        return m_PendingItems.Peek().Dequeue();
                }
            }

            return null;
        }

        /// <summary>
        /// next pending item without removing it
        /// </summary>
        private ProcessVolumeSizeProcessItem TopVolumeSizeItem
        {
            get
            {
                lock (ObjLock)
                {
                    while (m_PendingItems.Count > 0)
                    {
                        // Although this is a getter, it pops empty levels, which only drops levels
                        // that hold no work.
                        if (m_PendingItems.Peek().Count == 0)
                            m_PendingItems.Pop();
                        else
                            return m_PendingItems.Peek().Peek();
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// calculate actual Q'd items and queues
        /// </summary>
        private int PendingItemsCount
        {
            get
            {
                int ItemCount = 0;

                lock (ObjLock)
                {
                    foreach (Queue<ProcessVolumeSizeProcessItem> Q in m_PendingItems)
                    {
                        ItemCount += Q.Count;
                    }
                }

                return ItemCount;
            }
        }

        /// <summary>
        /// check registration queue for an item name,
        /// caller is expected to hold the lock
        /// </summary>
        private bool IsItemQueued(String ItemName)
        {
            return m_QueueNames.Contains(ItemName);
        }

        /// <summary>
        /// check queued item based on an instance
        /// </summary>
        /// <param name="CheckItem"></param>
        /// <returns></returns>
        private bool IsItemQueued(DiskFolder CheckItem)
        {
            return IsItemQueued(CheckItem.FullPathName);
        }

        /// <summary>
        /// add item to management thread registration queue
        /// synching calling thread to processing state
        /// </summary>
        /// <param name="NewItem"></param>
        private void QueueRegisterItem(DiskFolder NewItem)
        {
            // m_QueueNames mirrors the registration queue by full path, so a duplicate path is
            // ignored. The caller holds the lock.
            if (IsItemQueued(NewItem)) return;

            m_QueueNames.Add(NewItem.FullPathName);
            m_RegisterQueue.Enqueue(NewItem);

            // A new registration reopens the final root update cycle.
            FinalRootUpdateCalled = false;
        }

        /// <summary>
        /// remove next item from the registration queue
        /// </summary>
        private DiskFolder DequeueRegisterItem()
        {
            if (m_RegisterQueue.Count == 0) return null;

            DiskFolder dItem = m_RegisterQueue.Dequeue();

            // The name set and the queue must stay in step, or the path could never be queued
            // again.
            m_QueueNames.Remove(dItem.FullPathName);

            return dItem;
        }

      //  processing level progress support

        /// <summary>
        /// check progresss level count exists for this subdirectory depth
        /// and add items to track to do
        /// </summary>
        /// <param name="ProcessingDepth"></param>
        /// <param name="AddCount"></param>
        private void UpdateInitProcessingProgressToDoItems(int ProcessingDepth, int AddCount)
        {
         // Counts below 1 and negative depths are ignored. The table is created on first use after
         // Initializing drops it.
         if (AddCount < 1) return;

            if (ProcessingDepth < 0) return;

            lock (ObjLock)
            {

                if (object.ReferenceEquals(null, m_InitProcProgressTracking))
                    m_InitProcProgressTracking = new Dictionary<int, ProgressCountTracker>();

                if (!m_InitProcProgressTracking.ContainsKey(ProcessingDepth))
                    m_InitProcProgressTracking.Add(ProcessingDepth, new ProgressCountTracker(AddCount));
                else
                    m_InitProcProgressTracking[ProcessingDepth].ItemsToDo += AddCount;
            }
        }

        /// <summary>
        /// update item count processed, for estimating progress
        /// </summary>
        private void IncInitProcessingProgressDoneItems(int ProcessingDepth)
        {
            if (ProcessingDepth < 0)
                return;

            lock (ObjLock)
            {
                if (object.ReferenceEquals(null, m_InitProcProgressTracking)) return;

                // Done counts are kept only for depths that already have a to-do count.
                if (!m_InitProcProgressTracking.ContainsKey(ProcessingDepth)) return;

                ++m_InitProcProgressTracking[ProcessingDepth].ItemsDone;
            }
        }

      //  class used to record estimated items
      //  processed per subdirectory tree depth
        internal class ProgressCountTracker
        {
            /// <summary>
            /// # basic default constructor
            /// </summary>
            public ProgressCountTracker()
            {
                ItemsToDo = ItemsDone = 0;
            }

            /// <summary>
            /// # constructor to initialize per directory subfile count
            /// </summary>
            /// <param name="InitItemsToDo">int initial # subhierarchy directories items to process</param>
            public ProgressCountTracker(int InitItemsToDo)
            {
                ItemsToDo = InitItemsToDo;
                ItemsDone = 0;
            }

            public long ItemsToDo;
            public long ItemsDone;
        }

      /// <summary>
      /// create and queue process items for the directory hierarchy,
      /// recursing until the unregistered processing depth is reached
      /// </summary>
      private bool InitProcessing(System.IO.DirectoryInfo AddInfo,
        ProcessVolumeSizeProcessItem ParentItem, 
        int NonRegisteredDepth,
            int RootChildDepth)
      {
            // A null folder counts as success unless stopped, so the siblings are still walked.
            if (object.ReferenceEquals(null, AddInfo)) return !Stopped;

            #region initialize progress count, tracker, without starting ongoing

            if (object.ReferenceEquals(null, ParentItem))
            {
                lock (ObjLock)
                {
                    // The top-level call forces depth 0 and counts the root as one item to do
                    // there.
                    UpdateInitProcessingProgressToDoItems(RootChildDepth = 0, 1);
                }
            }
            #endregion

            // A depth of 0 on entry means the top call or a registered parent, either of which is
            // visible, so an update is marked due.
            if (NonRegisteredDepth == 0)
            {
                GUIUpdateDue = true;
            }

            if (IsRegistered(AddInfo))
                NonRegisteredDepth = 0;
            else
                ++NonRegisteredDepth;

            InitProcessingCalled(NonRegisteredDepth,
                    object.ReferenceEquals(null, ParentItem)
                    ? 0 : GetRootChildDepth(AddInfo, true));

            // The fourth argument is the flag later read back as IncludeChildFolderSizes. It is
            // true exactly where this method will not recurse below the folder, either because the
            // walk depth limit is reached or because the folder is a reparse point.
            ProcessVolumeSizeProcessItem NewItem
                = new ProcessVolumeSizeProcessItem(ParentItem, m_SpaceProcessor, AddInfo,
                    (NonRegisteredDepth >= m_UnregisteredProcessingDepth)

                        //  reparse points should be linked volumes,
                        //  so avoid traversing them for this parent
                        //  assemblage
                        //  (they can be broken links as well!)

                        || ((AddInfo.Attributes & System.IO.FileAttributes.ReparsePoint)
                                == System.IO.FileAttributes.ReparsePoint));

                bool ExistingItem = false;

                lock (ObjLock)
                {
                    // Stop is checked under the lock before the maps are touched, because shutdown
                    // replaces them under the same lock.
                    if (Stopped) return false;

                    ProcessVolumeSizeProcessItem ValidateItem = FindProcessItem(AddInfo.FullName);
                    ExistingItem = !object.ReferenceEquals(null, ValidateItem);

                    if (ExistingItem)
                    {
                        if (ValidateItem.UpdateIncludeChildFolderSizes(
                            NewItem.IncludeChildFolderSizes))
                        {
                            //  added here rather than earlier, as this lock
                            //  prevents race conditions with DoProcessing
                            //  clearing this flag on the same process item
                            if (!ValidateItem.Queued)
                                QueueVolumeSizeItem(ValidateItem);
                        }

                    // A path already present keeps its existing process item. The item built above
                    // is not added to the maps and is not attached to the parent below.
                    NewItem = ValidateItem;
                }
              else
              {
                  // Both maps always receive the same item together, so path lookups and ID
                  // lookups agree.
                  m_ProcessItems.Add(AddInfo.FullName, NewItem);
                  m_ProcessIDItems.Add(NewItem.ProcessingID, NewItem);

                  QueueVolumeSizeItem(NewItem);
                  }
            }

            // Only new items are attached, so walking a folder again does not add a child to its
            // parent twice.
            if (!ExistingItem
                && !object.ReferenceEquals(null, ParentItem))
                ParentItem.AddChild(NewItem);

            // Recursion stops where the flag passed to the new item is true, so the two conditions
            // must stay exact opposites. With a walk depth of 2, a registered folder resets the
            // count to 0, an unregistered child becomes 1 and is walked further, and an
            // unregistered grandchild becomes 2 and is not walked. Reparse points are never
            // walked.
            if (NonRegisteredDepth < m_UnregisteredProcessingDepth
                && (AddInfo.Attributes & System.IO.FileAttributes.ReparsePoint)
                        != System.IO.FileAttributes.ReparsePoint)
            {
               System.IO.DirectoryInfo[] SubDirs = null;

               try
               {
                  SubDirs = AddInfo.GetDirectories();

                  // Direct children of the root share depth 0 with the root itself, so only walks
                  // below a parent move one level deeper. This matches GetRootChildDepth with
                  // TreatRootChildAtRoot set.
                  if (!object.ReferenceEquals(null, ParentItem))
                        ++RootChildDepth;

                    UpdateInitProcessingProgressToDoItems(RootChildDepth, SubDirs.Length);

                    foreach (System.IO.DirectoryInfo SId in SubDirs)
                    {
                        //  recurse subitems
                        if (!InitProcessing(SId, NewItem,
                           NonRegisteredDepth, RootChildDepth))
                                return false;
                    }
                }
               catch
               {
                  //   ignore exceptions
                  //   pick up what we can, line up what
                  //   sizing we can
               }
            }

            lock (ObjLock)
            {
                // Ready is set only after the whole subtree below this item has been queued. The
                // item was queued before its children, so while the walk runs it can sit at the
                // head of its level unready. Pool threads take nothing from a level whose head is
                // unready, so they never start on a parent whose child list is still growing.
                NewItem.ReadyForProcessing = true;

                //  restart pool threads if processing queued
                CheckPoolThreads();
            }

         return true;
         }

      /// <summary>
      /// pool thread work loop, processing queued items
      /// until none remain ready
      /// </summary>
      /// <param name="StateInfo"></param>
      private void ProcessingPoolRun(object StateInfo)
      {
            bool DoIt = true;

            bool DropPriority = false;

            try
            {
                try
                {
                    // Threads lower their priority only if started during Initializing or
                    // Updating. A failure to change it is ignored.
                    if ((ProcessingState == VolumeProcessingState.Initializing)
                            || (ProcessingState == VolumeProcessingState.Updating))
                    {
                        System.Threading.Thread.CurrentThread.Priority
                            = System.Threading.ThreadPriority.BelowNormal;

                        DropPriority = true;
                    }
                }
                catch
                {
               }
                long LoopCount = 0;

                while (DoIt)
                {
                    ProcessVolumeSizeProcessItem ProcessItem = null;

                    // A thread started at lowered priority leaves every 100 loops once the state
                    // is no longer Initializing. This frees a pool slot so CheckPoolThreads can
                    // start a fresh thread for the later work.
                    if (
                        (DropPriority && (LoopCount % 100) == 0)
                                && (ProcessingState != VolumeProcessingState.Initializing))
                    {
                        //  give real updates a chance to
                        //  boost priority
                        break;
                    }

                    if (Stopped) break;

                    lock (ObjLock)
                    {
                        // An item is dequeued only when nothing holds a pause, something is
                        // pending, and the head item reports ready. A head that is not ready
                        // blocks its whole level rather than being skipped.
                        if ((m_ProcessingPauseCounts == 0) && (PendingItemsCount > 0)
                            && TopVolumeSizeItem.GetReadyForProcessingAndClearQueued())
                            ProcessItem = DequeuVolumeSizeItem();
                    }

                    if (object.ReferenceEquals(null, ProcessItem))
                    {
                        // With nothing queued and nothing running, the management loop is woken so
                        // it can finish the root update.
                        if (!ItemsPendingOrProcessing)
                            m_UpdateEvent.Set();

                        DoIt = false;

                        // The pause monitor is signalled whenever no pause is held, so both retry
                        // waits return at once in normal running. Only while paused do they hold
                        // the thread for up to 400 ms and then 500 ms before it gives up and
                        // exits.
                        m_ProcessingPauseMonitor.WaitOne(400);

                        lock (ObjLock)
                        {
                            if ((m_ProcessingPauseCounts == 0) && (PendingItemsCount > 0)
                                && TopVolumeSizeItem.GetReadyForProcessingAndClearQueued())
                                ProcessItem = DequeuVolumeSizeItem();
                        }

                        if (object.ReferenceEquals(null, ProcessItem))
                        {
                            m_ProcessingPauseMonitor.WaitOne(500);

                            lock (ObjLock)
                            {
                                if ((m_ProcessingPauseCounts == 0) && (PendingItemsCount > 0)
                                    && TopVolumeSizeItem.GetReadyForProcessingAndClearQueued())
                                    ProcessItem = DequeuVolumeSizeItem();
                            }
                        }
                    }

                    if (Stopped) { DoIt = false; continue; }

                    if (!object.ReferenceEquals(null, ProcessItem))
                    {
                        DoIt = true;

                        Interlocked.Increment(ref m_ActiveProcessingItems);

                        try
                        {
                            // Work goes back on the queue only when DoProcessing reports it
                            // unfinished, the item is not done and it is not already queued. This
                            // keeps an item from appearing twice in the pending levels.
                            if ((
                                    //  item not completed
                                    !ProcessItem.DoProcessing(m_QuotaUser, m_ProcessType))
                                && !ProcessItem.ThisItemDoneProcessing
                                && !ProcessItem.Queued)
                            {
                                QueueVolumeSizeItem(ProcessItem);
                            }
                        }
                        finally
                        {
                            Interlocked.Decrement(ref m_ActiveProcessingItems);
                        }

                        lock (ObjLock)
                        {
                            ++m_UpdatedItemsCount;
                        }
                    }

                    ++LoopCount;
                }
            }
         catch
         {
         }
         finally
         {
            // Runs on every exit, including exceptions, because CheckPoolThreads decides whether
            // to start threads from this count. Setting the update event lets the management loop
            // notice the lost thread.
            lock (ObjLock)
            {
                    --m_PoolThreadCount;

                    m_UpdateEvent.Set();
            }
         }
       }

      /// <summary>
      /// on pending processing items, check active pool threads
      /// available to take on processing and queued work items
      /// </summary>
      private void CheckPoolThreads()
      {
         lock (ObjLock)
            {
                // At most one thread is started per call. Example: cap 12, 3 running, 10 pending
                // with a ready head gives a 4th thread. With 3 pending and 3 running no thread is
                // added. The count only rises if the thread pool accepted the work item.
                if ((PendingItemsCount > m_PoolThreadCount)
                        && (m_PoolThreadCount < m_MaxPoolProcessingThreads)
                        && TopVolumeSizeItem.ReadyForProcessing
                        && System.Threading.ThreadPool.QueueUserWorkItem(ProcessingPoolRun))
            {
                    ++m_PoolThreadCount;
                // Active pool work means the root totals will change, so the final root update has
                // to run again.
                FinalRootUpdateCalled = false;
            }
         }
      }

      //  see if GUI can be automatically updated at this stage of processing
      private DiskFolder GetGUIUpdateCallFolder()
      {
            // Order matters. A closed window blocks everything. An idle tree still owing its final
            // root update comes next, then an overdue update. Pending data updates hold off the
            // rest. After that, only a not yet started run or items processed since the last
            // update call for an update.
            lock (ObjLock)
            {
            //  start with initial GUI update allowed flag
                if (!GUIUpdatesAllowed)
                {
                    return null;
                }

                if (!ItemsPendingOrProcessing && !FinalRootUpdateCalled)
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

                if (!m_Started || (m_UpdatedItemsCount > 0))
                {
                    return m_RootFolder;
                }
            }

            return null;
      }

      /// <summary>
      /// manage background folder processing based on children of
      /// whatever GUI instance of the folder we started from
      /// </summary>
      private void ProcessingRun()
      {
        int WaitMSecs = c_DefaultProcessingLoopWaitTime;

         try
         {
                //  wait for instance for processing manager
                if (WaitHandle.WaitAny(new WaitHandle[] { m_ProcessingStartWaitEvent, m_StopEvent })
                        > 0 && Stopped)
                    return;

                lock (ObjLock)
                {
                    // Registrations that arrived before start are taken in while m_Started is
                    // still false. RegisterDataItem therefore only records them and does not also
                    // put them on the late add queue that the initial walk would repeat.
                    while (m_RegisterQueue.Count > 0)
                    {
                        RegisterDataItem(DequeueRegisterItem());
                    }

                    m_Started = true;
                }

                // The initial walk runs on this thread before the main loop starts, so
                // registrations and late additions wait until it returns.
                InitProcessing(m_RootFolder.DirInfo, null, 0, 0);

                ProcessingState = VolumeProcessingState.Calculating;

                WaitHandle[] WtH =
                        new WaitHandle[] { m_StopEvent, m_UpdateEvent };

                //  PRIMARY WORKLOOP
                while (!Stopped)
                {
                    // An index of 0 is the stop event, and the loop condition then ends the loop.
                    // A timeout is handled like an update signal, so the checks below run at least
                    // every WaitMSecs.
                    int WaitEvent
                        = WaitHandle.WaitAny(WtH, WaitMSecs);

                    WaitMSecs = c_DefaultProcessingLoopWaitTime;

                    if (WaitEvent == 0)
                        continue;

                    //  restart thread pool for more processing
                    //  if necessary
                    DiskFolder UpdateFolder = null;
                    List<DiskFolder> UpdateFolderList = null;

                    CheckPoolThreads();

                    lock (ObjLock)
                    {
                        if (!Stopped)
                        {
                            //  handle new registrations only while not paused
                            //  (user expanding items pauses processing)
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
                                    // A new level is pushed before the late items are walked, so
                                    // their process items are taken ahead of older pending work.
                                    PreparePendingItemLevel();

                                    FinalRootUpdateCalled = false;
                                    ProcessingState = VolumeProcessingState.Updating;

                                    UpdateFolderList = new List<DiskFolder>();
                                    while (m_LateAddItems.Count > 0)
                                        UpdateFolderList.Add(m_LateAddItems.Dequeue());
                                }
                            }

                            if (FinalRootUpdateCalled)
                            {
                                ProcessingState = VolumeProcessingState.Waiting;
                            }
                            else
                            {
                                bool RootUpdateReqd = false;
                                ProcessingState = ((UpdateFolderList != null)
                                        && (UpdateFolderList.Count > 0)) || m_ExpandersPaused
                                        ? VolumeProcessingState.Updating
                                        : VolumeProcessingState.Calculating;

                                UpdateFolder = GetGUIUpdateCallFolder();

                                // The final root update needs the updates window open, no queued
                                // or running items, and the root item reporting done.
                                if (!object.ReferenceEquals(null, UpdateFolder)
                                        && !ItemsPendingOrProcessing
                                        && m_ProcessItems[m_RootFolder.DirInfo.FullName].DoneProcessing)
                                {
                                    RootUpdateReqd = true;
                                }

                                if (RootUpdateReqd)
                                {
                                    ProcessingState = VolumeProcessingState.Sorting;
                                    FinalRootUpdateCalled = true;

                                    UpdateFolder = m_RootFolder;

                                    // Root results are cleared and its child list sorted once,
                                    // after the last processing. FinalRootUpdateCalled prevents a
                                    // repeat until new work resets it.
                                    UpdateFolder.ClearProcessingResults(true);
                                    QueueChildItemSort(UpdateFolder, false);
                                }
                                else if (m_ProcessingPauseCounts > 0)
                                {
                                    UpdateFolder = null;
                                }
                            }

                            if (m_RegisteredItems.Count > 1024)
                            {
                                // Large trees slow the loop to half a millisecond per registered
                                // item, but never below 2500 ms. Example: 8000 items wait 4000 ms,
                                // while 3000 items still wait 2500 ms.
                                WaitMSecs=
                                    Math.Max(m_RegisteredItems.Count >> 1,
                                        c_DefaultProcessingLoopWaitTime);
                            }
                        }

                        if (!object.ReferenceEquals(null, UpdateFolder))
                        {
                            // Items processed are counted from the last GUI update, which
                            // GetGUIUpdateCallFolder uses to decide whether another update is
                            // worthwhile.
                            m_UpdatedItemsCount = 0;
                        }
                    }

                    if (!object.ReferenceEquals(null, UpdateFolderList))
                    {
                        ProcessingState = VolumeProcessingState.Updating;

                        foreach (DiskFolder uItem in UpdateFolderList)
                        {
                            ProcessVolumeSizeProcessItem ParentItem = null;
                            int RootChildDepth = GetRootChildDepth(uItem.DirInfo, true);

                            // Folders outside the root give -1 and are skipped.
                            if (RootChildDepth >= 0)
                            {
                                lock (ObjLock)
                                {
                                    try
                                    {
                                        // The stored parent ID is preferred over a path lookup. A
                                        // parent that cannot be found leaves the late folder
                                        // walked as an unparented item.
                                        ParentItem = uItem.ParentProcessingID.HasValue
                                            ? m_ProcessIDItems[uItem.ParentProcessingID.Value]
                                            : m_ProcessItems[uItem.DirInfo.Parent.FullName];
                                    }
                                    catch
                                    {
                                        ParentItem = null;
                                    }
                                }

                                // The parent is switched to exclude child folder sizes, since the
                                // late folder is walked below as its own subtree. The parent is
                                // queued again only when that changed it and it is not already
                                // queued.
                                if (!object.ReferenceEquals(null, ParentItem)
                                    && ParentItem.UpdateIncludeChildFolderSizes(false)
                                    && !ParentItem.Queued)
                                {
                                    QueueVolumeSizeItem(ParentItem);
                                }

                                InitProcessing(uItem.DirInfo, ParentItem, 0, RootChildDepth);

                                // The parent is marked ready only after the child walk, for the
                                // same head-of-queue reason as in InitProcessing.
                                if (!object.ReferenceEquals(null, ParentItem))
                                    ParentItem.ReadyForProcessing = true;
                            }
                        }
                    }

                    if (!object.ReferenceEquals(null, UpdateFolder))
                    {
                        // Updates are closed before the call. If the call throws they are opened
                        // again here, or the window would stay shut.
                        GUIUpdatesAllowed = false;

                        try
                        {
                            // Priority is High when work is still running and an update is
                            // overdue, Normal when work is running, and Lowest when idle.
                            UpdateFolder.UpdateDataProcessorStatus(true, false, true,
                                ItemsPendingOrProcessing
                                ? (GUIUpdateDue
                                    ? ItemListData.ProcessingPriority.High
                                    : ItemListData.ProcessingPriority.Normal)
                                : ItemListData.ProcessingPriority.Lowest);
                        }
                        catch
                        {
                            GUIUpdatesAllowed = true;
                        }
                    }
                }

          }
         catch (Exception Ex)
         {
            lock (ObjLock)
            {
               // Clearing both lets InitiateProcessing start a new management thread after a
               // failure.
               m_Started = false;
                    m_ProcessingThread = null;
                }

                OnProcessingError(Ex);
         }
      }

      /// <summary>
      /// spin up processing thread
      /// </summary>
      private void InitiateProcessing()
      {
         lock (ObjLock)
         {
               // Processing starts only once. A running or not yet cleared thread also blocks a
               // second start.
               if (m_Started) return;
               if (!object.ReferenceEquals(null, m_ProcessingThread))
                   return;

               // The root is put on the start wait list before the thread starts, so the thread
               // blocks until QueueDataItem has received it.
               AddProcessingWaitForItem(m_RootFolder);

               m_ProcessingThread
                   = new System.Threading.Thread(ProcessingRun);
               m_ProcessingThread.IsBackground = true;
               m_ProcessingThread.Name = "Primary Volume Size Processor";
               m_ProcessingThread.Start();

               m_RootFolder.UpdateDataProcessorStatus(true, true, false,
                    ItemListData.ProcessingPriority.Normal);
         }
      }

      /// <summary>
      /// stop processing, release process items and
      /// wait for pool threads to finish
      /// </summary>
      private void ShutdownProcessing()
      {
            ProcessingState = VolumeProcessingState.ShuttingDown;

            // The static events are removed first. A static event keeps a delegate to this
            // instance, so without this the instance stays reachable and its handlers keep firing.
            FolderExpander.ExpandersStateChanged
                -= FolderExpander_ExpandersStateChanged;
            FolderChild.ChildItemsChanging
                -= DiskFolder_ChildItemsChanging;
            FolderChild.ChildItemsChanged
                -= DiskFolder_ChildItemsChanged;

            lock (ObjLock)
            {
                ProcessingStateChanged = null;
                ProcessingItemsGUIUpdated = null;
                ProcessingError = null;

                m_SpaceProcessor.IsActive = false;

                if (!object.ReferenceEquals(null, m_PendingChildSortTimer))
                {
                    m_PendingChildSortTimer.Stop();
                    m_PendingChildSortTimer = null;
                }

                m_PendingChildSortItems = new List<ItemListData>();
                m_PendingChildSortProcessing = false;

                foreach (ProcessVolumeSizeProcessItem Item
                    in m_ProcessItems.Values)
                {
                    FSUtil.DisposeItem(Item);
                }

                 m_ProcessItems
                    = new Dictionary<string, ProcessVolumeSizeProcessItem>();
                 m_ProcessIDItems
                    = new Dictionary<ulong, ProcessVolumeSizeProcessItem>();
                 m_RegisteredItems
                    = new Dictionary<string, DiskFolder>();
                 m_PendingItems
                    = new Stack<Queue<ProcessVolumeSizeProcessItem>>();
                 m_LateAddItems = new Queue<DiskFolder>();

                 // The stop event is set only after the maps and queues are replaced, so threads
                 // woken by it find empty structures.
                 m_StopEvent.Set();

                FSUtil.DisposeItem(m_SpaceProcessor);
                m_ProcessingThread = null;
                    m_SpaceProcessor = null;
                    m_Stopped = true;

                m_RootFolder.UpdateDataProcessorStatus(true, false, false,
                        ItemListData.ProcessingPriority.Immediate);

                    ProcessingStateChanged = null;
                    ProcessingItemsGUIUpdated = null;
                }

            // Waits up to 500 × 200 ms, which is 100 seconds, for pool threads to leave, then
            // carries on regardless.
            for (int i = 0; i < 500; i++)
            {
                lock (ObjLock)
                {
                    if (m_PoolThreadCount == 0)
                        break;
                }

                System.Threading.Thread.Sleep(200);
            }

            ProcessingState = VolumeProcessingState.Done;
      }
        #endregion

      #region support methods

      //  methods

      /// <summary>
      /// constructor to set up info needed for use during disk processing
      /// </summary>
      /// <param name="VolumeInfo">OS physical Volume information</param>
      /// <param name="Drive">DriveInfo instance to use for processing</param>
      /// <param name="Root">DiskFilder at root of selected volume (probably not contemporary)</param>
      /// <param name="QuotaUser">active quota user or default entry</param>
      /// <param name="ComputeProcessType">type of disk processing for directory sizing to use</param>
      /// <param name="SortWhileProcessing">whether while processing tree should maintain dynamic
      /// order for GUI updates</param>
      /// <param name="MaxSubfoldersDisplayed">maximum # of subfolders display in any tree container</param>
        public ProcessVolumeSizes(FileVolumeLinkInfo VolumeInfo, System.IO.DriveInfo Drive,
         DiskFolder Root,
            QuotaUserInfo QuotaUser, SizeUseProcessType ComputeProcessType,
             bool SortWhileProcessing, int MaxSubfoldersDisplayed)
        : base()
        {
            // Only machines with more than one processor and at least 3758096384 bytes of physical
            // memory walk one level deeper, from 2 to 3 unregistered levels.
            if (Environment.ProcessorCount > 1)
            {
                ulong memSize = FSUtil.PhysicalMemSize;

                if (memSize >= 3758096384)
                    ++m_UnregisteredProcessingDepth;
            }

            m_SpaceProcessor = VolumeInfo.GetSpaceProcessor(!object.ReferenceEquals(null, QuotaUser));
         m_DriveInfo = Drive;
         m_RootFolder = Root;
         m_QuotaUser = QuotaUser;
            m_ProcessType = ComputeProcessType;

            m_SortWhileProcessing = SortWhileProcessing;

            // The subfolder limit applies only when sorting while processing. Otherwise it is
            // int.MaxValue, and LimitSubfolderDisplay reads false.
            m_MaxSubfolders
                = m_SortWhileProcessing ? MaxSubfoldersDisplayed
                        : int.MaxValue;

            FolderChild.ChildItemsChanging += DiskFolder_ChildItemsChanging;
            FolderChild.ChildItemsChanged += DiskFolder_ChildItemsChanged;
            FolderExpander.ExpandersStateChanged
                += FolderExpander_ExpandersStateChanged;
        }

        /// <summary>
        /// handle user expanders
        /// </summary>
        private void FolderExpander_ExpandersStateChanged(
            object sender, EventArgs e)
        {
            lock (ObjLock)
            {
                // One pause is taken per expander episode, and m_ExpandersPaused keeps each Pause
                // matched by a single Continue.
                if (FolderExpander.ExpandersActive)
                {
                    if (m_ExpandersPaused)
                        return;

                    PauseProcessing();
                    m_ExpandersPaused = true;

                    m_UpdateEvent.Set();
                }
                else if (m_ExpandersPaused)
                {
                    ContinueProcessing();
                    m_ExpandersPaused = false;
                }
            }
        }

        /// <summary>
        /// handler to remove child items changing from tracking
        /// </summary>
        private void DiskFolder_ChildItemsChanged(FolderChild ChildItem)
        {
            DiskFolder UpdateFolder = ChildItem as DiskFolder;

            if (object.ReferenceEquals(null, UpdateFolder))
                return;

            // Only folders inside the root are tracked. The list can hold one folder more than
            // once, and each changed event removes one entry.
            if (IsChildOfRoot(UpdateFolder.DirInfo))
            {
                lock (ObjLock)
                {
                    if (m_PendingChildItemUpdates.Contains(UpdateFolder))
                    {
                        m_PendingChildItemUpdates.Remove(UpdateFolder);

                        // When the last changing folder finishes during Sorting, the state returns
                        // to Waiting, subject to the usual coercion.
                        if ((m_PendingChildItemUpdates.Count == 0)
                                && (ProcessingState == VolumeProcessingState.Sorting))
                        {
                            ProcessingState = VolumeProcessingState.Waiting;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// update pending child items changing
        /// </summary>
        private void DiskFolder_ChildItemsChanging(FolderChild ChildItem)
        {
            DiskFolder UpdateFolder = ChildItem as DiskFolder;

            if (object.ReferenceEquals(null, UpdateFolder))
                return;

            if (IsChildOfRoot(UpdateFolder.DirInfo))
            {
                lock (ObjLock)
                {
                    m_PendingChildItemUpdates.Add(UpdateFolder);
                }
            }
        }

        /// <summary>
        /// unprotected version of start processing
        /// </summary>
        public void StartProcessing()
        {
                ProcessingState = VolumeProcessingState.Initializing;
            InitiateProcessing();
        }

        /// <summary>
        /// support nulling processing threads on dispose
        /// </summary>
        ~ProcessVolumeSizes()
        {
            Dispose(false);

            // Runs only the shutdown path and raises no events, since shutdown clears them first.
            System.GC.SuppressFinalize(this);
        }

      //  client support methods

      /// <summary>
      /// request sort update to internal child list after processing
      /// timer with rolling interval limits to collect group changes
      /// for the display container tree
      /// </summary>
      /// <param name="ItemInstance">ItemListData reference to item to list sort</param>
      public void QueueChildItemSort(ItemListData ItemInstance,
            bool CreateMidListResumeTimer)
      {
            if (object.ReferenceEquals(null, ItemInstance)) return;

            if (FSUtil.ShutdownStarted) return;

            if (ItemInstance.ChildListSorted)
            {
                return;
            }

            lock (ObjLock)
            {
                // Outside these conditions the request is dropped. While sorting during processing
                // is off, child lists are sorted only at the final root update or once sorting has
                // begun.
                if (m_SortWhileProcessing || m_FinalRootUpdateCalled
                        || (m_CurrentState == VolumeProcessingState.Sorting)
                        || (m_CurrentState == VolumeProcessingState.Waiting))
                {
                      // Items already listed, or whose own data sort is still pending, are not
                      // added again. This avoids resorting an item whose sort-done notice would
                      // queue it afresh.
                      if(!m_PendingChildSortItems.Contains(ItemInstance)
                            && (!IsItemDataSortPending(ItemInstance.FullPathName)))
                      {
                            m_PendingChildSortItems.Add(ItemInstance);
                    }

                    CreatePendingSortTimer(CreateMidListResumeTimer,
                            CreateMidListResumeTimer);
                        // While a sort pass is running the timer is not started here, because that
                        // pass's finally block starts it.
                        if (!m_PendingChildSortProcessing
                                && !object.ReferenceEquals(null, m_PendingChildSortTimer))
                        {
                            m_PendingChildSortTimer.Start();
                        }

                }
            }
        }

        //  wait callback wrapper for pending child sort processing
        private void ProcessPendingChildSort(object StateInfo)
        {
            ProcessPendingChildSortTimer();
        }

        /// <summary>
        /// create the pending sort timer, or for an existing timer
        /// only apply the new interval when it is shorter
        /// </summary>
        private void CreatePendingSortTimer(bool UseRenewInterval, bool UseFastTurnaround)
        {
            bool RenewTimerInterval = false;

            lock (ObjLock)
            {
                if (m_PendingChildSortItems.Count == 0)
                    return;

                RenewTimerInterval = false;

                // The interval depends on the run. Idle runs use the full final span. Renewals use
                // the mid-list or partial span. Otherwise, more than 1024 pending items use the
                // large tree span.
                TimeSpan TimeInterval = !ItemsPendingOrProcessing
                        ? Constants.TreeViewSortFullFinalSubfolderTimeSpan
                        : UseRenewInterval
                        ? (UseFastTurnaround
                                ? Constants.TreeViewSortPartialMidListTimeSpan
                                : Constants.TreeViewSortPartialTimeSpan)
                        : (PendingItemsCount > 1024
                                ? Constants.LargeTreeViewSortUpdateTimeSpan
                                : Constants.TreeViewSortUpdateTimeSpan);

                if (object.ReferenceEquals(null, m_PendingChildSortTimer))
                {
                    m_PendingChildSortTimer
                        = new System.Timers.Timer();
                    // The timer fires once and is started explicitly each time.
                    m_PendingChildSortTimer.AutoReset = false;
                    m_PendingChildSortTimer.Elapsed
                            += PendingChildSortTimer_Elapsed;

                    RenewTimerInterval = true;
                }
                else
                {
                    // An existing timer only ever gets a shorter interval, so repeated requests
                    // cannot keep postponing the sort.
                    RenewTimerInterval
                        = TimeInterval.TotalMilliseconds
                            < m_PendingChildSortTimer.Interval;
                }

                // Queuing a sort while Waiting moves the state to Sorting.
                if (ProcessingState == VolumeProcessingState.Waiting)
                    ProcessingState = VolumeProcessingState.Sorting;

                //  setting new timer - only allow a reduction
                //  in timer interval on renew (avoid user thrashing)
                if (RenewTimerInterval)
                {
                    m_PendingChildSortTimer.Interval
                        = TimeInterval.TotalMilliseconds;
                }
            }
        }

        /// <summary>
        /// after pending sort timer expires, update the internal child
        /// lists of all queued items while processing is paused
        /// </summary>
        private void ProcessPendingChildSortTimer()
        {
            bool TimerElapsedReturn = false;
            bool AllowTimerRenewSleep = false;

            List<ItemListData> ProcessItems = null;

            long TTest = 0;

            try
            {
               lock (ObjLock)
               {
                   if (!object.ReferenceEquals(null, m_PendingChildSortTimer))
                   {
                       // The timer is dropped before the pass. A stale Elapsed from it is then
                       // ignored by the identity check in PendingChildSortTimer_Elapsed.
                       m_PendingChildSortTimer.Stop();
                        m_PendingChildSortTimer = null;
                    }

                    // Too early for GUI updates and no final root update yet, so a new timer is
                    // armed. The return still runs the finally block, which starts that timer.
                    if (!GUIUpdatesAllowed && !FinalRootUpdateCalled)
                    {
                        //  retry later
                        System.Threading.Thread.Sleep(50);
                        CreatePendingSortTimer(!LimitSubfolderDisplay, false);
                        return;
                    }

                    m_PendingChildSortProcessing = true;

                    // The list is swapped out so requests made during the pass collect in a fresh
                    // list.
                    ProcessItems = m_PendingChildSortItems;
                    m_PendingChildSortItems = new List<ItemListData>();
               }

                if (!object.ReferenceEquals(null, ProcessItems)
                        && (ProcessItems.Count > 0))
                {
                    TTest = FSUtil.IncMouseOverride(System.Windows.Input.Cursors.AppStarting);

                    //  prevent processor from updating ongoing totals
                    //  during sorting
                    using (VolumeProcessingPauser AsyncPause = GetPauser())
                    {
                        foreach (ItemListData Item in ProcessItems)
                        {
                                // An unfinished item is queued again. Only the last
                                // AllowTimerRenewSleep value carries on to the renewal below.
                                if (!Item.UpdateInternalChildList(true,
                                    m_SortWhileProcessing, true,
                                    MaxDisplaySubfolders, out AllowTimerRenewSleep))
                                {
                                    TimerElapsedReturn = true;
                                    QueueChildItemSort(Item, AllowTimerRenewSleep);
                                }
                        }
                    }
                }
            }
         finally
            {
              lock (ObjLock)
              {
                  m_PendingChildSortProcessing = false;

                  //  unfinished sorts get a renewed timer,
                  //  with fast turnaround only when subfolder
                  //  display is not limited
                    if (TimerElapsedReturn)
                    {
                        CreatePendingSortTimer(
                            !LimitSubfolderDisplay,
                            LimitSubfolderDisplay ? false : AllowTimerRenewSleep);
                        }
                    else if (m_PendingChildSortItems.Count > 0)
                        CreatePendingSortTimer(false, false);

                    // With no timer left, the management loop is woken. Otherwise the newly armed
                    // timer is started here.
                    if (object.ReferenceEquals(null, m_PendingChildSortTimer))
                        m_UpdateEvent.Set();
                    else
                        m_PendingChildSortTimer.Start();

                    if (ProcessingState == VolumeProcessingState.Sorting)
                        ProcessingState = VolumeProcessingState.Waiting;
                }

                // The cursor override is released only if it was taken.
                if (TTest > 0)
                {
                    FSUtil.DecMouseOverride(TTest);
                }
            }
        }

        /// <summary>
        /// event profile for pending sort timer after
        /// gui changes sorts waiting - just call the
        /// wait state post sorting check
        /// </summary>
        private void PendingChildSortTimer_Elapsed(object sender,
         System.Timers.ElapsedEventArgs e)
        {
           System.Timers.Timer ParseTimer
            = sender as System.Timers.Timer;

            if (object.ReferenceEquals(null, ParseTimer))
                return;

            lock (ObjLock)
            {
                // Only the current timer may run a pass.
                if (!object.ReferenceEquals(ParseTimer,
                    m_PendingChildSortTimer))
                    return;
            }

            ProcessPendingChildSortTimer();
        }

        private void PendingChildSortTimer_Tick(object sender, EventArgs e)
        {
            System.Windows.Threading.DispatcherTimer TimerInstance
                = sender as System.Windows.Threading.DispatcherTimer;

            if (object.ReferenceEquals(null, TimerInstance))
                return;

            lock (ObjLock)
            {
               if (!object.ReferenceEquals(TimerInstance,
                    m_PendingChildSortTimer))
                    return;
            }

            ProcessPendingChildSortTimer();
        }

        /// <summary>
        /// check given directory is the processing root or below it
        /// </summary>
        internal bool IsChildOfRoot(System.IO.DirectoryInfo CheckDir)
        {
            // The comparison ignores case. A trailing backslash is added so the root C:\Data does
            // not match C:\Database.
            String SubDirRoot
                = m_RootFolder.DirInfo.FullName.ToUpper();
            String Sub = CheckDir.FullName.ToUpper();

            if (SubDirRoot == Sub)
                return true;

            if (SubDirRoot[SubDirRoot.Length - 1] != '\\')
                SubDirRoot += '\\';

            if (Sub.Length < SubDirRoot.Length)
                return false;

            if (Sub.Substring(0, SubDirRoot.Length) == SubDirRoot)
                return true;

            return false;
        }

        /// <summary>
        /// get path depth beneath root dir, -1 when not below root
        /// </summary>
        /// <param name="CheckDir"></param>
        /// <param name="TreatRootChildAtRoot"></param>
        /// <returns></returns>
        private int GetRootChildDepth(System.IO.DirectoryInfo CheckDir, bool TreatRootChildAtRoot)
        {
            String SubDirRoot
                = m_RootFolder.DirInfo.FullName.ToUpper();
            String Sub = CheckDir.FullName.ToUpper();

            if (SubDirRoot == Sub)
                return 0;

            if (SubDirRoot[SubDirRoot.Length - 1] != '\\')
                SubDirRoot += '\\';

            if (Sub.Length < SubDirRoot.Length)
                return -1;

            if (Sub.Substring(0, SubDirRoot.Length) == SubDirRoot)
            {
                // Path segments below the root are counted. Example: for root C:\Data, C:\Data\A\B
                // gives 2, or 1 with TreatRootChildAtRoot set. The root gives 0, and its direct
                // children give 0 with that flag set.
                int Count
                    = Sub.Substring(SubDirRoot.Length).Split(
                        new char[] {'\\'},
                        StringSplitOptions.RemoveEmptyEntries).Length;

                if (TreatRootChildAtRoot && (Count > 0)) --Count;

                return Count;
            }

            return -1;
        }

        /// <summary>
        /// helper for list processing manager
        /// </summary>
        private List<ItemListData> GetItemStartWaitListInstance(
            int CodeIndex, bool CreateNew)
        {
            // Lists are keyed by hash code, so each list holds every waited item sharing that
            // code. Lookups without CreateNew return null rather than creating anything.
            if (object.ReferenceEquals(null, m_ProcessingStartWaitItemList))
            {
                if (CreateNew)
                {
                    m_ProcessingStartWaitItemList
                        = new Dictionary<int, List<ItemListData>>();
                }
                else
                    return null;
            }

            if (m_ProcessingStartWaitItemList.ContainsKey(CodeIndex))
            {
                return m_ProcessingStartWaitItemList[CodeIndex];
            }

            if (!CreateNew)
                return null;

            m_ProcessingStartWaitItemList.Add(CodeIndex,
                new List<ItemListData>());

            return m_ProcessingStartWaitItemList[CodeIndex];
        }

        /// <summary>
        /// find and remove item from the processing start wait list
        /// </summary>
        /// <returns>bool wait list for item found</returns>
        private bool FindAndRemoveWaitItem(ItemListData Item)
        {
            if (object.ReferenceEquals(null, Item)) return false;

            List<ItemListData> WaitItems
                = GetItemStartWaitListInstance(Item.GetHashCode(), false);

            if (object.ReferenceEquals(null, WaitItems))
            {
                return false;
            }

            WaitItems.Remove(Item);
            // An empty list is removed, so an empty dictionary means nothing is left to wait for.
            if (WaitItems.Count == 0)
            {
                m_ProcessingStartWaitItemList.Remove(Item.GetHashCode());
            }

            return true;
        }

        /// <summary>
        /// queue item for registration by the management thread
        /// </summary>
        public override bool QueueDataItem(ItemListData Item)
        {
            DiskFolder QItem = Item as DiskFolder;

            if (object.ReferenceEquals(null, QItem)) return false;

            lock (ObjLock)
            {
                if (Stopped) return false;

                if (!IsChildOfRoot(QItem.DirInfo)) return false;

                QueueRegisterItem(QItem);

                //  release processing start once all wait items queued
                if (FindAndRemoveWaitItem(Item)
                        && (m_ProcessingStartWaitItemList.Count == 0))
                {
                    m_ProcessingStartWaitEvent.Set();
                }
            }

            //  in either case, workthread check for ready
            m_UpdateEvent.Set();

            return true;
        }

        /// <summary>
        /// for registration of recently created child directory items
        /// not posted GUI, from client thread
        /// </summary>
        /// <param name="Item"></param>
        public override void RegisterDataItem(ItemListData Item)
        {
            DiskFolder QItem = Item as DiskFolder;

            if (object.ReferenceEquals(null, QItem)) return;

            lock (ObjLock)
            {
                if (Stopped) return;

                if (!IsChildOfRoot(QItem.DirInfo)) return;

                // A path is registered once. After start, each call also adds a late item, so
                // repeated calls queue the folder again.
                if (!m_RegisteredItems.ContainsKey(QItem.DirInfo.FullName))
                    m_RegisteredItems.Add(QItem.DirInfo.FullName, QItem);

                if (m_Started)
                {
                    m_LateAddItems.Enqueue(QItem);
                    //  pulse update event to have item added ongoing
                    m_UpdateEvent.Set();
                }
            }
        }

        /// <summary>
        /// update GUI Trackers
        /// </summary>
        public override void IncGUIUpdateTrackers()
        {
            lock (ObjLock)
            {
                // The tracker is counted before updates are closed. Both setters refuse to open
                // while a tracker is active.
                ++m_ActiveGUIUpdateTrackers;
                GUIUpdatesAllowed = false;
                GUIUpdateDue = false;
            }
        }

        public override void DecGUIUpdateTrackers()
        {
            lock (ObjLock)
            {
                // The tracker is released before reopening, because the setters ignore true while
                // any tracker is active. At zero, updates are reopened, pending GUI sorts are
                // forgotten, and listeners are told.
                if (m_ActiveGUIUpdateTrackers > 0)
                    --m_ActiveGUIUpdateTrackers;

                if (m_ActiveGUIUpdateTrackers == 0)
                {
                    GUIUpdatesAllowed = true;
                    GUIUpdateDue = true;
                    m_PendingGUIUpdateSorts = 0;

                    OnProcessingItemsGUIUpdated();
                }
            }
        }

        public override void DecGUIUpdateTrackers(Exception ErrInstance)
        {
            DecGUIUpdateTrackers();

            if (!object.ReferenceEquals(null, ErrInstance))
                OnProcessingError(ErrInstance);
        }

        public override void IncGUIUpdatePendingSorts()
        {
            lock (ObjLock)
            {
                ++m_PendingGUIUpdateSorts;
            }
        }

        public override void DecGUIUpdatePendingSorts(int DecCount)
        {
            lock (ObjLock)
            {
                // The count never goes below 0, and a larger decrement clears it.
                if (m_PendingGUIUpdateSorts == 0) return;

                if (m_PendingGUIUpdateSorts <= DecCount)
                    m_PendingGUIUpdateSorts = 0;
                else
                    m_PendingGUIUpdateSorts -= DecCount;
            }
        }

        public override void IncDataUpdatesPending()
        {
            // The first outstanding data update moves Waiting to Calculating.
            if (Interlocked.Increment(ref m_PendingDataUpdates) == 1)
            {
                if (ProcessingState == VolumeProcessingState.Waiting)
                    ProcessingState = VolumeProcessingState.Calculating;
            }
        }

        public override void DecDataUpdatesPending()
        {
            int Remaining = Interlocked.Decrement(ref m_PendingDataUpdates);

            // A decrement past 0 is undone, so the count returns to 0. Reaching 0 wakes the loop
            // only when no items remain.
            if (Remaining < 0)
                Interlocked.Increment(ref m_PendingDataUpdates);
            else if (Remaining == 0)
            {
                if (!ItemsPendingOrProcessing)
                    m_UpdateEvent.Set();
            }
        }

        public override bool IsItemDataSortPending(string ItemName)
        {
            lock(ObjLock)
            {
                return m_PendingItemInternalSorts.Contains(ItemName);
            }
        }

        /// <summary>
        /// set pending sort support, for internal DataItem updates
        /// to it's folder sizes/time marks resulting from child item updates
        /// </summary>
        public override void SetItemDataSortsPending(String ItemName)
        {
            if (string.IsNullOrEmpty(ItemName))
                return;

            lock (ObjLock)
            {
                m_PendingItemInternalSorts.Add(ItemName);
            }
        }

        public override void RemoveItemDataSortsPending(String ItemName)
        {
            if (string.IsNullOrEmpty(ItemName))
                return;

            lock (ObjLock)
            {
                // When the last internal sort clears during Sorting, the state returns to Waiting.
                if (m_PendingItemInternalSorts.Remove(ItemName)
                    && (m_PendingItemInternalSorts.Count == 0)
                        && (ProcessingState == VolumeProcessingState.Sorting))
                {
                    ProcessingState = VolumeProcessingState.Waiting;
                }
            }
        }

        /// <summary>
        /// register an entire list of new items
        /// </summary>
        public override void RegisterDataItems(List<ItemListData> ItemList)
        {
            if (object.ReferenceEquals(null, ItemList)) return;

           lock (ObjLock)
           {
                if (m_Stopped) return;

                foreach (DiskFolder DItem in ItemList)
                {
                    if (IsChildOfRoot(DItem.DirInfo))
                    {
                        if (!m_RegisteredItems.ContainsKey(DItem.DirInfo.FullName))
                            m_RegisteredItems.Add(DItem.DirInfo.FullName, DItem);

                        if (m_Started)
                        {
                            m_LateAddItems.Enqueue(DItem);
                        }
                    }
                }

                m_UpdateEvent.Set();
            }
        }

        /// <summary>
        /// removing from the registered items
        /// </summary>
        public override void UnRegisterDataItem(ItemListData Item)
        {
            DiskFolder QItem = Item as DiskFolder;

            if (object.ReferenceEquals(null, QItem)) return;

           lock (ObjLock)
           {
               if(m_RegisteredItems.ContainsKey(QItem.DirInfo.FullName))
                m_RegisteredItems.Remove(QItem.DirInfo.FullName);
            }
        }

        /// <summary>
        /// version of previous
        /// </summary>
        public override void UnRegisterDataItems(List<ItemListData> ItemList)
        {
            if (object.ReferenceEquals(null, ItemList)) return;

           lock (ObjLock)
           {
                foreach (DiskFolder DItem in ItemList)
                {
                    if (m_RegisteredItems.ContainsKey(DItem.DirInfo.FullName))
                        m_RegisteredItems.Remove(DItem.DirInfo.FullName);
                }
            }
        }

        /// <summary>
        /// helper for item comparisons tree logic
        /// </summary>
        public override bool ItemIsProcessingRoot(ItemListData Item)
        {
            DiskFolder QItem = Item as DiskFolder;

            if (object.ReferenceEquals(null, QItem)) return false;

            return m_RootFolder.DirInfo.FullName == QItem.DirInfo.FullName;
        }

        /// <summary>
        /// is the parent of the given child still processing,
        /// relies on the FileInfo & DirectoryInfo classes always returning
        /// fully qualified paths
        /// </summary>
        public override bool ParentIsProcessing(ItemListData ChkChildItem)
        {
            DiskFolder ChildItem = ChkChildItem as DiskFolder;

            if (object.ReferenceEquals(null, ChildItem)) return false;

            ProcessVolumeSizeProcessItem FindItem = null;

            lock (ObjLock)
            {
                    //  use the stored parent ID where available
                    FindItem = ChkChildItem.ParentProcessingID.HasValue
                        ? FindProcessItem(ChkChildItem.ParentProcessingID.Value)
                    :FindProcessItem(ChildItem.DirInfo.Parent.FullName);

                    //  no process item, check registration
                    if (object.ReferenceEquals(null, FindItem))
                    {
                        // A parent without a process item still counts as processing while it is
                        // registered or waiting for registration.
                        if (m_RegisteredItems.ContainsKey(ChildItem.DirInfo.Parent.FullName))
                            return true;

                        if (IsItemQueued(ChildItem.DirInfo.Parent.FullName))
                            return true;
                    }
                    else
                        ChkChildItem.ParentProcessingID
                            = FindItem.ProcessingID;
                }

            if(!object.ReferenceEquals(null, FindItem))
                    return !FindItem.DoneProcessing;

            return false;
        }

        public override bool ItemIsProcessing(ItemListData Item)
        {
            DiskFolder AChildItem = Item as DiskFolder;

            if (object.ReferenceEquals(null, AChildItem)) return false;

            ProcessVolumeSizeProcessItem ProcessItem = null;

            lock (ObjLock)
            {
                //  use a stored reference for a bit more efficiency over the
                //  lookup
                ProcessItem = AChildItem.ProcessingID != null
                        ? FindProcessItem(AChildItem.ProcessingID.Value)
                        : FindProcessItem(AChildItem.FullPathName);

                    if (object.ReferenceEquals(null, ProcessItem))
                    {
                        if (m_RegisteredItems.ContainsKey(AChildItem.DirInfo.FullName))
                            return true;

                        if (IsItemQueued(AChildItem))
                            return true;
                    }
                    else
                        AChildItem.ProcessingID
                            = ProcessItem.ProcessingID;
                }

            if(!object.ReferenceEquals(null, ProcessItem))
                return !ProcessItem.DoneProcessing;

            return false;
        }

        /// <summary>
        /// return if locally being processed with last update tick count
        /// if locally processed
        /// </summary>
        public override bool ItemIsProcessing(ItemListData Item, ref int Updated)
        {
            DiskFolder AChildItem = Item as DiskFolder;
            Updated = 0;

            if (object.ReferenceEquals(null, AChildItem)) return false;

            ProcessVolumeSizeProcessItem ProcessItem = null;

            lock (ObjLock)
            {
                //  use a stored reference for a bit more efficiency over the
                //  lookup
                ProcessItem = AChildItem.ProcessingID != null
                        ? FindProcessItem(AChildItem.ProcessingID.Value)
                        : FindProcessItem(AChildItem.FullPathName);
                    if (object.ReferenceEquals(null, ProcessItem))
                    {
                        if (m_RegisteredItems.ContainsKey(AChildItem.DirInfo.FullName))
                            return true;

                        if (IsItemQueued(AChildItem))
                            return true;
                    }
                    else
                        AChildItem.ProcessingID = ProcessItem.ProcessingID;
                }

            if (!object.ReferenceEquals(null, ProcessItem)
                        && !ProcessItem.DoneProcessing)
                {
                    Updated = ProcessItem.Updated;
                    return true;
                }

                return false;
        }

        /// <summary>
        /// return processing result for item and whether it is still processing
        /// </summary>
        public override object GetItemProcessingData(
            ItemListData Item, out bool StillProcessing)
        {
            StillProcessing = false;

            DiskFolder AChildItem = Item as DiskFolder;
            ProcessVolumeSizeProcessItem ProcessItem = null;

            lock (ObjLock)
            {
                    if (object.ReferenceEquals(null, AChildItem))
                        return null;

                    //  use a stored reference for a bit more efficiency over the
                    //  lookup
                    ProcessItem = AChildItem.ProcessingID != null
                        ? FindProcessItem(AChildItem.ProcessingID.Value)
                    :FindProcessItem(AChildItem.FullPathName);
                    if (object.ReferenceEquals(null, ProcessItem))
                    {
                        // A registered folder without a process item yet reports zero totals and
                        // is still processing.
                        if (m_RegisteredItems.ContainsKey(AChildItem.DirInfo.FullName))
                        {
                            StillProcessing = true;
                            return new VolumeSizeProcessingResult(0, 0, 0, 0);
                        }

                        return null;
                    }

                    AChildItem.ProcessingID = ProcessItem.ProcessingID;
                }

                StillProcessing = !ProcessItem.DoneProcessing;

                return ProcessItem.ProcessingResult;
        }
        #endregion

      #region support classes

      /// <summary>
      /// pause support
      /// </summary>
        public override void PauseProcessing()
        {
            lock (ObjLock)
            {
                // Each pause resets the monitor. Only the call that takes the count back to 0 sets
                // it and wakes the loop, and an unmatched continue does nothing.
                ++m_ProcessingPauseCounts;
                m_ProcessingPauseMonitor.Reset();
            }
        }

        public override void ContinueProcessing()
        {
            lock (ObjLock)
            {
                if (m_ProcessingPauseCounts > 0)
                {
                    if (--m_ProcessingPauseCounts == 0)
                    {
                        m_ProcessingPauseMonitor.Set();
                        m_UpdateEvent.Set();
                    }
                }
            }
        }

        //  sizing and processing safe pause
        //  for client actions that would conflict with continued
        //  item processing - sort changes, source changes etc - pauses
        //  work until disposed
        internal class VolumeProcessingPauser : IDisposable
        {
            private object m_LockObj = new object();

            /// <summary>
            /// The pause is taken on construction and released exactly once on dispose. If dispose
            /// is never called, the finalizer releases it.
            /// </summary>
            public VolumeProcessingPauser(ProcessVolumeSizes Processor)
            {
                m_Processor = Processor;
                m_Processor.PauseProcessing();
            }

            ~VolumeProcessingPauser()
            {
                Dispose(false);

                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// support referecence based pause with safe count
            /// sync
            /// </summary>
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

            private object ObjLock { get { return m_LockObj; } }

            private ProcessVolumeSizes m_Processor;
            private bool m_Disposed = false;

            //  implement required base interface method
            public void Dispose()
            {
                Dispose(true);
            }
        }

        /// <summary>
        /// volume processing states
        /// </summary>
        internal enum VolumeProcessingState : int
        {
            None = 0,
            Created = 1,
            Initializing = 2,
            Calculating = 3,
            Updating = 4,
            Waiting = 5,
            Sorting = 6,
            ShuttingDown = 7,
            Done = 8,
        }
        #endregion

      #region GUI fetch support

        /// <summary>
        /// get a pauser holding processing paused until disposed
        /// </summary>
        public VolumeProcessingPauser GetPauser()
        {
            return new VolumeProcessingPauser(this);
        }

        /// <summary>
        /// add item that processing start waits for
        /// </summary>
        public void AddProcessingWaitForItem(ItemListData AddItem)
        {
            if (object.ReferenceEquals(null, AddItem)) return;

            lock (ObjLock)
            {
                if (AddItem is FolderChild)
                {
                    List<ItemListData> WaitItems
                        = GetItemStartWaitListInstance(AddItem.GetHashCode(), true);

                    if (!WaitItems.Contains(AddItem))
                        WaitItems.Add(AddItem);
                }
            }
        }

        /// <summary>
        /// add list of items that processing start waits for
        /// </summary>
        public void AddProcessingWaitForItems(List<ItemListData> AddItems)
        {
            lock (ObjLock)
            {
                foreach (ItemListData WaitItem in AddItems)
                {
                    AddProcessingWaitForItem(WaitItem);
                }
            }
        }
      #endregion

      #region implement external interface methods


      /// <summary>
      /// release processing resources
      /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

      #region support members

      //  variables

      private bool m_Disposed = false;
      private System.IO.DriveInfo m_DriveInfo;
        private FileVolumeLinkInfo m_VolumeLink;
      // procesing root
      private VolumeSpaceProcessor m_SpaceProcessor;
      private DiskFolder m_RootFolder;
      QuotaUserInfo m_QuotaUser;
        SizeUseProcessType m_ProcessType;

        /// <summary>
        /// processing started and thread for item registration and processing
        /// </summary>
        private bool m_Started = false;
      private System.Threading.Thread m_ProcessingThread = null;

        private int m_ActiveGUIUpdateTrackers = 0;

        /// <summary>
        /// count folders in queue that have pending child size updates
        /// </summary>
        private int m_PendingGUIUpdateSorts = 0;

        /// <summary>
        /// count of pending data updates
        /// </summary>
        private int m_PendingDataUpdates = 0;

        private int m_ProcessingPauseCounts = 0;
        private bool m_ExpandersPaused = false;
        private System.Timers.Timer m_PendingChildSortTimer;
        private bool m_PendingChildSortProcessing = false;
        private bool m_Stopped = false;

        /// <summary>
        /// tracking to estimate progress to return to GUI
        /// per level sum for items to process (adding subordinate level
        /// done items
        /// </summary>
        Dictionary<int, ProgressCountTracker> m_InitProcProgressTracking = null;

        /// <summary>
        /// items processed since last GUI update
        /// </summary>
        int m_UpdatedItemsCount = 0;

        /// <summary>
        /// active pool threads
        /// </summary>
        int m_PoolThreadCount = 0;

        /// <summary>
        /// items currently being processed by pool threads
        /// </summary>
        int m_ActiveProcessingItems = 0;

        /// <summary>
        /// used for progress estimation
        /// </summary>
        private int m_InitProcCalledCount = 0;

        #endregion
   }
}
