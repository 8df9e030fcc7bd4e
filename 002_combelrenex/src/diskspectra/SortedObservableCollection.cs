using System;
using System.Windows;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using com.belrenex;
namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Collection of list items kept in their CompareTo order. Every reordering goes through Move
    /// or the indexer, so bound views see each step as a move or replace notification rather than a
    /// reset.
    /// </summary>
    internal class SortedObservableCollection<T> : ObservableCollection<T> where T : ItemListData
    {
        /// <summary>
        /// Created lazily, and only once a waiter asks for it. Until then SetUIOpsOK has nothing to
        /// signal and does nothing.
        /// </summary>
        private volatile AutoResetEvent m_UIOperationDone = null;
        private volatile object m_UIOperationsOK = null;
        /// <summary>
        /// Returns the shared done event. It creates the event only when CreateIfNeeded is true,
        /// otherwise it may return null.
        /// </summary>
        private AutoResetEvent GetUIOpsDoneTrigger(bool CreateIfNeeded)
        {
            if (null == m_UIOperationDone)
            {
                // The second null check inside the lock keeps two threads from each creating their
                // own event, which would leave a waiter on an event nobody sets.
                lock (this)
                {
                    //double-lock pattern
                    if (null == m_UIOperationDone)
                    {
                        if (CreateIfNeeded)
                        {
                            m_UIOperationDone = new AutoResetEvent(false);
                        }
                    }
                }
            }
            return m_UIOperationDone;
        }
        /// <summary>
        /// Returns the monitor object that WaitForOpsTrigger enters and WaitForOpsDoneTrigger
        /// exits. It creates the object only when CreateIfNeeded is true.
        /// </summary>
        private object GetUIOpsTrigger(bool CreateIfNeeded)
        {
            if (null == m_UIOperationsOK)
            {
                lock (this)
                {
                    //double-lock pattern
                    if (null == m_UIOperationsOK)
                    {
                        if (CreateIfNeeded)
                        {
                            m_UIOperationsOK = new object();
                        }
                    }
                }
            }
            return m_UIOperationsOK;
        }
        /// <summary>
        /// Wakes one thread blocked in WaitForOpsDoneTrigger. If no waiter ever created the event,
        /// the call is a no-op.
        /// </summary>
        private void SetUIOpsOK()
        {
            AutoResetEvent DoneTrigger = GetUIOpsDoneTrigger(false);

            if (null != DoneTrigger)
                DoneTrigger.Set();
        }
        /// <summary>
        /// Blocks until SetUIOpsOK fires, then releases the monitor in the finally block. The
        /// caller must already hold that monitor through WaitForOpsTrigger, or Monitor.Exit throws
        /// SynchronizationLockException.
        /// </summary>
        private void WaitForOpsDoneTrigger()
        {
            object OpsOK = GetUIOpsTrigger(true);

            try
            {
                AutoResetEvent DoneTrigger = GetUIOpsDoneTrigger(true);

                DoneTrigger.WaitOne();
            }//End Try
            finally { Monitor.Exit(OpsOK); }
        }
        private void WaitForOpsTrigger()
        {
            Monitor.Enter(GetUIOpsTrigger(true));
        }
        /// <summary>
        /// Moves one item on the calling thread, which must be the UI thread when views are bound.
        /// With InformMove set, each item whose slot changes is reported before the move, while the
        /// indexes still show the old layout.
        /// </summary>
        private void DoMove(int OldIndex, int NewIndex, bool WithOpsTrigger, bool InformMove)
        {
            // A move to the same index would still raise a Move notification and replacement
            // reports for nothing, so it is skipped.
            if (OldIndex == NewIndex)
                return;

            if (InformMove)
            {
                // The item arriving at NewIndex takes over from the one currently there. For
                // example, 5 to 2 reports this[5] replacing this[2] first.
                ItemListData.ReplacingDataItem(this[NewIndex], this[OldIndex], false);

                // Moving down the list shifts every item between the two indexes one slot left.
                // Each one is reported as replacing its left neighbour, before the shift happens.
                if (OldIndex < NewIndex)
                {
                    for (int MoveIndex = OldIndex; MoveIndex < NewIndex; ++MoveIndex)
                    {
                        ItemListData.ReplacingDataItem(this[MoveIndex], this[MoveIndex + 1], false);
                    }
                }
                else
                {

                    // Moving up the list shifts the items in NewIndex..OldIndex-1 one slot right.
                    // Each one is reported as taking its right neighbour's slot.
                    for (int MoveIndex = NewIndex; MoveIndex < OldIndex; ++MoveIndex)
                    {
                        ItemListData.ReplacingDataItem(this[MoveIndex + 1], this[MoveIndex], false);
                    }
                }
            }

            Move(OldIndex, NewIndex);

            if (WithOpsTrigger)
                SetUIOpsOK();
        }
        /// <summary>
        /// Performs a move on the UI thread, synchronously, using Send priority. Returns false
        /// without moving once either the dispatcher or the app is shutting down. Callers treat
        /// false as a signal to abandon the whole sort.
        /// </summary>
        internal bool UIMove(int OldIndex, int NewIndex, bool InformMove)
        {
            Dispatcher dpUpdt = Application.Current.Dispatcher;

            if (dpUpdt.HasShutdownStarted)
                return false;
            if (FSUtil.ShutdownStarted)
                return false;
            // Calling Invoke from the UI thread itself is avoided, so the move runs directly
            // there.
            if (dpUpdt.CheckAccess())
            {
                DoMove(OldIndex, NewIndex, false, InformMove);
            }
            else
            {
                // Invoke blocks until the move completes, so the caller's next index calculation
                // sees the updated list.
                dpUpdt.Invoke(DispatcherPriority.Send, new System.Threading.ThreadStart(() => { DoMove(OldIndex, NewIndex, false, InformMove); }));
            }
            return true;
        }
        /// <summary>
        /// Replaces the item at AtIndex. With InformMove set, the old item is told which item
        /// replaces it before the write.
        /// </summary>
        private void DoSet(int AtIndex,T IndexItem, bool WithOpsTrigger, bool InformMove)
        {
            if (InformMove)
                ItemListData.ReplacingDataItem(this[AtIndex], IndexItem, false);

            this[AtIndex] = IndexItem;

            if (WithOpsTrigger)
                SetUIOpsOK();

        }
        /// <summary>
        /// Replaces an item on the UI thread, with the same shutdown checks and false return as
        /// UIMove.
        /// </summary>
        internal bool UISet(int AtIndex, T IndexItem, bool InformMove)
        {
            Dispatcher dpUpdt = Application.Current.Dispatcher;

            if (dpUpdt.HasShutdownStarted)
                return false;

            if (FSUtil.ShutdownStarted)
                return false;

            if (dpUpdt.CheckAccess())
            {
                DoSet(AtIndex, IndexItem, false, InformMove);
            }
            else
            {
                dpUpdt.Invoke(DispatcherPriority.Send,new System.Threading.ThreadStart(() => { DoSet(AtIndex, IndexItem, false, InformMove); }));
            }
            return true;
        }
        /// <summary>
        /// Fast full sort for lists not shown in a UI. It sorts a copy with List.Sort, then clears
        /// the list and refills it in order, so no per-item move is raised.
        /// </summary>
        private bool BuildSort(IList<T> WorkList, EventsMonitor EventsTimer)
        {
            // The copy is required because WorkList is cleared before it is refilled.
            List<T> SortList = new List<T>(WorkList);
            int CheckCount = 500;

            SortList.Sort();

            WorkList.Clear();

            foreach (T ListItem in SortList)
            {
                WorkList.Add(ListItem);

                // Every 500 re-added items, pending events are polled so that a long refill does
                // not starve them.
                if (0 == --CheckCount)
                {
                    if (null != EventsTimer)
                    {
                        EventsTimer.CheckEvents();
                    }

                    CheckCount = 500;
                }
            }
            return false;
        }
        /// <summary>
        /// Binary search over LowIndex..HighIndex for the slot where the item at InsertIndex
        /// belongs. The item at InsertIndex is not moved here.
        /// </summary>
        private int FindInsertLocation(IList<T> WorkList, int InsertIndex, int LowIndex, int HighIndex)
        {
            int LastTestIndex = LowIndex;
            int MaxIndex = HighIndex;
            bool BinarySearch = true;
            IComparable InsertItem;

            InsertItem=WorkList[InsertIndex];

            // Empty or inverted ranges return a clamped index and do not search. For example, Low
            // 3 and High -1 returns 3, and Low -1 and High -1 returns 0.
            if (LowIndex>HighIndex)
            {
                if (HighIndex<0)
                {
                    if (LowIndex<0)
                    {
                        return 0;
                    }
                    else
                    {
                        return LowIndex;
                    }
                }
                else
                {
                    return HighIndex;
                }
            }

            for (; ; )
            {
                int TestIndex;
                int CompareCode;

                // The midpoint rounds down, so the Low 4, High 7 range probes index 5.
                TestIndex = (LowIndex + HighIndex) >> 1;//bit fast version of divide by 2
                // The first pass always probes. After that, probing the same index again means the
                // range cannot shrink any further, so that index is returned to stop the loop.
                if (BinarySearch)
                {
                    BinarySearch = false;
                }
                else if (TestIndex == LastTestIndex)
                {
                    return LastTestIndex;
                }
                if (TestIndex==InsertIndex)
                {
                    return InsertIndex;
                }

                LastTestIndex = TestIndex;

                CompareCode = InsertItem.CompareTo(WorkList[LastTestIndex]);

                // Equal keys are ordered by position: an item earlier in the list than the probe
                // counts as smaller, and an item later in the list counts as larger.
                if (0==CompareCode)
                {
                    if (InsertIndex<LastTestIndex)
                    {
                        CompareCode=-1;
                    }
                    else
                    {
                        CompareCode = 1;
                    }
                }

                // Only an exact result of 1 moves the search right. Any other positive CompareTo
                // result is handled as "smaller" and goes to the else branch.
                if (1 == CompareCode)
                {
                    LowIndex = LastTestIndex + 1;
                
                    if (LowIndex>HighIndex)
                    {
                        // The result is capped at the original HighIndex, so it never points past
                        // the range that was searched.
                        if (LowIndex>MaxIndex)
                        {
                            return MaxIndex;
                        }
                        else
                        {
                            return LowIndex;
                        }
                    }
                }
                else
                {
                    if (HighIndex == LowIndex)
                    {
                        break;
                    }
                    if (LastTestIndex == LowIndex)
                    {
                        //Broken in two way search so we want to allow it to end here
                        return LastTestIndex;
                    }

                    HighIndex = LastTestIndex - 1; //table entry is higher than new entry, so move down
                }
            }
            return HighIndex;
        }
        /// <summary>
        /// Swaps two items using two Moves instead of a temporary variable, so the list never holds
        /// a duplicate or a gap between notifications.
        /// </summary>
        private void SortInterchange(IList<T> WorkList, int Index1, int Index2, bool MoveInUI, bool InformMove, ref int MovedCount)
        {
            ///We can't swap without using a temp because that screws up re-entrancy (try it you will see its not a good idea!)
            ///That is why we use temp notation as follows to interchange two values

            if (Index1 == Index2)
                return;


            ///Before we move it, we have to remove it!
            
            if (MoveInUI)
            {
                if (!UIMove(Index1, Index2, InformMove))
                    return;
            }
            else 
            {
                Move(Index1, Index2);
            }

            if (Index1<Index2)
            {
                if (MoveInUI)
                {
                    if (!UIMove(Index2 - 1, Index1, InformMove))
                        return;
                }
                else
                {
                    Move(Index2 - 1, Index1);
                }
            }
            else
            {
                if (MoveInUI)
                {
                    if (!UIMove(Index2 + 1, Index1, InformMove))
                        return;
                }
                else
                {
                    Move(Index2 + 1, Index1);
                }
            }

            MovedCount++;
        }
        /// <summary>
        /// Hoare partition using WorkList[LeftIndex] as the pivot. It returns j, the pivot's final
        /// index. Every exchange goes through SortInterchange, so it is counted and can be shown in
        /// the UI.
        /// </summary>
        private int QuickSortSplit(IList<T> WorkList, int LeftIndex, int RightIndex, bool MoveInUI, bool InformMove, ref int MovedCount)
        {
            //This is where we actually sort the table
            ///Hoare's Quicksort partition

            int i = LeftIndex;///We use the low index value as the pivot value, so split starts with it in Place [sorted with lowest]
            // j starts one past the end because the scan pre-decrements it. The first element it
            // compares is RightIndex.
            int j = RightIndex + 1;//end plus one which is outside of our array
            IComparable PivotValue = WorkList[LeftIndex];

            while (true)
            {
                while ((i < RightIndex) && (WorkList[++i].CompareTo(PivotValue) < 0)) ///Find our first value higher than our pivot, from left side
                { }

                while ((j > LeftIndex) && (WorkList[--j].CompareTo(PivotValue) > 0)) ///Find our first value lower than our pivot, from right side
                { }
               
                if (i < j)
                {
                    //Swap the two items so that lower and upper values switch to correct order
                    //So now lower item is on left, higher item us on right
                    SortInterchange(WorkList, i, j, MoveInUI, InformMove, ref MovedCount);
                }
                else
                {
                    break;///We must have j <= i which means we need to end
                }
            }

            ///Put the pivot into its final sorted location
            SortInterchange(WorkList, LeftIndex, j, MoveInUI, InformMove, ref MovedCount);

            return j;///Return pivot of ending point
        }
        /// <summary>
        /// Recursive quick sort over LeftIndex..RightIndex. A true return tells the caller to stop
        /// now and sort again later.
        /// </summary>
        private bool QuickSort(IList<T> WorkList, int LeftIndex, int RightIndex, bool FullSort, bool MoveInUI, bool InformMove, EventsMonitor EventsTimer, ref int MovedCount)
        {
            bool ListMixed=false;

            ///If they call a Non-sorted version of the sort and we are running short loop forever until it is sorted!
            ///Repeat as necessary
            ///
            ///This keeps repeating if the list isn't full sorted or it never finishes sorting
            ///The New Merge Sort (not quick sort) will finish it off the rest of the way, needed because we are now a 
            ///no lock empty list when we are sorting pplus we dynamically sort with new entries, and we 
            ///don't have the full sort complete on a first pass, leading to bad repeated
            ///calls to sort!
            do
            {
                ListMixed = false;

                if (LeftIndex < RightIndex) ///If = then we have just 1 element so do nothing
                {
                    ///Here we do a QuickSort, and determine how many moves were required
                    ///
                    int CheckMoveCount = MovedCount;///Use this later to see if moves were made
                    int SplitIndex = QuickSortSplit(WorkList, LeftIndex, RightIndex, MoveInUI, InformMove, ref MovedCount);

                    if (null != EventsTimer)
                    {
                        EventsTimer.CheckEvents();
                    }
                    ///Now that we have swapped the items we need, we can process the left and right sections
                    ///In a recursive sort but we only need to sort the pivot in if the Pivot Location has changed
                    ///

                    ///If the split moved the key value we caused a change and need to proceed sorting
                    if ((SplitIndex > LeftIndex) || ((SplitIndex == LeftIndex) && (MovedCount > CheckMoveCount)))
                    {
                        ///However if they asked for a quick sort we will switch to full merge sort if the list has gotten 
                        ///disordered and we need to do lots of items to sort it properly, likely we have lots of new items
                        ///added in random order
                        if (!FullSort)
                        {
                            // MovedCount is shared across the recursion, so the limit of 32
                            // applies to the whole call tree, not only to this range.
                            if (MovedCount > 32) //Remember moved count might not be total!
                            {
                                ///Just tell caller we are done but it needs to do this again (this should not happen often because we
                                ///have a better strategy for adding new entries that does not mess with the list order
                                return true;
                            }
                        }

                        ///Sort left section now including pivot in the correct sorted location
                        if (QuickSort(WorkList, LeftIndex, SplitIndex - 1, FullSort, MoveInUI, InformMove,EventsTimer,ref MovedCount))
                        {
                            return true;
                        }

                        ///Sort right section now
                        if (QuickSort(WorkList, SplitIndex + 1, RightIndex, FullSort, MoveInUI, InformMove, EventsTimer,ref MovedCount))
                        {
                            return true;
                        }
                    }
                    else if ((SplitIndex == LeftIndex) && FullSort)
                    {
                        ///We had a pivot that was the print one, which means we could have a failure in the sort
                        ///See if we have sorted anything, if not we are out of luck, but if so then sort the rest
                        for (int delta = LeftIndex + 1; delta <= RightIndex; ++delta)
                        {
                            T ListItemDelta, ListItemCurrent;

                            ListItemCurrent = WorkList[delta - 1];
                            ListItemDelta = WorkList[delta];

                            if (ListItemCurrent.CompareTo(ListItemDelta) > 0)
                            {
                                //We found a mis-sorted item where prev>next
                                //So, sort from here on since we are not done
                                if ( QuickSort(WorkList, delta - 1, RightIndex,FullSort, MoveInUI, InformMove,EventsTimer,ref MovedCount))
                                {
                                    return true;
                                }

                                // Another pass is made only if that sub-sort actually exchanged
                                // something. Otherwise the loop could repeat forever on items that
                                // compare as unordered.
                                ListMixed = (MovedCount > CheckMoveCount);///Mixed if we made anychange to the list

                                ///Now we break this search so we can check again in case we need another pass on this!
                                break;
                            }

                        }
                        ///
                        ///If we ran off the end we have just rejected things(sorted) so we are done
                    }
                    else
                    {
                        ///Here we have nothing to do because the split didn't do anything at end of list or start of list!
                        ///So just done!
                    }
                }
            } while (ListMixed);

            return false;
        }
        /// <summary>
        /// Plain swap of two wrapper entries in the private scratch list. Nothing is shown in the
        /// UI, and ItemsMoved is set for any swap of two distinct indexes.
        /// </summary>
        private void BackgroundSortInterchange(IList<FullSortMoveItem> WorkList, int Index1, int Index2, ref bool ItemsMoved)
        {
            ///We can't swap without using a temp because that screws up re-entrancy (try it you will see its not a good idea!)
            ///That is why we use temp notation as follows to interchange two values

            if (Index1 == Index2)
                return;


            ItemsMoved = true;

            ///Before we move it, we have to remove it!
            FullSortMoveItem SwapItem = WorkList[Index1];

            WorkList[Index1] = WorkList[Index2];
            WorkList[Index2] = SwapItem;
        }
        /// <summary>
        /// The same Hoare partition as QuickSortSplit, but it works on the scratch list of
        /// FullSortMoveItem, so none of its swaps reach the collection.
        /// </summary>
        private int QuickBackgroundSortSplit(IList<FullSortMoveItem> WorkList, int LeftIndex, int RightIndex, ref bool ItemsMoved)
        {
            //This is where we actually sort the table
            ///Hoare's Quicksort partition

            int i = LeftIndex;///We use the low index value as the pivot value, so split starts with it in Place [sorted with lowest]
            int j = RightIndex + 1;//end plus one which is outside of our array
            IComparable PivotValue = WorkList[LeftIndex];

            while (true)
            {
                while ((i < RightIndex) && (WorkList[++i].CompareTo(PivotValue) < 0)) ///Find our first value higher than our pivot, from left side
                { }

                while ((j > LeftIndex) && (WorkList[--j].CompareTo(PivotValue) > 0)) ///Find our first value lower than our pivot, from right side
                { }

                if (i < j)
                {
                    //Swap the two items so that lower and upper values switch to correct order
                    //So now lower item is on left, higher item us on right
                    BackgroundSortInterchange(WorkList, i, j, ref ItemsMoved);
                }
                else
                {
                    break;///We must have j <= i which means we need to end
                }
            }

            ///Put the pivot into its final sorted location
            BackgroundSortInterchange(WorkList, LeftIndex, j, ref ItemsMoved);

            return j;///Return pivot of ending point
        }
        /// <summary>
        /// Quick sort on the scratch list. It never aborts, and it uses the same pivot-stuck and
        /// first-inversion recovery as QuickSort. ItemsMoved reports whether any swap was made.
        /// </summary>
        private void ProcessQuickSort(IList<FullSortMoveItem> WorkList, int LeftIndex, int RightIndex, EventsMonitor EventsTimer, ref bool ItemsMoved)
        {
            bool ListMixed = false;


            ///This keeps repeating if the list isn't full sorted or it never finishes sorting
            ///The New Merge Sort (not quick sort) will finish it off the rest of the way, needed because we are now a 
            ///no lock empty list when we are sorting pplus we dynamically sort with new entries, and we 
            ///don't have the full sort complete on a first pass, leading to bad repeated
            ///calls to sort!
            do
            {
                ListMixed = false;

                if (LeftIndex < RightIndex) ///If = then we have just 1 element so do nothing
                {
                    ///Here we do a QuickSort, and determine how many moves were required
                    ///
                    bool ListSorted=false;
                    int SplitIndex = QuickBackgroundSortSplit(WorkList, LeftIndex, RightIndex, ref ListSorted);

                    if (ListSorted)
                        ItemsMoved = true;

                    if (null != EventsTimer)
                    {
                        EventsTimer.CheckEvents();
                    }
                    ///Now that we have swapped the items we need, we can process the left and right sections
                    ///In a recursive sort but we only need to sort the pivot in if the Pivot Location has changed
                    ///

                    ///If the split moved the key value we caused a change and need to proceed sorting
                    if ((SplitIndex > LeftIndex) || ((SplitIndex == LeftIndex) && ListSorted))
                    {
                        ///Sort left section now including pivot in the correct sorted location
                        ProcessQuickSort(WorkList, LeftIndex, SplitIndex - 1, EventsTimer, ref ItemsMoved);

                        ///Sort right section now
                        ProcessQuickSort(WorkList, SplitIndex + 1, RightIndex, EventsTimer, ref ItemsMoved);
                    }
                    else if (SplitIndex == LeftIndex)
                    {
                        ///We had a pivot that was the print one, which means we could have a failure in the sort
                        ///See if we have sorted anything, if not we are out of luck, but if so then sort the rest
                        for (int delta = LeftIndex + 1; delta <= RightIndex; ++delta)
                        {
                            FullSortMoveItem ListItemDelta, ListItemCurrent;

                            ListItemCurrent = WorkList[delta - 1];
                            ListItemDelta = WorkList[delta];

                            if (ListItemCurrent.CompareTo(ListItemDelta) > 0)
                            {
                                //We found a mis-sorted item where prev>next
                                //So, sort from here on since we are not done
                                ProcessQuickSort(WorkList, delta - 1, RightIndex, EventsTimer, ref ListSorted);

                                // If the sub-sort made no swap, another pass would not change
                                // anything, so the scan ends here.
                                if (!ListSorted)
                                    break;

                                ItemsMoved = ListMixed = true;///Mixed if we made anychange to the list

                                ///Now we break this search so we can check again in case we need another pass on this!
                                break;
                            }

                        }
                        ///
                        ///If we ran off the end we have just rejected things(sorted) so we are done
                    }
                    else
                    {
                        ///Here we have nothing to do because the split didn't do anything at end of list or start of list!
                        ///So just done!
                    }
                }
            } while (ListMixed);
        }

        /// <summary>
        /// Sorts a snapshot of the wrappers off the collection, then replays the order on the
        /// collection with one UIMove per item that is out of place.
        /// </summary>
        private bool QuickBackgroundSort(IList<T> WorkList, EventsMonitor EventsTimer, ref bool ItemsMoved)
        {
            List<FullSortMoveItem> SortList = new List<FullSortMoveItem>(WorkList.Count);
            int SrcIndex = 0;
            bool ArraysMoved = false;

            foreach (T ListItem in WorkList)
            {
                // Items whose data is still changing may compare differently on the next sort, so
                // the snapshot records this to report back.
                if (ListItem.DataUpdatesPending)
                {
                    ArraysMoved = true;
                }

                SortList.Add(new FullSortMoveItem(ListItem, SrcIndex++));
            }

            ///Quick sort each list
            ProcessQuickSort(SortList, 0, SortList.Count - 1, EventsTimer, ref ItemsMoved);

            //On UI thread move the ones that need to be moved!
            int SortIndex = 0;
            int OrigCount = SortList.Count;
            // DeltaArray[k] is how far the item first seen at index k has shifted in the live
            // collection. Its current index is k + DeltaArray[k].
            int[] DeltaArray = new int[OrigCount];
            int CheckCount = 200;

            foreach (FullSortMoveItem SortItem in SortList)
            {
                int MoveIndex = SortItem.OrigIndex + DeltaArray[SortItem.OrigIndex];

                //Move into correct position as needed
                if (MoveIndex != SortIndex)
                {
                    UIMove(MoveIndex, SortIndex, true);

                    // For example, an item originally at 7 that is moved to slot 2 gets a delta of
                    // -5, so 7 + -5 = 2.
                    DeltaArray[SortItem.OrigIndex] += SortIndex - MoveIndex;

                    if (0 == --CheckCount)
                    {
                        if (null != EventsTimer)
                        {
                            EventsTimer.CheckEvents();
                        }

                        CheckCount = 200;
                    }

                    // A single move shifts every item between the two indexes by one slot. Each
                    // other wrapper's delta is adjusted so that its computed index stays correct.
                    // This makes the replay cost O(n²) in the list size.
                    for (int OlderSortIndex = 0; OlderSortIndex < OrigCount; OlderSortIndex++)
                    {
                        if (OlderSortIndex != SortIndex)
                        {
                            FullSortMoveItem OlderSortItem = SortList[OlderSortIndex];
                            int OlderMoveIndex = OlderSortItem.OrigIndex + DeltaArray[OlderSortItem.OrigIndex];

                            // Moving to the left shifts the items in SortIndex..MoveIndex-1 one
                            // slot right.
                            if (SortIndex < MoveIndex)
                            {
                                ///Need to shift one more to right
                                if ((OlderMoveIndex >= SortIndex) && (OlderMoveIndex < MoveIndex))
                                {
                                    DeltaArray[OlderSortItem.OrigIndex] += 1;
                                }
                            }
                            else
                            {
                                //Need to decrease one since we swapped
                                if ((OlderMoveIndex > MoveIndex) && (OlderMoveIndex <= SortIndex))
                                {
                                    DeltaArray[OlderSortItem.OrigIndex] -= 1;
                                }
                            }
                        }
                    }
                }


                ++SortIndex;
            }
            return ArraysMoved;
        }
        public SortedObservableCollection() { }
        public SortedObservableCollection(IEnumerable<T> collection) : base(collection) { }
        public SortedObservableCollection(List<T> list) : base(list) { }
        /// <summary>
        /// Full sort for mid-size lists. It sorts fixed zones on their own with SelectSort, then
        /// merges each later item into the prefix with a binary search and a single UIMove. The
        /// result is true only if a UI move failed because of shutdown.
        /// </summary>
        private bool MergeSelectSort(IList<T> WorkList, bool InformMove, EventsMonitor EventsTimer, ref int MovedCount, ref bool ListItemsMoved)
        {
            //Full Sort using merge select.
            
            //Divide up into zones by picking divisor (zoneSize) that divides the size of worklist by that as a whole number it will be a multiple of the worklist length in normal cases
            //Then divide into three zones (might have more if very large list) 
            //Divisor of worklist size determines how many sub list zones.
            //Each has to be sorted, which will incur some movement.
            //  1. Once all sorted, walk through from left to right, this means entries on right need to merge towards the left in order
            //  2. Grab "zoneSize" chunk of the worklist, and sort it.  Next use the binary search to put it into 
            //      correct place in the list.  There will be more moving becaus the worklist item will be large
            //  3. Do this for all chunks, now the overall list is mostly sorted, as we use 3 zones, where the first
            //      and last zone are already sorted per step 1 above.  This means that there are essentially 2 zones of misordered
            //      items (actually 3rd will have a few too but its smallest as a whole) these zones are manually sorted
            //      
            const int SortZoneChunckSize = 128;
            int WorkListItemCount = WorkList.Count;
            int SortZoneCount = 3;
            int ZoneSize = (WorkListItemCount / SortZoneCount);
            int ListMovedCount = 0;
            bool UserAborted = false;

            // Large lists get more zones so each one stays near 128 items. For example, 1500 items
            // gives ZoneSize 500, then 500/128-1 = 2 zones of 750.
            if (ZoneSize > SortZoneChunckSize)
            {
                SortZoneCount = (ZoneSize / SortZoneChunckSize) - 1;
                // The zone count is never allowed to drop below 1, so the division that follows
                // stays well defined.
                if (SortZoneCount < 1)
                {
                    SortZoneCount = 1;
                }
                ZoneSize = (WorkListItemCount / SortZoneCount);
            }

            int SortIndex = 0;
            
            while(SortIndex<WorkListItemCount)
            {
                int LowIndex, HighIndex;

                LowIndex = SortIndex;
                HighIndex = SortIndex + ZoneSize-1;

                if (HighIndex >= WorkListItemCount)
                {
                    HighIndex = WorkListItemCount - 1;
                }

                // A true result here can also mean that some items had data updates pending, not
                // only that the sort aborted. Either way the rest of the merge is skipped.
                if (SelectSort(WorkList, SortIndex, HighIndex, true, true, InformMove, DateTime.UtcNow, EventsTimer, ref MovedCount, ref ListMovedCount, ref LowIndex,  ref ListItemsMoved))
                {
                    return true;
                }
                SortIndex += ZoneSize;
            }

            ///Now sort items in other parts of list
            ///The half size sort above can force us to sort all items in the list due to the list sorting status
            ///changing even if nothing has changed due to backward recursion on an empty list entry
            ///We need to sort all possibly mixed items on the list.
            int LowIndexSort = 0;
            int SortItemChecked=200;

            for (int UpdateIndex = ZoneSize; UpdateIndex < WorkListItemCount; UpdateIndex++)
            {
                // At each zone boundary the search goes back to the start of the list, because the
                // new zone's first item can belong anywhere in the merged prefix.
                if ((UpdateIndex % ZoneSize) == 0)
                {
                    LowIndexSort = 0;
                }

                int InsertLocation = FindInsertLocation(WorkList, UpdateIndex, LowIndexSort, UpdateIndex);
                if (InsertLocation != UpdateIndex)
                {
                    //Move into correct position as needed
                    if (!UIMove(UpdateIndex, InsertLocation,InformMove))
                    {
                        return true;
                    }
                    ListItemsMoved = true;
                    // The next item is searched for only to the right of the item just placed,
                    // since within the zone it is not smaller than that item.
                    LowIndexSort = InsertLocation + 1;

                    if (0 == --SortItemChecked)
                    {
                        if (null != EventsTimer)
                        {
                            EventsTimer.CheckEvents();
                        }

                        SortItemChecked = 200;
                    }
                }
            }

            return (UserAborted);   ///Tell them if we stopped now or not
        }
        /// <summary>
        /// Insertion sort suited to lists that are mostly sorted already. Each item is placed by a
        /// binary search over LeftIndex..MaxInsertLocationIndex.
        /// </summary>
        public bool SelectSort(IList<T> WorkList, int LeftIndex, int RightIndex, bool FullSort, bool MoveInUI, bool InformMove, DateTime LastSortTime, EventsMonitor EventsTimer, ref int MovedCount,
            ref int LastCheckIndex, ref int MaxInsertLocationIndex, ref bool ListItemsMoved)
        {
            ///Regular old select/insert sort routine, has been faster than quick or merge sorts for our usage @ around 10,000 items and less!
            ///We are optimizing assuming that list is mostly sorted and we are adding one to a few files and this maintains the sort very efficiently

            int ItemCheckCount = 0;
            int StartingCheckIndex = LastCheckIndex;

            Stopwatch SortTimer;

            const int MaxQuickSortMilliseconds= 600;
    
            if (FullSort)
            {
                SortTimer = null;
            }
            else
            {
                SortTimer = Stopwatch.StartNew();
            }

            bool DataItemsChanged = false;
            int MaxSortCheckCount = 500;
            // LastCheckIndex is reset to int.MinValue so that a pass that finishes tells the next
            // call to start from LeftIndex.
            LastCheckIndex = int.MinValue;

            if (LeftIndex > RightIndex) 
            {
                LeftIndex = RightIndex;
            }

            int LoopIndex;

            // A partial sort continues from the saved index only when that index lies inside the
            // range. Otherwise it starts over at LeftIndex.
            if (FullSort || (StartingCheckIndex <= LeftIndex) || (StartingCheckIndex>RightIndex))
            {
                //Not a full sort, so skip right to LastCheckInedex
                //or left index
                LoopIndex = LeftIndex;
            }
            else
            {
                LoopIndex = StartingCheckIndex;
            }

            for (int SortIndex = LoopIndex; SortIndex <= RightIndex; SortIndex++)
            {
                T SortListItem = WorkList[SortIndex];

                if (null != SortListItem)
                {
                    if (FullSort)
                    {
                        ///Data on the list items can change and cause it to become mis-sorted
                        ///If we do this repeatedly we can hang the process. So we ratchet back the
                        ///insert location to the end of the previously sorted entries and sort
                        ///all possible entries for the time limit we set or max items check or
                        ///completed sort as far as we got. NO DELAY BETWEEN FULL SORTS!

                        MaxInsertLocationIndex = SortIndex;
                        if (SortListItem.DataUpdatesPending)
                        {
                            DataItemsChanged = true;
                        }
                    }
                    else
                    {
                        if ((++ItemCheckCount > 128) || (SortTimer.ElapsedMilliseconds >= MaxQuickSortMilliseconds))
                        {
                            //save our place for next time
                            LastCheckIndex = SortIndex - 1;
                            return true;//Tell caller we are done but they need to do this again!
                        }
                    }

                    if (FullSort || SortListItem.SortStatusChanged(LastSortTime))
                    {
                        int InsertLocation = FindInsertLocation(WorkList, SortIndex, LeftIndex,MaxInsertLocationIndex);

                        //Move into correct position as needed
                        if (InsertLocation != SortIndex)
                        {
                            T InsertListItem = WorkList[InsertLocation];

                            int CompareCode = SortListItem.CompareTo(InsertListItem as T);

                            if (0 != CompareCode)
                            {
                                int OldIndex = SortIndex;

                                // The search pointed past this item, so its right neighbour may be
                                // the item out of place. Moving the later item back is preferred,
                                // and SortIndex is stepped back to check the new occupant of this
                                // slot again.
                                if (InsertLocation > SortIndex) 
                                {
                                    //Working find location backwards here
                                    //So we are letting the sort searching run
                                    //Backwards in the list to find a better insert location
                                    //So if we are trying to sort downwards we 
                                    //placed in wrong location, move it to the lower spot and resort
                                    //Kind of antiquated but works better in this case.
                                    if ( (CompareCode < 0) && (InsertLocation-1>SortIndex) && (SortListItem.CompareTo(WorkList[InsertLocation-1])<0))
                                    {
                                        //Not over yet, go on with the next item
                                        continue;
                                    }
                                    int PriorInsertLocation = FindInsertLocation(WorkList, InsertLocation, LeftIndex, MaxInsertLocationIndex);
                                    
                                    if (PriorInsertLocation<SortIndex)
                                    {
                                        //OK, we are actually moving the target location to an earlier entry on the list
                                        //So, set the item we want to move to this location instead of using next item
                                        OldIndex = InsertLocation;//Picking up new location to move
                                        InsertLocation=PriorInsertLocation;//Prior location to send it
                                    }
                                    else
                                    {
                                        --SortIndex;//View Actually Moving Forward!
                                    }
                                }

                                if (MoveInUI)
                                {

                                    // A false result means the app is shutting down. The sort
                                    // stops, and the true return asks the caller to sort again.
                                    if (!UIMove(OldIndex, InsertLocation, InformMove))
                                    {
                                        return true;
                                    }
                                }
                                else
                                {
                                    Move(OldIndex, InsertLocation);
                                }

                                ListItemsMoved = true;

                                if (FullSort)
                                {
                                    MaxInsertLocationIndex = SortIndex;//
                                }
                                else
                                {
                                    // This widens the partial sort's search range to cover a slot
                                    // that was just filled past its end, either by one slot or up
                                    // to the insert point.
                                    if (InsertLocation <= MaxInsertLocationIndex)
                                    {
                                        if (SortIndex > MaxInsertLocationIndex)
                                        {
                                            MaxInsertLocationIndex = MaxInsertLocationIndex+1;
                                        }
                                        else
                                        {
                                            //Not needed becaus we are in sort zone
                                        }
                                    }
                                    else
                                    {
                                        MaxInsertLocationIndex = InsertLocation;
                                    }
                                }


                                // This limits how many UI moves a partial sort makes in one call.
                                // Any remaining items are handled by the next call.
                                if ((++MovedCount > 32) && !FullSort)
                                {
                                 //save our place for next time
                                    LastCheckIndex = SortIndex - 1;
                                    return true;//Tell caller we are done/aborting but they need to do this again!
                                }

                                if (0 == --MaxSortCheckCount)
                                {
                                    if (null != EventsTimer)
                                    {
                                        EventsTimer.CheckEvents();
                                    }

                                    MaxSortCheckCount = 500;
                                }
                            }
                        }

                    }
                }
            }

            return DataItemsChanged;
        }
        /// <summary>
        /// Linear search by FullPathName, using string equality. Returns -1 when no item matches.
        /// </summary>
        public int IndexOf(string ItemFullPathName)
        {
            int ListCount = Count;
            for (int i = 0; i < ListCount; i++)
            {
                T ListItem = this[i];
                if (ListItem.FullPathName == ItemFullPathName)
                {
                    return i;
                }
            }
            return -1;

        }

        /// <summary>
        /// Picks a sort strategy and runs it with collection-change reentrancy blocked. Returns
        /// true when the caller should call Sort again.
        /// </summary>
        public bool Sort(bool FullSort, bool InlineSort, bool MoveInUI, DateTime LastSortTime, bool OneTimeSort, bool InformMove, EventsMonitor EventsTimer, ref int LastCheckIndex, ref int MaxInsertLocationIndex, ref bool ListItemsMoved)
        {
            ///Sorting is specialized quick sort, the parent code (CompareTo) is supplied by overriden class
            const int SortZoneSortChunkSize = 128;
            const int LargeListLimitWithMergeSelectSort = 2048;

            // Empty and single-item lists are always sorted already.
            if (Count < 2) return false;

            bool ListChanged = false;
            int MovedCount;

            // BlockReentrancy makes handlers of CollectionChanged throw if they try to change the
            // collection while a sort is moving items.
            using (BlockReentrancy())
            {
                IList<T> items = this.Items;
                MovedCount = 0;
                ListChanged = false;

                bool QuickCheckSort = !FullSort;///If full sort we don't need to check first

                ///Quick Check if we have an ordered list, we only started with empty list
                ///We also need to double-check that we are correct that every record is fully sorted and we don't
                ///have any Updates pending
                if (FullSort && (LastCheckIndex<0))
                {
                    T SortListItem = this[0];

                    ///Fast Check for constrained list
                    T ItemParent = SortListItem.ParentItem as T;

                    if ((null != ItemParent) && (ItemParent.ChildListFullSorted))
                    {
                        return false;
                    }

                    for (int SortIndex = 1; SortIndex < Count; SortIndex++)
                    {
                        //if true then the new list is badly corrupted, and needs to be sorted
                        //order changed in the proper orfder within the previous items!

                        T ItemSrc = this[SortIndex - 1];
                        T ItemDest = this[SortIndex];

                        if (ItemSrc.CompareTo(ItemDest) > 0)
                        {
                            QuickCheckSort = true;
                            break;
                        }
                    }

                    if (false == QuickCheckSort)
                    {
                        return false;
                    }
                }

                ///Here we are merging backwards from last insert index forward always starting
                ///at beginning.  We will simply move before or after the last index to maintain order. Bug fix for 4116.
                if (FullSort && !InlineSort)
                {
                    //Currently Build sort is only used by PURE desktop update which never sees empty lists!
                    if (!MoveInUI && !InformMove)
                    {
                        ///If we aren't attached to UI we can use List.Sort that is FASTER
                        ///because we must run a view asynch to populate the items to avoid
                        ///freezing the UI thread and FreezableCollection doesn't support Sort at this time
                        LastCheckIndex = int.MinValue;
                        ListChanged = BuildSort(items, EventsTimer);
                        ListItemsMoved = true;
                    }
                    else
                    {
                        //In this case we are either attached to UI or need to notify of items moved changes
                        LastCheckIndex = int.MinValue;
                        ListChanged = QuickSort(items, 0, items.Count - 1, FullSort, MoveInUI, InformMove, EventsTimer, ref MovedCount);
                        ListItemsMoved = MovedCount > 0;
                    }

                    ///We reset the status on the LastCheckIndex above, because this is a full sort.
                    ///This keeps us from randombly doing re-sorts that then prevent sorting the list in the UI
                }
                else
                {
                    // A large one-time UI full sort uses zones. At 2048 items and above the
                    // background snapshot is used, and from 128 items up to that size the zoned
                    // merge is used.
                    if (OneTimeSort && FullSort && InlineSort && MoveInUI && items.Count >= SortZoneSortChunkSize)
                    {
                        ///Ok we have a list we can moderately size! Lets speed things up and use QuickSort
                        ///and Quick sort even adds a new item a bit faster when we are starting from
                        ///a larger list than 100 to 200 items.
                        ///
                        ///and only do this if always being done on the UI thread (MUST SORT IN UI THREAD & REFLECT ITEM MOVEMENTS!)
                        LastCheckIndex = int.MinValue;
                        if (items.Count >= LargeListLimitWithMergeSelectSort)
                        {
                            ///If this is a larger list we need to do a background transfer copy
                            ///becausee merge select sort is faster than a background sort
                            ListChanged = QuickBackgroundSort(items, EventsTimer,ref ListItemsMoved);
                        }
                        else
                        {
                            ListChanged = MergeSelectSort(items, InformMove, EventsTimer, ref MovedCount,ref ListItemsMoved);
                        }
                    }
                    else
                    {
                        ///We are just doing incremental/interim sorting to make the worklist better so background persist thread
                        ///can update the list faster!
                        ///We are inheriting the prior insert location, so that as we add stuff we are more efficient
                        ///Note that if we hit other deep recursion down the list then we will ratchet back down in the SELECT background sort
                        ///but we want the cursor to loop to the beginning of the list when we get to the end of the list (end with
                        ///entries added at 385,127 but the loop continues until it decides otherwise or it gets bad enough it wont matter
                        ///One of the problems we have is when a small sub-folder's size is updated it can force the parent (which could
                        ///be at the end of the master list, forcing a full sort to avoid forcing a full background to fix it up, which
                        ///is better than thrashing around every single entry in the child list forcing its sort status to be worthless!
                        if (MaxInsertLocationIndex < 0)
                        {
                            MaxInsertLocationIndex = items.Count - 1;
                        }


                        bool SortStopped = SelectSort(items, 0, items.Count - 1, FullSort, MoveInUI,InformMove, LastSortTime, EventsTimer, ref MovedCount, ref LastCheckIndex, ref MaxInsertLocationIndex,ref ListItemsMoved);

                        ListChanged = SortStopped;
                    }
                }

            }//End BlockReentrancy by Using Scope

            return ListChanged;
        }

        /// <summary>
        /// This class is used as a list item to store the origihnal list location to confirm where it was
        /// in the list when we are doing a quicksort against the data while it maybe changing!
        /// </summary>
        ///This will add the item to the debugger display window in C# so you can look at it
        ///while debugging this class if you need to!
        [System.Diagnostics.DebuggerDisplay("{DebuggerDisplayString,nq}")]
        private class FullSortMoveItem : IComparable
        {
            public ItemListData Item { get; private set; }
            public int OrigIndex { get; private set; }

            string DebuggerDisplayString
            {
                get
                {
                    return string.Format("{0}: {1}", OrigIndex, Item.TipText);
                }
            }

            public FullSortMoveItem(ItemListData SrcItem, int SrcIndex)
            {
                Item = SrcItem;
                OrigIndex = SrcIndex;
            }
            public override bool Equals(object obj)
            {
                if (Object.ReferenceEquals(null, obj))
                    return false;

                FullSortMoveItem CmpItem = obj as FullSortMoveItem;

                if (Object.ReferenceEquals(null, CmpItem))
                    return false;

                return Item.Equals(CmpItem.Item);
            }
            public override int GetHashCode()
            {
                return Item.GetHashCode();
            }
            public int CompareTo(object obj)
            {
                if (Object.ReferenceEquals(null, obj))
                    return 1;

                FullSortMoveItem CmpItem = obj as FullSortMoveItem;

                if (Object.ReferenceEquals(null, CmpItem))
                    return 1;

                return Item.CompareTo(CmpItem.Item);
            }
        }

    }//End Class SortedObservableCollection Type Declaration

}
