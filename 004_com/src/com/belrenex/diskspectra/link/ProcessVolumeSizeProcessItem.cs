/*
 * Tracks the disk space of one folder in a tree of items that are sized one at a time and roll
 * their sizes up to their parents. DoProcessing runs the space processor on the folder, stores
 * this folder's own size and sends only the change upward through UpdateChildSpaceUsed.
 * UpdateChildSpaceUsed adds the change to each ancestor's child total until it reaches an item
 * whose own scan already covers its sub-folders. SetChildIsProcessing keeps a busy count along the
 * same chain, and DoneProcessing holds only once an item and all of its listed children have
 * finished. Every instance locks the same static object, so all items serialize on one lock, and
 * Monitor re-entrancy lets an item call its parent or children while it holds that lock.
 * ProcessingResult caches a result built from the parent's high and low shares, and ResetResults
 * clears that cache whenever sizes change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

using System.IO;

namespace com.belrenex.diskspectra.link
{
    public class ProcessVolumeSizeProcessItem : IPreDisposable, IDisposable
    {
        #region Private Vars
        private bool m_Disposed;
        /// <summary>
        /// Taken from VolumeSpaceProcessor.NextID at construction and only read afterwards.
        /// </summary>
        private ulong m_ProcessingID;
        /// <summary>
        /// Cleared by PreDispose; after that no sizes or busy counts travel upward from this item.
        /// </summary>
        private ProcessVolumeSizeProcessItem m_ParentItem;
        private DirectoryInfo m_DirInfo;
        private VolumeSpaceProcessor m_SpaceProcessor;
        private FileVolumeLinkInfo m_VolumeLink;
        /// <summary>
        /// Size found by this item's own scan in DoProcessing; it covers sub-folders only when
        /// m_IncludeChildFolderSizes was true for that scan.
        /// </summary>
        private ulong m_ThisSpaceUsed;
        /// <summary>
        /// Running sum of the signed changes that child items send through UpdateChildSpaceUsed;
        /// held at 0 while this item's own scan covers its sub-folders.
        /// </summary>
        private ulong m_ChildSpaceUsed;
        /// <summary>
        /// Cache of own plus child size, filled only once DoneProcessing holds; 0 means not cached,
        /// so a real total of 0 is recomputed on each read.
        /// </summary>
        private ulong m_TotalSpaceUsed;
        private ulong m_ThisAltSpaceUsed;
        private ulong m_ChildAltSpaceUsed;
        private ulong m_TotalAltSpaceUsed;
        /// <summary>
        /// Number of child items whose subtree is busy, raised and lowered by SetChildIsProcessing.
        /// </summary>
        private uint m_ChildrenProcessing;
        /// <summary>
        /// Managed thread id of the thread inside DoProcessing, or 0 when no thread is; a nonzero
        /// value makes a second DoProcessing call return at its guard.
        /// </summary>
        private int m_ProcessingThread;
        private int m_CurrentProcessingTime;
        /// <summary>
        /// Set once any scan or child change carries an alternative size; only the constructor sets
        /// it false.
        /// </summary>
        private bool m_AltSpaceSet;
        /// <summary>
        /// When true the space processor sizes the whole folder tree in one scan and no child items
        /// are kept; AddChild turns it off.
        /// </summary>
        private bool m_IncludeChildFolderSizes;
        private bool m_ReadyForProcessing;
        private bool m_DoneProcessing;
        /// <summary>
        /// Environment.TickCount at the last size change, 0 before any.
        /// </summary>
        private int m_Updated;
        /// <summary>
        /// Own scan finished; DoneProcessing also needs every child to be done.
        /// </summary>
        private bool m_ThisDoneProcessing;
        /// <summary>
        /// Starts true; cleared by GetReadyForProcessingAndClearQueued and set again to request a
        /// rescan.
        /// </summary>
        private bool m_Queued;
        private List<ProcessVolumeSizeProcessItem> m_ChildItems;
        /// <summary>
        /// Cached ProcessingResult; null means MakeResult must rebuild it on the next read.
        /// </summary>
        private VolumeSizeProcessingResult m_CurrentResult;
        /// <summary>
        /// One lock object shared by every instance, returned by both ObjLock and ClassLock.
        /// </summary>
        private static object s_ClassObj = new object();
        #endregion
        #region Private, Protected Functions
        /// <summary>
        /// Drops the cached result so the next ProcessingResult read rebuilds it. Clearing
        /// m_ProcessingThread lets DoProcessing start again even though a run was recorded, and the
        /// thread ids of children are cleared only when both thread flags are true.
        /// </summary>
        private void ResetResults([MarshalAs(UnmanagedType.U1)] bool ResetChildren, [MarshalAs(UnmanagedType.U1)] bool ResetProcessingThread, [MarshalAs(UnmanagedType.U1)] bool ResetChildProcessingThreads)
        {
            try
            {
                Monitor.Enter(ObjLock);
                m_CurrentResult = null;
                if (ResetProcessingThread)
                {
                    m_ProcessingThread = 0;
                }
                if (ResetChildren)
                {
                    this.ResetChildResults((ResetProcessingThread && ResetChildProcessingThreads));
                }

            }
            finally
            {
                Monitor.Exit(ObjLock);
            }
            return;
        }
        /// <summary>
        /// Calls ResetResults on every child, and through it on every descendant, passing the same
        /// thread flag down for both thread arguments.
        /// </summary>
        private void ResetChildResults([MarshalAs(UnmanagedType.U1)] bool ResetProcessingThread)
        {

            ProcessVolumeSizeProcessItem ChildItem = null;
            try
            {
                Monitor.Enter(ObjLock); if (!object.ReferenceEquals(null, m_ChildItems))
                {
                    foreach (ProcessVolumeSizeProcessItem ChildItem_loopVariable in m_ChildItems)
                    {
                        ChildItem = ChildItem_loopVariable;
                        ChildItem.ResetResults(true, ResetProcessingThread, ResetProcessingThread);
                    }
                }

            }
            finally
            {
                Monitor.Exit(ObjLock);
            }

            return;
        }
        /// <summary>
        /// Changes the busy count and tells the parent only when the count moves between 0 and 1,
        /// so a parent counts busy child subtrees rather than busy descendants. Example: two
        /// children of A start, A's count goes 0 to 1 to 2 and A's parent is told once; it is told
        /// again only when A's count falls back to 0. A decrease when the count is already 0 is
        /// ignored.
        /// </summary>
        private void SetChildIsProcessing([MarshalAs(UnmanagedType.U1)] bool SetTrue)
        {
            ProcessVolumeSizeProcessItem ParentItem = null;
            ParentItem = null;
            try
            {
                Monitor.Enter(ObjLock);
                if (SetTrue)
                {
                    if (this.m_ChildrenProcessing == 0)
                    {
                        ParentItem = this.m_ParentItem;
                    }
                    this.m_ChildrenProcessing = (uint)(m_ChildrenProcessing + 1);
                }
                else if (this.m_ChildrenProcessing > 0)
                {
                    this.m_ChildrenProcessing = (uint)(m_ChildrenProcessing - 1);
                    if (this.m_ChildrenProcessing == 0)
                    {
                        ParentItem = this.m_ParentItem;
                    }
                }

            }
            finally
            {
                Monitor.Exit(ObjLock);
            }
            // The parent is updated after the lock is released, and the call repeats up the chain
            // until a count does not cross zero or there is no parent.
            if (!object.ReferenceEquals(null, ParentItem))
            {
                ParentItem.SetChildIsProcessing(SetTrue);
            }
        }
        #endregion
        #region Private Properties
        /// <summary>
        /// Returns the same static object as ObjLock.
        /// </summary>
        private static object ClassLock
        {
            get
            {
                object ClassLock = s_ClassObj;
                return ClassLock;
            }
        }
        /// <summary>
        /// The cast to long turns a ulong above long.MaxValue negative, and the public
        /// ChildSpaceUsed clamps that to 0.
        /// </summary>
        private long InternalChildSpaceUsed
        {
            get
            {
                try
                {
                    Monitor.Enter(ObjLock);
                    {
                        return (long)this.m_ChildSpaceUsed;
                    }

                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
            }
        }
        private long InternalAltChildSpaceUsed
        {
            get
            {
                try
                {
                    Monitor.Enter(ObjLock);
                    {
                        return (long)this.m_ChildAltSpaceUsed;
                    }

                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
            }
        }
        /// <summary>
        /// Own plus child size. Once DoneProcessing holds, the sum is stored in m_TotalSpaceUsed
        /// and reused until a change clears it to 0; before that it is summed on each read.
        /// Example: own 400 and children 600 give 1000 either way. Reading DoneProcessing may walk
        /// the child items and latch their done flags.
        /// </summary>
        private long InternalFullSpaceUsed
        {
            get
            {
                try
                {
                    Monitor.Enter(ObjLock); if (this.DoneProcessing)
                    {
                        if (this.m_TotalSpaceUsed == 0)
                        {
                            this.m_TotalSpaceUsed = (ulong)(this.m_ThisSpaceUsed + this.m_ChildSpaceUsed);
                        }
                        return (long)this.m_TotalSpaceUsed;
                    }
                    return (long)(this.m_ThisSpaceUsed + this.m_ChildSpaceUsed);

                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
            }
        }
        /// <summary>
        /// Same rules as InternalFullSpaceUsed, applied to the alternative sizes and cached in
        /// m_TotalAltSpaceUsed.
        /// </summary>
        private long InternalFullAltSpaceUsed
        {
            get
            {
                try
                {
                    Monitor.Enter(ObjLock); if (this.DoneProcessing)
                    {
                        if (this.m_TotalAltSpaceUsed == 0)
                        {
                            this.m_TotalAltSpaceUsed = (ulong)(this.m_ThisAltSpaceUsed + this.m_ChildAltSpaceUsed);
                        }
                        return (long)this.m_TotalAltSpaceUsed;
                    }
                    return (long)(this.m_ThisAltSpaceUsed + this.m_ChildAltSpaceUsed);

                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
            }
        }
        #endregion
        #region Constructors, Destructors
        /// <summary>
        /// Creates an item that is queued, not ready, and has every size at 0. Size changes reach
        /// ParentItem through m_ParentItem alone, but the item counts toward the parent's
        /// DoneProcessing and percent shares only after it is passed to ParentItem.AddChild.
        /// </summary>
        public ProcessVolumeSizeProcessItem(ProcessVolumeSizeProcessItem ParentItem, VolumeSpaceProcessor SpaceProcessor, DirectoryInfo DirInfo, [MarshalAs(UnmanagedType.U1)] bool IncludeChildFolderSizes)
        {
            m_Disposed = false;
            this.m_ProcessingID = VolumeSpaceProcessor.NextID;
            this.m_ParentItem = ParentItem;
            this.m_DirInfo = DirInfo;
            this.m_SpaceProcessor = SpaceProcessor;
            this.m_ThisSpaceUsed = 0;
            this.m_ChildSpaceUsed = 0;
            this.m_TotalSpaceUsed = 0;
            this.m_ThisAltSpaceUsed = 0;
            this.m_ChildAltSpaceUsed = 0;
            this.m_TotalAltSpaceUsed = 0;
            this.m_ChildrenProcessing = 0;
            this.m_ProcessingThread = 0;
            this.m_AltSpaceSet = false;
            this.m_IncludeChildFolderSizes = IncludeChildFolderSizes;
            this.m_ReadyForProcessing = false;
            this.m_DoneProcessing = false;
            this.m_Updated = 0;
            this.m_ThisDoneProcessing = false;
            this.m_Queued = true;
            this.m_CurrentResult = null;
        }
        /// <summary>
        /// Path taken by Dispose(true): releases the item and stops finalization.
        /// </summary>
        private void DisposeItem()
        {
            this.ReleaseItem();
            System.GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Runs PreDispose at most once; once m_Disposed is set, later calls do nothing.
        /// </summary>
        private void ReleaseItem()
        {
            try
            {
                Monitor.Enter(ObjLock);
                if (!this.m_Disposed)
                {
                    this.PreDispose();
                    this.m_Disposed = true;
                }
                return;
            }
            finally
            {
                Monitor.Exit(ObjLock);
            }
        }
        #endregion
        #region IPreDisposable Members
        /// <summary>
        /// Marks the item finished and detaches it from its parent, children and processor, so
        /// DoProcessing returns at once and nothing more flows upward. The children are dropped
        /// from the list but not disposed here. Unlike ReleaseItem it does not set m_Disposed, so
        /// it can run more than once.
        /// </summary>
        public virtual void PreDispose()
        {
            try
            {
                Monitor.Enter(ObjLock);
                this.m_ReadyForProcessing = false;
                this.m_ThisDoneProcessing = true;
                this.m_DoneProcessing = true;
                this.m_Updated = 0;
                this.m_ParentItem = null;
                this.m_ChildItems = null;
                this.m_SpaceProcessor = null;
                this.m_CurrentResult = null;
                return;
            }
            finally
            {
                Monitor.Exit(ObjLock);
            }
        }
        /// <summary>
        /// True when no thread is inside DoProcessing for this item and no child subtree is counted
        /// busy.
        /// </summary>
        public virtual bool CanDispose
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                int tempVar = (int)(((!this.IsProcessing) && (!this.ChildrenAreProcessing)) ? 1 : 0);
                return Convert.ToBoolean(tempVar);
            }
        }
        #endregion
        #region Public Functions
        /// <summary>
        /// Turning child folder sizes off first makes this item size only its own folder. If they
        /// were on, that call also removes the item's old size from the parent and empties the
        /// child list. A child already in the list is ignored, and adding a new child clears the
        /// cached result.
        /// </summary>
        public void AddChild(ProcessVolumeSizeProcessItem AddChildItem)
        {
            try
            {
                Monitor.Enter(ObjLock);
                UpdateIncludeChildFolderSizes(false);
                if (object.ReferenceEquals(null, this.m_ChildItems))
                {
                    this.m_ChildItems = new List<ProcessVolumeSizeProcessItem>();
                }
                if (!m_ChildItems.Contains(AddChildItem))
                {
                    ResetResults(false, false, false);
                    this.m_ChildItems.Add(AddChildItem);
                }

                return;
            }
            finally
            {
                Monitor.Exit(ObjLock);
            }
        }
        /// <summary>
        /// Called on the parent for one of its children. Each share is a fraction of this item's
        /// full size: its own scan, when above 0, and the full size of each child; the highest and
        /// lowest shares are returned. It returns true and fills the child's outputs only when
        /// ForChildItem is in the list by reference. Example: full 1000, own 100, children 600 and
        /// 300 give shares 0.1, 0.6 and 0.3, so high is 0.6 and low is 0.1, and the 300 child gets
        /// PercentUsed 0.3.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetHighLowPercentSpace(ProcessVolumeSizeProcessItem ForChildItem, out ulong ItemSpaceUsed, out ulong AltItemSpaceUsed, out bool AltSpaceSet, out double PercentUsed, out double HighPercentUsed, out double LowPercentUsed)
        {
            double iPercentUsed;
            ProcessVolumeSizeProcessItem ChildItem = null;
            ulong SpaceUsed, SpaceUsed0;
            double? HighPercent = null;
            double? LowPercent = null; double nHighPercentUsed, nLowPercentUsed;
            bool ReturnVar = false;
            PercentUsed = 0;
            ItemSpaceUsed = 0;
            AltItemSpaceUsed = 0;
            AltSpaceSet = false;
            try
            {
                long tmpVar;
                Monitor.Enter(ObjLock); if (this.m_ThisSpaceUsed < 0)
                {
                    tmpVar = 0;
                }
                else
                {
                    tmpVar = (long)this.m_ThisSpaceUsed;
                }
                iPercentUsed = (ulong)tmpVar;
                // FullSpaceUsed takes the same lock again, which Monitor allows on the thread that
                // already holds it.
                SpaceUsed0 = this.FullSpaceUsed;
                if (this.m_ThisSpaceUsed > 0)
                {
                    iPercentUsed = iPercentUsed / SpaceUsed0;
                    if (iPercentUsed > 99.99)
                    {
                        iPercentUsed = 99.99;
                    }
                    HighPercent = iPercentUsed;
                    LowPercent = HighPercent;
                }
                if (!object.ReferenceEquals(null, m_ChildItems))
                {
                    foreach (ProcessVolumeSizeProcessItem ChildItem_loopVariable in m_ChildItems)
                    {
                        ChildItem = ChildItem_loopVariable;
                        SpaceUsed = ChildItem.FullSpaceUsed;
                        iPercentUsed = SpaceUsed;
                        // When either size is 0 the division is skipped: a child of 0 keeps a
                        // share of 0, and when this item's full size is 0 the child's raw size is
                        // kept and then capped at 99.99.
                        if (SpaceUsed != 0 && SpaceUsed0 != 0)
                        {
                            iPercentUsed = iPercentUsed / SpaceUsed0;
                        }
                        if (iPercentUsed > 99.99)
                        {
                            iPercentUsed = 99.99;
                        }
                        if ((HighPercent.HasValue == false) || (iPercentUsed > HighPercent.Value))
                        {
                            HighPercent = iPercentUsed;
                        }
                        if (LowPercent.HasValue == false)
                        {
                            LowPercent = iPercentUsed;
                        }
                        else if (iPercentUsed < LowPercent.Value)
                        {
                            LowPercent = iPercentUsed;
                        }
                        // Reports whether any child has an alternative size, not only
                        // ForChildItem.
                        if (!AltSpaceSet)
                        {
                            AltSpaceSet = ChildItem.AltSpaceIsSet;
                        }
                        if (object.ReferenceEquals(ForChildItem, ChildItem))
                        {
                            ReturnVar = true;
                            PercentUsed = iPercentUsed;
                            ItemSpaceUsed = SpaceUsed;
                            AltItemSpaceUsed = ChildItem.FullAltSpaceUsed;
                        }
                    }
                }

            }
            finally
            {
                Monitor.Exit(ObjLock);
            }
            // With no own share and no children, both outputs are 0.
            nLowPercentUsed = (LowPercent.HasValue ? LowPercent.Value : 0);
            nHighPercentUsed = (HighPercent.HasValue ? HighPercent.Value : nLowPercentUsed);
            HighPercentUsed = nHighPercentUsed;
            LowPercentUsed = nLowPercentUsed;
            return ReturnVar;
        }
        /// <summary>
        /// Reads ReadyForProcessing and, if it is set, clears Queued within the same lock hold;
        /// ReadyForProcessing itself stays set. Setting Queued to false only flips the flag and
        /// moves no sizes.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetReadyForProcessingAndClearQueued()
        {
            bool ready = false;
            try
            {
                Monitor.Enter(ObjLock);
                ready = m_ReadyForProcessing;
                if (ready)
                {
                    Queued = false;
                }
            }
            finally
            {
                Monitor.Exit(ObjLock);
            }
            return ready;
        }
        /// <summary>
        /// Adds a signed change from a child to this item's child totals and passes the same change
        /// to the parent, so every ancestor's full size moves by that amount. A change of 0 returns
        /// at once, even when the alternative change is not 0.
        /// </summary>
        public void UpdateChildSpaceUsed(long AddValue, long AltAddValue, [MarshalAs(UnmanagedType.U1)] bool AltSizeValid)
        {
            ProcessVolumeSizeProcessItem ParentItem = null;
            if (AddValue == 0)
            {
                return;
            }
            ParentItem = null;
            try
            {
                Monitor.Enter(ObjLock);
                // Clears the cached results of this item and every descendant, because their
                // shares of this item change.
                ResetResults(true, false, false);
                // An item whose own scan already covers its sub-folders keeps no child totals, so
                // the change stops here; ParentItem stays null and nothing goes further.
                if (m_IncludeChildFolderSizes)
                {
                    m_ChildSpaceUsed = 0;
                    m_ChildAltSpaceUsed = 0;
                }
                else
                {
                    // The totals are no longer final, so the latched done flag and the cached sums
                    // are cleared and the next read recomputes them.
                    m_DoneProcessing = false;
                    m_TotalSpaceUsed = 0;
                    m_TotalAltSpaceUsed = 0;
                    m_Updated = System.Environment.TickCount;
                    ParentItem = m_ParentItem;
                    // A negative change cast to ulong wraps, and in an unchecked context the
                    // wrapped add lowers the sum by that amount; example: 1000 plus (ulong)(-300)
                    // gives 700.
                    m_ChildSpaceUsed += (ulong)AddValue;
                    if (AltSizeValid)
                    {
                        m_ChildAltSpaceUsed = m_ChildAltSpaceUsed + (ulong)AltAddValue;
                        m_AltSpaceSet = true;
                    }
                }

            }
            finally
            {
                Monitor.Exit(ObjLock);
            }
            // The change is sent up after the lock is released.
            if (AddValue != 0 || (AltSizeValid && AltAddValue != 0))
            {
                if (!object.ReferenceEquals(null, ParentItem))
                {
                    ParentItem.UpdateChildSpaceUsed(AddValue, AltAddValue, AltSizeValid);
                }
            }
        }
        /// <summary>
        /// Switches whether this item's own scan covers its sub-folders. It returns false with no
        /// change when NewValue already holds, and true otherwise. On a switch the child totals are
        /// zeroed and the child list is emptied, and any size the parent loses is sent up as a
        /// negative change.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool UpdateIncludeChildFolderSizes([MarshalAs(UnmanagedType.U1)] bool NewValue)
        {
            long AddSpace, AddAltSpace;
            ProcessVolumeSizeProcessItem ParentProcessItem = null; bool HaveAltSpace;
            ProcessVolumeSizeProcessItem ChildProcessItem = null;
            ParentProcessItem = null;
            AddSpace = 0;
            AddAltSpace = 0;
            HaveAltSpace = false;
            try
            {
                Monitor.Enter(ObjLock);
                if (this.m_IncludeChildFolderSizes == NewValue)
                {
                    ResetResults(false, false, false);
                    return false;
                }
                // Clears cached results and recorded processing threads in this item and in every
                // descendant.
                ResetResults(true, true, true);
                if (this.m_IncludeChildFolderSizes)
                {
                    //
                    // Switching from including children in totals to the total not including the children.
                    //
                    if (this.m_ThisDoneProcessing)
                    {
                        AddSpace = this.InternalFullSpaceUsed;
                        AddAltSpace = this.InternalFullAltSpaceUsed;
                    }
                    else
                    {
                        AddSpace = (long)this.m_ChildSpaceUsed;
                        AddAltSpace = (long)this.m_ChildAltSpaceUsed;
                    }
                    AddSpace = AddSpace * -1;
                    AddAltSpace = AddAltSpace * -1;
                    // The own size is dropped and the item is left not ready, so it needs queuing
                    // and a new scan before it counts again.
                    ParentProcessItem = m_ParentItem;
                    m_TotalAltSpaceUsed = 0;
                    m_ThisAltSpaceUsed = 0;
                    m_TotalSpaceUsed = 0;
                    m_ThisSpaceUsed = 0;
                    m_DoneProcessing = false;
                    m_ThisDoneProcessing = false;
                    m_ReadyForProcessing = false;
                }
                else if (this.DoneProcessing)
                {
                    //
                    // Switching from not including children in totals to including children
                    // in totals; processing is done, so fold the child totals into this item.
                    //
                    this.m_ThisSpaceUsed = (ulong)this.InternalFullSpaceUsed;
                    this.m_ThisAltSpaceUsed = (ulong)this.InternalFullAltSpaceUsed;
                }
                else if (!object.ReferenceEquals(null, m_ChildItems))
                {
                    // Not done but with children: their part is removed from the parent, the
                    // children are disposed, and the item is marked ready so one scan of the whole
                    // tree can replace them. Example: own 200 and children 800 so far send -1000
                    // up.
                    AddSpace = this.InternalFullSpaceUsed;
                    AddSpace = AddSpace * -1;
                    AddAltSpace = this.InternalFullAltSpaceUsed;
                    AddAltSpace = AddAltSpace * -1;

                    foreach (ProcessVolumeSizeProcessItem ChildProcessItem_loopVariable in m_ChildItems)
                    {
                        ChildProcessItem = ChildProcessItem_loopVariable;
                        // Dispose runs PreDispose on each child, which detaches it, so a child
                        // that is still being sized sends nothing more to this item.
                        ChildProcessItem.Dispose();
                    }
                    m_DoneProcessing = false;
                    m_ThisDoneProcessing = false;
                    m_ReadyForProcessing = true;
                    m_TotalAltSpaceUsed = 0;
                    m_ThisAltSpaceUsed = 0;
                    m_TotalSpaceUsed = 0;
                    m_ThisSpaceUsed = 0;
                    ParentProcessItem = this.m_ParentItem;
                }
                // Whichever branch ran, the children leave the list; after a finished switch to
                // true they are dropped without being disposed.
                this.m_ChildAltSpaceUsed = 0;
                this.m_ChildSpaceUsed = 0;
                this.m_ChildItems = null;
                this.m_IncludeChildFolderSizes = NewValue;
                HaveAltSpace = m_AltSpaceSet;

            }
            finally
            {
                Monitor.Exit(ObjLock);
            }
            // Only the true-to-false branch and the not-done-with-children branch produce a change
            // to send.
            if ((AddSpace != 0) || (HaveAltSpace && (AddAltSpace != 0)))
            {
                if (!object.ReferenceEquals(null, ParentProcessItem))
                {
                    ParentProcessItem.UpdateChildSpaceUsed(AddSpace, AddAltSpace, HaveAltSpace);
                }
            }
            return true;
        }
        /// <summary>
        /// Sizes this folder with the space processor (with its sub-folders when their sizes are
        /// folded in), then sends the change of its own size up to its parents. False while it
        /// is not finished: already running elsewhere, or the processor stopped.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool DoProcessing(QuotaUserInfo QuotaUser, SizeUseProcessType ProcessType)
        {
            VolumeSpaceProcessor SpaceProcessor;
            ProcessVolumeSizeProcessItem ParentItem;
            bool IncludeChildren;
            try
            {
                Monitor.Enter(ObjLock);
                // PreDispose also marks the item done, so a disposed item returns true here.
                if (m_Disposed || m_ThisDoneProcessing || m_ProcessingThread != 0 || object.ReferenceEquals(null, m_SpaceProcessor))
                {
                    return m_ThisDoneProcessing;
                }
                // Recording the thread under the lock claims the item, so a concurrent call
                // returns at the guard above.
                m_ProcessingThread = Thread.CurrentThread.ManagedThreadId;
                m_CurrentProcessingTime = Environment.TickCount;
                SpaceProcessor = m_SpaceProcessor;
                ParentItem = m_ParentItem;
                IncludeChildren = m_IncludeChildFolderSizes;
            }
            finally
            {
                Monitor.Exit(ObjLock);
            }
            // The busy count goes up before sizing and comes down in the finally block, so it is
            // lowered even when SizeFolder throws something other than the two caught exceptions,
            // provided the item still has a parent then.
            if (!object.ReferenceEquals(null, ParentItem))
            {
                ParentItem.SetChildIsProcessing(true);
            }
            ulong Usage = 0;
            ulong? AltUsage = null;
            bool Done = false;
            long AddSpace = 0, AddAltSpace = 0;
            try
            {
                // A folder that is gone or can not be read counts as done with nothing in it.
                try
                {
                    Done = SpaceProcessor.SizeFolder(m_DirInfo, IncludeChildren, QuotaUser, ProcessType, out Usage, out AltUsage);
                }
                catch (IOException)
                {
                    Done = true;
                }
                catch (UnauthorizedAccessException)
                {
                    Done = true;
                }
            }
            finally
            {
                try
                {
                    Monitor.Enter(ObjLock);
                    // Cleared whether or not sizing finished, so the item can be run again after a
                    // failure.
                    m_ProcessingThread = 0;
                    if (Done && !m_Disposed)
                    {
                        // Only the difference from the last own size goes up. Example: a rescan
                        // that finds 700 where 400 was stored sends +300; a missing alternative
                        // size counts as 0.
                        AddSpace = (long)Usage - (long)m_ThisSpaceUsed;
                        AddAltSpace = (long)(AltUsage ?? 0) - (long)m_ThisAltSpaceUsed;
                        m_ThisSpaceUsed = Usage;
                        m_ThisAltSpaceUsed = AltUsage ?? 0;
                        // Stays true once any scan has reported an alternative size.
                        m_AltSpaceSet |= AltUsage.HasValue;
                        m_TotalSpaceUsed = 0;
                        m_TotalAltSpaceUsed = 0;
                        m_ThisDoneProcessing = true;
                        m_Updated = Environment.TickCount;
                        ResetResults(false, false, false);
                    }
                    // Re-read because PreDispose may have detached the item during the scan; a
                    // detached item reports nothing upward.
                    ParentItem = m_ParentItem;
                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
                if (!object.ReferenceEquals(null, ParentItem))
                {
                    // The busy count is lowered before the size change is applied. When Done is
                    // false both changes are 0, and UpdateChildSpaceUsed returns at once.
                    ParentItem.SetChildIsProcessing(false);
                    ParentItem.UpdateChildSpaceUsed(AddSpace, AddAltSpace, AltUsage.HasValue);
                }
            }
            return Done;
        }
        /// <summary>
        /// The result of this folder: its full usage, the alternative usage when one is counted,
        /// its share of its parent as a percent (GetHighLowPercentSpace gives a fraction) and where
        /// that share lies between the smallest and largest of its siblings (double.MinValue when
        /// they are all alike or there is no parent).
        /// </summary>
        private VolumeSizeProcessingResult MakeResult()
        {
            ulong ItemSpaceUsed, AltItemSpaceUsed;
            bool AltSpaceSet;
            double PercentUsed = 0, HighPercentUsed, LowPercentUsed, UsageOffset = double.MinValue;
            if (!object.ReferenceEquals(null, m_ParentItem) &&
                m_ParentItem.GetHighLowPercentSpace(this, out ItemSpaceUsed, out AltItemSpaceUsed, out AltSpaceSet, out PercentUsed, out HighPercentUsed, out LowPercentUsed) &&
                HighPercentUsed > LowPercentUsed)
            {
                // Example: shares low 0.1 and high 0.6 with this item at 0.3 give (0.3 - 0.1) /
                // (0.6 - 0.1) = 0.4, and the percent passed on is 30.
                UsageOffset = (PercentUsed - LowPercentUsed) / (HighPercentUsed - LowPercentUsed);
            }
            // The alternative usage is null unless an alternative size has been reported for this
            // item.
            return new VolumeSizeProcessingResult(FullSpaceUsed, m_AltSpaceSet ? FullAltSpaceUsed : (ulong?)null, PercentUsed * 100, UsageOffset);
        }
        #endregion
        #region Public Properties
        /// <summary>
        /// Built on the first read and reused until ResetResults clears it; a disposed item with no
        /// cached result gives null.
        /// </summary>
        public VolumeSizeProcessingResult ProcessingResult
        {
            get
            {
                try
                {
                    Monitor.Enter(ObjLock);
                    if (object.ReferenceEquals(null, m_CurrentResult) && !m_Disposed)
                    {
                        m_CurrentResult = MakeResult();
                    }
                    return m_CurrentResult;
                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
            }
        }
        /// <summary>
        /// Every instance returns the same static object, so one lock serializes all items.
        /// </summary>
        public object ObjLock
        {
            get
            {
                object ObjLock = s_ClassObj;
                return ObjLock;
            }
        }
        public bool IncludeChildFolderSizes
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                try
                {
                    Monitor.Enter(ObjLock);
                    return this.m_IncludeChildFolderSizes;

                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
            }
        }
        public DirectoryInfo DirInfo
        {
            get
            {
                DirectoryInfo DirInfo = this.m_DirInfo;
                return DirInfo;
            }
        }
        /// <summary>
        /// True while a thread is inside DoProcessing for this item, unless ResetResults has
        /// cleared the recorded thread id.
        /// </summary>
        public bool IsProcessing
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                try
                {
                    Monitor.Enter(ObjLock);
                    return Convert.ToBoolean((m_ProcessingThread == 0) ? 0 : 1);
                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
            }
        }
        /// <summary>
        /// True while at least one child subtree is counted busy; this item's own run is not
        /// included.
        /// </summary>
        public bool ChildrenAreProcessing
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                try
                {
                    Monitor.Enter(ObjLock);
                    return Convert.ToBoolean((m_ChildrenProcessing == 0) ? 0 : 1);
                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
            }
        }
        public bool Queued
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                try
                {
                    Monitor.Enter(ObjLock);
                    return this.m_Queued;

                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
            }
            // Setting true requests a rescan: the own size and the done flags are cleared, and the
            // old own size is removed from the parent. Example: an own size of 500 sends -500 up.
            // Setting false only changes the flag, and setting an unchanged value does nothing.
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                bool HaveAltSpace;
                long AddSpace, AddAltSpace;
                ProcessVolumeSizeProcessItem ParentItem = null;
                ParentItem = null;
                AddSpace = 0;
                AddAltSpace = 0;
                HaveAltSpace = false;
                try
                {
                    Monitor.Enter(ObjLock);
                    if (this.m_Queued == value)
                    {
                        return;
                    }
                    this.m_Queued = value;
                    if (value)
                    {
                        if (!object.ReferenceEquals(null, this.m_ParentItem))
                        {
                            AddSpace = (long)this.m_ThisSpaceUsed;
                            AddSpace = AddSpace * -1;
                            AddAltSpace = (long)this.m_ThisAltSpaceUsed;
                            AddAltSpace = AddAltSpace * -1;
                            ParentItem = this.m_ParentItem;
                        }
                        this.m_ThisDoneProcessing = false;
                        this.m_DoneProcessing = false;
                        m_TotalAltSpaceUsed = 0;
                        m_ThisAltSpaceUsed = 0;
                        m_TotalSpaceUsed = 0;
                        m_ThisSpaceUsed = 0;
                    }
                    HaveAltSpace = m_AltSpaceSet;

                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
                if ((AddSpace != 0) || (HaveAltSpace && (AddAltSpace != 0)))
                {
                    if (!object.ReferenceEquals(null, ParentItem))
                    {
                        ParentItem.UpdateChildSpaceUsed(AddSpace, AddAltSpace, HaveAltSpace);
                    }
                }
            }
        }
        public bool ReadyForProcessing
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                try
                {
                    Monitor.Enter(ObjLock); return this.m_ReadyForProcessing;

                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // Only true is stored and false is ignored, so the flag is cleared only by
                // PreDispose and by UpdateIncludeChildFolderSizes.
                if (!value)
                {
                    return;
                }
                try
                {
                    Monitor.Enter(ObjLock);
                    this.m_ReadyForProcessing = value;

                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
            }
        }
        /// <summary>
        /// True once this item's own scan and the DoneProcessing of every child are true. The
        /// result is latched in m_DoneProcessing until a size change, a rescan request or a
        /// child-size switch clears it. An item with no children is done as soon as its own scan
        /// is.
        /// </summary>
        public bool DoneProcessing
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                try
                {
                    Monitor.Enter(ObjLock); if (this.m_DoneProcessing)
                    {
                        return true;
                    }
                    if (!this.m_ThisDoneProcessing)
                    {
                        return false;
                    }
                    if (!object.ReferenceEquals(null, this.m_ChildItems))
                    {
                        foreach (ProcessVolumeSizeProcessItem ChildItem in m_ChildItems)
                        {
                            if (!ChildItem.DoneProcessing)
                            {
                                return false;
                            }
                        }
                    }
                    this.m_DoneProcessing = true;
                    return this.m_DoneProcessing;

                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
            }
        }
        public bool ThisItemDoneProcessing
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                try
                {
                    Monitor.Enter(ObjLock);
                    return this.m_ThisDoneProcessing;

                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
            }
        }
        public bool AltSpaceIsSet
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                try
                {
                    Monitor.Enter(ObjLock);
                    return this.m_AltSpaceSet;

                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
            }
        }
        public ulong ProcessingID
        {
            get
            {
                ulong ProcessingID = this.m_ProcessingID;
                return ProcessingID;
            }
        }
        /// <summary>
        /// Gives Int32.MaxValue, which no TickCount value exceeds, while this item or a child
        /// subtree is busy; otherwise it gives the tick of the last size change, 0 if there was
        /// none.
        /// </summary>
        public int Updated
        {
            get
            {
                //
                // If we're processing, or have child items being processed, indicate an update is currently running
                //
                try
                {
                    Monitor.Enter(ObjLock);
                    if ((m_ProcessingThread != 0) || (m_ChildrenProcessing > 0))
                    {
                        return Int32.MaxValue;
                    }
                    else
                    {
                        return m_Updated;
                    }

                }
                finally
                {
                    Monitor.Exit(ObjLock);
                }
            }
        }
        /// <summary>
        /// Clamps to 0 a total whose ulong value exceeded long.MaxValue and turned negative in its
        /// long form.
        /// </summary>
        public ulong ChildSpaceUsed
        {
            get
            {
                long ChildSpaceUsed = InternalChildSpaceUsed;
                return (ulong)(ChildSpaceUsed < 0 ? 0 : ChildSpaceUsed);
            }
        }
        public ulong AltChildSpaceUsed
        {
            get
            {
                long ChildAltSpaceUsed = InternalAltChildSpaceUsed;
                return (ulong)(ChildAltSpaceUsed < 0 ? 0 : ChildAltSpaceUsed);
            }
        }
        /// <summary>
        /// Same clamp, applied to own plus child size.
        /// </summary>
        public ulong FullSpaceUsed
        {
            get
            {
                long FSpaceUsed = this.InternalFullSpaceUsed;
                return (ulong)(FSpaceUsed < 0 ? 0 : FSpaceUsed);
            }
        }
        public ulong FullAltSpaceUsed
        {
            get
            {
                long AltSpaceUsed = this.InternalFullAltSpaceUsed;
                return (ulong)(AltSpaceUsed < 0 ? 0 : AltSpaceUsed);
            }
        }
        #endregion
        #region Overrides Functions
        /// <summary>
        /// Both paths go through ReleaseItem, so calling Dispose more than once runs PreDispose
        /// only once.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                DisposeItem();
            }
            else
            {
                ReleaseItem();
            }
        }
        /// <summary>
        /// Finalization is suppressed here and again in DisposeItem; a second call has no further
        /// effect.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        #endregion
    }
}
