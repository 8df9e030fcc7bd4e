namespace com.belrenex.diskspectra
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// This class is a collection that allows the control to sort itself
    /// using slightly modified version of QuickSort. The compare is done
    /// but without requiring knowledge of the type that will be in list entries
    /// </summary>
    /// <typeparam name="T">The type of data that will be in this collection</typeparam>
    internal class SortedObservableCollection<T> : ObservableCollection<T> where T : ItemListData
    {
        /// <summary>
        /// The maximum number of moves a partial sort performs before yielding
        /// </summary>
        private const int MaxSortMoves = 32;

        /// <summary>
        /// The maximum number of items a partial sort checks before yielding
        /// </summary>
        private const int MaxSortChecks = 128;

        /// <summary>
        /// The maximum time in milliseconds a partial sort runs before yielding
        /// </summary>
        private const long MaxSortTime = 600;

        /// <summary>
        /// The minimum list size for which the background sort is used
        /// </summary>
        private const int BackgroundSortMinimum = 2048;

        /// <summary>
        /// The trigger that identifies UI operations done
        /// </summary>
        private volatile AutoResetEvent m_UIOperationDone;

        /// <summary>
        /// The lock object that allows UI operations
        /// </summary>
        private volatile object m_UIOperationsOK;

        /// <summary>
        /// This class provides a simple item class to allow changing all items to a single update
        /// at the ItemsControl level
        /// </summary>
        [DebuggerDisplay("{DebuggerDisplayString,nq}")]
        private class FullSortMoveItem : IComparable
        {
            /// <summary>
            /// This constructor provides storage for item and original order index
            /// </summary>
            /// <param name="SrcItem">The original source item</param>
            /// <param name="SrcIndex">the original source order index</param>
            public FullSortMoveItem(ItemListData SrcItem, int SrcIndex)
            {
                this.Item = SrcItem;
                this.OrigIndex = SrcIndex;
            }

            /// <summary>
            /// This property gets the source item
            /// </summary>
            public ItemListData Item { get; private set; }

            /// <summary>
            /// This property gets the original order index
            /// </summary>
            public int OrigIndex { get; private set; }

            /// <summary>
            /// This property provides a debug view string
            /// </summary>
            private string DebuggerDisplayString
            {
                get
                {
                    return string.Format("{0}: {1}", this.OrigIndex, this.Item.TipText);
                }
            }

            /// <summary>
            /// This method return whether or not the items are equal
            /// </summary>
            /// <param name="obj">an object to compare with</param>
            /// <returns>true if the items are equal, else false</returns>
            public override bool Equals(object obj)
            {
                if (object.ReferenceEquals(null, obj)) { return false; }
                FullSortMoveItem CastObj = obj as FullSortMoveItem;
                if (object.ReferenceEquals(null, CastObj)) { return false; }
                // Equality and hashing follow the wrapped item, so two wrappers of the same item
                // are equal whatever their original index.
                return this.Item.Equals(CastObj.Item);
            }

            /// <summary>
            /// This method returns the objects hash code to speed comparisons
            /// </summary>
            /// <returns>the hash code for this object</returns>
            public override int GetHashCode()
            {
                return this.Item.GetHashCode();
            }

            #region Implementation of IComparable

            /// <summary>
            /// This method compares two FullSortMoveItem objects by their source items
            /// </summary>
            /// <param name="obj">Another object to compare with. Should be another FullSortMoveItem.</param>
            /// <returns>
            /// -1 if the source info is less than the provided onject
            /// 0 if the source info is the same as the provided onject
            /// 1 if the source info is greater than the provided object
            /// </returns>
            public int CompareTo(object obj)
            {
                // A null or foreign object sorts before this one.
                if (object.ReferenceEquals(null, obj)) { return 1; }
                FullSortMoveItem CastObj = obj as FullSortMoveItem;
                if (object.ReferenceEquals(null, CastObj)) { return 1; }
                return this.Item.CompareTo(CastObj.Item);
            }

            #endregion Implementation of IComparable
        }

        /// <summary>
        /// This method gets the UI updates done trigger and creates it if it
        /// is needed.
        /// </summary>
        /// <param name="CreateIfNeeded">Supplies whether or not to create a new trigger if one does not already exist</param>
        /// <returns>A trigger object to identify UI operations done</returns>
        private AutoResetEvent GetUIOpsDoneTrigger(bool CreateIfNeeded)
        {
            if (object.ReferenceEquals(null, this.m_UIOperationDone))
            {
                // Double-checked creation under lock. The volatile field keeps a second thread
                // from using a half-published instance.
                lock (this)
                {
                    // see if it was created between the first check and obtaining the lock
                    if (object.ReferenceEquals(null, this.m_UIOperationDone))
                    {
                        if (CreateIfNeeded)
                        {
                            // non-informational, serves as indicator to allow operation
                            this.m_UIOperationDone = new AutoResetEvent(false);
                        }
                    }
                }
            }
            return this.m_UIOperationDone;
        }

        /// <summary>
        /// This method gets the reverse signal that allows UI operations to proceed
        /// </summary>
        /// <param name="CreateIfNeeded">Supplies whether or not to create a new trigger if one does not already exist</param>
        /// <returns>A trigger object to inicate UI operations are allowed</returns>
        private object GetUIOpsTrigger(bool CreateIfNeeded)
        {
            if (object.ReferenceEquals(null, this.m_UIOperationsOK))
            {
                lock (this)
                {
                    // see if it was created between the first check and obtaining the lock
                    if (object.ReferenceEquals(null, this.m_UIOperationsOK))
                    {
                        if (CreateIfNeeded)
                        {
                            // non-informational, serves as indicator to allow operation
                            this.m_UIOperationsOK = new object();
                        }
                    }
                }
            }
            return this.m_UIOperationsOK;
        }

        /// <summary>
        /// This method sets the UI Ops OK event if it exists
        /// </summary>
        private void SetUIOpsOK()
        {
            AutoResetEvent DoneTrigger = this.GetUIOpsDoneTrigger(false);
            if (!object.ReferenceEquals(null, DoneTrigger))
            {
                DoneTrigger.Set();
            }
        }

        /// <summary>
        /// This method waits for the UI ops done signal
        /// </summary>
        private void WaitForOpsDoneTrigger()
        {
            try
            {
                this.GetUIOpsDoneTrigger(true).WaitOne();
            }
            finally
            {
                // This releases a monitor that WaitForOpsTrigger must already have entered on the
                // same thread. Calling it without that entry throws SynchronizationLockException.
                System.Threading.Monitor.Exit(this.GetUIOpsTrigger(true));
            }
        }

        /// <summary>
        /// This method waits for the UI ops trigger
        /// </summary>
        private void WaitForOpsTrigger()
        {
            System.Threading.Monitor.Enter(this.GetUIOpsTrigger(true));
        }

        /// <summary>
        /// This method moves an item from one location to another, advising the event monitor and
        /// the reset triggers if required
        /// </summary>
        /// <param name="OldIndex">The location of the item to move</param>
        /// <param name="NewIndex">The new location to move the item to</param>
        /// <param name="WithOpsTrigger">Supplies whether or not to wait for the UIOps ready event first</param>
        /// <param name="InformMove">Supplies whether or not to do an informative move</param>
        private void DoMove(int OldIndex, int NewIndex, bool WithOpsTrigger, bool InformMove)
        {
            if (OldIndex != NewIndex)
            {
                if (InformMove)
                {
                    // With an informed move, each shifted item is told which item now takes its
                    // slot, starting with the item at the destination. This runs before the Move
                    // so that the old positions are still readable.
                    ItemListData.ReplacingDataItem(this.Items[NewIndex], this.Items[OldIndex], false);
                    if (OldIndex < NewIndex)
                    {
                        for (int i = OldIndex; i < NewIndex; ++i)
                        {
                            ItemListData.ReplacingDataItem(this.Items[i], this.Items[i + 1], false);
                        }
                    }
                    else
                    {
                        for (int i = NewIndex; i < OldIndex; ++i)
                        {
                            ItemListData.ReplacingDataItem(this.Items[i + 1], this.Items[i], false);
                        }
                    }
                }
                // Move raises a single move notification, so the view shifts the items in between
                // itself.
                this.Move(OldIndex, NewIndex);
                if (WithOpsTrigger)
                {
                    this.SetUIOpsOK();
                }
            }
        }

        /// <summary>
        /// This method select performs the move operation on the UI thread
        /// </summary>
        /// <param name="OldIndex">The location of the item to move</param>
        /// <param name="NewIndex">The new location to move the item to</param>
        /// <param name="InformMove">Supplies whether or not to do an informative move</param>
        /// <returns>True if the move was accomplished, false if the application is shutting down</returns>
        internal bool UIMove(int OldIndex, int NewIndex, bool InformMove)
        {
            // Application.Current must exist here. The shutdown checks come first so that no
            // Invoke is queued to a dispatcher that is shutting down.
            Dispatcher TheDispatcher = Application.Current.Dispatcher;
            if (TheDispatcher.HasShutdownStarted)
            {
                // it's shut down, just leave
                return false;
            }

            // for the closing case, where shutdown percolates slower than application
            if (FSUtil.ShutdownStarted)
            {
                // it's shut down, just leave
                return false;
            }

            if (TheDispatcher.CheckAccess())
            {
                // we're on the right thread, just do it
                this.DoMove(OldIndex, NewIndex, false, InformMove);
            }
            else
            {
                // Invoke at Send priority blocks the sorting thread until the move is done. The
                // list indexes stay valid for the next step only because of that wait.
                TheDispatcher.Invoke(DispatcherPriority.Send, new System.Threading.ThreadStart(() => { this.DoMove(OldIndex, NewIndex, false, InformMove); }));
            }
            return true;
        }

        /// <summary>
        /// This method selects the appropriate new index set handling, performing the actual
        /// set operation, advising the event monitor and reset triggers if required
        /// </summary>
        /// <param name="AtIndex">The destination index at which the item should be inserted</param>
        /// <param name="IndexItem">The item to set the item that is in the destination to</param>
        /// <param name="WithOpsTrigger">Supplies whether or not to wait for the UIOps ready event first</param>
        /// <param name="InformMove">Supplies whether or not to do an informative move</param>
        private void DoSet(int AtIndex, T IndexItem, bool WithOpsTrigger, bool InformMove)
        {
            if (InformMove)
            {
                // Informed before assignment so that the item being replaced can still be read at
                // AtIndex.
                ItemListData.ReplacingDataItem(this.Items[AtIndex], IndexItem, false);
            }
            // The indexer raises a Replace notification rather than a remove and an add.
            this[AtIndex] = IndexItem;
            if (WithOpsTrigger)
            {
                this.SetUIOpsOK();
            }
        }

        /// <summary>
        /// This method sets the item in the index location to be another item, requiring a remove and add
        /// </summary>
        /// <param name="AtIndex">The index to set the item at</param>
        /// <param name="IndexItem">The item to set to</param>
        /// <param name="InformMove">Supplies whether or not to do an informative move</param>
        /// <returns>True if the move was accomplished, false if the application is shutting down</returns>
        internal bool UISet(int AtIndex, T IndexItem, bool InformMove)
        {
            Dispatcher TheDispatcher = Application.Current.Dispatcher;
            if (TheDispatcher.HasShutdownStarted)
            {
                // it's shut down, just leave
                return false;
            }

            // for the closing case, where shutdown percolates slower than application
            if (FSUtil.ShutdownStarted)
            {
                // it's shut down, just leave
                return false;
            }

            if (TheDispatcher.CheckAccess())
            {
                // we're on the right thread, just do it
                this.DoSet(AtIndex, IndexItem, false, InformMove);
            }
            else
            {
                TheDispatcher.Invoke(DispatcherPriority.Send, new System.Threading.ThreadStart(() => { this.DoSet(AtIndex, IndexItem, false, InformMove); }));
            }
            return true;
        }

        /// <summary>
        /// This method sorts by building a new list, and then copying
        /// into our existing list
        /// </summary>
        /// <param name="WorkList">The list to sort</param>
        /// <param name="EventsTimer">Timer used to check events</param>
        /// <returns>True if a UI move failed</returns>
        private bool BuildSort(IList<T> WorkList, EventsMonitor EventsTimer)
        {
            List<T> Holder = new List<T>(WorkList);
            int CheckEventsCount = 500;

            // first, sort the items using a more efficient routine
            // for now, items that aren't sorted must have a status change event
            // for them to update, and we don't bother with a progress dialog
            Holder.Sort();

            // clear out and copy in the original items
            WorkList.Clear();
            foreach (T SortItem in Holder)
            {
                WorkList.Add(SortItem);
                // Events are checked every 500 items so that a long copy still responds to
                // progress input.
                if (--CheckEventsCount == 0)
                {
                    if (!object.ReferenceEquals(null, EventsTimer))
                    {
                        EventsTimer.CheckEvents();
                    }
                    CheckEventsCount = 500;
                }
            }
            return false;
        }

        /// <summary>
        /// This method determines an alternate insert location usign one of several sorts
        /// It is used by the merge sort function as an alternate to the full selection sort,
        /// and will select a new location for an item that is out of order in a sorted
        /// sublist
        /// </summary>
        /// <param name="WorkList">The list being sorted</param>
        /// <param name="InsertIndex">The index of the item</param>
        /// <param name="LowIndex">The lowest index to check for a sort move</param>
        /// <param name="HighIndex">The highest index to check for a sort move</param>
        /// <returns>An index to the proper insert point,
        /// equal to the original index if it's OK where it is,
        /// or the lowest or highest available if all are less or greater</returns>
        private int FindInsertLocation(IList<T> WorkList, int InsertIndex, int LowIndex, int HighIndex)
        {
            int PriorCheck = LowIndex;
            int SaveHighIndex = HighIndex;
            bool FirstCheck = true;
            IComparable InsertItem = WorkList[InsertIndex];

            // we do an optimized but still exhaustive binary select to find the proper
            // insert location.
            if (LowIndex > HighIndex)
            {
                if (HighIndex < 0)
                {
                    // test point will always be 0
                    if (LowIndex < 0)
                    {
                        return 0;
                    }
                    return LowIndex;
                }
                return HighIndex;
            }
            while (true)
            {
                int TestInsertItem = (LowIndex + HighIndex) >> 1;

                // this special case handles down in the middle where LowIndex will
                // still be 1 below HighIndex
                if (FirstCheck)
                {
                    FirstCheck = false;
                }
                else if (TestInsertItem == PriorCheck)
                {
                    return PriorCheck;
                }

                // the item is already at the tested location
                if (TestInsertItem == InsertIndex)
                {
                    return InsertIndex;
                }
                PriorCheck = TestInsertItem;

                // IComparable here is assumed to return exactly -1, 0 or 1. Any other positive
                // value falls through to the downward path.
                int ComparePoint = InsertItem.CompareTo(WorkList[PriorCheck]);
                // Equal items do not count as out of order. They are pushed toward their current
                // side so that ties produce no move.
                if (ComparePoint == 0)
                {
                    // only move if there's a change
                    if (InsertIndex < PriorCheck)
                    {
                        // this will keep it where it is until the move down sorts itself out
                        ComparePoint = -1;
                    }
                    else
                    {
                        ComparePoint = 1;
                    }
                }
                if (ComparePoint == 1)
                {
                    LowIndex = PriorCheck + 1;
                    if (LowIndex <= HighIndex)
                    {
                        continue;
                    }
                    // When the search runs past the original top bound, an item already above the
                    // range stays where it is. Otherwise the result is clamped to the top bound.
                    if (LowIndex > SaveHighIndex)
                    {
                        return InsertIndex > SaveHighIndex ? InsertIndex : SaveHighIndex;
                    }
                    return LowIndex;
                }

                if (HighIndex == LowIndex)
                {
                    return HighIndex;
                }
                if (PriorCheck == LowIndex)
                {
                    return PriorCheck;
                }

                // final will be <= original HighIndex
                HighIndex = PriorCheck - 1;
            }
        }

        /// <summary>
        /// This method swaps two elements in the list at the UI control level and
        /// the list level, while adjusting the moved count in advance
        /// </summary>
        /// <param name="WorkList">The list being sorted</param>
        /// <param name="Index1">The first index to swap</param>
        /// <param name="Index2">the second index to swap</param>
        /// <param name="MoveInUI">Supplies whether or not to move at the UI object level</param>
        /// <param name="InformMove">Supplies whether or not to do an informative move</param>
        /// <param name="MovedCount">Added once for each move performed</param>
        private void SortInterchange(IList<T> WorkList, int Index1, int Index2, bool MoveInUI, bool InformMove, ref int MovedCount)
        {
            if (Index1 != Index2)
            {
                if (MoveInUI)
                {
                    if (!this.UIMove(Index1, Index2, InformMove))
                    {
                        return;
                    }
                }
                else
                {
                    this.Move(Index1, Index2);
                }
                // Move is not a swap. The first move shifts the items in between, so the second
                // move must take its source from one slot closer to compensate. Example: swapping
                // 2 and 5 moves 2 to 5, then the item now at 4 (the old 5) back to 2.
                if (Index1 < Index2)
                {
                    if (MoveInUI)
                    {
                        if (!this.UIMove(Index2 - 1, Index1, InformMove))
                        {
                            return;
                        }
                    }
                    else
                    {
                        this.Move(Index2 - 1, Index1);
                    }
                }
                else
                {
                    if (MoveInUI)
                    {
                        if (!this.UIMove(Index2 + 1, Index1, InformMove))
                        {
                            return;
                        }
                    }
                    else
                    {
                        this.Move(Index2 + 1, Index1);
                    }
                }
                // One interchange counts as a single move even though it makes two list moves. A
                // failed move during shutdown returns before this count is raised.
                ++MovedCount;
            }
        }

        /// <summary>
        /// This method determines the split point for a quick sort
        /// </summary>
        /// <param name="WorkList">The list being sorted</param>
        /// <param name="LeftIndex">The left index to start from</param>
        /// <param name="RightIndex">The right index to start from</param>
        /// <param name="MoveInUI">Supplies whether or not to move at the UI object level</param>
        /// <param name="InformMove">Supplies whether or not to do an informative move</param>
        /// <param name="MovedCount">Added once for each move performed</param>
        /// <returns>The split point after the values are sorted</returns>
        private int QuickSortSplit(IList<T> WorkList, int LeftIndex, int RightIndex, bool MoveInUI, bool InformMove, ref int MovedCount)
        {
            int Left = LeftIndex;
            int Right = RightIndex + 1;
            IComparable Pivot = WorkList[LeftIndex];

            while (true)
            {
                // The scan stops before RightIndex rather than at it. The right-hand scan starts
                // one past RightIndex so that its pre-decrement visits RightIndex first.
                while (++Left < RightIndex)
                {
                    IComparable Compare = WorkList[Left];
                    if (Compare.CompareTo(Pivot) >= 0)
                    {
                        break;
                    }
                }
                while (LeftIndex < --Right)
                {
                    IComparable Compare = WorkList[Right];
                    if (Compare.CompareTo(Pivot) <= 0)
                    {
                        break;
                    }
                }
                if (Left < Right)
                {
                    this.SortInterchange(WorkList, Left, Right, MoveInUI, InformMove, ref MovedCount);
                }
                else
                {
                    // When the scans cross, the pivot is placed at the crossing point, which
                    // becomes the split. Everything to its left compares no greater than it, and
                    // everything to its right no less.
                    this.SortInterchange(WorkList, LeftIndex, Right, MoveInUI, InformMove, ref MovedCount);
                    return Right;
                }
            }
        }

        /// <summary>
        /// This method quicksorts an indexed section of an array of objects, assigned to this array or subarray
        /// and recursively sorts smaller and smaller sections
        /// </summary>
        /// <param name="WorkList">The list we're sorting</param>
        /// <param name="LeftIndex">The index of first item in this array or sub array</param>
        /// <param name="RightIndex">The index of last item in this array or subarray</param>
        /// <param name="FullSort">Supplies whether or not we'll take over the calling thread and need to set status</param>
        /// <param name="MoveInUI">Supplies whether or not to move at the UI object level</param>
        /// <param name="InformMove">Supplies whether or not to do an informative move</param>
        /// <param name="EventsTimer">Supplies an optional timer to support event monitoring</param>
        /// <param name="MovedCount">Added once for each move performed</param>
        /// <returns>true if other operations ordered UI thread pause, false if we should continue</returns>
        private bool QuickSort(IList<T> WorkList, int LeftIndex, int RightIndex, bool FullSort, bool MoveInUI, bool InformMove, EventsMonitor EventsTimer, ref int MovedCount)
        {
            bool ForceProcess;
            do
            {
                ForceProcess = false;
                if (LeftIndex < RightIndex)
                {
                    int LastMove = MovedCount;
                    int Split = this.QuickSortSplit(WorkList, LeftIndex, RightIndex, MoveInUI, InformMove, ref MovedCount);
                    if (!object.ReferenceEquals(null, EventsTimer))
                    {
                        EventsTimer.CheckEvents();
                    }

                    // We want to check once whether the higher compares moved anything, but do only that once per
                    // list segment. We can't look at move count alone because things could have already moved.
                    if ((Split > LeftIndex) || ((Split == LeftIndex) && (MovedCount > LastMove)))
                    {
                        // for background sorts (and only there), let the calling layer rotate the colors
                        if (!FullSort && (MovedCount > MaxSortMoves))
                        {
                            return true;
                        }
                        if (QuickSort(WorkList, LeftIndex, Split - 1, FullSort, MoveInUI, InformMove, EventsTimer, ref MovedCount))
                        {
                            return true;
                        }
                        if (QuickSort(WorkList, Split + 1, RightIndex, FullSort, MoveInUI, InformMove, EventsTimer, ref MovedCount))
                        {
                            return true;
                        }
                    }
                    else if (Split == LeftIndex)
                    {
                        if (FullSort)
                        {
                            // since we are not doing a sub sort here, we can just do a linear search to
                            // see whether we're sorted.
                            for (int i = LeftIndex + 1; i <= RightIndex; ++i)
                            {
                                IComparable Compare = WorkList[i - 1];
                                if (Compare.CompareTo(WorkList[i]) > 0)
                                {
                                    if (this.QuickSort(WorkList, i - 1, RightIndex, FullSort, MoveInUI, InformMove, EventsTimer, ref MovedCount))
                                    {
                                        return true;
                                    }

                                    // if we didn't move anything, we're done. Otherwise we need
                                    // to recheck the entire chain
                                    ForceProcess = MovedCount > LastMove;
                                    break;
                                }
                            }
                        }
                    }
                }
            } while (ForceProcess);
            return false;
        }

        /// <summary>
        /// This method swaps two elements in the list the future index is stored in the
        /// MergeOrigIndex, allowing us a full sort in the background
        /// </summary>
        /// <param name="WorkList">Supplies the list being sorted</param>
        /// <param name="Index1">Supplies the first element to swap</param>
        /// <param name="Index2">Supplies the second element to swap</param>
        /// <param name="ItemsMoved">Indicates whether any items were moved</param>
        private void BackgroundSortInterchange(IList<FullSortMoveItem> WorkList, int Index1, int Index2, ref bool ItemsMoved)
        {
            if (Index1 != Index2)
            {
                ItemsMoved = true;
                FullSortMoveItem Temp = WorkList[Index1];
                WorkList[Index1] = WorkList[Index2];
                WorkList[Index2] = Temp;
            }
        }

        /// <summary>
        /// This method determines the split point for a quick sort
        /// </summary>
        /// <param name="WorkList">Supplies the list being sorted</param>
        /// <param name="LeftIndex">Supplies the left index to start from</param>
        /// <param name="RightIndex">Supplies the right index to start from</param>
        /// <param name="ItemsMoved">Indicates whether any items were moved</param>
        /// <returns>The split point after the values are sorted</returns>
        private int QuickBackgroundSortSplit(IList<FullSortMoveItem> WorkList, int LeftIndex, int RightIndex, ref bool ItemsMoved)
        {
            int Left = LeftIndex;
            int Right = RightIndex + 1;
            IComparable Pivot = WorkList[LeftIndex];

            while (true)
            {
                while (++Left < RightIndex)
                {
                    IComparable Compare = WorkList[Left];
                    if (Compare.CompareTo(Pivot) >= 0)
                    {
                        break;
                    }
                }
                while (LeftIndex < --Right)
                {
                    IComparable Compare = WorkList[Right];
                    if (Compare.CompareTo(Pivot) <= 0)
                    {
                        break;
                    }
                }
                if (Left < Right)
                {
                    this.BackgroundSortInterchange(WorkList, Left, Right, ref ItemsMoved);
                }
                else
                {
                    this.BackgroundSortInterchange(WorkList, LeftIndex, Right, ref ItemsMoved);
                    return Right;
                }
            }
        }

        /// <summary>
        /// This method quicksorts an indexed section of an array of objects, assigned to this array or subarray
        /// and recursively sorts smaller and smaller sections. This method sorts via temporary list and keeps
        /// track of where the past original items are to determine what moves to make
        /// </summary>
        /// <param name="WorkList">The list we're sorting</param>
        /// <param name="LeftIndex">The index of first item in this array or sub array</param>
        /// <param name="RightIndex">The index of last item in this array or subarray</param>
        /// <param name="EventsTimer">Supplies an optional timer to support event monitoring</param>
        /// <param name="ItemsMoved">Indicates whether any items were moved</param>
        private void ProcessQuickSort(IList<FullSortMoveItem> WorkList, int LeftIndex, int RightIndex, EventsMonitor EventsTimer, ref bool ItemsMoved)
        {
            bool ForceProcess;
            do
            {
                ForceProcess = false;
                if (LeftIndex < RightIndex)
                {
                    bool LastMove = false;
                    int Split = this.QuickBackgroundSortSplit(WorkList, LeftIndex, RightIndex, ref LastMove);
                    if (LastMove)
                    {
                        ItemsMoved = true;
                    }
                    if (!object.ReferenceEquals(null, EventsTimer))
                    {
                        EventsTimer.CheckEvents();
                    }

                    // We want to check once whether the higher compares moved anything, but do only that once per
                    // list segment. We can't look at move count alone because things could have already moved.
                    if ((Split > LeftIndex) || ((Split == LeftIndex) && (LastMove)))
                    {
                        this.ProcessQuickSort(WorkList, LeftIndex, Split - 1, EventsTimer, ref ItemsMoved);
                        this.ProcessQuickSort(WorkList, Split + 1, RightIndex, EventsTimer, ref ItemsMoved);
                    }
                    else if (Split == LeftIndex)
                    {
                        // since we are not doing a sub sort here, we can just do a linear search to
                        // see whether we're sorted.
                        for (int i = LeftIndex + 1; i <= RightIndex; ++i)
                        {
                            // This uses the wrapper's CompareTo, which compares the wrapped items.
                            // Wrappers with a null or foreign argument sort as greater.
                            if (WorkList[i - 1].CompareTo(WorkList[i]) > 0)
                            {
                                // LastMove is reused here to learn whether this tail sort moved
                                // anything, separate from ItemsMoved.
                                this.ProcessQuickSort(WorkList, i - 1, RightIndex, EventsTimer, ref LastMove);

                                // if we didn't move anything, we're done. Otherwise we need
                                // to recheck the entire chain
                                if (!LastMove)
                                {
                                    break;
                                }
                                ItemsMoved = ForceProcess = true;
                                break;
                            }
                        }
                    }
                }
            } while (ForceProcess);
        }

        /// <summary>
        /// This method quicksorts an indexed section of an array of objects, assigned to this array or subarray
        /// and recursively sorts smaller and smaller sections. This method sorts via temporary list and keeps
        /// track of where the past original items are to determine what moves to make
        /// </summary>
        /// <param name="WorkList">The list we're sorting</param>
        /// <param name="EventsTimer">Supplies an optional timer to support event monitoring</param>
        /// <param name="ItemsMoved">Indicates whether any items were moved</param>
        /// <returns>True if items need resorting based on status updates</returns>
        private bool QuickBackgroundSort(IList<T> WorkList, EventsMonitor EventsTimer, ref bool ItemsMoved)
        {
            bool ItemsUpdating = false;

            // first copy everything into the temporary list and save the original index info
            List<FullSortMoveItem> MergeList = new List<FullSortMoveItem>(WorkList.Count);
            int SrcIndex = 0;
            foreach (T Item in WorkList)
            {
                // if the item is still updating, we have to note this list goes again
                if (Item.DataUpdatesPending)
                {
                    ItemsUpdating = true;
                }

                // keep the item together with its original position
                MergeList.Add(new FullSortMoveItem(Item, SrcIndex++));
            }

            // now do the sort on the temporary list
            this.ProcessQuickSort(MergeList, 0, MergeList.Count - 1, EventsTimer, ref ItemsMoved);

            // now do the moves on the live list to get the data sorted
            int i = 0;
            int Count = MergeList.Count;
            int[] Offsets = new int[Count];
            int CheckEventsCount = 200;
            foreach (FullSortMoveItem MergeItem in MergeList)
            {
                // OrigIndex plus its accumulated offset gives where that item currently sits in
                // the live list, after the earlier moves have shifted it. Example: original index
                // 7 with offset +2 means it is now at index 9.
                int FindIndex = MergeItem.OrigIndex + Offsets[MergeItem.OrigIndex];
                if (FindIndex != i)
                {
                    this.UIMove(FindIndex, i, true);
                    // After the move the item sits at i, so its offset becomes i minus its
                    // original position. Items from earlier passes keep offsets that reflect every
                    // shift made since.
                    Offsets[MergeItem.OrigIndex] += i - FindIndex;
                    if (--CheckEventsCount == 0)
                    {
                        if (!object.ReferenceEquals(null, EventsTimer))
                        {
                            EventsTimer.CheckEvents();
                        }
                        CheckEventsCount = 200;
                    }

                    // now update the offsets for everything between move from and to
                    for (int j = 0; j < Count; ++j)
                    {
                        if (j != i)
                        {
                            FullSortMoveItem TestItem = MergeList[j];
                            int OffsetFindIndex = TestItem.OrigIndex + Offsets[TestItem.OrigIndex];
                            if (i < FindIndex)
                            {
                                if ((OffsetFindIndex >= i) && (OffsetFindIndex < FindIndex))
                                {
                                    Offsets[TestItem.OrigIndex]++;
                                }
                            }
                            else
                            {
                                if ((OffsetFindIndex > FindIndex) && (OffsetFindIndex <= i))
                                {
                                    Offsets[TestItem.OrigIndex]--;
                                }
                            }
                        }
                    }
                }
                ++i;
            }
            return ItemsUpdating;
        }

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SortedObservableCollection&lt;T&gt;"/> class that is empty and has default initial capacity.
        /// </summary>
        public SortedObservableCollection()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SortedObservableCollection&lt;T&gt;"/> class that contains elements copied from the specified collection and has sufficient capacity to accommodate the number of elements copied.
        /// </summary>
        /// <param name="collection">The collection whose elements are copied to the new list.</param>
        public SortedObservableCollection(IEnumerable<T> collection) : base(collection)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SortedObservableCollection&lt;T&gt;"/> class that contains elements copied from the specified list
        /// </summary>
        /// <param name="list">The list whose elements are copied to the new list.</param>
        public SortedObservableCollection(List<T> list) : base(list)
        {
        }

        #endregion Constructors

        /// <summary>
        /// This method merge sorts a set of sublists within a given set of items. It is used on
        /// larger lists to continue to build sorted blocks across a set of larger sorted sets,
        /// largely keeping the setting process off the UI thread
        /// </summary>
        /// <param name="WorkList">The list being sorted</param>
        /// <param name="InformMove">Supplies whether or not to do an informative move</param>
        /// <param name="EventsTimer">Supplies an optional timer to support event monitoring</param>
        /// <param name="MovedCount">Returns the number of moved items</param>
        /// <param name="ListItemsMoved">Returns whether any item was moved</param>
        /// <returns>true if other operations ordered UI thread pause, false if we should continue</returns>
        private bool MergeSelectSort(IList<T> WorkList, bool InformMove, EventsMonitor EventsTimer, ref int MovedCount, ref bool ListItemsMoved)
        {
            int Count = WorkList.Count;

            // first try splitting it into 3 equal sized sublists
            int SubListSize = 3;
            // Example: 300 items give 3 sublists of 100. At 1000 items, 1000/3 is over 128, so
            // there are 1000/128+1 = 8 sublists of 125 each.
            int ListSize = Count / SubListSize;
            int MaxInserts = 0;
            bool AllItemsUpdating = false;

            // if any of the sublists would be larger than 128 items, increase the sub list count
            if (ListSize > 128)
            {
                SubListSize = (Count / 128) + 1;
                ListSize = Count / SubListSize;
            }

            // do SubListCount sublist sorts, updating the pending flag to indicate which lists may move again
            int BaseIndex = 0;
            while (BaseIndex < Count)
            {
                int LeftIndex = BaseIndex;
                int RightIndex = BaseIndex + ListSize - 1;
                if (RightIndex >= Count)
                {
                    RightIndex = Count - 1;
                }
                // Each sublist is sorted as a full sort so that it runs to completion. A failed
                // move during shutdown ends the whole sort.
                if (this.SelectSort(WorkList, BaseIndex, RightIndex, true, true, InformMove, DateTime.UtcNow, EventsTimer, ref MovedCount, ref MaxInserts, ref LeftIndex, ref ListItemsMoved))
                {
                    return true;
                }
                // When Count is not a multiple of ListSize, a final short sublist picks up the
                // remainder. RightIndex is clamped to the last item for it.
                BaseIndex += ListSize;
            }

            // at this point, we have SubListCount sorted lists. Now merge them in to find the leftover
            // problems that arise from a blind cut and an index shift if it moves enough.
            // we do this by finding the first list that isn't sorted, then go forward until we find an item
            // out of order, and try to move it back into place. This should always be check_size iteration, and
            // shouldn't depend on the number of items in the list
            int CheckLocation = 0;
            int CheckEventsCount = 200;
            // The merge starts at the second block, since the first is already sorted. Each item
            // is inserted into the sorted prefix before it.
            for (int CheckMovedItems = ListSize; CheckMovedItems < Count; ++CheckMovedItems)
            {
                // if we're at a sorted block start, check only downward
                if ((CheckMovedItems % ListSize) == 0)
                {
                    CheckLocation = 0;
                }
                int NewLocation = this.FindInsertLocation(WorkList, CheckMovedItems, CheckLocation, CheckMovedItems - 1);
                if (NewLocation != CheckMovedItems)
                {
                    if (!this.UIMove(CheckMovedItems, NewLocation, InformMove))
                    {
                        return true;
                    }
                    ListItemsMoved = true;

                    // the next check can be made after this insertion point
                    CheckLocation = NewLocation + 1;
                    if (--CheckEventsCount == 0)
                    {
                        // every couple of items, check events and speed up list writing if any keystrokes
                        if (!object.ReferenceEquals(null, EventsTimer))
                        {
                            EventsTimer.CheckEvents();
                        }
                        CheckEventsCount = 200;
                    }
                }
            }
            // This is never set to true, so the merge path reports no pending updates.
            return AllItemsUpdating;
        }

        /// <summary>
        /// This method selects the appropriate sort method given the conditions provided. It does not necessarily
        /// perform a sort.
        /// </summary>
        /// <param name="WorkList">The list being sorted</param>
        /// <param name="LeftIndex">The first index to sort from</param>
        /// <param name="RightIndex">The last index to sort from</param>
        /// <param name="FullSort">Supplies whether or not to do a complete sort over any items that need it</param>
        /// <param name="MoveInUI">Supplies whether or not to move at the UI object level</param>
        /// <param name="InformMove">Supplies whether or not to do an informative move</param>
        /// <param name="LastSortTime">Supplies the last sort time</param>
        /// <param name="EventsTimer">Supplies an optional timer to support event monitoring</param>
        /// <param name="MovedCount">Returns the number of items moved if the sort couldn't be completed</param>
        /// <param name="LastCheckIndex">Supplies the index to start from and returns the last index checked</param>
        /// <param name="MaxInsertLocationIndex">Supplies a max insert index and returns the max location moved to</param>
        /// <param name="ListItemsMoved">Returns whether an item was moved</param>
        /// <returns>True if items need resorting based on status updates</returns>
        public bool SelectSort(IList<T> WorkList, int LeftIndex, int RightIndex, bool FullSort, bool MoveInUI, bool InformMove, DateTime LastSortTime, EventsMonitor EventsTimer, ref int MovedCount, ref int LastCheckIndex, ref int MaxInsertLocationIndex, ref bool ListItemsMoved)
        {
            int DeterministaionCount = 0;
            int CheckIndex = LastCheckIndex;
            Stopwatch EventTimer = null;
            if (!FullSort)
            {
                // only a full sort should take over the thread indefinitely
                EventTimer = Stopwatch.StartNew();
            }
            bool ItemsUpdating = false;
            int CheckEventsCount = 500;

            // indicate we have no check point by default. If we fail, we will set this to where we failed
            // and our caller will restart, including calling to see whether we should require a full sort.
            LastCheckIndex = int.MinValue;

            // sanity check
            if (LeftIndex > RightIndex)
            {
                LeftIndex = RightIndex;
            }

            // if we have a valid past check point, continue from there provided it's within range
            int StartIndex = FullSort || (CheckIndex <= LeftIndex) || (CheckIndex > RightIndex) ? LeftIndex : CheckIndex;
            for (int i = StartIndex; i <= RightIndex; ++i)
            {
                T LoopItem = WorkList[i];
                if (!object.ReferenceEquals(null, LoopItem))
                {
                    // primarily, just find updates, updated items are always expected at the head of the list
                    if (FullSort)
                    {
                        // in this case, we must be the head of the list
                        MaxInsertLocationIndex = i;

                        if (LoopItem.DataUpdatesPending)
                        {
                            ItemsUpdating = true;
                        }
                    }
                    else
                    {
                        // we keep going aggressively until we have checked MaxSortChecks items,
                        // or we reach MaxSortTime
                        if ((++DeterministaionCount > MaxSortChecks) || (EventTimer.ElapsedMilliseconds >= MaxSortTime))
                        {
                            // A partial pass stops after MaxSortChecks items or MaxSortTime
                            // milliseconds. It records the last finished index so the next call
                            // resumes right after it instead of starting over.
                            LastCheckIndex = i - 1;
                            return true;
                        }
                    }
                    if (FullSort || LoopItem.SortStatusChanged(LastSortTime))
                    {
                        int InsertPoint = this.FindInsertLocation(WorkList, i, LeftIndex, MaxInsertLocationIndex);
                        if (InsertPoint != i)
                        {
                            T InsertExisting = WorkList[InsertPoint];
                            int ComparePoint = LoopItem.CompareTo(InsertExisting);
                            if (ComparePoint != 0)
                            {
                                int MoveSrc = i;
                                if (InsertPoint > i)
                                {
                                    // if we are moving up while scanning, make sure we are sure
                                    // about the sort entry point in case we ended up above the
                                    // corresponding entry. We increment i in the for loop, and
                                    // we know inserting at the end is just plain wrong and making
                                    // an extra swap. This arises when move up moves a window above
                                    // the down count top and there are more items that have actually
                                    // counted down than up since then. The down count changes can
                                    // still push it down at the same time.
                                    if ((ComparePoint < 0) && ((InsertPoint - 1) > i))
                                    {
                                        if (LoopItem.CompareTo(WorkList[InsertPoint - 1]) < 0)
                                        {
                                            // The item belongs just below the found point but
                                            // above the scan position. Skipping it here avoids an
                                            // extra swap, because the item will be reached again
                                            // as the scan moves upward.
                                            continue;
                                        }
                                    }
                                    // When moving up, the item that occupies the target may itself
                                    // belong lower down. In that case that item is moved down into
                                    // its own place instead. Otherwise i is stepped back so that
                                    // the slot vacated by the move is checked again on the next
                                    // loop.
                                    int PossMove = this.FindInsertLocation(WorkList, InsertPoint, LeftIndex, MaxInsertLocationIndex);
                                    if ((PossMove < i) && (PossMove != InsertPoint))
                                    {
                                        MoveSrc = InsertPoint;
                                        InsertPoint = PossMove;
                                    }
                                    else
                                    {
                                        // The for loop increments i again, so this decrement keeps
                                        // the same index for the next check. The item that has
                                        // just shifted into it gets examined.
                                        --i;
                                    }
                                }
                                if (MoveInUI)
                                {
                                    if (!this.UIMove(MoveSrc, InsertPoint, InformMove))
                                    {
                                        return true;
                                    }
                                }
                                else
                                {
                                    this.Move(MoveSrc, InsertPoint);
                                }
                                ListItemsMoved = true;
                                // The insert bound after a partial move follows from where the
                                // item landed. A full sort always uses the scan position.
                                // Otherwise it takes the insert point when that lies above the
                                // current bound. When the insert point is inside the bound, the
                                // bound grows by one only if the scan has already passed it.
                                // Example: bound 10, move to 4 with i at 12, giving a bound of 11.
                                // Moving to 15 instead gives a bound of 15.
                                MaxInsertLocationIndex = FullSort ? i : InsertPoint <= MaxInsertLocationIndex ? i > MaxInsertLocationIndex ? MaxInsertLocationIndex + 1 : MaxInsertLocationIndex : InsertPoint;
                                if ((++MovedCount > MaxSortMoves) && !FullSort)
                                {
                                    // A background pass also yields after MaxSortMoves moves,
                                    // which keeps each run of interface-thread work short. The
                                    // resume point is the index before the current one, because i
                                    // may have been stepped back.
                                    LastCheckIndex = i - 1;
                                    return true;
                                }
                                if (--CheckEventsCount == 0)
                                {
                                    if (!object.ReferenceEquals(null, EventsTimer))
                                    {
                                        EventsTimer.CheckEvents();
                                    }
                                    CheckEventsCount = 500;
                                }
                            }
                        }
                    }
                }
            }
            return ItemsUpdating;
        }

        /// <summary>
        /// This method gets the index for a provided source item full name
        /// </summary>
        /// <param name="ItemFullPathName">Supplies the search item Full path name</param>
        /// <returns>The index of the found item or -1</returns>
        public int IndexOf(string ItemFullPathName)
        {
            for (int i = 0; i < this.Count; ++i)
            {
                T CompareItem = this[i];
                // Ordinal string equality, and the first match in list order wins.
                if (CompareItem.FullPathName == ItemFullPathName)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// This method does the sorting of the items if it's appropriate.
        /// Sorting is done by creating a temporary list using the items in the array, and then
        /// using using list.sort() to generate the corresponding item list
        /// This will only be done in a background thread operation, to keep the program
        /// appearing responsive while these operations are happening
        /// </summary>
        /// <param name="FullSort">Supplies whether or not to do a full sort whether it thinks it needs to or not</param>
        /// <param name="InlineSort">Supplies whether or not to do a full sort right now on the calling thread. This
        /// should be false to avoid a UI responsiveness hit for potentially a large number of items</param>
        /// <param name="MoveInUI">Supplies whether or not to move at the UI object level</param>
        /// <param name="LastSortTime">Supplies the last sort time</param>
        /// <param name="OneTimeSort">Supplies whether or not this is a one time full sort, like store load</param>
        /// <param name="InformMove">Supplies whether or not to do an informative move</param>
        /// <param name="EventsTimer">Supplies an optional timer to support event monitoring</param>
        /// <param name="MaxInsertLocationIndex">Supplies a max insert index and returns the max location moved to</param>
        /// <param name="LastCheckIndex">Supplies the index to start from and returns the last index checked</param>
        /// <param name="ListItemsMoved">Returns whether a full sort resulted in any item move or not</param>
        /// <returns>True if items need resorting based on status updates</returns>
        public bool Sort(bool FullSort, bool InlineSort, bool MoveInUI, DateTime LastSortTime, bool OneTimeSort, bool InformMove, EventsMonitor EventsTimer, ref int LastCheckIndex, ref int MaxInsertLocationIndex, ref bool ListItemsMoved)
        {
            // just so nobody wastes time calling sort in the processor idle loop for empty collections
            if (this.Count < 2)
            {
                return false;
            }
            // Moves raise collection change events while the list is reordered.
            {
                // Items is the underlying list. Sorting it directly raises no events, and only
                // Move and the indexer raise them.
                IList<T> WorkList = this.Items;
                int MovedCount = 0;
                bool ItemsUpdating = false;

                // SelectSort will automatically only resort modified items, and does not need to do a
                // full sort ever. If a full sort is pending, we have to do the checks the select sort does
                // but not the resort method that sweeps the entire list.
                bool UpdateCheckedSortNeeded = !FullSort;

                // handle the simple case where the list is completely sorted already since this
                // method of a full sort could be pretty costly to perform
                if (FullSort && (LastCheckIndex < 0))
                {
                    T FirstItem = this[0].ParentItem as T;
                    if (!object.ReferenceEquals(null, FirstItem) && FirstItem.ChildListFullSorted)
                    {
                        return false;
                    }

                    for (int i = 1; i < this.Count; ++i)
                    {
                        T PrevItem = this[i - 1];
                        T LoopItem = this[i];
                        if (PrevItem.CompareTo(LoopItem) > 0)
                        {
                            UpdateCheckedSortNeeded = true;
                            break;
                        }
                    }
                    if (!UpdateCheckedSortNeeded)
                    {
                        return false;
                    }
                }

                // if the inline sort is not specified, and a full sort is requested, and we are not on the UI thread,
                // we sort the whole list here on the calling thread
                if (FullSort && !InlineSort && !Application.Current.Dispatcher.CheckAccess())
                {
                    if (MoveInUI || InformMove)
                    {
                        LastCheckIndex = int.MinValue;
                        // The quicksort returns true only when it stopped on the move budget,
                        // which cannot happen in a full sort.
                        ItemsUpdating = this.QuickSort(WorkList, 0, WorkList.Count - 1, FullSort, MoveInUI, InformMove, EventsTimer, ref MovedCount);
                        ListItemsMoved = MovedCount > 0;
                    }
                    else
                    {
                        // otherwise just reorder the insert points
                        LastCheckIndex = int.MinValue;
                        // This sort relies on ItemListData's own ordering, and the list is rebuilt
                        // in a single pass.
                        ItemsUpdating = this.BuildSort(WorkList, EventsTimer);
                        ListItemsMoved = true;
                    }
                }
                else if (OneTimeSort && FullSort && InlineSort && MoveInUI && (WorkList.Count >= 128))
                {
                    // this is typically done with the UI thread dispatcher, or a spin job
                    // the merge sort takes the list, creates 3 more or less equal sub lists that are moved
                    // in the UI sequentially, one after another. This results in possibly 3 to 7 move ops as a chunk
                    // per high priority dispatch item (for components where dispatcher is used or for the spin
                    // job that does the same thing), with a countdown until the results are complete showing
                    // the percent complete. The sublists are then re-merged as a sequence after the sublists are
                    // sorted, so we don't move more than the number of items count plus constant times a log N number
                    // of operations to get the list into order.
                    LastCheckIndex = int.MinValue;
                    if (WorkList.Count >= BackgroundSortMinimum)
                    {
                        ItemsUpdating = this.QuickBackgroundSort(WorkList, EventsTimer, ref ListItemsMoved);
                    }
                    else
                    {
                        ItemsUpdating = this.MergeSelectSort(WorkList, InformMove, EventsTimer, ref MovedCount, ref ListItemsMoved);
                    }
                }
                else
                {
                    // just a select sort over whatever's pending, updates or not
                    if (MaxInsertLocationIndex < 0)
                    {
                        MaxInsertLocationIndex = WorkList.Count - 1;
                    }
                    ItemsUpdating = this.SelectSort(WorkList, 0, WorkList.Count - 1, FullSort, MoveInUI, InformMove, LastSortTime, EventsTimer, ref MovedCount, ref LastCheckIndex, ref MaxInsertLocationIndex, ref ListItemsMoved);
                }
                return ItemsUpdating;
            }
        }
    }
}
