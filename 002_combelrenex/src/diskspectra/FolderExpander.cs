/*
 * Lists a folder's immediate subdirectories as a sorted collection of DiskFolder entries, and
 * keeps a process-wide count of live expanders. The constructor raises that count and may take a
 * pauser from the size processor, and Dispose lowers it. ExpandersStateChanged fires only when the
 * count moves from zero to one or back to zero. GetExpandResults builds the entries, sorts them,
 * and releases the pauser when it finishes, whether it returns or throws.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.IO;

namespace com.belrenex.diskspectra
{
    internal class FolderExpander : ItemDataThreadExpander<DirectoryInfo>
    {
        static private object s_ClassLock = new object();
        /// <summary>
        /// Number of expanders constructed but not yet disposed, read and written only under
        /// ClassLock.
        /// </summary>
        static private int s_ActiveExpanders = 0;

        static public event EventHandler ExpandersStateChanged;

        static private object ClassLock
        {
            get
            {
                return s_ClassLock;
            }
        }   
        static private void OnExpandersChanged()
        {
            // Copied to a local so the handler list cannot turn null between the check and the
            // call; the sender is null because the event is static.
            EventHandler FolderExpanders = ExpandersStateChanged;
            if (null == FolderExpanders)
                return;

            FolderExpanders(null, new EventArgs());
        }
        static private void UpdatedExpanders(bool AddNewExpanding)
        {
            bool FireEvent=false;
            
            lock (ClassLock)
            {
                if (AddNewExpanding)
                {
                    // Only the first expander fires the event: going from 0 to 1 fires it, but
                    // going from 1 to 2 does not.
                    if (++s_ActiveExpanders == 1)
                    {
                        FireEvent = true;
                    }
                }
                else
                {
                    // Extra Dispose calls cannot push the count below zero, so going from 0 does
                    // not fire the event again.
                    if (s_ActiveExpanders > 0)
                    {
                        if (--s_ActiveExpanders == 0)
                        {
                            FireEvent = true;
                        }
                    }
                }
            }
            // The event is raised after ClassLock is released, so handlers run without holding it.
            if (FireEvent)
            {
                OnExpandersChanged();
            }
        }
        static public bool ExpandersActive
        {
            get
            {
                bool Result;

                lock (ClassLock)
                {
                    Result = ( s_ActiveExpanders > 0 );
                }
                return Result;
            }
        }
        public FolderExpander(ItemListData ParentFolder, DirectoryInfo DirInfo, ProcessVolumeSizes SizeProcessor) : base(ParentFolder, DirInfo)
        {
            UpdatedExpanders(true);
            if (null != SizeProcessor)
            {
                m_Pauser = SizeProcessor.GetPauser();
            }
        }
        protected override void Dispose(bool disposing)
        {
            UpdatedExpanders(false);
            base.Dispose(disposing);
        }
        override protected SortedObservableCollection<ItemListData> GetExpandResults()
        {
            try
            {
                SortedObservableCollection<ItemListData> ExpandResults = new SortedObservableCollection<ItemListData>();
                // The list for registering new entries is built only when DataUpdater is set.
                List<ItemListData> NewItems = (null == ItemListData.DataUpdater ) ? null : new List<ItemListData>();
                DirectoryInfo dInfo = ParentInfo;
                if (null != dInfo)
                {
                    DirectoryInfo[] DirList = dInfo.GetDirectories();
                    foreach (DirectoryInfo dInfoChild in DirList)
                    {
                        DiskFolder Entry = new DiskFolder(ParentItem, dInfoChild);
                        ExpandResults.Add(Entry);
                        if (null != NewItems)
                        {
                            NewItems.Add(Entry);
                        }
                    }
                }
                if (null != NewItems)
                {
                    DiskFolder.UpdateListDataProcessorStatus(NewItems, true, false,true, ItemListData.ProcessingPriority.Immediate);
                }
                int LastCheckIndex = 0;
                int MaxInsertLocationIndex = -1;
                bool ListItemsMoved=false;

                // These flags (full, not inline, no UI moves, no move notices) take Sort's plain
                // List.Sort path. Because LastCheckIndex starts at 0, the already-sorted pre-check
                // is skipped.
                ExpandResults.Sort(true, false, false, DateTime.UtcNow, false,false, EventsMonitor.GetGUIMonitor(-1L), ref LastCheckIndex, ref MaxInsertLocationIndex,ref ListItemsMoved);

                return ExpandResults;
            }//End Try Block for cleanup
            finally
            {
                ///Stop using user pauser 
                if (null != m_Pauser)
                {
                    // Cleared after disposal so a later call does not dispose the same pauser
                    // twice.
                    m_Pauser.Dispose();
                    m_Pauser = null;
                }

            }
        }

        /// <summary>
        /// Stays null when no size processor was passed to the constructor.
        /// </summary>
        private ProcessVolumeSizes.VolumeProcessingPauser m_Pauser;

    }//End Class
}
