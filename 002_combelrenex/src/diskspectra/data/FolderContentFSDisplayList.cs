/*
 * Keeps a sortable list of display items for a WPF ListView and fills it in the background with
 * either one folder's contents or the results of a fragment search under a folder. A fill worker
 * reads entries in blocks. Each block is added under a shared lock and re-sorted on the worker
 * thread, and the last block is added when the worker completes. In folder mode an update worker
 * then reads detailed properties and copies them into the matching items. DoFillList drops any
 * current worker before it starts another, and completion handlers ignore workers that are no
 * longer current. Collection and status events are queued to the WPF dispatcher when raised off
 * the UI thread. A refresh reuses existing items by name and removes the ones the new scan no
 * longer finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Windows.Controls;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.AccessControl;

using com.belrenex.diskspectra.link;

// Workers - Fill (populate initial list)
// Create 'Handle' (or handles)
// Innner loop: Read items from the volume, add to FolderContentFSDisplayList, hand over based on # items (500+) or Elapsed Time (>1400ms)

namespace com.belrenex.diskspectra.data
{
    //***************** FolderContentFSDisplayList class ************

    internal class FolderContentFSDisplayList : List<FolderContentFSDisplayItem>, INotifyCollectionChanged, IDisposable
    {

        /// <summary>
        /// The list view is used only to force a layout pass before an update worker starts;
        /// DoUpdateList checks it for null.
        /// </summary>
        private System.Windows.Controls.ListView m_DisplayView;                             // *alloc
        /// <summary>
        /// Guards the item list, both lookups, the pending add and remove lists and the two status
        /// flags. Worker threads, the UI thread and event handlers all take it, and nested calls on
        /// one thread re-enter it, which Monitor locks allow.
        /// </summary>
        private object m_LockObj = new object();
        private FileVolumeData m_WorkVolume;
        /// <summary>
        /// Base folder for folder mode. DoFillList returns early when it is null, while
        /// DoUpdateList, UpdateItem, CheckItemExists and FillFragmentValueList expect it to be set.
        /// </summary>
        private DiskFolder m_BaseFolder;
        // Fragment Search specific data
        private DirectoryInfo m_FragmentBaseFolder = null;
        /// <summary>
        /// Fragment search criteria. They are copied into a FillListMetrics value when a search
        /// fill starts and read again by UpdateInfoObject to drop items that no longer pass.
        /// FillFragmentValueList resets them to false, 0, 0 and OnlyTopLevel when search mode is
        /// left.
        /// </summary>
        private bool m_FragmentSearchSubfolders;
        private int m_SearchFragmentIndex;

        private FragmentSearchSubMode m_FilterSearchMode;
        private int m_FilterMinClusterUse;

        private int? m_MaxListContentCount = null;
        /// <summary>
        /// Maps each listed item's FileSysFullName to the item. Every add and remove in this class
        /// updates it together with the list, and GetDisplayItem reads it; Dictionary.Add throws if
        /// the same full name is added twice.
        /// </summary>
        private Dictionary<string, FolderContentFSDisplayItem> m_ListLookup = new Dictionary<string,FolderContentFSDisplayItem>(); // *alloc
        /// <summary>
        /// Backing fields for Populated and Updated. Paths that write them directly change the flag
        /// without raising ListPopulated or ListUpdated.
        /// </summary>
        private bool m_Populated = false;
        private bool m_Updated = false;
        /// <summary>
        /// Cancelling code clears these references at once, so a cancelled worker may still be
        /// running while its field is null. The completion handlers compare the sender with these
        /// fields so that such stale runs are ignored.
        /// </summary>
        private BackgroundWorker m_FillWorker = null;
        private BackgroundWorker m_UpdateWorker = null;
        private bool m_Disposed = false;

        /// <summary>
        /// Snapshot of the items present when a refresh started, keyed by NameText. AddInfoObject
        /// removes each name it meets again, so once the scan ends only entries it did not find
        /// remain. Null outside a refresh, which makes AddInfoObject plainly append.
        /// </summary>
        private Dictionary<string, FolderContentFSDisplayItem> m_CurrentLookup;         // *alloc
        /// <summary>
        /// Items added or removed since the last notification. They are passed as the changed-items
        /// list of Add and Remove events, cleared afterwards, and replaced by new lists on a Reset.
        /// </summary>
        private List<FolderContentFSDisplayItem> m_AddList = new List<FolderContentFSDisplayItem>();
        private List<FolderContentFSDisplayItem> m_RemoveList = new List<FolderContentFSDisplayItem>();

        /// <summary>
        /// Raised each time Populated goes from false to true.
        /// </summary>
        public event EventHandler ListPopulated;
        public event EventHandler ListUpdated;
        /// <summary>
        /// Raised before every collection notification, even when no CollectionChanged handler is
        /// attached.
        /// </summary>
        public event EventHandler ListCountUpdated;
        /// <summary>
        /// Reports the directory a running fragment search has reached, after each block it hands
        /// off.
        /// </summary>
        public event FragmentSearchUpdateFunc FragmentSearchUpdate;
        public delegate void FragmentSearchUpdateFunc(object sender, FragmentSearchUpdateEventArgs args);
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        /// <summary>
        /// The cleanup runs at most once. It detaches from the two static option events, requests
        /// cancellation of each referenced worker and drops the reference, so that worker's later
        /// completion fails the sender check. The Disposing flag does not change what is done.
        /// </summary>
        private void Dispose(bool Disposing)
        {
            if (!m_Disposed)
            {
                // cleanup mangaged
                (AppOptions.ShowHexClusterCountsChanged) -= new EventHandler(AppOptions_ShowHexClusterCountsChanged);
                (AppOptions.ShowHexSizesChanged) -= new EventHandler(AppOptions_ShowHexSizesChanged);
                // cancel workers
                if (!object.ReferenceEquals(null, m_UpdateWorker))
                {
                    m_UpdateWorker.CancelAsync();
                    m_UpdateWorker = null;
                }
                if (!object.ReferenceEquals(null, m_FillWorker))
                {
                    m_FillWorker.CancelAsync();
                    m_FillWorker = null;
                }
                m_Disposed = true;
            }
        }
        /// <summary>
        /// The count event is raised first, then CollectionChanged. A Reset also swaps in fresh
        /// pending lists, but only when a handler is attached, because the method returns earlier
        /// otherwise.
        /// </summary>
        private void OnCollectionChanged(NotifyCollectionChangedEventArgs Args)
        {
            if (object.ReferenceEquals(null, Args)) return;
            OnListCountChanged();
            // Copying the delegate to a local means a handler removed on another thread cannot
            // leave a null between the check and the call.
            NotifyCollectionChangedEventHandler Notify = CollectionChanged;
            if (object.ReferenceEquals(null, Notify)) return;
            if (Args.Action == NotifyCollectionChangedAction.Reset)
            {
                lock (this.ObjLock)
                {
                    m_AddList = new List<FolderContentFSDisplayItem>();
                    m_RemoveList = new List<FolderContentFSDisplayItem>();
                }
            }
            // Off the UI thread the handler is queued with BeginInvoke, so it runs later and this
            // call does not wait for it; on the UI thread it runs at once.
            if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() => { Notify(this, (NotifyCollectionChangedEventArgs)Args); }), new object[0]);
            }
            else
            {
                Notify(this, Args);
            }
        }
        /// <summary>
        /// True while a fragment base folder is set. FillFragmentValueList sets or clears that
        /// folder, and most methods branch on this between search mode and folder mode.
        /// </summary>
        private bool InFragmentSearchMode
        {
            get
            {
                bool Val;
                lock (this.ObjLock)
                    Val = !object.ReferenceEquals(null, m_FragmentBaseFolder);
                return Val;
            }
        }
        private object ObjLock
        {
            get { return m_LockObj; }
        }
        /// <summary>
        /// Requests cancellation of every referenced worker and returns true only when no worker
        /// reference is left. References are not cleared here; the completion handlers clear them,
        /// so a caller can repeat this call until it returns true.
        /// </summary>
        public bool CheckShutdown()
        {
            bool Val = true;
            if (!object.ReferenceEquals(null, m_UpdateWorker))
            {
                m_UpdateWorker.CancelAsync();
                Val = false;
            }
            if (!object.ReferenceEquals(null, m_FillWorker))
            {
                m_FillWorker.CancelAsync();
                Val = false;
            }
            return Val;
        }
        public bool Populated
        {

            get 
            {
                bool Val;
                lock (this.ObjLock) Val = m_Populated;
                return Val; 
            }
            // The event fires only on a false-to-true change and is raised after the lock is
            // released, so handlers that call back into the list do not run inside the lock.
            // Setting false never notifies.
            private set
            {
                bool DoNotify = false;
                lock (this.ObjLock)
                {
                    if (value && !m_Populated)
                    {
                        DoNotify = true;
                    }
                    m_Populated = value;
                }
                if (DoNotify) OnListPopulateComplete();
            }
        }
        public bool Updated
        {
            get 
            {
                bool Val;
                lock (this.ObjLock) Val = m_Updated;
                return Val; 
            }
            // Same rule as Populated: only the rise to true raises ListUpdated, outside the lock.
            private set
            {
                bool DoNotify = false;
                lock (this.ObjLock)
                {
                    if (value && !m_Updated)
                    {
                        DoNotify = true;
                    }
                    m_Updated = value;
                }
                if (DoNotify) OnListUpdateComplete();
            }
        }
        /// <summary>
        /// Each constructor calls this once, and Dispose removes both handlers. Because the events
        /// are static, they hold a reference to this list until Dispose removes them.
        /// </summary>
        private void InitCallbackNotifies()
        {
            (AppOptions.ShowHexClusterCountsChanged) += new EventHandler(AppOptions_ShowHexClusterCountsChanged);
            (AppOptions.ShowHexSizesChanged) += new EventHandler(AppOptions_ShowHexSizesChanged);
        }
        /// <summary>
        /// Each item rebuilds its size text for the new hex setting. Holding the lock for the whole
        /// loop keeps a worker from adding or removing items during the pass.
        /// </summary>
        private void AppOptions_ShowHexSizesChanged(object sender, EventArgs e)
        {
            lock (this.ObjLock) foreach (FolderContentFSDisplayItem Item in this)
            {
                Item.ResetSizesOptionDisplay();
            }

        }
        /// <summary>
        /// Same pattern for the cluster count text.
        /// </summary>
        private void AppOptions_ShowHexClusterCountsChanged(object sender, EventArgs e)
        {
            lock (this.ObjLock) foreach (FolderContentFSDisplayItem Item in this)
            {
                Item.ResetClusterCountOptionDisplay();
            }
        }

        /// <summary>
        /// Empty list with no volume or base folder. FillList and RefreshList return early on it
        /// because the base folder is null.
        /// </summary>
        public FolderContentFSDisplayList(System.Windows.Controls.ListView DisplayView)     // *alloc
        {
            m_DisplayView = DisplayView;
            InitCallbackNotifies();
        } // Empty List
        /// <summary>
        /// Wraps each source object, registers it by full name and appends it in source order, then
        /// sends one Reset instead of per-item Adds. A duplicate full name in SourceList makes
        /// Dictionary.Add throw. No base folder is stored, so later fill calls return early.
        /// </summary>
        public FolderContentFSDisplayList(System.Windows.Controls.ListView DisplayView, List<FSInfoObject> SourceList)      // *alloc
        {
            m_DisplayView = DisplayView;
            lock (this.ObjLock) foreach (FSInfoObject Obj in SourceList)
                {
                    FolderContentFSDisplayItem NewDisplayItem = new FolderContentFSDisplayItem(Obj);
                    m_ListLookup.Add(NewDisplayItem.FileSysFullName, NewDisplayItem);
                    this.Add(NewDisplayItem);
                }
            ResetDisplay();
            InitCallbackNotifies();
        } // List of specific items
        /// <summary>
        /// Only the volume and folder are stored. Items appear after FillList, RefreshList or
        /// FillFragmentValueList starts a worker.
        /// </summary>
        public FolderContentFSDisplayList(System.Windows.Controls.ListView DisplayView, FileVolumeData WorkVolume, DiskFolder ForFolder)      // *alloc
        {
            m_DisplayView = DisplayView;
            m_WorkVolume = WorkVolume;
            m_BaseFolder = ForFolder;
            InitCallbackNotifies();
        } // Set up in preparation of 'FillList' or 'FillFragmentValueList' (FilterModeEnum)(Int32)(UInt32)

        /// <summary>
        /// Runs the same cleanup as Dispose when Dispose was never called.
        /// </summary>
        ~FolderContentFSDisplayList()
        {
            // disposed during application shutdown
            this.Dispose(false);
        }
        /// <summary>
        /// A null directory sends nothing. From worker threads the event is queued to the
        /// dispatcher, so subscribers get it on the UI thread.
        /// </summary>
        private void OnFragmentSearchUpdate(DirectoryInfo CurSearchDir)
        {
            if (object.ReferenceEquals(null, CurSearchDir)) return;
            FragmentSearchUpdateFunc Notify = FragmentSearchUpdate;
            FragmentSearchUpdateEventArgs SendArgs = new FragmentSearchUpdateEventArgs(CurSearchDir);
            if (object.ReferenceEquals(null, Notify)) return;

            if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() => { Notify(this, SendArgs); }), new object[0]);
            }
            else
            {
                Notify(this, SendArgs);
            }
        }
        /// <summary>
        /// Lets count displays follow every add, remove and reset.
        /// </summary>
        private void OnListCountChanged()
        {
            EventHandler Notify = this.ListCountUpdated;
            if (object.ReferenceEquals(null, Notify)) return;

            if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() => { Notify(this, new EventArgs()); }), new object[0]);
            }
            else
            {
                Notify(this, new EventArgs());
            }
        }
        /// <summary>
        /// Raised by the Updated setter, and directly by FillFragmentValueList when the search
        /// criteria have not changed.
        /// </summary>
        private void OnListUpdateComplete()
        {
            EventHandler Notify = this.ListUpdated;
            if (object.ReferenceEquals(null, Notify)) return;

            if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() => { Notify(this, new EventArgs()); }), new object[0]);
            }
            else
            {
                Notify(this, new EventArgs());
            }
        }
        /// <summary>
        /// Raised only from the Populated setter.
        /// </summary>
        private void OnListPopulateComplete()
        {
            EventHandler Notify = this.ListPopulated;
            if (object.ReferenceEquals(null, Notify)) return;

            if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() => { Notify(this, new EventArgs()); }), new object[0]);
            }
            else
            {
                Notify(this, new EventArgs());
            }
        }
        /// <summary>
        /// In search mode a request is ignored while any worker exists. In folder mode a refresh
        /// cancels a running fill, while a plain fill returns if a fill runs or the list is already
        /// populated. Folder mode first adds the base folder entry itself and sends an Add for it.
        /// With OnlyBaseDir it stops there and starts the update pass; otherwise the fill worker
        /// lists the base folder's direct children.
        /// </summary>
        private // Initiate Worker Thread to get directory contents in short blocks, asynchronous to 'DoUpdateList', However, one and only one of 'UpdateWorker' or 'FillWorker' may be active at a time.
        void DoFillList(bool OnlyBaseDir, bool ForRefresh)
        {
            FillListMetrics SendArg = new FillListMetrics();
            if (InFragmentSearchMode)
            {
                // Scan All folder or parent downward returned or will return if scan is underway and all 'List,Update' must be done at the same time, 'From the Top'
                if (!object.ReferenceEquals(null, m_FillWorker)) return;
                if (!object.ReferenceEquals(null, m_UpdateWorker)) return;
                SendArg = new FillListMetrics(m_WorkVolume, m_FragmentBaseFolder, m_FragmentSearchSubfolders, true, m_SearchFragmentIndex, m_FilterSearchMode, m_FilterMinClusterUse);
            }
            else
            {
                if (!object.ReferenceEquals(null, m_FillWorker))
                {
                    // A plain fill leaves a running fill alone; a refresh abandons it and starts
                    // over.
                    if (!ForRefresh) return;
                    else
                    {
                        m_FillWorker.CancelAsync();
                        m_FillWorker = null;
                    }
                }
                if (!object.ReferenceEquals(null, m_UpdateWorker))
                {
                    m_UpdateWorker.CancelAsync();
                    m_UpdateWorker = null;
                }
                // Cleared directly, so no event fires; ListUpdated is raised again when the next
                // update pass finishes.
                m_Updated = false;
                // A populated list is re-read only by a refresh.
                if (this.Populated && !ForRefresh) return;
                if (object.ReferenceEquals(null, m_BaseFolder)) return;

                if (ForRefresh)
                {
                    // This snapshot is keyed by NameText, unlike m_ListLookup, which uses full
                    // names. Two items with the same NameText make Dictionary.Add throw.
                    m_CurrentLookup = new Dictionary<string, FolderContentFSDisplayItem>(this.Count);
                    foreach (FolderContentFSDisplayItem Item in this) m_CurrentLookup.Add(Item.NameText, Item);
                }
                lock (this.ObjLock)
                {
                    m_AddList = new List<FolderContentFSDisplayItem>();
                    m_RemoveList = new List<FolderContentFSDisplayItem>();
                }
                // The base folder is added as the first entry. During a refresh it matches its
                // existing entry by name and is updated in place, which leaves m_AddList empty so
                // no Add is sent.
                AddInfoObject(new FolderInfoObject(m_BaseFolder.DirInfo, true));

                if (m_AddList.Count > 0)
                {
                    try
                    {
                        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, m_AddList));
                    }
                    catch { }
                    m_AddList.Clear();
                }
                // Only the base entry is listed; the update pass still runs to fill in its
                // details.
                if (OnlyBaseDir) 
                { 
                    // Base Dir '.' only
                    this.Populated = true; 
                    DoUpdateList(); 
                    return; 
                }
                // Folder mode scans without subfolders and with all fragment filter values at
                // zero.
                SendArg = new FillListMetrics(m_WorkVolume, m_BaseFolder.DirInfo, false, false, 0, 0, 0);
            }
            if (!object.ReferenceEquals(null, m_FillWorker))
            {
                m_FillWorker.CancelAsync();
                m_FillWorker = null;
            }
            if (!object.ReferenceEquals(null, m_UpdateWorker))
            {
                m_UpdateWorker.CancelAsync();
                m_UpdateWorker = null;
            }
            // Both flags are cleared without events; their setters raise ListPopulated and
            // ListUpdated on the later rise to true.
            m_Populated = m_Updated = false;
            m_FillWorker = new BackgroundWorker();
            m_FillWorker.WorkerSupportsCancellation = true;
            m_FillWorker.WorkerReportsProgress = true;
            m_FillWorker.DoWork += new DoWorkEventHandler(FillWorker_DoWork);
            m_FillWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(FillWorker_RunWorkerCompleted);
            // FillListMetrics is a struct, so the worker receives a copy of the settings as they
            // are at this point.
            m_FillWorker.RunWorkerAsync(SendArg);
        }
        /// <summary>
        /// List&lt;T&gt;.Sort uses the items' default comparison, so FolderContentFSDisplayItem
        /// decides the order. The list is sorted in place under the lock, then one Reset makes
        /// bound views re-read everything, even when the list is empty.
        /// </summary>
        public // Re-Shuffle The Collection, used to enforce proper sorting after addition
        void SortList()
        {
            if (this.Count > 0)
            {
                lock (this.ObjLock) 
                Sort(); // Uses standard .net 'List<T>' sorting, 'manual' linear re-index insertion replacement not necessary.
            }
            // Reset Entire Collection
            ResetDisplay();
        }
        /// <summary>
        /// Everything a fill worker needs, passed as one value through RunWorkerAsync. A folder
        /// fill carries the base folder with no subfolders and zero filters; a search carries the
        /// current search criteria.
        /// </summary>
        private struct FillListMetrics
        {
            public FileVolumeData WorkVolume;
            public DirectoryInfo BaseFolder;
            public bool IncludeSubDirs;
            public bool IsFragmentSearch;
            public int FragmentIndex;
            public int MinClusterUse;
            public FragmentSearchSubMode SearchMode;
            public FillListMetrics(FileVolumeData BaseVolume, DirectoryInfo SearchFolder, bool SearchSubdirs, bool FragmentSearch, int MinFragmentIndex, FragmentSearchSubMode FilterSearchMode, int MinFilterClusterUse)
            {
                WorkVolume = BaseVolume; BaseFolder = SearchFolder; IncludeSubDirs = SearchSubdirs; IsFragmentSearch = FragmentSearch; FragmentIndex = MinFragmentIndex; MinClusterUse = MinFilterClusterUse; SearchMode = FilterSearchMode;
            }
        }

        /// <summary>
        /// Exceptions from the notification are discarded, so a failing handler or dispatcher call
        /// does not stop a fill or a sort.
        /// </summary>
        public void ResetDisplay()
        {
            try
            {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
            catch { }
        }

        /// <summary>
        /// All steps run under the lock. Running workers are cancelled and their references dropped
        /// so their completion handlers ignore them. Items, flags, pending lists and both lookups
        /// are then reset and a Reset is sent, which re-enters the lock on the same thread. Setting
        /// the flags to false raises no events.
        /// </summary>
        public // Just clear out the list
        void ClearList()
        {
            lock (this.ObjLock)
            {
                if (!object.ReferenceEquals(null, m_FillWorker))
                {
                    m_FillWorker.CancelAsync();
                    m_FillWorker = null;
                }
                if (!object.ReferenceEquals(null, m_UpdateWorker))
                {
                    m_UpdateWorker.CancelAsync();
                    m_UpdateWorker = null;
                }
                this.Clear();
                this.Populated = this.Updated = false;
                ResetDisplay();
                m_AddList = new List<FolderContentFSDisplayItem>();
                m_RemoveList = new List<FolderContentFSDisplayItem>();
                m_ListLookup = new Dictionary<string, FolderContentFSDisplayItem>();
                m_CurrentLookup = null;
            }
        }
        /// <summary>
        /// A null folder leaves search mode; a non-null folder enters or changes it. ListUpdated is
        /// raised at once and nothing restarts in two cases: a null folder outside search mode, or
        /// the same DirectoryInfo object (compared by reference, not by path) with all four
        /// criteria unchanged. For example, two calls that each pass a new DirectoryInfo for the
        /// same path still clear and refill the list. Every other call clears the list and refills
        /// it.
        /// </summary>
        public // I/F: Setup List to find files/folders associated with Fragment Filtering and Searching
            void FillFragmentValueList(DirectoryInfo FragmentBaseFolder, bool IncludeSubfolders, int FindIndexValue, int MaxListCount, FragmentSearchSubMode SearchMode, int MinFilterClusterUse, bool ResetFillList)
        {
            bool NeedsReset = false;
            if (object.ReferenceEquals(null, FragmentBaseFolder))
            {
                if (!InFragmentSearchMode)
                {
                    // No Reset Required
                    this.OnListUpdateComplete();
                    return;
                }
                NeedsReset = true;
            }
            else if (!InFragmentSearchMode) NeedsReset = true;
            else if (object.ReferenceEquals(FragmentBaseFolder, m_FragmentBaseFolder) && m_FragmentSearchSubfolders == IncludeSubfolders && m_SearchFragmentIndex == FindIndexValue && m_FilterMinClusterUse == MinFilterClusterUse && m_FilterSearchMode == SearchMode)
            {
                // No Reset Required
                this.OnListUpdateComplete();
                return;
            }
            else NeedsReset = true;
            if (!NeedsReset)
            {
                if (m_FragmentSearchSubfolders != IncludeSubfolders) NeedsReset = true;
            }
            if (!NeedsReset)
            {
                if (m_SearchFragmentIndex != FindIndexValue) NeedsReset = true;
            }
            if (!NeedsReset)
            {
                if (m_FilterMinClusterUse != MinFilterClusterUse) NeedsReset = true;
            }
            if (!NeedsReset)
            {
                if (m_FilterSearchMode != SearchMode) NeedsReset = true;
            }
            // Set New Filter Criteria
            m_FragmentBaseFolder = FragmentBaseFolder;
            // m_FragmentBaseFolder is assigned first, so InFragmentSearchMode here reflects the
            // new folder. Leaving search mode resets the criteria to their defaults.
            m_FragmentSearchSubfolders = InFragmentSearchMode ? IncludeSubfolders : false;
            m_SearchFragmentIndex = InFragmentSearchMode ? FindIndexValue : 0;
            m_FilterMinClusterUse = InFragmentSearchMode ? MinFilterClusterUse : 0;
            m_FilterSearchMode = InFragmentSearchMode ? SearchMode : FragmentSearchSubMode.OnlyTopLevel;
            if (NeedsReset)
            {
                this.ClearList();   // Does LockUp, Clear, then a Reset notification, Also resets 'm_Populated,m_Updated' to false
                // In search mode the search restarts from its base folder. On leaving search mode
                // the folder listing is refilled only when ResetFillList is true, and shows just
                // the base entry when the base folder's DisplayChildItems is false.
                if (this.InFragmentSearchMode) DoFillList(false, false);
                else
                {
                    // Standard Directory (or possibly 'DrillDown')
                    if (ResetFillList) DoFillList(!m_BaseFolder.DisplayChildItems, false);
                }
            }

        }
        /// <summary>
        /// Starts a fill unless one is running or the list is already populated.
        /// </summary>
        public void FillList(bool OnlyBaseDir)
        {
            DoFillList(OnlyBaseDir, false);
        }
        /// <summary>
        /// Re-reads the folder even when populated, restarting a running fill and reconciling the
        /// result with the items already shown.
        /// </summary>
        public void RefreshList(bool OnlyBaseDir)
        {
            DoFillList(OnlyBaseDir, true);
        }

        /// <summary>
        /// Outside a refresh, an item equal to one already listed (by the item's Equals) is
        /// skipped. During a refresh, a name found in the snapshot updates the existing item
        /// instead of adding one. For example, with A and B shown and a scan yielding A and C: A's
        /// item takes the new data and leaves the snapshot, C is appended and queued in m_AddList,
        /// and B stays in the snapshot for FillWorker_RunWorkerCompleted to remove. Callers either
        /// send an Add from m_AddList or sort afterwards, and the sort's Reset covers the new
        /// items.
        /// </summary>
        private void AddInfoObject(FSInfoObject NewObj)
        {
            FolderContentFSDisplayItem NewDisplayItem = new FolderContentFSDisplayItem(NewObj);
            FolderContentFSDisplayItem UpdateSource;
            lock (this.ObjLock)
            {
                if (object.ReferenceEquals(null, m_CurrentLookup))
                {
                    if (!this.Contains(NewDisplayItem))
                    {
                        m_ListLookup.Add(NewDisplayItem.FileSysFullName, NewDisplayItem);
                        m_AddList.Add(NewDisplayItem);
                        this.Add(NewDisplayItem);
                    }
                }
                else if (m_CurrentLookup.ContainsKey(NewDisplayItem.NameText))
                {
                    UpdateSource = m_CurrentLookup[NewDisplayItem.NameText];
                    UpdateSource.Assign(NewDisplayItem);
                    m_CurrentLookup.Remove(NewDisplayItem.NameText);
                }
                else
                {
                    m_ListLookup.Add(NewDisplayItem.FileSysFullName, NewDisplayItem);
                    m_AddList.Add(NewDisplayItem);
                    this.Add(NewDisplayItem);
                }
            }
        }
        /// <summary>
        /// Finds the listed item by full name and copies the update into it. The item's
        /// AssignUpdateInfo result is returned as the signal to re-sort. In search mode that same
        /// signal triggers a re-check against the filter, and an item that fails leaves the list
        /// and the lookup with a Remove notification. A null update, an empty name or an unlisted
        /// item returns false.
        /// </summary>
        private bool UpdateInfoObject(FSUpdateObject UpdateObj)
        {
            if (object.ReferenceEquals(null, UpdateObj)) return false;
            if (string.IsNullOrEmpty(UpdateObj.FullName)) return false;

            // GetDisplayItem strips trailing dots from the name before looking it up.
            FolderContentFSDisplayItem UpdateTarget = GetDisplayItem(UpdateObj.FullName);

            if (!object.ReferenceEquals(null, UpdateTarget))
            {
                bool NeedsSort = UpdateTarget.AssignUpdateInfo(UpdateObj);
                if (NeedsSort)
                {
                    if (this.InFragmentSearchMode)
                    {
                        bool DoRemove;
                        lock (this.ObjLock)
                        {
                            DoRemove = false;
                            // Ratios and the fragment index are multiplied by 10 before being
                            // compared with m_SearchFragmentIndex, so the threshold is in tenths.
                            // For PerClusterRatio with a threshold of 25, a ratio of 2.4 gives 24,
                            // which is at most 25, so the item is removed; 2.6 gives 26 and the
                            // item stays. Modes without a case here never remove anything.
                            switch (m_FilterSearchMode)
                            {
                                case FragmentSearchSubMode.FilterClusterCount:
                                    // Items with no fragment count, a zero count, or a fragment
                                    // index whose tenfold value is below the threshold are
                                    // dropped.
                                    if (UpdateObj.FragmentCount == null || UpdateObj.FragmentCount == 0) { DoRemove = true; break; }
                                    if (UpdateObj.FragmentIndex * 10 < m_SearchFragmentIndex) DoRemove = true;
                                    break;
                                case FragmentSearchSubMode.PerClusterRatio:
                                    if (UpdateObj.SizeRatio * 10.0 <= m_SearchFragmentIndex) DoRemove = true; break;
                                case FragmentSearchSubMode.PerClusterRatioLessThan1:
                                    // The less-than-one modes keep only non-zero ratios below the
                                    // threshold. With a threshold of 5, a ratio of 0.3 (3) stays,
                                    // while 0.7 (7) and 0.0 are removed.
                                    if (UpdateObj.SizeRatio == 0.0 || UpdateObj.SizeRatio * 10.0 >= m_SearchFragmentIndex) DoRemove = true; break;
                                case FragmentSearchSubMode.QuotaRatio:
                                    if (UpdateObj.QuotaRatio * 10.0 <= m_SearchFragmentIndex) DoRemove = true; break;
                                case FragmentSearchSubMode.QuotaRatioLessThan1:
                                    if (UpdateObj.QuotaRatio == 0.0 || UpdateObj.QuotaRatio * 10.0 >= m_SearchFragmentIndex) DoRemove = true; break;
                                case FragmentSearchSubMode.FileCountAltStreams:
                                    // Alternate stream counts are compared directly, without
                                    // scaling.
                                    if (UpdateObj.AltStreamsCount < m_SearchFragmentIndex) DoRemove = true; break;
                                case FragmentSearchSubMode.FileCountHardLinks:
                                    // Only links beyond the first count. With a threshold of 1, a
                                    // file with LinkCount 1 gives 0 and is removed, while
                                    // LinkCount 2 gives 1 and stays.
                                    if (UpdateObj.LinkCount - 1 < m_SearchFragmentIndex) DoRemove = true; break;
                            }
                            if (DoRemove)
                            {
                                // The item leaves the lookup and the list together. The Remove
                                // notification carries it as a one-item list, which is cleared
                                // afterwards.
                                if (m_ListLookup.ContainsKey(UpdateTarget.FileSysFullName)) m_ListLookup.Remove(UpdateTarget.FileSysFullName);
                                if (this.Contains(UpdateTarget))
                                {
                                    this.Remove(UpdateTarget);
                                    m_RemoveList.Add(UpdateTarget);
                                    try
                                    {
                                        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, this.m_RemoveList));
                                    }
                                    catch { }
                                }
                                m_RemoveList.Clear();
                            }
                        }
                    }
                }
                // Callers get the sort signal even when the item was just removed.
                return NeedsSort;
            }
            return false;
        }
        // Initiate Worker Thread to Update the 'Collection for Various Properties, Asynchronous to 'DoFillList'. However, one and only one of 'UpdateWorker' or 'FillWorker' may be active at a time.
        private void DoUpdateList()
        {
            // A call while an update worker is referenced does nothing. The list view's layout
            // pass runs synchronously on the calling thread before the worker starts, and the
            // worker receives the base folder's DirectoryInfo.
            if (!object.ReferenceEquals(null, m_UpdateWorker)) return;
            this.Updated = false;
            if (!object.ReferenceEquals(null, m_DisplayView))
            {
                m_DisplayView.UpdateLayout();
            }
            m_UpdateWorker = new BackgroundWorker();
            m_UpdateWorker.WorkerSupportsCancellation = true;
            m_UpdateWorker.WorkerReportsProgress = true;
            m_UpdateWorker.DoWork += new DoWorkEventHandler(UpdateWorker_DoWork);
            m_UpdateWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(UpdateWorker_RunWorkerCompleted);
            m_UpdateWorker.RunWorkerAsync(m_BaseFolder.DirInfo);
        }
        #region Asynchronous Updates
        /// <summary>
        /// Runs after the update worker ends, and ignores a worker that is no longer current. On
        /// error only the reference is cleared and Updated stays unchanged, so ListUpdated is not
        /// raised. A normal run applies the final batch and sorts once if any item asked for it.
        /// </summary>
        private void UpdateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!object.ReferenceEquals(sender, m_UpdateWorker)) return;
            if (!object.ReferenceEquals(null, e.Error))
            {
                m_UpdateWorker = null;
                return;
            }
            if (!e.Cancelled)
            {
                List<FSUpdateObject> NewList = e.Result as List<FSUpdateObject>;
                bool Refresh = false;
                foreach (FSUpdateObject Info in NewList)
                {
                    if (UpdateInfoObject(Info)) Refresh = true;
                }
                // Reset Entire Collection
                if (Refresh) SortList();
            }
            m_UpdateWorker = null;
            // Updated becomes true after a normal run, and also after a cancelled run when a fill
            // worker is referenced at that point.
            if (!e.Cancelled || !object.ReferenceEquals(null, m_FillWorker)) Updated = true;
        }
        /// <summary>
        /// Reads detailed entries for the base folder through the volume's read handle, in batches
        /// from ReadNextList. Every batch except the last is applied at once under the lock from
        /// the worker thread, with a sort if needed, so the view fills in gradually. The last batch
        /// becomes the result and is applied on completion. Cancellation stops collecting and marks
        /// the run cancelled without a result.
        /// </summary>
        private void UpdateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            DirectoryInfo UpdateDir = e.Argument as DirectoryInfo;
            FileVolumeData MainWork = m_WorkVolume;
            BackgroundWorker ThisWorker = sender as BackgroundWorker;
            if (object.ReferenceEquals(null, UpdateDir)) return;
            if (object.ReferenceEquals(null, ThisWorker)) return;
            List<FSUpdateObject> ResultList = new List<FSUpdateObject>();
            bool ListComplete = false;
            // The using block disposes the read handle when the loop ends or an exception leaves
            // it.
            using (FileVolumeData.FolderContentsReadHandle ReadHandle = MainWork.OpenGetFolderContents(UpdateDir, 200u, false, true, true, 0, false, 0, 0))
            {
                do
                {
                    string NotUsed = string.Empty;
                    bool IsFinal = true;
                    List<FileObjDetail> RefObjList = ReadHandle.ReadNextList(1100, ref NotUsed, ref IsFinal);
                    if (object.ReferenceEquals(null, RefObjList))
                    {
                        // A continue in a do-while jumps to the loop test, which is still false,
                        // so the read is tried again while the handle stays active.
                        if (ReadHandle.IsHandleActive) continue;
                        ListComplete = true;
                        break;
                    }
                    if (!ThisWorker.CancellationPending)
                        foreach (FileObjDetail Obj in RefObjList) ResultList.Add(new FSUpdateObject(Obj, MainWork));
                    // Cancellation or a handle that has become inactive makes this batch the final
                    // one, kept in ResultList.
                    if (ThisWorker.CancellationPending || !ReadHandle.IsHandleActive) ListComplete = true;
                    if (!ListComplete)
                    {
                        // Apply the partial list now, the final portion is returned as the result
                        List<FSUpdateObject> DoUpdateList = ResultList;
                        bool NeedsSort = false;
                        ResultList = new List<FSUpdateObject>();
                        lock (this.ObjLock)
                        {
                            foreach (FSUpdateObject Info in DoUpdateList)
                            {
                                if (UpdateInfoObject(Info)) NeedsSort = true;
                            }
                        } // END EXCLUSION ZONE
                        if (NeedsSort) SortList();
                    }
                } while (!ListComplete);
            }
            if (ThisWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            e.Result = ResultList;
        }

        /// <summary>
        /// Runs after the fill worker ends and ignores stale workers. On error it drops both
        /// workers and the snapshot without setting Populated, so ListPopulated is not raised. A
        /// normal run adds the final block, removes entries a refresh did not find again, and
        /// sorts. After a cancellation that keeps the reference, such as one from CheckShutdown,
        /// Populated is still set.
        /// </summary>
        private void FillWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!object.ReferenceEquals(sender, m_FillWorker)) return;
            if (!object.ReferenceEquals(null, e.Error))
            {
                m_FillWorker = null;
                m_UpdateWorker = null;
                m_CurrentLookup = null;
                return;
            }
            if (!e.Cancelled)
            {
                List<FSInfoObject> ResultList = e.Result as List<FSInfoObject>;
                if (!object.ReferenceEquals(null, ResultList)) foreach (FSInfoObject Info in ResultList)
                    {
                        AddInfoObject(Info);
                    }
                // Whatever remains in the snapshot was not found by this scan. Those entries are
                // removed from the list and the lookup and reported in a single Remove
                // notification.
                if (!object.ReferenceEquals(null, m_CurrentLookup))
                {
                    lock (this.ObjLock)
                    {
                        foreach (FolderContentFSDisplayItem RemoveItem in m_CurrentLookup.Values)
                        {
                            if (m_ListLookup.ContainsKey(RemoveItem.FileSysFullName)) m_ListLookup.Remove(RemoveItem.FileSysFullName);
                            this.Remove(RemoveItem);
                            m_RemoveList.Add(RemoveItem);
                        }
                    }
                    if (m_RemoveList.Count > 0)
                    {
                        try
                        {
                            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, m_RemoveList));
                        }
                        catch { }
                        m_RemoveList.Clear();
                    }
                }
                SortList();
            }
            m_FillWorker = null;
            m_UpdateWorker = null;
            m_CurrentLookup = null;
            this.Populated = true;
            // Search entries are built with an FSUpdateObject from the read handle, and no update
            // pass is started for them; folder mode starts one only after a run that was not
            // cancelled.
            if (this.InFragmentSearchMode)
            {
                this.Updated = true;    // Super special setting for 'SearchMode'
                return;
            }
            if (!e.Cancelled) DoUpdateList();
        }

        /// <summary>
        /// In a folder fill, subdirectories are listed first and then files, one entry per
        /// inner-loop pass, from one GetDirectories and one GetFiles call. In a fragment search the
        /// volume read handle does the traversal, and each ReadNextList call returns a batch of
        /// matching entries and the directory it reached. Each full block is added under the lock
        /// and sorted here; the last block is returned as the result. A folder of 1200 entries
        /// gives two blocks of 500 added here and 200 returned; with exactly 500 entries the one
        /// full block is handed off and the result is an empty list.
        /// </summary>
        private void FillWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            bool HasException = false;
            FillListMetrics DoAdds = (FillListMetrics)e.Argument;
            FileVolumeData MainWork = DoAdds.WorkVolume;
            BackgroundWorker ThisWorker = sender as BackgroundWorker;
            if (object.ReferenceEquals(null, DoAdds.BaseFolder)) return;
            if (object.ReferenceEquals(null, ThisWorker)) return;
            DirectoryInfo CurDir = DoAdds.BaseFolder;
            string SearchDirRetFullName = string.Empty;
            string ResultFullName = string.Empty;
            List<FSInfoObject> ResultList = new List<FSInfoObject>();
            // In search mode the stack stays null and subfolder traversal is left to the read
            // handle.
            Stack<DirectoryInfo> SearchStack = DoAdds.IncludeSubDirs ? (DoAdds.IsFragmentSearch ? null : new Stack<DirectoryInfo>()) : null;
            DirectoryInfo[] Subdirs = null;
            List<FileObjDetail> RefObjList = null;
            // The time limit applies only to searches; folder fills are bounded by entry count
            // alone.
            Stopwatch LoopMec = DoAdds.IsFragmentSearch ? new Stopwatch() : null;
            // An index of -1 means its array has not been read yet for the current directory; 0
            // and above point at the next entry to add.
            int DirIdx = -1;
            FileInfo[] Files = null;
            int FileIdx = -1;
            FileVolumeData.FolderContentsReadHandle FragSearchHandle = null;
            try
            {
                bool ListComplete = false;
                bool NoErrorSkip = true;
                bool NeedsAdd = false;
                do
                {
                    if (!object.ReferenceEquals(null, LoopMec))
                    {
                        LoopMec.Reset();
                        LoopMec.Start();
                    }
                    // For searches the stopwatch restarts with each block, so each block gets up
                    // to 1400 ms. A block can grow past 500 entries because a whole ReadNextList
                    // batch is added at once.
                    while (!NeedsAdd && ResultList.Count < 500 && (object.ReferenceEquals(null, LoopMec) || LoopMec.ElapsedMilliseconds < 1400))
                    {
                        if (DoAdds.IsFragmentSearch && object.ReferenceEquals(null, RefObjList))
                            try
                            {
                                SearchDirRetFullName = string.Empty;
                                // The handle is opened on the first read and then reused.
                                // ReadNextList also reports the directory it reached and updates
                                // NoErrorSkip, which decides below whether an error may be
                                // skipped.
                                if (object.ReferenceEquals(null, FragSearchHandle)) FragSearchHandle = DoAdds.WorkVolume.OpenGetFolderContents(CurDir, 100u, false, true, true, DoAdds.FragmentIndex, DoAdds.IncludeSubDirs, DoAdds.SearchMode, DoAdds.MinClusterUse);
                                RefObjList = FragSearchHandle.ReadNextList(3000, ref SearchDirRetFullName, ref NoErrorSkip);
                                if (!string.IsNullOrEmpty(SearchDirRetFullName)) ResultFullName = SearchDirRetFullName;
                            }
                            catch
                            {
                                // Progress falls back to the current directory. In a subfolder
                                // search an error is skipped when NoErrorSkip is false; in every
                                // other case it is rethrown and ends the worker with an error.
                                if (!object.ReferenceEquals(null, CurDir)) ResultFullName = CurDir.FullName;
                                if (DoAdds.IsFragmentSearch && DoAdds.IncludeSubDirs)
                                {
                                    if (!NoErrorSkip)
                                    {
                                        // IO Exception Reported by DeviceIoCtrl subsystem(e.g. Invalid Handle), But I don't know why. Long File Names, ReadOnly Directories
                                        // Closed/Reset above, but continue (set 'RefObjList' to null), and go to the next lower node.
                                        RefObjList = null;
                                    }
                                    else throw;
                                }
                                else throw;
                            }
                        if (!object.ReferenceEquals(null, FragSearchHandle))
                        {
                            if (!FragSearchHandle.IsHandleActive)
                            {
                                FragSearchHandle.Dispose();
                                FragSearchHandle = null;
                            }
                        }
                        // Folder fills never open a handle, so this marks the list complete on the
                        // first pass and moves straight to the directory and file arrays.
                        if (object.ReferenceEquals(null, FragSearchHandle)) ListComplete = true;
                        if (!object.ReferenceEquals(null, RefObjList))
                        {
                            if (ThisWorker.CancellationPending) break;
                            foreach (FileObjDetail Obj in RefObjList)
                            {
                                if (Obj.IsDirectory)
                                {
                                    // Each search hit carries its detail as an FSUpdateObject, and
                                    // receives the search base folder when subfolders are
                                    // included.
                                    ResultList.Add(new FolderInfoObject(new DirectoryInfo(Obj.FullName), new FSUpdateObject(Obj, MainWork), DoAdds.IncludeSubDirs ? DoAdds.BaseFolder : null));
                                }
                                else
                                {
                                    ResultList.Add(new FileInfoObject(new FileInfo(Obj.FullName), new FSUpdateObject(Obj, MainWork), DoAdds.IncludeSubDirs ? DoAdds.BaseFolder : null));
                                }
                            }
                            RefObjList = null;
                        }
                        if (ListComplete)
                        {
                            // Files
                            if (DoAdds.IsFragmentSearch && object.ReferenceEquals(null, SearchStack))
                            {
                                // A search ends as soon as the read handle is finished, and the
                                // entries already collected become the final block.
                                NeedsAdd = true;
                                break;
                            }
                            if (DirIdx < 0)
                            {
                                try
                                {
                                    // Subdirectories are read once per directory. A failure is
                                    // rethrown in folder fills.
                                    Subdirs = CurDir.GetDirectories();
                                }
                                catch
                                {
                                    if (DoAdds.IsFragmentSearch && DoAdds.IncludeSubDirs && !NoErrorSkip) Subdirs = new DirectoryInfo[] { };
                                    else throw;
                                }
                                DirIdx = 0;
                            }
                            if (!object.ReferenceEquals(null, Subdirs) && DirIdx < Subdirs.Length)
                            {
                                if (!DoAdds.IsFragmentSearch)
                                {
                                    // One subdirectory per pass, so the 500-entry limit is checked
                                    // between entries.
                                    ResultList.Add(new FolderInfoObject(Subdirs[DirIdx++]));
                                }
                                else
                                {
                                    for (int AddSub = Subdirs.Length - 1; AddSub >= 0; AddSub--)
                                    {
                                        DirectoryInfo ChkDelPath = Subdirs[AddSub];
                                        if ((ChkDelPath.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
                                            SearchStack.Push(ChkDelPath);
                                    }
                                    DirIdx = -1;
                                    Subdirs = null;
                                    CurDir = null;
                                }
                            }
                            else
                            {
                                Subdirs = null;
                                if (!DoAdds.IsFragmentSearch && FileIdx < 0)
                                {
                                    // Files are read only after every subdirectory is listed,
                                    // again one per pass. When they run out the scan is finished.
                                    Files = CurDir.GetFiles();
                                    FileIdx = 0;
                                }
                                if (!object.ReferenceEquals(null, Files) && FileIdx < Files.Length)
                                {
                                    ResultList.Add(new FileInfoObject(Files[FileIdx++]));
                                }
                                else
                                {
                                    Files = null;
                                    if (DoAdds.IsFragmentSearch) CurDir = null;
                                    else
                                    {
                                        NeedsAdd = true;
                                        break;
                                    }
                                }
                            }
                            if (!NeedsAdd)
                            {
                                if (object.ReferenceEquals(null, CurDir) && DoAdds.IsFragmentSearch)
                                {
                                    if (object.ReferenceEquals(null, SearchStack)) NeedsAdd = true;
                                    else if(SearchStack.Count == 0) NeedsAdd = true;
                                    else
                                    {
                                        CurDir = SearchStack.Pop();
                                        NoErrorSkip = ListComplete = false;
                                        DirIdx = FileIdx = -1;
                                    }
                                }
                            }
                        }

                    } // END while(!NeedsAdd && block limits) { ResultList.Add(???); }
                    // Cancellation ends the outer loop. Entries still in ResultList are not added,
                    // because the finally block marks the run cancelled.
                    if (ThisWorker.CancellationPending) NeedsAdd = true;
                    // ***** internal Get Ready to return current 'ResultList' (under Lock Constraint)
                    if (!NeedsAdd && ResultList.Count > 0)
                    {
                        // The block is handed off under the lock from the worker thread, and the
                        // sort after it sends a Reset that reaches the view through the
                        // dispatcher. A block handed off here is no longer in ResultList, so it is
                        // not added again on completion.
                        List<FSInfoObject> DoAddList = ResultList;
                        ResultList = new List<FSInfoObject>();
                        lock (this.ObjLock)
                        {
                            foreach (FSInfoObject AddObject in DoAddList)
                            {
                                try
                                {
                                    AddInfoObject(AddObject);
                                }
                                catch // Skip 'DeviceIoCtrl' SubSystem Exceptions that occur when 'NoErrorSkip' is False
                                {
                                    // Per-entry errors are skipped only in a subfolder search with
                                    // NoErrorSkip false; otherwise they end the worker.
                                    if (!DoAdds.IsFragmentSearch || !DoAdds.IncludeSubDirs || NoErrorSkip) throw;
                                }
                            } // END foreach(FSInfoObject AddObject in DoAddList)
                        } // END lock (this.ObjLock) adding portion
                        SortList();
                    } // END if(!NeedsAdd && ResultList.Count > 0)
                    if (!NeedsAdd && DoAdds.IsFragmentSearch)
                    {
                        //***** External Outbound call
                        // - If fragment search subdir != null, say 'THIS'
                        // - else CurDir != null, say 'This'
                        try
                        {
                            // Progress names the directory the read handle last reported, or the
                            // current directory if none was reported. Subscriber errors are
                            // ignored so they cannot stop the search.
                            if (string.IsNullOrEmpty(ResultFullName)) OnFragmentSearchUpdate(CurDir);
                            else OnFragmentSearchUpdate(new DirectoryInfo(ResultFullName));
                        }
                        catch
                        {
                        }
                    }
                } while (!NeedsAdd); // END do { While(!NeedsAdd) { ResultList.Add(???); } } while(!NeedsAdd);
            } // END try { do while; statement; stuff;}
            catch // Unexplained SubSystem Exceptions
            {
                // The flag stops the finally block from setting a result or cancel state for a
                // failed run. Rethrowing lets BackgroundWorker pass the error to
                // FillWorker_RunWorkerCompleted.
                HasException = true;
                throw;
            }
            finally
            {
                // Release I/O Handles and deal with 'return state'
                if (!object.ReferenceEquals(null, FragSearchHandle))
                {
                    // The read handle is released on every exit, including errors and
                    // cancellation.
                    FragSearchHandle.Dispose();
                    FragSearchHandle = null;
                }
                if (!HasException)
                {
                    if (ThisWorker.CancellationPending)
                    {
                        e.Cancel = true;
                    }
                    else
                    {
                        e.Result = ResultList;
                    }
                }
            }
        }
        #endregion

        #region Dereferencing Methods and Properties (Because of the Mix of 'Lock' and 'Dispatcher' Threads
        /// <summary>
        /// Trailing dots are stripped before the lookup, leaving at least one character, so
        /// "report.." is looked up as "report" while "." stays ".". The match is by exact full name
        /// with the dictionary's default, case-sensitive comparison. Null, empty or unlisted names
        /// return null.
        /// </summary>
        public FolderContentFSDisplayItem GetDisplayItem(string ItemName)
        {
            if (string.IsNullOrEmpty(ItemName)) return null;
            while (ItemName.Length > 1 && (ItemName[ItemName.Length - 1] == '.')) ItemName = ItemName.Substring(0, ItemName.Length - 1);
            FolderContentFSDisplayItem RetVal;
            lock (this.ObjLock)
            {
                if (m_ListLookup.ContainsKey(ItemName))
                {
                    RetVal = m_ListLookup[ItemName];
                }
                else
                {
                    return null;
                }
            }
            return RetVal;
        }

        #endregion

        /// <summary>
        /// There are three outcomes. A path that no longer exists is removed with a Remove
        /// notification. An existing path that is listed has all of its display properties marked
        /// changed. An existing path that is not listed triggers a full refresh only in folder
        /// mode, and only when it lies directly in the base folder or has no parent; otherwise
        /// nothing happens.
        /// </summary>
        public void CheckItemExists(FileSystemInfo ObjFileSysInfo)
        {
            if (object.ReferenceEquals(null, ObjFileSysInfo)) return;
            if (string.IsNullOrEmpty(ObjFileSysInfo.FullName)) return;
            // A fresh FileInfo or DirectoryInfo makes Exists reflect the disk now rather than a
            // value cached in the caller's object. An object whose exact type is FileInfo is
            // tested as a file, and any other as a directory.
            FileSystemInfo TestObj = (object.ReferenceEquals(typeof(FileInfo), ObjFileSysInfo.GetType()) ? (FileSystemInfo)new FileInfo(ObjFileSysInfo.FullName) : new DirectoryInfo(ObjFileSysInfo.FullName));
            FolderContentFSDisplayItem TstItem = GetDisplayItem(TestObj.FullName);
            if (!TestObj.Exists)
            {
                lock (this.ObjLock)
                {
                    if (m_ListLookup.ContainsKey(TestObj.FullName)) m_ListLookup.Remove(TestObj.FullName);
                    if (this.Contains(TstItem))
                    {
                        this.Remove(TstItem);
                        m_RemoveList.Add(TstItem);
                        try
                        {
                            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, this.m_RemoveList));
                        }
                        catch { }
                    }
                    m_RemoveList.Clear();
                }
            }
            else if (object.ReferenceEquals(null, TstItem))
            {
                // if this is a '.' folder, call MAIN 'Refresh', or if child update produces .Exists(true), but unable to GetDisplayItem(??)
                DirectoryInfo CheckParent = TestObj is FileInfo ? ((FileInfo)TestObj).Directory : ((DirectoryInfo)TestObj).Parent;
                // Upper-casing both paths makes this comparison ignore case, so "C:\Data" matches
                // "c:\data". The base folder's child flag is reset before the refresh.
                if ((object.ReferenceEquals(null, CheckParent) || CheckParent.FullName.ToUpper() == m_BaseFolder.DirInfo.FullName.ToUpper()) && !this.InFragmentSearchMode)
                {
                    m_BaseFolder.ResetHasChild(false);
                    DoFillList(!m_BaseFolder.DisplayChildItems, true);
                    return;
                }
            }
            else
            {
                TstItem.OnAllDisplayPropsChanged(true);
            }
        }
        /// <summary>
        /// Applies a change reported for one file or folder only when it lies in the current scope.
        /// In folder mode its parent must equal the base folder exactly; in search mode the parent
        /// path must start with the search folder path, and the scope folder itself passes. Paths
        /// that no longer exist skip these checks, and UpdateInfoObject then ignores names that are
        /// not listed. Comparisons here are case-sensitive, and a re-sort follows when the item
        /// asks for one.
        /// </summary>
        public void UpdateItem(FileObjDetail ItemDetail, FileVolumeData SrcVolume)
        {
            if (object.ReferenceEquals(null, ItemDetail)) return;
            string MyCurrentDirectory;
            lock (this.ObjLock)
            {
                MyCurrentDirectory = InFragmentSearchMode ? m_FragmentBaseFolder.FullName : m_BaseFolder.DirInfo.FullName;
                if (ItemDetail.IsDirectory)
                {
                    DirectoryInfo ObjDir = new DirectoryInfo(ItemDetail.FullName);
                    if (ObjDir.Exists)
                    {
                        if (object.ReferenceEquals(null, ObjDir.Parent)) return;
                        if (ObjDir.FullName != MyCurrentDirectory)
                        {
                            string UpdateParentFullname = ObjDir.Parent.FullName;
                            if (this.InFragmentSearchMode)
                            {
                                // Prefix test: with a search folder "C:\Data", the parent
                                // "C:\Data\Sub" passes, while "C:\Docs" is rejected because its
                                // first seven characters differ.
                                if (MyCurrentDirectory.Length > UpdateParentFullname.Length) return;
                                if (UpdateParentFullname.Substring(0, MyCurrentDirectory.Length) != MyCurrentDirectory) return;
                            }
                            else if (MyCurrentDirectory != ObjDir.Parent.FullName) return;
                        }
                    }
                }
                else
                {
                    FileInfo ObjFile = new FileInfo(ItemDetail.FullName);
                    // Do not manage 'dive' deeper (for now)
                    if (ObjFile.Exists)
                    {
                        if (object.ReferenceEquals(null, ObjFile.Directory)) return;
                        string UpdateParentFullname = ObjFile.Directory.FullName;
                        if (this.InFragmentSearchMode)
                        {
                            if (MyCurrentDirectory.Length > UpdateParentFullname.Length) return;
                            if (UpdateParentFullname.Substring(0, MyCurrentDirectory.Length) != MyCurrentDirectory) return;
                        }
                        else if (MyCurrentDirectory != ObjFile.Directory.FullName) return;
                    }
                }
            } // END lock
            if (this.UpdateInfoObject(new FSUpdateObject(ItemDetail, SrcVolume))) SortList();
        }
        //****************************************************
        #region Overrides
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        /// <summary>
        /// Builds a new list of each item's source object in the current display order, copied
        /// under the lock so the caller can enumerate it freely.
        /// </summary>
        public List<FSInfoObject> ObjList
        {
            get
            {
                List<FSInfoObject> RetVal = new List<FSInfoObject>();
                lock (this.ObjLock)
                {
                    foreach (FolderContentFSDisplayItem Item in this) RetVal.Add(Item.SrcObj);
                }
                return RetVal;
            }
        }
        /// <summary>
        /// Only a List&lt;FSInfoObject&gt; can be equal: same count, and each source object equal
        /// by its own Equals at the same position. Any other type, including another display list,
        /// is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(null, obj))
            {
                return false;
            }
            if (obj is List<FSInfoObject>)
            {
                List<FSInfoObject> ObjFileList = (List<FSInfoObject>)obj;
                List<FSInfoObject> ThisObjFileList = this.ObjList;
                lock (this.ObjLock)
                {
                    if (ObjFileList.Count != ThisObjFileList.Count) return false;
                    for (int EleCheck = 0; EleCheck < ObjFileList.Count; EleCheck++)
                        if (!ObjFileList[EleCheck].Equals(ThisObjFileList[EleCheck])) return false;
                }
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Runs the one-time cleanup and skips the finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
