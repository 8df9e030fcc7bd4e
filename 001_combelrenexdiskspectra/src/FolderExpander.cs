using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Generic;

namespace com.belrenex.diskspectra
{

  // This class manages the expansion of a single folder.  A collection containing all children on the folder is returned to be displayed.
  internal class FolderExpander : ItemDataThreadExpander < DirectoryInfo >
  {

    /// <summary>
    /// Guards s_ActiveExpanders so increments, decrements and the transition checks happen
    /// atomically across expander threads.
    /// </summary>
    private static object
      s_ClassLock = new object ();

    // The following variables are to track the expanders so that the main window knows whether expanders are active.
    // This is based on the view as to whether show the expanding list or the standard list.
    private static int
      s_ActiveExpanders = 0;
    private ProcessVolumeSizes.VolumeProcessingPauser
      m_Pauser;
    public static event System.EventHandler
      ExpandersStateChanged;

    private static object ClassLock { get { return s_ClassLock; } }

    private static void OnExpandersChanged()
      {
        var Handler = ExpandersStateChanged; // This copies the reference

        // Raise the event in a thread-safe manner
        if (ReferenceEquals (null, Handler))
          return;

        Handler (null, new EventArgs ());
      }

    /// <summary>
    /// The event is raised only on the 0 to 1 and 1 to 0 transitions, so listeners see one change
    /// per idle/active switch, not one per expander. A decrement at zero is ignored, so the count
    /// never goes negative.
    /// </summary>
    private static void UpdatedExpanders (bool AddNewExpanding)
      {
        var EventExpanders = false;

        lock (ClassLock)
          {
            if (AddNewExpanding)
              {
                if (++s_ActiveExpanders == 1)
                    EventExpanders = true;
              }
            else if (s_ActiveExpanders > 0)
              {
                if (--s_ActiveExpanders == 0)
                  EventExpanders = true;
              }
          } // End of lock

        // Raised outside the lock so handlers that read ExpandersActive or start new expanders
        // cannot deadlock on ClassLock.
        if (EventExpanders)
          OnExpandersChanged();
      }

    public static bool ExpandersActive
      {
        get
          {
            bool
              active;
            lock (ClassLock)
              active = (s_ActiveExpanders > 0); // > 0 means that there are active expanders

            return active;
          }
      }

    // Constructor
    public FolderExpander (ItemListData ParentFolder, DirectoryInfo DirInfo, ProcessVolumeSizes SizeProcessor) : base (ParentFolder, DirInfo)
      {
        // Counted before anything else so ExpandersActive is true for the whole lifetime of this
        // instance. Dispose balances this with one decrement.
        UpdatedExpanders (true);
        // With no size processor there is nothing to pause, and m_Pauser stays null.
        if (!ReferenceEquals (null, SizeProcessor))
          m_Pauser = SizeProcessor.GetPauser();
      }


    protected override void Dispose (bool disposing)
      {
        UpdatedExpanders (false);
        // Releases the pause if the expand results were never computed.
        ReleasePauser ();
        base.Dispose (disposing);
      }

    // The pauser is taken out of the field first, so the expand and Dispose never both release it.
    private void ReleasePauser ()
      {
        var Pauser = System.Threading.Interlocked.Exchange (ref m_Pauser, null);
        if (!ReferenceEquals (null, Pauser))
          Pauser.Dispose();
      }

    /// <summary>
    /// Runs the directory listing and sort while size processing is paused. The finally block
    /// releases the pause whether the listing succeeds or throws, for example on an access-denied
    /// folder.
    /// </summary>
    protected override SortedObservableCollection<ItemListData> GetExpandResults
      ()
      {
        try
          {
            var
              results = new SortedObservableCollection<ItemListData>();
            // The list is built only when a DataUpdater exists, so the processor status update is
            // skipped entirely otherwise.
            var
              MyLists = (ItemListData.DataUpdater == null) ? null : new List<ItemListData>();
            var
              MyParent = ParentInfo;

            int
              MaxSortThreads = 0;
            int
              CurrentSortThreads = -1;
            bool
              EntireCollectionSorted = false;
            // Get the expand info on the collection
            if (!ReferenceEquals (null, MyParent))
              {
                var
                  newList = MyParent.GetDirectories();
                for (int i = 0; i < newList.Length; i += 1) // For each Directory that exists, add it to the list
                  {
                    var
                      newData = new DiskFolder (ParentItem, newList[i]);
                    results.Add (newData);
                    if (!ReferenceEquals (null, MyLists))
                      MyLists.Add (newData);
                  }
              }
            if (!ReferenceEquals (null, MyLists))
              DiskFolder.UpdateListDataProcessorStatus (MyLists, true, false, true, ItemListData.ProcessingPriority.Immediate); // Priority should be immediate
            results.Sort (true, false, false, DateTime.UtcNow, false, false, EventsMonitor.GetGUIMonitor(-1), ref MaxSortThreads, ref CurrentSortThreads, ref EntireCollectionSorted);
            return results;
          }
        finally
          {
            ReleasePauser ();
          }
      }
  } // End of class FolderExpander


} // End of namespace
