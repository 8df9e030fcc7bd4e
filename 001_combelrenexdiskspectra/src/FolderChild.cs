using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;
using System.Threading;
using System.Collections.Generic;

namespace com.belrenex.diskspectra
{

  // Contains an item that is used to display information on a specific file or folder collection
  // scoped internal for safety
  internal abstract class FolderChild : ItemListData, INotifyPropertyChanged
  {
    public delegate void
      FolderChildItemNotify (FolderChild ChildItem);

    // Other objects can subscribe to be notified of changes to the ChildItems collection.
    public new static event FolderChildItemNotify ChildItemsChanging;
    public new static event FolderChildItemNotify ChildItemsChanged;

    /// <summary>
    /// Only root items (no parent folder) start out notifiable. Others must set this through the
    /// protected setter before any PropertyChanged is raised.
    /// </summary>
    private volatile bool
      m_PropertyChangeNotifiable;
    public bool PropertyChangeNotifiable
      {
        get { return m_PropertyChangeNotifiable; }
        protected set { m_PropertyChangeNotifiable = value; }
      }

    private volatile object
      m_ChildSortLock;
    private volatile object
      m_ChildSortDataLock;
    private volatile object
      m_ChildListLock;

    /// <summary>
    /// Lazily created using double-checked locking on ObjLock. The field is volatile so a thread
    /// that skips the lock still sees the fully assigned object. The two sibling lock properties
    /// follow the same pattern.
    /// </summary>
    protected object ChildSortDataLock
      {
        get
          {
            if (ReferenceEquals (null, m_ChildSortDataLock))
              {
                lock (ObjLock)
                  {
                    if (ReferenceEquals (null, m_ChildSortDataLock))
                      m_ChildSortDataLock = new object();
                  }
              }
            return m_ChildSortDataLock;
          }
      }

    protected object ChildSortLock
      {
        get
          {
            if (ReferenceEquals (null, m_ChildSortLock))
              {
                lock (ObjLock)
                  {
                    if (ReferenceEquals (null, m_ChildSortLock))
                      m_ChildSortLock = new object();
                  }
              }
            return m_ChildSortLock;
          }
      }

    protected object ChildListLock
      {
        get
          {
            if (ReferenceEquals (null, m_ChildListLock))
              {
                lock (ObjLock)
                  {
                    if (ReferenceEquals (null, m_ChildListLock))
                      m_ChildListLock = new object();
                  }
              }
            return m_ChildListLock;
          }
      }

    public abstract System.Collections.Generic.List<ItemDataDetailItem> DataDetailList
      {
        get;
      }


    /// <summary>
    /// A null ParentFolder marks a root item, and only root items are made notifiable here.
    /// </summary>
    protected FolderChild(ItemListData ParentFolder) : base(ParentFolder)
      {
        // We should always be determining parent status on root classes only
        if (ReferenceEquals (null, ParentFolder))
          m_PropertyChangeNotifiable = true;
      }

    // This is updated every time all display properties are refreshed.
    // This forces a full update if no updates have occurred otherwise (such as processing volume sizes)
    private volatile int
      m_LastAllPropsUpdated = 0;
    // This is the value of the last time all properties were updated in terms of TickCounts.
    // This can be used to compare a start time/end-time to see whether an update should occur.
    protected int LastPropsUpdated
      {
        get
          {
            return m_LastAllPropsUpdated;
          }
      }

    protected abstract bool IsParentProcessing
      {
        get;
      }

    internal virtual void ResetData (bool ResetChildData)
      {
      }

    protected virtual void ResetIsProcessing()
      {
        ResetProcessingID();
      }

    public override string ToString()
      {
        return DisplayName;
      }

    // Forces a manual update of a property, but trigger changes only occur on notifiable instances
    protected override void TriggerPropertyChanged (string propertyName, bool ForceAsynchNotify)
      {
        if (PropertyChangeNotifiable)
          OnPropertyChanged(propertyName, ForceAsynchNotify);
      }

    /// <summary>
    /// Every exception is caught and shown as a message box, so a failure in one refresh does not
    /// take down the calling thread.
    /// </summary>
    internal override void OnAllDisplayPropsChanged (bool DoResetData)
      {
        try
          {
            if (DoResetData)
              ResetData (false);
            // We only reset the actual object data, not the child object data
            // The idea is that we want to get the new object data ASAP
            if (!Application.Current.Dispatcher.CheckAccess()) // If we are not on the UI dispatcher
              LoadProcessingResult (false);
            // The timestamp is recorded before notifications go out, so anything reacting to them
            // already sees the new LastPropsUpdated. Environment.TickCount wraps roughly every
            // 24.9 days, so compare values by difference, not by magnitude.
            m_LastAllPropsUpdated = Environment.TickCount;
            TriggerPropertyChanged ("TipText");
            TriggerPropertyChanged ("Image");
            TriggerPropertyChanged ("DisplayNameBrush");
            TriggerPropertyChanged ("DisplayTitleBrush");
            TriggerPropertyChanged ("ItemBackgroundBrush");
            TriggerPropertyChanged ("TitleText");
            TriggerPropertyChanged ("TitleTextVisibility");
            TriggerPropertyChanged ("NoteText");
            TriggerPropertyChanged ("NoteTextVisibility");
            TriggerPropertyChanged ("DisplayNoteBrush");
            TriggerPropertyChanged ("DisplayOpacity");
          }
        catch (Exception e)
          {
            MessageBox.Show (string.Format ("A general processing error has occurred.  We are sorry for the inconvenience.{0}You may wish to stop and restart Disk Spectra before proceeding.{0}If you continue to see this error, please report the problem to VZ Systems.{0}{0}{1}",
                Environment.NewLine, e.Message), "Processing Error", MessageBoxButton.OK, MessageBoxImage.Hand);
          }
      }

    /// <summary>
    /// Zero forces the next comparison against LastPropsUpdated to treat the properties as stale.
    /// </summary>
    protected void ResetPropsUpdatedTime ()
      {
        m_LastAllPropsUpdated = 0;
      }

    /// <summary>
    /// The comparison is a case-insensitive path-prefix match. An identical path is not a
    /// descendant. A name prefix without a separator, such as C:\AB under C:\A, gives a segment "B"
    /// and then relies on IsChildOf membership. Deeper paths walk one level at a time through
    /// InternalChildItems, so the result depends on those collections already being expanded.
    /// </summary>
    public bool IsDescendentOf (FolderChild CheckParent)
      {
        var
          folderName = CheckParent.FullPathName.ToUpper();
        var
          myFolderName = FullPathName.ToUpper();
        if (myFolderName == folderName)
          return false;
        if (myFolderName.Length < folderName.Length)
          return false; // Can't be parent if shorter
        if (myFolderName.Substring (0, folderName.Length) == folderName)
          {
            var
              PathSegments = myFolderName.Substring (folderName.Length).Split (new char[] {Path.DirectorySeparatorChar}, StringSplitOptions.RemoveEmptyEntries);
            // Might not actually be a direct parent
            if (PathSegments.Length < 1)
              return false; // Shouldn't actually happen
            if (PathSegments.Length == 1) // Direct parent
              return IsChildOf (CheckParent);
            // It's an indirect descendant, so find the parent and recursively call this function
            var
              NextParent = new DiskFolder (CheckParent, new DirectoryInfo (Path.Combine (CheckParent.FullPathName, PathSegments[0])));
            if (CheckParent.InternalChildItems.Contains (NextParent))
              return IsDescendentOf (NextParent);
          }
        return false;
      }

    /// <summary>
    /// The prefix test alone is not enough. The item must actually be in CheckParent's
    /// InternalChildItems to count as a direct child.
    /// </summary>
    public bool IsChildOf (FolderChild CheckParent)
      {
        var
          folderName = CheckParent.FullPathName.ToUpper();
        var
          myFolderName = FullPathName.ToUpper();
        if (myFolderName == folderName)
          return false;
        if (myFolderName.Length < folderName.Length)
          return false; // Can't be parent if shorter
        if (myFolderName.Substring (0, folderName.Length) == folderName)
          if (CheckParent.InternalChildItems.Contains (this)) // If it's the direct parent, return true, for a parent file/folder
            return true;
        return false;
      }

    // This needs to be raised when ObservableCollections specifically change
    // Otherwise, it should be raising whether or not we are directly updating the UI
    public event PropertyChangedEventHandler PropertyChanged;

    // This method is called by the Set accessor of each property.
    private void NotifyPropertyChanged (string propertyName)
      {
        if ("ChildItems" == propertyName) // If the child collection changed
          {
            // The delegate is copied to a local so an unsubscribe on another thread between the
            // check and the call cannot cause a null invocation.
            FolderChildItemNotify // Threaded handling, so save a local copy of the object
              InvokeChangeObject = ChildItemsChanging;
            if (!ReferenceEquals (null, InvokeChangeObject))
              InvokeChangeObject (this);

          }
        try
          {
            var
              Handler = PropertyChanged; // This copies the reference
            // Raise the event in a thread-safe manner
            // This makes passing the message that the item was changed a thread-safe activity
            if (!ReferenceEquals (null, Handler))
              {
                var
                  e = new PropertyChangedEventArgs (propertyName);
                Handler (this, e);
              }
          }
        finally
          {
            if ("ChildItems" == propertyName) // If the child collection changed
              {
                FolderChildItemNotify // Threaded handling, so save a local copy of the object
                  InvokeChangeObject = ChildItemsChanged;
                if (!ReferenceEquals (null, InvokeChangeObject))
                  InvokeChangeObject (this);
              }
          }
      }

    /// <summary>
    /// The handler is called directly only on the application dispatcher's thread when asynchrony
    /// is not forced. Otherwise it is queued to the application dispatcher.
    /// Worker threads therefore always take the queued path.
    /// </summary>
    protected void OnPropertyChanged (string propertyName, bool ForceAsynchNotify)
      {
        if (!ForceAsynchNotify && Application.Current.Dispatcher.CheckAccess()) // If we are on the appropriate dispatcher
          NotifyPropertyChanged (propertyName);
        else
          {
            var
              PassPropertyName = (string)propertyName.Clone();
            // Application.Current must be non-null here, which it is only while a WPF application
            // is running. The lambda captures only the local copy of the property name.
            Application.Current.Dispatcher.BeginInvoke (new ThreadStart (() =>
                {
                  NotifyPropertyChanged (PassPropertyName);
                }));  // Switch to the UI dispatcher prior to calling the local update function
          }
      }

  } // End of class FolderChild
} // End of namespace
