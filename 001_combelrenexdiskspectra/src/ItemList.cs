/*
 * An abstract base for item list views that holds a container grid, a list source and a type
 * description, and raises five events to subscribers. Each event keeps a private delegate field
 * behind add and remove accessors marked Synchronized, and derived views raise the events through
 * the protected On methods. Disposal, through Dispose or the finalizer, runs DoDisposeWork once,
 * which drops every subscriber so later On calls raise nothing. ItemListFlatView derives from it
 * and passes its arguments straight to the base constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;

using System.Windows;

namespace com.belrenex.diskspectra {
    /// <summary>
    /// Abstract the common features of the item list views in order to
    /// simplify maintenance.
    /// </summary>
    abstract class ItemListView : IDisposable {
        /// <summary>
        /// Guards Dispose so DoDisposeWork runs at most once, whether reached from Dispose or from
        /// the finalizer.
        /// </summary>
        private bool m_Disposed = false;
        private DataProcessorCreatedFunc m_ProcessorCreated;
        public event DataProcessorCreatedFunc ProcessorCreated {
            // Synchronized makes each add and remove accessor in this class lock on the instance,
            // so concurrent subscriptions cannot lose each other's combined delegate.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                m_ProcessorCreated += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                m_ProcessorCreated -= value;
            }
        }
        private EventHandler m_SelectedItemRefreshComplete;
        public event EventHandler SelectedItemRefreshComplete {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                m_SelectedItemRefreshComplete += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                m_SelectedItemRefreshComplete -= value;
            }
        }
        private SelectedItemChangedFunc m_SelectedItemChanged;
        public event SelectedItemChangedFunc SelectedItemChanged {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                m_SelectedItemChanged += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                m_SelectedItemChanged -= value;
            }
        }
        private ExpandItemChangedFunc m_ItemExpanded;
        public event ExpandItemChangedFunc ItemExpanded {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                m_ItemExpanded += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                m_ItemExpanded -= value;
            }
        }
        private ExpandItemChangedFunc m_ItemCollapsed;
        public event ExpandItemChangedFunc ItemCollapsed {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add {
                m_ItemCollapsed += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove {
                m_ItemCollapsed -= value;
            }
        }
        private FSObjTypeDesc m_ObjTypeDesc = null;
        private ItemListSource m_ListSource = null;
        private Grid m_ViewContainer;

        /// <summary>
        /// Holds the same list reference that was passed in, so a later change to that list is seen
        /// by any handler still holding these args.
        /// </summary>
        internal class ItemSelectionChangedEventArgs : EventArgs {
            private List<ItemListData> m_SelectedPath;

            public ItemSelectionChangedEventArgs(List<ItemListData> SelectedPath) {
                m_SelectedPath = SelectedPath;
            }

            public List<ItemListData> SelectedPath { get { return m_SelectedPath; } }
        }

        /// <summary>
        /// Expand and collapse handlers get the path through the base class plus Expanded, which is
        /// true from OnItemExpanded and false from OnItemCollapsed.
        /// </summary>
        internal class ItemExpandChangedEventArgs : ItemSelectionChangedEventArgs {
            public bool Expanded { get; private set; }

            public ItemExpandChangedEventArgs(List<ItemListData> SelectedPath, bool IsExpanded) : base(SelectedPath) {
                Expanded = IsExpanded;
            }
        }

        /// <summary>
        /// Wraps the updater given to OnDataProcessorCreated for ProcessorCreated handlers.
        /// </summary>
        internal class DataProcessorCreatedEventArgs : EventArgs {
            private ItemListDataUpdater m_Processor;

            public DataProcessorCreatedEventArgs(ItemListDataUpdater NewProcessor) {
                m_Processor = NewProcessor;
            }

            public ItemListDataUpdater ProcessorInstance { get { return m_Processor; } }
        }

        protected void OnSelectedItemRefreshComplete() {
            // Reading the field into a local first means a handler removed on another thread
            // between the null check and the call cannot make the call a null invocation; each On
            // method below follows the same pattern.
            System.EventHandler handler = this.m_SelectedItemRefreshComplete;
            if(object.ReferenceEquals(null,handler)) { return; }
            handler(this, new System.EventArgs());
        }

        protected void OnSelectedItemChanged(List<ItemListData> SelectedPath) {
            SelectedItemChangedFunc handler = this.m_SelectedItemChanged;
            if(object.ReferenceEquals(null,handler)) { return; }
            ItemSelectionChangedEventArgs Args = new ItemSelectionChangedEventArgs(SelectedPath);
            handler(this, Args);
        }

        protected void OnItemExpanded(List<ItemListData> SelectedPath) {
            ExpandItemChangedFunc handler = this.m_ItemExpanded;
            if(object.ReferenceEquals(null,handler)) { return; }
            ItemExpandChangedEventArgs ExpandArgs = new ItemExpandChangedEventArgs(SelectedPath, true);
            handler(this, ExpandArgs);
        }

        protected void OnItemCollapsed(List<ItemListData> SelectedPath) {
            ExpandItemChangedFunc handler = this.m_ItemCollapsed;
            if(object.ReferenceEquals(null,handler)) { return; }
            ItemExpandChangedEventArgs ExpandArgs = new ItemExpandChangedEventArgs(SelectedPath, false);
            handler(this, ExpandArgs);
        }

        protected void OnDataProcessorCreated(ItemListDataUpdater NewProcessor) {
            DataProcessorCreatedFunc handler = this.m_ProcessorCreated;
            if(object.ReferenceEquals(null,handler)) { return; }
            handler(this, new DataProcessorCreatedEventArgs(NewProcessor));
        }

        /// <summary>
        /// Stores the three arguments without checking them; they are exposed read-only through
        /// Container, ListSource and ObjTypeDesc.
        /// </summary>
        protected ItemListView(Grid ContainerGrid, ItemListSource ListSource, FSObjTypeDesc TypeDesc) {
            m_ListSource = ListSource;
            m_ObjTypeDesc = TypeDesc;
            m_ViewContainer = ContainerGrid;
        }

        /// <summary>
        /// Protected, so only derived views reach the grid.
        /// </summary>
        protected Grid Container { get { return m_ViewContainer; } }

        public abstract void UpdateView(bool Refresh);

        public abstract void CancelPendingSelect();

        public abstract void SelectDataItem(ItemListData Item);

        /// <summary>
        /// These delegates are nested in ItemListView, so outside code names them with the
        /// ItemListView prefix; the On methods pass this view as sender.
        /// </summary>
        public delegate void DataProcessorCreatedFunc(object sender, DataProcessorCreatedEventArgs args);
        public delegate void ExpandItemChangedFunc(object sender, ItemExpandChangedEventArgs args);
        public delegate void SelectedItemChangedFunc(object sender,ItemSelectionChangedEventArgs args);

        ~ItemListView() {
            // Passes false so an override of DoDisposeWork can tell it was reached from the
            // finalizer rather than from Dispose.
            Dispose(false);
            System.GC.SuppressFinalize(this);
        }

        public ItemListSource ListSource { get { return m_ListSource; } }

        public FSObjTypeDesc ObjTypeDesc { get { return m_ObjTypeDesc; } }

        public void Dispose() {
            Dispose(true);
        }

        private void Dispose(bool Disposing) {
            if(!m_Disposed) {
                // m_Disposed is set only after DoDisposeWork returns, so if that work throws, a
                // later Dispose call runs it again.
                DoDisposeWork(Disposing);
                m_Disposed = true;
            }
        }

        /// <summary>
        /// Clears each event's delegate field, so after disposal the On methods find null and
        /// return without raising; an override has to call this base version to keep that.
        /// </summary>
        protected virtual void DoDisposeWork(bool Disposing) {
            m_ProcessorCreated = null;
            m_SelectedItemRefreshComplete = null;
            m_SelectedItemChanged = null;
            m_ItemExpanded = null;
            m_ItemCollapsed = null;
        }
    }

    /// <summary>
    /// A simple flat list of data items.
    /// </summary>
    class ItemListFlatView : ItemListView {
        public ItemListFlatView(Grid ContainerGrid, ItemListSource ListSource,FSObjTypeDesc TypeDesc) : base(ContainerGrid,ListSource,TypeDesc) {
        }

        public override void UpdateView(bool Refresh) {
        }

        public override void CancelPendingSelect() {
        }

        public override void SelectDataItem(ItemListData Item) {
        }
    }
}
