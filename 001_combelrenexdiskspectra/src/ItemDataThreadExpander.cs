/*
 * Runs a subclass-supplied expansion of a parent item on a background thread and passes the
 * resulting sorted collection to ExpandCompleted subscribers. Start launches the worker and sets
 * an app-starting cursor override, which the completion handler releases after notifying
 * subscribers.
 */
using System.Windows.Input;
using System.ComponentModel;

namespace com.belrenex.diskspectra
{
    abstract class ItemDataThreadExpander <ParentTypeInfo>: BackgroundWorker
    {
        private ParentTypeInfo m_ParentInfo;
        private ItemListData m_ParentItem;
        /// <summary>
        /// ID returned by FSUtil.IncMouseOverride in Start and handed back to DecMouseOverride on
        /// completion.
        /// </summary>
        private long m_WaitCursorID;

        public delegate void ExpandComplete(object sender, RunWorkerCompletedEventArgs ResultArgs);
        ExpandComplete dg;

        public event ExpandComplete ExpandCompleted
        {
            add
            {
                // Locking on this instance keeps concurrent subscribe and unsubscribe calls from
                // losing handlers.
                lock (this)
                {
                    dg += value;
                }
            }
            remove
            {
                lock (this)
                {
                    dg -= value;
                }
            }
        }

        public ItemDataThreadExpander(ItemListData ParentItem, ParentTypeInfo ParentInfo)
        {
            m_ParentInfo = ParentInfo;
            m_ParentItem = ParentItem;

            DoWork += new DoWorkEventHandler(DataExpander_DoWork);
            RunWorkerCompleted += new RunWorkerCompletedEventHandler(DataExpander_RunWorkerCompleted);
        }

        void DataExpander_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // The local copy keeps a handler removed between the null test and the call from
                // causing a null invocation.
                ExpandComplete r = dg;
                if (!object.ReferenceEquals(null, r))
                {
                    r(this, e);
                }
            }
            finally
            {
                // Inside finally, so the cursor override is released even if a subscriber throws.
                FSUtil.DecMouseOverride(m_WaitCursorID);
            }
        }

        void DataExpander_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread; subscribers receive this collection as ResultArgs.Result.
            e.Result = GetExpandResults();
        }
        protected abstract SortedObservableCollection<ItemListData> GetExpandResults();

        public ParentTypeInfo ParentInfo
        {
            get { return m_ParentInfo; }
        }

        public ItemListData ParentItem
        {
            get { return m_ParentItem; }
        }

        public void Start()
        {
            RunWorkerAsync();
            m_WaitCursorID = FSUtil.IncMouseOverride(Cursors.AppStarting);
        }
    }
}
