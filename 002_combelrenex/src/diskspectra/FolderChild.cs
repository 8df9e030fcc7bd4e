/*
 * Abstract base for items in a folder tree that raise property-change notices for a WPF view.
 * Derived classes supply detail data and processing state and call OnAllDisplayPropsChanged to
 * refresh every display property at once. Each notice goes through TriggerPropertyChanged, which
 * drops it until PropertyChangeNotifiable is set. It then reaches OnPropertyChanged and
 * NotifyPropertyChanged, which run either inline or through the UI dispatcher. A "ChildItems"
 * change is also bracketed by static ChildItemsChanging and ChildItemsChanged events shared by
 * every instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;

namespace com.belrenex.diskspectra
{
    internal abstract class FolderChild : ItemListData, INotifyPropertyChanged
    {
        /// <summary>
        /// Volatile so that a flag set on one thread is seen by threads that raise notices.
        /// </summary>
        private volatile bool m_PropertyChangeNotifiable;
        public bool PropertyChangeNotifiable
        {
            get { return m_PropertyChangeNotifiable; }
            protected set { m_PropertyChangeNotifiable = value; }
        }

        /// <summary>
        /// The three lock objects are created lazily on first use, so items that never sort or
        /// touch their child list never allocate them.
        /// </summary>
        private volatile object m_ChildSortLock;
        private volatile object m_ChildSortDataLock;
        private volatile object m_ChildListLock;

        protected object ChildSortDataLock
        {
            // Double-checked creation under ObjLock. The second null test stops two racing threads
            // from each making a lock object and then locking on different ones.
            get
            {
                if (object.ReferenceEquals(null, m_ChildSortDataLock))
                {
                    lock (ObjLock)
                    {
                        if (object.ReferenceEquals(null, m_ChildSortDataLock))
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
                if (object.ReferenceEquals(null, m_ChildSortLock))
                {
                    lock (ObjLock)
                    {
                        if (object.ReferenceEquals(null, m_ChildSortLock))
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
                if (object.ReferenceEquals(null, m_ChildListLock))
                {
                    lock (ObjLock)
                    {
                        if (object.ReferenceEquals(null, m_ChildListLock))
                            m_ChildListLock = new object();
                    }
                }
                return m_ChildListLock;
            }
        }

        /// <summary>
        /// A root item, with a null parent, sends notices from the start. Any other item stays
        /// silent until a derived class sets PropertyChangeNotifiable.
        /// </summary>
        protected FolderChild(ItemListData ParentFolder)
            : base(ParentFolder)
        {
            if (object.ReferenceEquals(null, ParentFolder))
                m_PropertyChangeNotifiable = true;
        }

        public abstract List<ItemDataDetailItem> DataDetailList { get; }

        public delegate void FolderChildItemNotify(FolderChild ChildItem);

        public static event FolderChildItemNotify ChildItemsChanging;
        public static event FolderChildItemNotify ChildItemsChanged;

        /// <summary>
        /// Holds the Environment.TickCount of the last full display refresh, or 0 after
        /// ResetPropsUpdatedTime.
        /// </summary>
        private volatile int m_LastAllPropsUpdated;
        protected int LastPropsUpdated
        {
            get { return m_LastAllPropsUpdated; }
        }

        protected abstract bool IsParentProcessing { get; }
        
        internal virtual void ResetData(bool ResetChildData)
        {
        }

        protected virtual void ResetIsProcessing()
        {
            this.ResetProcessingID();
        }

        public override string ToString()
        {
            return DisplayName;
        }

        protected override void TriggerPropertyChanged(string propertyName, bool ForceAsynchNotify)
        {
            if (PropertyChangeNotifiable)
                OnPropertyChanged(propertyName, ForceAsynchNotify);
        }

        /// <summary>
        /// On a worker thread while the application is running, the processing result is loaded
        /// before notices go out. Any exception is shown to the user in a message box and is not
        /// rethrown.
        /// </summary>
        internal override void OnAllDisplayPropsChanged(bool DoResetData)
        {
            try
            {
                if (DoResetData)
                    ResetData(false);

                if (Application.Current != null && !Application.Current.Dispatcher.CheckAccess())
                    LoadProcessingResult(false);

                // Stamped before the notices are raised, so handlers that read LastPropsUpdated
                // see the new time.
                this.m_LastAllPropsUpdated = Environment.TickCount;
                
                this.TriggerPropertyChanged("TipText");

                this.TriggerPropertyChanged("Image");


                this.TriggerPropertyChanged("DisplayNameBrush");
                this.TriggerPropertyChanged("DisplayTitleBrush");
                this.TriggerPropertyChanged("ItemBackgroundBrush");


                this.TriggerPropertyChanged("TitleText");
                this.TriggerPropertyChanged("TitleTextVisibility");


                this.TriggerPropertyChanged("NoteText");
                this.TriggerPropertyChanged("NoteTextVisibility");
                this.TriggerPropertyChanged("DisplayNoteBrush");

                this.TriggerPropertyChanged("DisplayOpacity");
            }
            catch(Exception ex)
            {
                MessageBox.Show(string.Format("A general processing error has occurred." +
                    "  " +
                    "We are sorry for the inconvenience.{0}" +
                    "You may wish to stop and restart Disk Spectra before proceeding.{0}" +
                    "If you continue to see this error, please report the problem to Brightfield Software.{0}" +
                    "{0}{1}", Environment.NewLine, ex.Message), "Processing Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sets the stamp to 0, so LastPropsUpdated reads 0 until the next
        /// OnAllDisplayPropsChanged.
        /// </summary>
        protected void ResetPropsUpdatedTime()
        {
            this.m_LastAllPropsUpdated = 0;
        }



        /// <summary>
        /// Compares paths case-insensitively and walks down one level at a time. For example, with
        /// CheckParent "C:\A" and this "C:\A\B\C", the remainder "\B\C" splits into ["B","C"]. A
        /// DiskFolder for "C:\A\B" is built, and if CheckParent's child list contains a matching
        /// item, the test repeats from there. When one piece is left, IsChildOf gives the answer.
        /// </summary>
        public bool IsDescendentOf(FolderChild CheckParent)
        {
            string CheckPath = CheckParent.FullPathName.ToUpper();
            string ThisPath = this.FullPathName.ToUpper();

            // An item is never its own descendant, and a shorter path cannot lie below a longer
            // one.
            if (ThisPath == CheckPath) return false;
            if (ThisPath.Length < CheckPath.Length) return false;

            if (ThisPath.Substring(0, CheckPath.Length) == CheckPath)
            {
                string[] pathPieces = ThisPath.Substring(CheckPath.Length).Split(new char[] { System.IO.Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                if (pathPieces.Length < 1) return false;

                if (pathPieces.Length == 1)
                    return this.IsChildOf(CheckParent);

                DiskFolder ChildParent = new DiskFolder(CheckParent, new DirectoryInfo(Path.Combine(CheckParent.FullPathName, pathPieces[0])));

                if (CheckParent.InternalChildItems.Contains(ChildParent))
                    return this.IsDescendentOf(ChildParent);
            }

            return false;
        }
        /// <summary>
        /// True only when this path is longer than CheckParent's, begins with it
        /// case-insensitively, and this item is in CheckParent's child list.
        /// </summary>
        public bool IsChildOf(FolderChild CheckParent)
        {
            string CheckPath = CheckParent.FullPathName.ToUpper();
            string ThisPath = this.FullPathName.ToUpper();

            if (ThisPath == CheckPath) return false;
            if (ThisPath.Length < CheckPath.Length) return false;

            if (ThisPath.Substring(0, CheckPath.Length) == CheckPath)
            {
                if(CheckParent.InternalChildItems.Contains(this))
                    return true;
            }

            return false;
        }


        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// For "ChildItems", listeners of the static events hear of the change before and after the
        /// instance PropertyChanged handlers run.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            const string childItemsChanged = "ChildItems";

            if (childItemsChanged == propertyName)
            {
                FolderChildItemNotify ItemChanging = ChildItemsChanging;
                if (!object.ReferenceEquals(null, ItemChanging))
                    ItemChanging(this);
            }

            try
            {
                // Copies the handler to a local first, so a handler removed on another thread
                // between the null test and the call does no harm.
                PropertyChangedEventHandler PropChanged = this.PropertyChanged;
                if (null != PropChanged)
                    PropChanged(this, new PropertyChangedEventArgs(propertyName)); 
            }
            finally
            {
                // Raised in finally, so ChildItemsChanged still fires when a PropertyChanged
                // handler throws.
                if (childItemsChanged == propertyName)
                {                
                    FolderChildItemNotify ItemChanged = ChildItemsChanged;
                    if (!object.ReferenceEquals(null, ItemChanged))
                        ItemChanged(this);
                }
            }        
        }

        protected void OnPropertyChanged(string propertyName, bool ForceAsynchNotify)
        {
            // When ForceAsynchNotify is true, the notice is queued on the UI dispatcher.
            if (!ForceAsynchNotify && Dispatcher.CurrentDispatcher.CheckAccess())
            {
                NotifyPropertyChanged(propertyName);
            }
            else
            {
                // Falls back to the current thread's dispatcher when no Application exists.
                Dispatcher uiDispatcher = Application.Current != null ? Application.Current.Dispatcher : Dispatcher.CurrentDispatcher;
                uiDispatcher.BeginInvoke(new Action(() => NotifyPropertyChanged(propertyName)));
            }
        }
    }
}
