/*
 * Keeps the rows of a WPF ListView for one folder's contents, or for a fragment-search result, as
 * a lockable list that raises its own change events. FillList, RefreshList and
 * FillFragmentValueList all go through DoFillList, which starts a BackgroundWorker that scans the
 * folder and adds items in batches. When that worker completes, the list is marked Populated and,
 * outside fragment search, a second worker reads each item's detail and then marks the list
 * Updated. Both workers, the lookups and the add/remove buffers share one lock object. Change,
 * count, progress and completion events are raised on the application dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra.data
{
    /// <summary>
    /// Inherits List directly, so Add, Remove, Sort and Clear change the rows without any
    /// notification. The methods here follow their changes with CollectionChanged themselves,
    /// either as Add/Remove batches or as a Reset after sorting. Contains uses the item type's
    /// equality and Sort uses its default ordering.
    /// </summary>
    internal class FolderContentFSDisplayList : List<FolderContentFSDisplayItem>, INotifyCollectionChanged, IDisposable
    {
        /// <summary>
        /// Also guards m_ListLookup, the add/remove buffers and the flags. The class takes it
        /// re-entrantly: ClearList raises a Reset while holding it, and OnCollectionChanged locks
        /// it again on the same thread.
        /// </summary>
        private object m_LockObj = new object(); //lock to thread safe but non-UI updating data model

        private ListView m_DisplayView = null; //to update UI layout when refreshing data
        private int? m_MaxListContentCount = null; //list initialization flag/limit
        private FileVolumeData m_WorkVolume = null; //Volume data to return list information for
        private DiskFolder m_BaseFolder = null; //FolderObj to return file system information for
        /// <summary>
        /// InFragmentSearchMode reports whether this is non-null. FillFragmentValueList sets it,
        /// and passing null there returns the list to plain folder mode.
        /// </summary>
        private System.IO.DirectoryInfo m_FragmentBaseFolder = null; //Non-null for fragment search to return file system information for
        private bool m_FragmentSearchSubfolders = false; //For fragment search to get all sub file items
        /// <summary>
        /// The threshold that UpdateInfoObject compares against the value chosen by the current
        /// FragmentSearchSubMode. The ratio modes compare it with the ratio times 10.
        /// </summary>
        private int m_SearchFragmentIndex = 0; //For fragment search
        private FragmentSearchSubMode m_FilterSearchMode; //for fragment Count/Link filtering
        private int m_FilterMinClusterUse = 0; //for fragment Count/Link filtering

        /// <summary>
        /// Listeners only hear of a change when it goes through the Populated or Updated property.
        /// DoFillList writes these fields directly to clear them without raising an event.
        /// </summary>
        private bool m_Populated = false; //Flag to indicate populate is finished
        private bool m_Updated = false; //Flag to indicate populated detail is finished after background fill task

        /// <summary>
        /// Keyed by FileSysFullName and used by GetDisplayItem and every removal path, so entries
        /// must come and go together with the rows. Adding a second item with the same key throws.
        /// </summary>
        private Dictionary<string, FolderContentFSDisplayItem> m_ListLookup = new Dictionary<string, FolderContentFSDisplayItem>(); //keep a separate lookup in case inner work list modified
        private BackgroundWorker m_FillWorker = null; //Task to populate current list
        private BackgroundWorker m_UpdateWorker = null; //Task to update currently displayed list content
        /// <summary>
        /// Non-null only during a refresh. It is built from the current rows, keyed by NameText.
        /// Each rescanned item that matches is updated in place and dropped from it, and whatever
        /// is still left when the fill worker completes is removed from the list.
        /// </summary>
        private Dictionary<string, FolderContentFSDisplayItem> m_CurrentLookup = null; //keep a separate lookup to faster match to new list
        private bool m_Disposed = false;

        /// <summary>
        /// These lists are handed directly to Add/Remove notifications as the changed items and
        /// cleared afterwards. A Reset notification replaces both with new lists.
        /// </summary>
        private List<FolderContentFSDisplayItem> m_AddList = new List<FolderContentFSDisplayItem>(); //inner items currently added
        private List<FolderContentFSDisplayItem> m_RemoveList = new List<FolderContentFSDisplayItem>(); //inner items currently removed

        /// <summary>
        /// ListPopulated and ListUpdated fire only when their flag goes from false to true.
        /// ListUpdated also fires directly when FillFragmentValueList finds nothing to redo.
        /// </summary>
        public event EventHandler ListPopulated = null;
        public event EventHandler ListUpdated = null;
        /// <summary>
        /// Fires before every CollectionChanged raise, even when nobody listens to
        /// CollectionChanged.
        /// </summary>
        public event EventHandler ListCountUpdated = null;
        public delegate void FragmentSearchUpdateFunc(object sender, FragmentSearchUpdateEventArgs args);
        /// <summary>
        /// Raised by the fill worker after each batch of a fragment search, carrying the folder
        /// being scanned.
        /// </summary>
        public event FragmentSearchUpdateFunc FragmentSearchUpdate = null;
        public event NotifyCollectionChangedEventHandler CollectionChanged = null;

        /// <summary>
        /// Unsubscribes the option handlers and asks any running worker to stop. The flag makes any
        /// repeated call return at once.
        /// </summary>
        private void Dispose(bool Disposing)
        {
            if (m_Disposed)
                return;

            AppOptions.ShowHexClusterCountsChanged -= AppOptions_ShowHexClusterCountsChanged;
            AppOptions.ShowHexSizesChanged -= AppOptions_ShowHexSizesChanged;

            if (!Object.ReferenceEquals(null, m_UpdateWorker))
            {
                // Cancellation is only requested, so the worker may still finish. Its completion
                // handler then compares its sender with the now-null field and returns without
                // touching the list.
                m_UpdateWorker.CancelAsync();
                m_UpdateWorker = null;
            }
            if (!Object.ReferenceEquals(null, m_FillWorker))
            {
                m_FillWorker.CancelAsync();
                m_FillWorker = null;
            }

            m_Disposed = true;
        }
        /// <summary>
        /// Null args are ignored. Subscribers run synchronously when this is called on the
        /// dispatcher thread. From any other thread the raise is queued with BeginInvoke, and the
        /// caller continues without waiting.
        /// </summary>
        private void OnCollectionChanged(NotifyCollectionChangedEventArgs Args)
        {
            if (Object.ReferenceEquals(null, Args))
                return;

            OnListCountChanged();
            var Notify = CollectionChanged;
            if (Object.ReferenceEquals(null, Notify))
                return;

            // A Reset makes listeners reread the whole list, so the pending buffers are replaced
            // with fresh lists instead of cleared. List objects already handed to earlier
            // notifications are not touched.
            if (Args.Action == NotifyCollectionChangedAction.Reset)
            {
                lock (ObjLock)
                {
                    m_AddList = new List<FolderContentFSDisplayItem>();
                    m_RemoveList = new List<FolderContentFSDisplayItem>();
                }
            }

            if (Application.Current.Dispatcher.CheckAccess())
            {
                Notify(this, Args);
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() => { Notify(this, Args); }));
        }

        /// <summary>
        /// DoFillList, UpdateInfoObject, UpdateItem and CheckItemExists all branch on this.
        /// </summary>
        private bool InFragmentSearchMode
        {
            get
            {
                lock (ObjLock)
                    return (!Object.ReferenceEquals(null, m_FragmentBaseFolder));
            }
        }
        private object ObjLock { get { return m_LockObj; } }

        /// <summary>
        /// Requests cancellation of both workers but keeps the references. Returns true only when
        /// neither reference is set. The completion handlers clear the references, so a later call
        /// returns true once both workers have finished.
        /// </summary>
        public bool CheckShutdown()
        {
            bool RetVal = true;

            if (!Object.ReferenceEquals(null, m_UpdateWorker))
            {
                m_UpdateWorker.CancelAsync();
                RetVal = false;
            }

            if (!Object.ReferenceEquals(null, m_FillWorker))
            {
                m_FillWorker.CancelAsync();
                RetVal = false;
            }

            return RetVal;
        }
        /// <summary>
        /// The setter raises ListPopulated only on a change from false to true, and only after
        /// leaving the lock, so handlers never run while the lock is held. Setting false, or
        /// setting true when it is already true, raises nothing.
        /// </summary>
        public bool Populated
        {
            get
            {
                lock (ObjLock)
                    return m_Populated;
            }
            private set 
            {
                bool Notify = false;
                lock (ObjLock)
                {
                    if (value == true)
                    {
                        if (m_Populated == false)
                            Notify = true;
                    }
                    m_Populated = value; 
                }
                if (Notify)
                    OnListPopulateComplete();
            }
        }
        /// <summary>
        /// Same rules as Populated, but raises ListUpdated.
        /// </summary>
        public bool Updated
        {
            get
            {
                lock (ObjLock)
                    return m_Updated;
            }
            private set 
            {
                bool Notify = false;
                lock (ObjLock)
                {
                    if (value == true)
                    {
                        if (m_Updated == false)
                            Notify = true;
                    }
                    m_Updated = value;
                }
                if (Notify)
                    OnListUpdateComplete();
            }
        }
        /// <summary>
        /// Dispose removes these same two handlers.
        /// </summary>
        private void InitCallbackNotifies()
        {
            AppOptions.ShowHexClusterCountsChanged += AppOptions_ShowHexClusterCountsChanged;
            AppOptions.ShowHexSizesChanged += AppOptions_ShowHexSizesChanged;
        }
        /// <summary>
        /// Each row rebuilds its size text. The lock stops the workers from changing the list
        /// during the loop.
        /// </summary>
        void AppOptions_ShowHexSizesChanged(object sender, EventArgs e)
        {
            lock (ObjLock)
            {
                foreach (var Item in this)
                    Item.ResetSizesOptionDisplay();
            }
        }
        /// <summary>
        /// Each row rebuilds its cluster-count text under the lock, like the size handler.
        /// </summary>
        void AppOptions_ShowHexClusterCountsChanged(object sender, EventArgs e)
        {
            lock (ObjLock)
            {
                foreach (var Item in this)
                    Item.ResetClusterCountOptionDisplay();
            }
        }

        /// <summary>
        /// No base folder is set, so DoFillList outside fragment search returns without doing
        /// anything.
        /// </summary>
        public FolderContentFSDisplayList(ListView DisplayView)
        {
            m_DisplayView = DisplayView;
            InitCallbackNotifies();
        }
        /// <summary>
        /// Wraps each given FSInfoObject in a row, indexes it by full name, and then raises a
        /// single Reset. A duplicate FileSysFullName in SourceList makes the dictionary throw. No
        /// workers start and the list is not marked Populated.
        /// </summary>
        public FolderContentFSDisplayList(ListView DisplayView, List<FSInfoObject> SourceList)
        {
            m_DisplayView = DisplayView;
            FolderContentFSDisplayItem ListItem;
            lock (ObjLock)
            {
                foreach (var FSItem in SourceList)
                {
                    ListItem = new FolderContentFSDisplayItem(FSItem);
                    m_ListLookup.Add(ListItem.FileSysFullName, ListItem);
                    Add(ListItem);
                }
            }
            ResetDisplay();
            InitCallbackNotifies();
        }
        /// <summary>
        /// Stores the volume and folder but reads nothing. FillList or RefreshList starts the scan.
        /// </summary>
        public FolderContentFSDisplayList(ListView DisplayView, FileVolumeData WorkVolume, DiskFolder ForFolder)
        {
            m_DisplayView = DisplayView;
            m_WorkVolume = WorkVolume;
            m_BaseFolder = ForFolder;
            InitCallbackNotifies();
        }
        /// <summary>
        /// Runs only if Dispose was not called, because Dispose suppresses finalization.
        /// </summary>
        ~FolderContentFSDisplayList()
        {
            Dispose(false);
        }

        /// <summary>
        /// A null folder raises nothing. Otherwise it uses the same dispatcher rule as the other
        /// notifiers.
        /// </summary>
        private void OnFragmentSearchUpdate(System.IO.DirectoryInfo CurSearchDir)
        {
            if (Object.ReferenceEquals(null, CurSearchDir))
                return;

            var Notify = FragmentSearchUpdate;
            var SendArgs = new FragmentSearchUpdateEventArgs(CurSearchDir);

            if (Object.ReferenceEquals(null, Notify))
                return;

            if (Application.Current.Dispatcher.CheckAccess())
            {
                Notify(this, SendArgs);
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() => { Notify(this, SendArgs); }));
        }
        /// <summary>
        /// Called from OnCollectionChanged before each change notification, so count listeners hear
        /// of every add, remove and reset.
        /// </summary>
        private void OnListCountChanged()
        {
            var Notify = ListCountUpdated;
            if (Object.ReferenceEquals(null, Notify))
                return;

            if (Application.Current.Dispatcher.CheckAccess())
            {
                Notify(this, new EventArgs());
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() => { Notify(this, new EventArgs()); }));
        }
        /// <summary>
        /// Reached from the Updated setter and directly from FillFragmentValueList when no new
        /// search is needed.
        /// </summary>
        private void OnListUpdateComplete()
        {
            var Notify = ListUpdated;
            if (Object.ReferenceEquals(null, Notify))
                return;

            if (Application.Current.Dispatcher.CheckAccess())
            {
                Notify(this, new EventArgs());
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() => { Notify(this, new EventArgs()); }));
        }
        private void OnListPopulateComplete()
        {
            var Notify = ListPopulated;
            if (Object.ReferenceEquals(null, Notify))
                return;

            if (Application.Current.Dispatcher.CheckAccess())
            {
                Notify(this, new EventArgs());
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() => { Notify(this, new EventArgs()); }));
        }
        /// <summary>
        /// Starts a fill pass. In fragment search it will not start while either worker exists, and
        /// it builds the work item from the stored filter settings. Otherwise a running fill blocks
        /// a plain fill but is cancelled by a refresh, any update pass is cancelled, and a list
        /// that is already Populated is left alone unless refreshing. With OnlyBaseDir, only the
        /// base folder entry is listed and the detail pass starts directly. In every other case a
        /// new fill worker is started with a FillListMetrics argument.
        /// </summary>
        private void DoFillList(bool OnlyBaseDir, bool ForRefresh)
        {
            FillListMetrics WorkItem = new FillListMetrics();

            if (InFragmentSearchMode)
            {
                if (!Object.ReferenceEquals(null, m_FillWorker) || !Object.ReferenceEquals(null, m_UpdateWorker))
                    return; //already working

                WorkItem = new FillListMetrics(m_WorkVolume, m_FragmentBaseFolder, m_FragmentSearchSubfolders, true, m_SearchFragmentIndex, m_FilterSearchMode, m_FilterMinClusterUse);
            }
            else
            {
                // Outside fragment search, a plain fill never interrupts a running one. Only a
                // refresh replaces it.
                if (!Object.ReferenceEquals(null, m_FillWorker))
                {
                    if (ForRefresh)
                    {
                        m_FillWorker.CancelAsync();
                        m_FillWorker = null;
                    }
                    else
                        return;
                }
                if (!Object.ReferenceEquals(null, m_UpdateWorker))
                {
                    m_UpdateWorker.CancelAsync();
                    m_UpdateWorker = null;
                }
                // Cleared without raising ListUpdated. The later Updated = true from a completion
                // handler is what raises it.
                m_Updated = false;
                if (Populated && !ForRefresh)
                    return; //already done

                if (Object.ReferenceEquals(null, m_BaseFolder))
                    return;
                if (ForRefresh)
                {
                    // A snapshot of the current rows for AddInfoObject to match against. Two rows
                    // with the same NameText would make Add throw here.
                    m_CurrentLookup = new Dictionary<string, FolderContentFSDisplayItem>(Count);
                    foreach (FolderContentFSDisplayItem CurItem in this)
                        m_CurrentLookup.Add(CurItem.NameText, CurItem);
                }
                lock (ObjLock)
                {
                    m_AddList = new List<FolderContentFSDisplayItem>();
                    m_RemoveList = new List<FolderContentFSDisplayItem>();
                }
                // The base folder's own entry is added, or matched against the snapshot when
                // refreshing, before any worker starts. A new entry is announced at once as an
                // Add.
                AddInfoObject(new FolderInfoObject(m_BaseFolder.DirInfo, true));
                if (m_AddList.Count > 0)
                {
                    try { OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, m_AddList)); }
                    catch { }
                    m_AddList.Clear();
                }

                if (OnlyBaseDir)
                {
                    // No fill worker runs when only the base entry is wanted, so Populated is set
                    // here and the detail pass starts straight away.
                    Populated = true;
                    DoUpdateList();
                    return;
                }

                // A plain listing: no subfolders, not a fragment search, and all thresholds zero.
                WorkItem = new FillListMetrics(m_WorkVolume, m_BaseFolder.DirInfo, false, false, 0, 0, 0);
            }

            if (!Object.ReferenceEquals(null, m_FillWorker))
            {
                m_FillWorker.CancelAsync();
                m_FillWorker = null;
            }
            if (!Object.ReferenceEquals(null, m_UpdateWorker))
            {
                m_UpdateWorker.CancelAsync();
                m_UpdateWorker = null;
            }
            // Set directly so no events fire. Listeners hear Populated again from
            // FillWorker_RunWorkerCompleted.
            m_Populated = m_Updated = false;
            m_FillWorker = new BackgroundWorker();
            m_FillWorker.WorkerSupportsCancellation = true;
            m_FillWorker.WorkerReportsProgress = true;
            m_FillWorker.DoWork += new DoWorkEventHandler(FillWorker_DoWork);
            m_FillWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(FillWorker_RunWorkerCompleted);
            m_FillWorker.RunWorkerAsync(WorkItem);
        }

        /// <summary>
        /// Sorts under the lock using the item type's default ordering. It then always raises a
        /// Reset, even for an empty list. The fill and update workers call this from their threads
        /// after each batch.
        /// </summary>
        public void SortList()
        {
            if (this.Count > 0)
            {
                lock (ObjLock)
                    Sort();
            }
            ResetDisplay();
        }
        /// <summary>
        /// Any exception thrown while raising the Reset synchronously is swallowed.
        /// </summary>
        public void ResetDisplay() //for group boundary refresh
        {
            try { OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)); }
            catch { }
        }
        /// <summary>
        /// Everything happens under the lock: the workers are cancelled and dropped, the rows and
        /// lookups are emptied, and the flags are reset silently, since setting false never raises
        /// an event. The Reset raised here is queued to the dispatcher when this runs off the UI
        /// thread.
        /// </summary>
        public void ClearList()
        {
            lock (ObjLock)
            {
                if (!Object.ReferenceEquals(null, m_FillWorker))
                {
                    m_FillWorker.CancelAsync();
                    m_FillWorker = null;
                }
                if (!Object.ReferenceEquals(null, m_UpdateWorker))
                {
                    m_UpdateWorker.CancelAsync();
                    m_UpdateWorker = null;
                }
                Clear();
                Populated = Updated = false;
                ResetDisplay();
                m_AddList = new List<FolderContentFSDisplayItem>();
                m_RemoveList = new List<FolderContentFSDisplayItem>();
                m_ListLookup = new Dictionary<string, FolderContentFSDisplayItem>();
                m_CurrentLookup = null;
            }
        }
        /// <summary>
        /// Switches between fragment search and plain folder mode, or changes the search filters. A
        /// null folder while not searching just raises ListUpdated. The same folder object with the
        /// same settings also raises ListUpdated and keeps the current rows. Every other case
        /// stores the settings, clears the list, and then starts either a fragment fill or, when
        /// leaving fragment mode with ResetFillList set, a plain fill of the base folder.
        /// </summary>
        public void FillFragmentValueList(System.IO.DirectoryInfo FragmentBaseFolder, bool IncludeSubfolders, int FindIndexValue, int MaxListCount, FragmentSearchSubMode SearchMode, int MinFilterClusterUse, bool ResetFillList)
        {
            bool SearchReset = false;

            if (Object.ReferenceEquals(null, FragmentBaseFolder))
            {
                if (!InFragmentSearchMode)
                {
                    OnListUpdateComplete();
                    return;
                }

                SearchReset = true;
            }
            else
            {
                if (!InFragmentSearchMode)
                    SearchReset = true;
                else if ((object)FragmentBaseFolder == (object)m_FragmentBaseFolder && m_FragmentSearchSubfolders == IncludeSubfolders && m_SearchFragmentIndex == FindIndexValue && m_FilterMinClusterUse == MinFilterClusterUse && m_FilterSearchMode == SearchMode)
                {
                    OnListUpdateComplete();
                    return;
                }
                else
                    SearchReset = true;
            }
            
            if (!SearchReset && m_FragmentSearchSubfolders != IncludeSubfolders)
                SearchReset = true;
            if (!SearchReset && m_SearchFragmentIndex != FindIndexValue)
                SearchReset = true;
            if (!SearchReset && m_FilterMinClusterUse != MinFilterClusterUse)
                SearchReset = true;
            if (!SearchReset && m_FilterSearchMode != SearchMode)
                SearchReset = true;
            
            // Assigned first, so InFragmentSearchMode below already reflects the new folder. When
            // leaving fragment mode, the filters are set to zero.
            m_FragmentBaseFolder = FragmentBaseFolder;
            m_FragmentSearchSubfolders = InFragmentSearchMode ? IncludeSubfolders : false;
            m_SearchFragmentIndex = InFragmentSearchMode ? FindIndexValue : 0;
            m_FilterMinClusterUse = InFragmentSearchMode ? MinFilterClusterUse : 0;
            m_FilterSearchMode = InFragmentSearchMode ? SearchMode : 0;

            if (SearchReset)
            {
                ClearList();
                if (InFragmentSearchMode)
                    DoFillList(false, false);
                else if (ResetFillList)
                    DoFillList(!m_BaseFolder.DisplayChildItems, false);
            }
        }
        /// <summary>
        /// Fills once. Does nothing if a fill is already running or the list is already Populated.
        /// </summary>
        public void FillList(bool OnlyBaseDir)
        {
            DoFillList(OnlyBaseDir, false);
        }
        /// <summary>
        /// Rescans even when Populated, cancelling any running fill. The new scan is reconciled
        /// with the existing rows, so items that are still present keep their row objects.
        /// </summary>
        public void RefreshList(bool OnlyBaseDir)
        {
            DoFillList(OnlyBaseDir, true);
        }

        /// <summary>
        /// Outside a refresh, a new row is added only if no equal row exists, and it is recorded in
        /// the full-name lookup and the pending-add buffer. During a refresh, a row whose NameText
        /// is in the snapshot copies the new data via Assign and leaves the snapshot, so it
        /// survives the final removal sweep. Unmatched items are added as new rows. Callers raise
        /// the notifications. A full name already in the lookup makes Dictionary.Add throw.
        /// </summary>
        private void AddInfoObject(FSInfoObject NewObj)
        {
            var NewItem = new FolderContentFSDisplayItem(NewObj);
            FolderContentFSDisplayItem Overlap;
            lock (ObjLock)
            {
                if (Object.ReferenceEquals(null, m_CurrentLookup))
                {
                    if (!Contains(NewItem))
                    {
                        m_ListLookup.Add(NewItem.FileSysFullName, NewItem);
                        m_AddList.Add(NewItem);
                        Add(NewItem);
                    }
                }
                else if (m_CurrentLookup.ContainsKey(NewItem.NameText))
                {
                    Overlap = m_CurrentLookup[NewItem.NameText];
                    Overlap.Assign(NewItem);
                    m_CurrentLookup.Remove(NewItem.NameText);
                }
                else
                {
                    m_ListLookup.Add(NewItem.FileSysFullName, NewItem);
                    m_AddList.Add(NewItem);
                    Add(NewItem);
                }
            }
        }
        /// <summary>
        /// Finds the row by full name and copies the new detail into it. Returns whether anything
        /// changed, or false for a null object, an empty name or an unknown item. Only in fragment
        /// search, and only when something changed, is the row tested against the active filter and
        /// removed, with a Remove notification, if it fails. The return value stays true for a
        /// removed row, so callers still re-sort.
        /// </summary>
        private bool UpdateInfoObject(FSUpdateObject UpdateObj)
        {
            if (Object.ReferenceEquals(null, UpdateObj))
                return false;
            if (string.IsNullOrEmpty(UpdateObj.FullName))
                return false;

            var DisplayItem = GetDisplayItem(UpdateObj.FullName);
            if (!Object.ReferenceEquals(null, DisplayItem))
            {
                bool Updated = DisplayItem.AssignUpdateInfo(UpdateObj);
                if (Updated && InFragmentSearchMode)
                {
                    bool RemoveObj = false;
                    lock (ObjLock)
                    {
                        switch (m_FilterSearchMode)
                        {
                            // Keeps items that have fragments and whose FragmentIndex (already
                            // times 10) reaches the threshold. With a threshold of 25, an index of
                            // 2.0 (20) is removed and an index of 3.0 (30) is kept.
                            case FragmentSearchSubMode.FragmentIndex:
                                if (UpdateObj.FragmentCount == null || (UpdateObj.FragmentCount == 0))
                                    RemoveObj = true;
                                else if (UpdateObj.FragmentIndex < m_SearchFragmentIndex)
                                    RemoveObj = true;
                                break;
                            // Keeps items whose ratio times 10 is above the threshold. With
                            // threshold 15, a ratio of 1.5 gives 15 and is removed, while 2 gives
                            // 20 and is kept.
                            case FragmentSearchSubMode.MinSizeRatio:
                                if (((double)UpdateObj.SizeRatio * 10) <= (double)m_SearchFragmentIndex)
                                    RemoveObj = true;
                                break;
                            // Keeps items with a nonzero ratio whose ratio times 10 is below the
                            // threshold. With threshold 15, a ratio of 1.2 (12) is kept, and both
                            // 1.5 (15) and 0 are removed.
                            case FragmentSearchSubMode.MaxSizeRatio:
                                if ((UpdateObj.SizeRatio == 0) || ((double)UpdateObj.SizeRatio * 10) >= (double)m_SearchFragmentIndex)
                                    RemoveObj = true;
                                break;
                            // The two quota modes apply the same rules as the size-ratio modes,
                            // but to QuotaRatio.
                            case FragmentSearchSubMode.MinQuotaRatio:
                                if (((double)UpdateObj.QuotaRatio * 10) <= (double)m_SearchFragmentIndex)
                                    RemoveObj = true;
                                break;
                            case FragmentSearchSubMode.MaxQuotaRatio:
                                if ((UpdateObj.QuotaRatio == 0) || ((double)UpdateObj.QuotaRatio * 10) >= (double)m_SearchFragmentIndex)
                                    RemoveObj = true;
                                break;
                            // Keeps items with at least the threshold number of alternate streams.
                            // With threshold 1, an item with none is removed.
                            case FragmentSearchSubMode.HasDataStreams:
                                if (UpdateObj.AltStreamsCount < m_SearchFragmentIndex)
                                    RemoveObj = true;
                                break;
                            // Counts only the links beyond the first. With threshold 1, a
                            // LinkCount of 1 gives 0 and is removed, while a LinkCount of 2 gives
                            // 1 and is kept.
                            case FragmentSearchSubMode.HasHardLinks:
                                if ((UpdateObj.LinkCount - 1) < m_SearchFragmentIndex)
                                    RemoveObj = true;
                                break;
                        }

                        // The lookup entry is dropped before the row. The remove buffer is cleared
                        // afterwards whether or not the row was in the list.
                        if (RemoveObj)
                        {
                            if (m_ListLookup.ContainsKey(DisplayItem.FileSysFullName))
                                m_ListLookup.Remove(DisplayItem.FileSysFullName);
                            if (Contains(DisplayItem))
                            {
                                Remove(DisplayItem);
                                m_RemoveList.Add(DisplayItem);
                                try { OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, m_RemoveList)); }
                                catch { }
                            }
                            m_RemoveList.Clear();
                        }
                    }
                }
                return Updated;
            }
            return false;
        }
        /// <summary>
        /// Starts the detail pass unless one is already running. Updated is cleared first, without
        /// an event, and the ListView layout is refreshed. The worker's argument is the base
        /// folder's DirectoryInfo.
        /// </summary>
        private void DoUpdateList()
        {
            if (!Object.ReferenceEquals(null, m_UpdateWorker))
                return; //already working
            Updated = false;
            if (!Object.ReferenceEquals(null, m_DisplayView))
                m_DisplayView.UpdateLayout();
            m_UpdateWorker = new BackgroundWorker();
            m_UpdateWorker.WorkerSupportsCancellation = true;
            m_UpdateWorker.WorkerReportsProgress = true;
            m_UpdateWorker.DoWork += new DoWorkEventHandler(UpdateWorker_DoWork);
            m_UpdateWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(UpdateWorker_RunWorkerCompleted);
            m_UpdateWorker.RunWorkerAsync(m_BaseFolder.DirInfo);
        }
        /// <summary>
        /// Ignores completions from workers that have been replaced or dropped. An error is
        /// reported to the main window and leaves Updated false. A normal finish applies the final
        /// batch that DoWork returned instead of applying it itself, and re-sorts if any row
        /// changed. Updated then becomes true after a normal finish, or after a cancellation while
        /// a fill worker is set.
        /// </summary>
        void UpdateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!Object.ReferenceEquals(sender, m_UpdateWorker))
                return; //already cancelled
            if (!Object.ReferenceEquals(null, e.Error))
            {
                ((MainWindow)(object)Application.Current.MainWindow).SelectedFolderError(this, e.Error);
                m_UpdateWorker = null;
                return;
            }
            if (!e.Cancelled)
            {
                var UpdateList = e.Result as List<FSUpdateObject>;
                bool AnyChanges = false;
                foreach (var UpdateObj in UpdateList)
                {
                    if (UpdateInfoObject(UpdateObj))
                        AnyChanges = true;
                }
                if (AnyChanges)
                    SortList();
            }
            m_UpdateWorker = null;
            if (!e.Cancelled || !Object.ReferenceEquals(null, m_FillWorker))
                Updated = true;
        }
        /// <summary>
        /// Reads the base folder's contents from the volume in batches and turns each entry into an
        /// FSUpdateObject. Every batch except the last is applied to the rows at once, under the
        /// lock, with a re-sort if anything changed, so details appear while the scan is still
        /// running. The last batch is returned as the result for the completion handler. A null
        /// batch while the handle is still active just reads again; a null batch on an inactive
        /// handle ends the scan.
        /// </summary>
        void UpdateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var SrcFolder = e.Argument as System.IO.DirectoryInfo;
            var SrcVolume = m_WorkVolume;
            var Worker = sender as BackgroundWorker;
            if (Object.ReferenceEquals(null, SrcFolder))
                return;
            if (Object.ReferenceEquals(null, Worker))
                return;

            List<FSUpdateObject> ResultList = new List<FSUpdateObject>();
            bool UpdateDone = false;
            using (var OpenScan = SrcVolume.OpenGetFolderContents(SrcFolder, 200, false, true, true, 0, false, 0, 0))
            {
                do
                {
                    // Both ref values are reset before every read. This pass does not use what the
                    // read returns in them.
                    string ResumePath = string.Empty;
                    bool FilterExhaust = true;
                    var CurContents = OpenScan.ReadNextList(1100, ref ResumePath, ref FilterExhaust);
                    if (Object.ReferenceEquals(null, CurContents))
                    {
                        if (OpenScan.IsHandleActive)
                            continue;
                        UpdateDone = true;
                        break;
                    }
                    if (!Worker.CancellationPending)
                    {
                        foreach (var ChildObj in CurContents)
                            ResultList.Add(new FSUpdateObject(ChildObj, SrcVolume));
                    }
                    // The loop ends on cancellation or once the handle reports inactive. The batch
                    // just read then stays in ResultList for the completion handler.
                    if (Worker.CancellationPending || !OpenScan.IsHandleActive)
                        UpdateDone = true;
                    if (!UpdateDone)
                    {
                        var ProcUpdate = ResultList;
                        bool AnyChanges = false;
                        ResultList = new List<FSUpdateObject>();
                        lock (ObjLock)
                        {
                            foreach (var UpdateObj in ProcUpdate)
                            {
                                if (UpdateInfoObject(UpdateObj))
                                    AnyChanges = true;
                            }
                        }
                        if (AnyChanges)
                            SortList();
                    }
                } while (!UpdateDone);
            }
            // A cancelled pass returns no result, so the completion handler applies nothing.
            if (Worker.CancellationPending)
                e.Cancel = true;
            else
                e.Result = ResultList;
        }
        /// <summary>
        /// Ignores stale workers. An error is reported to the main window, drops both workers and
        /// the refresh snapshot, and leaves Populated false. Otherwise the final batch that DoWork
        /// returned is added, rows still left in the refresh snapshot are removed, and the list is
        /// sorted. Populated then becomes true, even after a cancellation.
        /// </summary>
        private void FillWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!Object.ReferenceEquals(sender, m_FillWorker))
                return; //already cancelled
            if (!Object.ReferenceEquals(null, e.Error))
            {
                ((MainWindow)(object)Application.Current.MainWindow).SelectedFolderError(this, e.Error);
                m_FillWorker = null;
                m_UpdateWorker = null;
                m_CurrentLookup = null;
                return;
            }
            if (!e.Cancelled)
            {
                var ListSet = e.Result as List<FSInfoObject>;
                if (!Object.ReferenceEquals(null, ListSet))
                {
                    foreach (var ListItem in ListSet)
                        AddInfoObject(ListItem);
                }
                // Snapshot entries that are still present were not found by the rescan. Their rows
                // and lookup entries are deleted and announced together as one Remove.
                if (!Object.ReferenceEquals(null, m_CurrentLookup))
                {
                    lock (ObjLock)
                    {
                        foreach (var RemoveObj in m_CurrentLookup.Values)
                        {
                            if (m_ListLookup.ContainsKey(RemoveObj.FileSysFullName))
                                m_ListLookup.Remove(RemoveObj.FileSysFullName);
                            Remove(RemoveObj);
                            m_RemoveList.Add(RemoveObj);
                        }
                    }
                    if (m_RemoveList.Count > 0)
                    {
                        try { OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, m_RemoveList)); }
                        catch { }
                        m_RemoveList.Clear();
                    }
                }
                SortList();
            }
            m_FillWorker = null;
            m_UpdateWorker = null;
            m_CurrentLookup = null;
            Populated = true;
            // Fragment rows are built with an FSUpdateObject from the scan, so no update pass
            // follows and Updated is set here.
            if (InFragmentSearchMode)
            {
                Updated = true;
                return;
            }

            // A cancelled plain fill does not start the detail pass.
            if (!e.Cancelled)
                DoUpdateList();
        }
        /// <summary>
        /// Produces FSInfoObjects in batches. A plain listing has no scan handle, so it goes
        /// straight to the directory step: first every child folder from GetDirectories, then every
        /// file from GetFiles, one item per inner iteration. A fragment search instead reads
        /// filtered entries from the volume's scan handle until the handle closes. Each inner loop
        /// stops at 500 items, or in fragment search also after 1400 ms. Batches are added under
        /// the lock and sorted, except the final one, which becomes the result. An exception marks
        /// the worker as failed and is rethrown, so BackgroundWorker reports it as the completion
        /// error.
        /// </summary>
        void FillWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            bool WorkerFailed = false;
            FillListMetrics WorkItem = (FillListMetrics)e.Argument;
            var SrcVolume = WorkItem.WorkVolume;
            var Worker = sender as BackgroundWorker;
            // These returns happen before the try, so Result stays null and the completion handler
            // adds nothing.
            if (Object.ReferenceEquals(null, WorkItem.BaseFolder))
                return;
            if (Object.ReferenceEquals(null, Worker))
                return;

            System.IO.DirectoryInfo WorkFolder = WorkItem.BaseFolder;
            string ResumePath = string.Empty;
            string OverlapFolderPath = string.Empty;
            List<FSInfoObject> ResultList = new List<FSInfoObject>();
            FileVolumeData.FolderContentsReadHandle OpenScan = null;
            try
            {
                // A folder stack is created only when subfolders are included outside fragment
                // search. A fragment search leaves it null and passes IncludeSubDirs to
                // OpenGetFolderContents instead.
                Stack<System.IO.DirectoryInfo> FragmentFolders = WorkItem.IncludeSubDirs ? (WorkItem.IsFragmentSearch ? null : new Stack<System.IO.DirectoryInfo>()) : null;
                System.IO.DirectoryInfo[] ChildFolders = null;
                var CurFragmentScan = null as List<FileObjDetail>;
                Stopwatch SearchWatch = WorkItem.IsFragmentSearch ? new Stopwatch() : null;
                int CurDirIndex = -1;
                System.IO.FileInfo[] ChildFiles = null;
                int CurFileIndex = -1;
                bool FinishList = false;
                bool FilterExhaust = true;
                bool CompleteFragmentSearch = false;
                do
                {
                    if (!Object.ReferenceEquals(null, SearchWatch))
                    {
                        SearchWatch.Reset();
                        SearchWatch.Start();
                    }

                    // With no stopwatch the time limit never applies, so a plain listing batches
                    // by count alone.
                    while ((!FinishList) && (ResultList.Count < 500) && (Object.ReferenceEquals(null, SearchWatch) || (SearchWatch.ElapsedMilliseconds < 1400)))
                    {
                        if (WorkItem.IsFragmentSearch && Object.ReferenceEquals(null, CurFragmentScan))
                        {
                            try
                            {
                                ResumePath = string.Empty;
                                // Opened on the first fragment read and reused for every later
                                // read, with the thresholds and subfolder flag from the work item.
                                if (Object.ReferenceEquals(null, OpenScan))
                                    OpenScan = WorkItem.WorkVolume.OpenGetFolderContents(WorkFolder, 100, false, true, true, WorkItem.FragmentIndex, WorkItem.IncludeSubDirs, WorkItem.SearchMode, WorkItem.MinClusterUse);
                                CurFragmentScan = OpenScan.ReadNextList(3000, ref ResumePath, ref FilterExhaust);
                                // A non-empty ResumePath becomes the folder named in the next
                                // progress event.
                                if (!string.IsNullOrEmpty(ResumePath))
                                    OverlapFolderPath = ResumePath;
                            }
                            catch
                            {
                                // A failed read marks the current folder for the progress event.
                                // When searching subfolders with FilterExhaust false, the error is
                                // dropped and the search moves on; otherwise the whole pass ends.
                                if (!Object.ReferenceEquals(null, WorkFolder))
                                    OverlapFolderPath = WorkFolder.FullName;
                                if (WorkItem.IsFragmentSearch && WorkItem.IncludeSubDirs && !FilterExhaust)
                                    CurFragmentScan = null;  //skip to next folder
                                else
                                    throw;  //windows bug
                            }
                        }
                        // A handle that has gone inactive is disposed. With no handle left, the
                        // directory step below runs, which is also where a plain listing starts.
                        if (!Object.ReferenceEquals(null,OpenScan) && !OpenScan.IsHandleActive)
                        {
                            OpenScan.Dispose();
                            OpenScan = null;
                        }
                        if (Object.ReferenceEquals(null, OpenScan))
                            CompleteFragmentSearch = true;

                        if (!Object.ReferenceEquals(null, CurFragmentScan))
                        {
                            // Cancellation is checked before a batch is converted. The pending
                            // entries are dropped and the outer loop then ends the pass.
                            if (Worker.CancellationPending)
                                break;
                            foreach (var ChildObj in CurFragmentScan)
                            {
                                // Each entry becomes a folder or file object carrying its scanned
                                // detail. The base folder is passed along only when subfolders are
                                // searched.
                                if (ChildObj.IsDirectory)
                                    ResultList.Add(new FolderInfoObject(new System.IO.DirectoryInfo(ChildObj.FullName), new FSUpdateObject(ChildObj, SrcVolume), WorkItem.IncludeSubDirs ? WorkItem.BaseFolder : null));
                                else
                                    ResultList.Add(new FileInfoObject(new System.IO.FileInfo(ChildObj.FullName), new FSUpdateObject(ChildObj, SrcVolume), WorkItem.IncludeSubDirs ? WorkItem.BaseFolder : null));
                            }
                            CurFragmentScan = null;
                        }

                        if (CompleteFragmentSearch)
                        {
                            // A fragment search has no folder stack, so once its handle is done
                            // the listing is finished.
                            if (WorkItem.IsFragmentSearch && Object.ReferenceEquals(null, FragmentFolders))
                            {
                                FinishList = true;
                                break;
                            }
                            // A CurDirIndex of -1 means this folder's subfolders have not been
                            // read yet.
                            if (CurDirIndex < 0)
                            {
                                try { ChildFolders = WorkFolder.GetDirectories(); }
                                catch
                                {
                                    if (WorkItem.IsFragmentSearch && WorkItem.IncludeSubDirs && !FilterExhaust)
                                        ChildFolders = new System.IO.DirectoryInfo[0]; //skip to next folder
                                    else
                                        throw; //windows bug
                                }
                                CurDirIndex = 0;
                            }

                            if ((!Object.ReferenceEquals(null, ChildFolders)) && (CurDirIndex < ChildFolders.Length))
                            {
                                // A plain listing emits one subfolder per iteration and advances
                                // the index.
                                if (!WorkItem.IsFragmentSearch)
                                    ResultList.Add(new FolderInfoObject(ChildFolders[CurDirIndex++]));
                                else
                                {
                                    for(int Idx = ChildFolders.Length - 1; Idx >= 0; Idx--)
                                    {
                                        var ChildItem = ChildFolders[Idx];
                                        if ((ChildItem.Attributes & System.IO.FileAttributes.ReparsePoint) != System.IO.FileAttributes.ReparsePoint)
                                            FragmentFolders.Push(ChildItem);
                                    }
                                    CurDirIndex = -1;
                                    ChildFolders = null;
                                    WorkFolder = null;
                                }
                            }
                            else
                            {
                                ChildFolders = null;
                                // Files are read once, after all subfolders. A CurFileIndex of -1
                                // marks them as unread.
                                if (!WorkItem.IsFragmentSearch && CurFileIndex < 0)
                                {
                                    ChildFiles = WorkFolder.GetFiles();
                                    CurFileIndex = 0;
                                }

                                if ((!Object.ReferenceEquals(null, ChildFiles)) && (CurFileIndex < ChildFiles.Length))
                                    ResultList.Add(new FileInfoObject(ChildFiles[CurFileIndex++]));
                                else
                                {
                                    ChildFiles = null;
                                    if (WorkItem.IsFragmentSearch)
                                        WorkFolder = null;  //finish this folder and onto subfolders, files not reported
                                    else
                                    {
                                        // Once every subfolder and file has been emitted the
                                        // listing is finished. Items not yet applied stay in
                                        // ResultList as the final batch.
                                        FinishList = true;
                                        break;
                                    }
                                }
                            }
                            if (!FinishList && Object.ReferenceEquals(null, WorkFolder) && WorkItem.IsFragmentSearch)
                            {
                                if (Object.ReferenceEquals(null, FragmentFolders))
                                    FinishList = true;
                                else if (FragmentFolders.Count == 0)
                                    FinishList = true;
                                else
                                {
                                    WorkFolder = FragmentFolders.Pop();
                                    FilterExhaust = CompleteFragmentSearch = false; //reset loop
                                    CurDirIndex = -1;
                                    CurFileIndex = -1;
                                    continue;
                                }
                            }
                        }
                    }
                    // Cancellation is turned into FinishList, so the loop ends without applying
                    // ResultList.
                    if (Worker.CancellationPending)
                        FinishList = true; //cancel next time thru

                    // Only non-final batches are applied here; the final one goes back through
                    // e.Result. A failing AddInfoObject is skipped in a subfolder fragment search
                    // with FilterExhaust false and rethrown otherwise.
                    if (!FinishList && (ResultList.Count > 0))
                    {
                        var AppendList = ResultList;
                        ResultList = new List<FSInfoObject>();
                        lock (ObjLock)
                        {
                            foreach (var AddItem in AppendList)
                            {
                                try { AddInfoObject(AddItem); }
                                catch
                                {
                                    if (WorkItem.IsFragmentSearch && WorkItem.IncludeSubDirs && !FilterExhaust)
                                        continue;
                                    else
                                        throw;
                                }
                            }
                        }
                        SortList();
                    }
                    // Fragment-search progress names the folder from the last ResumePath or failed
                    // read, or else the current work folder. Any error while raising it is
                    // swallowed.
                    if (!FinishList && WorkItem.IsFragmentSearch)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(OverlapFolderPath))
                                OnFragmentSearchUpdate(WorkFolder);
                            else
                                OnFragmentSearchUpdate(new System.IO.DirectoryInfo(OverlapFolderPath));
                        }
                        catch { }
                    }
                } while (!FinishList);
            }
            catch
            {
                WorkerFailed = true;
                throw;
            }
            finally
            {
                // The scan handle is disposed whether the pass finishes, is cancelled or fails.
                if (!Object.ReferenceEquals(null, OpenScan))
                {
                    OpenScan.Dispose();
                    OpenScan = null;
                }
                // A failed pass sets neither Cancel nor Result, so the exception is its only
                // outcome.
                if (!WorkerFailed)
                {
                    if (Worker.CancellationPending)
                        e.Cancel = true;
                    else
                        e.Result = ResultList;
                }
            }
        }

        /// <summary>
        /// Looks a row up by full name, matching keys exactly as stored, case included. Trailing
        /// dots are stripped first, but at least one character is kept: C:\dir\a.. becomes
        /// C:\dir\a, while a lone dot stays as it is. Returns null for a null, empty or unknown
        /// name.
        /// </summary>
        public FolderContentFSDisplayItem GetDisplayItem(string ItemName)
        {
            if (string.IsNullOrEmpty(ItemName))
                return null;

            while (!string.IsNullOrEmpty(ItemName) && (ItemName.Length > 1) && (ItemName[ItemName.Length - 1] == '.'))
                ItemName = ItemName.Substring(0, ItemName.Length - 1);

            lock (ObjLock)
            {
                if (m_ListLookup.ContainsKey(ItemName))
                    return m_ListLookup[ItemName];
            }
            return null;
        }
        /// <summary>
        /// Rechecks one path using a fresh FileInfo or DirectoryInfo, so Exists reflects the disk
        /// now rather than any state cached in the passed object. A missing item is removed from
        /// the lookup and the list with a Remove notification. An existing item that has no row
        /// triggers a refresh only outside fragment search, and only when its parent is the base
        /// folder, compared case-insensitively, or it has no parent. An existing row just re-raises
        /// its display properties.
        /// </summary>
        public void CheckItemExists(System.IO.FileSystemInfo ObjFileSysInfo)
        {
            if (Object.ReferenceEquals(null, ObjFileSysInfo))
                return;
            if (string.IsNullOrEmpty(ObjFileSysInfo.FullName))
                return;

            System.IO.FileSystemInfo CheckItem = (ObjFileSysInfo is System.IO.FileInfo) ? (System.IO.FileSystemInfo)new System.IO.FileInfo(ObjFileSysInfo.FullName) : (System.IO.FileSystemInfo)new System.IO.DirectoryInfo(ObjFileSysInfo.FullName);
            var DisplayItem = GetDisplayItem(CheckItem.FullName);
            System.IO.DirectoryInfo DirCheck;

            if (!CheckItem.Exists)
            {
                //go ahead and remove from list
                lock (ObjLock)
                {
                    if (m_ListLookup.ContainsKey(CheckItem.FullName))
                        m_ListLookup.Remove(CheckItem.FullName);
                    if (Contains(DisplayItem))
                    {
                        Remove(DisplayItem);
                        m_RemoveList.Add(DisplayItem);
                        try { OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, m_RemoveList)); }
                        catch { }
                    }
                    m_RemoveList.Clear();
                }
            }
            else if (Object.ReferenceEquals(null, DisplayItem))
            {
                DirCheck = (CheckItem is System.IO.FileInfo) ? ((System.IO.FileInfo)CheckItem).Directory : ((System.IO.DirectoryInfo)CheckItem).Parent;
                if ((Object.ReferenceEquals(null, DirCheck) || (DirCheck.FullName.ToUpper() == m_BaseFolder.DirInfo.FullName.ToUpper())) && !InFragmentSearchMode)
                {
                    m_BaseFolder.ResetHasChild(false);
                    // The refresh lists only the base entry when the base folder does not display
                    // child items.
                    DoFillList(!m_BaseFolder.DisplayChildItems, true);
                }
            }
            else
                DisplayItem.OnAllDisplayPropsChanged(true);
        }
        /// <summary>
        /// Applies one changed item's detail if the item belongs to what is shown. Outside fragment
        /// search, an existing item's parent path must equal the base folder path exactly, case
        /// included. In fragment search the parent path must begin with the root path: with root
        /// C:\Data, a file in C:\Data\Sub passes. A directory equal to the displayed folder passes
        /// if it has a parent, and an item that no longer exists skips these checks.
        /// UpdateInfoObject then changes only rows already in the lookup, and any change triggers a
        /// re-sort.
        /// </summary>
        public void UpdateItem(FileObjDetail ItemDetail, FileVolumeData SrcVolume)
        {
            if (Object.ReferenceEquals(null, ItemDetail))
                return;

            string DisplayFolderPath;
            lock (ObjLock)
            {
                DisplayFolderPath = InFragmentSearchMode ? m_FragmentBaseFolder.FullName : m_BaseFolder.DirInfo.FullName;

                if (ItemDetail.IsDirectory)
                {
                    var DirItem = new System.IO.DirectoryInfo(ItemDetail.FullName);

                    // Only existing items are checked against the displayed folder. A vanished one
                    // goes straight to UpdateInfoObject.
                    if (DirItem.Exists)
                    {
                        if (Object.ReferenceEquals(null, DirItem.Parent))
                            return; //Windows bug
                        if (DirItem.FullName != DisplayFolderPath)
                        {
                            string DirPath = DirItem.Parent.FullName;
                            if (InFragmentSearchMode)
                            {
                                if (DisplayFolderPath.Length > DirPath.Length)
                                    return;
                                if (DirPath.Substring(0, DisplayFolderPath.Length) != DisplayFolderPath)
                                    return;
                            }
                            else if (DisplayFolderPath != DirItem.Parent.FullName)
                            {
                                return;
                            }
                        }
                    }
                }
                else
                {
                    var FilItem = new System.IO.FileInfo(ItemDetail.FullName);

                    if (FilItem.Exists)
                    {
                        if (Object.ReferenceEquals(null, FilItem.Directory))
                            return; //Windows bug
                        var ParentPath = FilItem.Directory.FullName;
                        if (InFragmentSearchMode)
                        {
                            if (DisplayFolderPath.Length > ParentPath.Length)
                                return;
                            if (ParentPath.Substring(0, DisplayFolderPath.Length) != DisplayFolderPath)
                                return;
                        }
                        else if (DisplayFolderPath != FilItem.Directory.FullName)
                        {
                            return;
                        }
                    }
                }
            }

            if (UpdateInfoObject(new FSUpdateObject(ItemDetail, SrcVolume)))
                SortList();
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        /// <summary>
        /// Returns a new list holding each row's source object in the current row order, taken
        /// under the lock.
        /// </summary>
        public List<FSInfoObject> ObjList
        {
            get
            {
                List<FSInfoObject> RetList = new List<FSInfoObject>();
                lock (ObjLock)
                {
                    foreach (var Item in this)
                        RetList.Add(Item.SrcObj);
                }
                return RetList;
            }
        }
        /// <summary>
        /// Equal only to a List&lt;FSInfoObject&gt; with the same count whose elements equal this
        /// list's source objects position by position, so order matters. Any other type, including
        /// another FolderContentFSDisplayList, compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (Object.ReferenceEquals(null, obj))
                return false;
            if (obj is List<FSInfoObject>)
            {
                var ObjList1 = (List<FSInfoObject>)obj;
                var ObjList2 = this.ObjList;
                lock (ObjLock)
                {
                    if (ObjList1.Count != ObjList2.Count)
                        return false;

                    for (int Idx = 0; Idx < ObjList1.Count; Idx++)
                    {
                        if (!ObjList1[Idx].Equals(ObjList2[Idx]))
                            return false;
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Does not clear the rows. It only stops the workers and detaches the option handlers.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Carries one fill pass's settings into FillWorker_DoWork as the worker argument, so the
        /// worker reads them from this copy rather than from the list's fields. In the constructor
        /// the search mode comes before the minimum cluster use, unlike the field order.
        /// </summary>
        private struct FillListMetrics
        {
            public FileVolumeData WorkVolume;
            public System.IO.DirectoryInfo BaseFolder;
            public bool IncludeSubDirs;
            public bool IsFragmentSearch;
            public int FragmentIndex;
            public int MinClusterUse;
            public FragmentSearchSubMode SearchMode;

            public FillListMetrics(FileVolumeData BaseVolume, System.IO.DirectoryInfo SearchFolder, bool SearchSubdirs, bool FragmentSearch, int MinFragmentIndex, FragmentSearchSubMode FilterSearchMode, int MinFilterClusterUse)
            {
                WorkVolume = BaseVolume;
                BaseFolder = SearchFolder;
                IncludeSubDirs = SearchSubdirs;
                IsFragmentSearch = FragmentSearch;
                FragmentIndex = MinFragmentIndex;
                MinClusterUse = MinFilterClusterUse;
                SearchMode = FilterSearchMode;
            }
        }
    }
}
