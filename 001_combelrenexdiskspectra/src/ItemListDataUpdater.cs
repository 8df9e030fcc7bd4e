using System;
using System.Collections.Generic;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Contract for a background updater that keeps registered list items and their sort state
    /// current. Items must be registered, and their children registered separately, before queuing
    /// has any effect. The GUI layer is expected to pair the Inc and Dec tracker calls. While
    /// trackers remain raised, ItemIsProcessing and ItemIsProcessingRoot can keep returning true
    /// even when DataUpdatesPending is false. This lets children finish updating before their
    /// parents are shown. The sort-pending name table holds only a flag per name, with no count for
    /// items with several owners. It therefore suits only simple checks of whether an item is being
    /// modified.
    /// </summary>
    public abstract class ItemListDataUpdater
    {
        #region Properties

        /// <summary>
        /// This property returns whether or not the updater has pending sorts requests.
        /// This can be used to chain the appropriate sorting mechanisms to a user interface system
        /// </summary>
        public abstract bool SortsPending { get; }

        /// <summary>
        /// This property returns whether or not the updater has pending data update requests.
        /// This can be useful for determining when all processing is to be considered completed.
        /// <para />
        /// If no data updates are pending, but the ItemIsProcessingRoot or ItemIsProcessing returns true, it means
        /// the updater is waiting for the GUI layer to call the DecGUIUpdateTrackers call to stop extra ItemIsProcessing
        /// type requests. This ensures that all data items of dependent nodes have a chance to be fully populated
        /// and displayed in a scenario where a data item's children are updated before the item itself.
        /// </summary>
        public abstract bool DataUpdatesPending { get; }

        #endregion

        /// <summary>
        /// This method registers a data item with the updater such that calls
        /// to QueueDataItem will use the supplied item. This should be called
        /// by any subclass when it adds a new data item instance. If the new
        /// item contains children items, this method must be called on those
        /// children items if it is to be a part of the update mechanism.
        /// </summary>
        /// <param name="Item"></param>
        public abstract void RegisterDataItem(ItemListData Item);

        /// <summary>
        /// This method registers a series of data items with the updater such that calls
        /// to QueueDataItem will be automatically processed subsequent to the calling of this method.
        /// If an item in the collection contains a parent which is not registered or will not
        /// be automatically processed, such as having the registered property set to false, or pauseupdates
        /// method called, all dependent data will be updated with the error.
        /// This method is primarily useful for series of sibling data entries which are all
        /// going to require processing. This method performs an equivalent call to RegisterDataItem
        /// on each data item in the supplied list.
        /// <para />
        /// Note: In general, data processing is recursive through ItemListData.AddItem and RemoveItem
        /// methods. However, since this is not the case with a call to this method, the supplied child items
        /// are expected to be complete.
        /// </summary>
        /// <param name="ItemList"></param>
        public abstract void RegisterDataItems(List<ItemListData> ItemList);

        /// <summary>
        /// This method unregisters a data item with the updater such that calls
        /// to QueueDataItem will no longer use the supplied item. This should be called
        /// by any subclass when it removes a previously queued data item instance. If the new
        /// item contains children items, this method must be called on those
        /// children items if they are also to be removed from update mechanism.
        /// </summary>
        /// <param name="Item"></param>
        public abstract void UnRegisterDataItem(ItemListData Item);

        /// <summary>
        /// This method registers a series of data items with the updater such that calls
        /// to QueueDataItem will no longer be automatically processed subsequent to the calling of this method.
        /// This method is primarily useful for removing a series of sibling data entries which are not
        /// going to require processing subsequent to this call. This method performs an equivalent call to
        /// UnRegisterDataItem on each data item in the supplied list.
        /// <para />
        /// Note: In general, data processing is recursive through ItemListData.AddItem and RemoveItem
        /// methods. However, since this is not the case with a call to this method, the supplied child items
        /// are expected to be complete.
        /// </summary>
        /// <param name="ItemList"></param>
        public abstract void UnRegisterDataItems(List<ItemListData> ItemList);

        /// <summary>
        /// This method queues a ItemListData item for evaluation. The layout is determined based
        /// on the concrete implementation.
        /// </summary>
        /// <param name="Item">The data item to be queued for update</param>
        /// <returns>True if the item was queued and layed out fine, otherwise false</returns>
        public abstract bool QueueDataItem(ItemListData Item);

        /// <summary>
        /// This method is called to see if the supplied item is processed by the
        /// data updater thread. If the item itself contains no data, the base item is
        /// checked as well.
        /// </summary>
        /// <param name="Item"></param>
        /// <returns></returns>
        public abstract bool ItemIsProcessingRoot(ItemListData Item);

        /// <summary>
        /// This method is called to see if the supplied item is processed by the
        /// data updater thread. The main difference between this method and
        /// ItemIsProcessingRoot is that if the supplied item itself is not being
        /// processed, but it's owner(s) are, this method returns true. This mimics
        /// the behavior of the GetItemProcessingData method and causes an entire data
        /// subtree to be automatically kept current instead of text updates only on
        /// the root items themselves.
        /// </summary>
        /// <param name="Item"></param>
        /// <returns></returns>
        public abstract bool ItemIsProcessing(ItemListData Item);

        /// <summary>
        /// This method checks to see if the supplied child data contains a parent in its
        /// ownership chain which still has a processing task underway.
        /// </summary>
        /// <returns></returns>
        public abstract bool ParentIsProcessing(ItemListData ChkChildItem);

        /// <summary>
        /// This method remains to implement backwards compatiblity for an earlier implementation.
        /// It is essentially equivalent to:<para />
        /// bool StillNeedsProcessing = ItemIsProcessing(Item);<para />
        /// Updated = CrItems.LastValueUpdated;<para />
        /// </summary>
        /// <param name="Item"></param>
        /// <param name="Updated"></param>
        /// <returns></returns>
        public abstract bool ItemIsProcessing(ItemListData Item, ref int Updated);

        /// <summary>
        /// Returns the processing data for the item and reports through StillProcessing whether
        /// work on it continues. When StillProcessing comes back true, the caller is expected to
        /// lay out the returned content and then call DecGUIUpdateTrackers, or the overload taking
        /// an exception if that layout failed. Skipping that call can leave dependent items
        /// reported as processing. ItemIsProcessing is documented to mirror this method's treatment
        /// of owners, so an item counts as processing when an owner is still being processed.
        /// Implementations should keep the two consistent. Otherwise a subtree may show partial
        /// values or stop refreshing before its parent completes.
        /// </summary>
        public abstract object GetItemProcessingData(ItemListData Item, out bool StillProcessing);

        /// <summary>
        /// Increment processing flag values.
        /// </summary>
        public abstract void IncGUIUpdateTrackers();

        /// <summary>
        /// Decrement processing flag values. This method should be called
        /// if GetItemProcessingData returns StillProcessing and the concrete
        /// subscriber has processed the layout of the CrItems content. This method
        /// exists to ensure that all data of dependent nodes is updated before
        /// parent nodes are shown, for example, parent directory sizes should always
        /// update after all children files are finished updating in size so that there
        /// is no flashing of directory sizes in the user interface.
        /// </summary>
        public abstract void DecGUIUpdateTrackers();

        /// <summary>
        /// Decrement processing flag values with exception handling. This method should be called
        /// if GetItemProcessingData returns StillProcessing and the concrete
        /// subscriver has processed the layout fo the CrItems content, but an error occurred.
        /// This version is mostly equivalent to DecGUIUpdateTrackers, but guarantees that any
        /// dependent item will be handled, including updating their content items to reflect
        /// the exception which ocurred.
        /// </summary>
        /// <param name="ErrInstance">The exception which occurred and was processed, most likely in try/catch block</param>
        public abstract void DecGUIUpdateTrackers(Exception ErrInstance);

        /// <summary>
        /// This method increments pending GUI sorts.
        /// </summary>
        public abstract void IncGUIUpdatePendingSorts();

        /// <summary>
        /// This method decrements pending GUI sorts.
        /// </summary>
        /// <param name="DecCount"></param>
        public abstract void DecGUIUpdatePendingSorts(int DecCount);

        /// <summary>
        /// This method increments the count of pending data updates.
        /// </summary>
        public abstract void IncDataUpdatesPending();

        /// <summary>
        /// This method decrements the count of pending data updates.
        /// </summary>
        public abstract void DecDataUpdatesPending();
        
        /// <summary>
        /// This method adds an item to the hash table mapping the item name to the value true.
        /// This key should only be used for simple tests to see if current data items are modifying
        /// the item to check. There is no record keeping here for items with multiple owners or
        /// content that hasn't returned to the pending ownership lists.
        /// </summary>
        /// <param name="ItemName"></param>
        public abstract void SetItemDataSortsPending(string ItemName);

        /// <summary>
        /// This method removes an item from the hash table mapping item names to the value true.
        /// </summary>
        /// <param name="ItemName"></param>
        public abstract void RemoveItemDataSortsPending(string ItemName);

        /// <summary>
        /// This method checks to see if the item name provided is currently listed as an item where
        /// data modifications are occurring.
        /// </summary>
        /// <param name="ItemName"></param>
        /// <returns></returns>
        public abstract bool IsItemDataSortPending(string ItemName);

        /// <summary>
        /// Pause any active processing threads.
        /// </summary>
        public abstract void PauseProcessing();

        /// <summary>
        /// Continue any paused processing threads.
        /// </summary>
        public abstract void ContinueProcessing();

        /// <summary>
        /// Protected, so only subclasses can construct an updater. The base class holds no state of
        /// its own. Counters, registration tables, threads and pause handling all belong to the
        /// concrete implementation, which must also decide how queued items are laid out and how
        /// errors reach dependent items.
        /// </summary>
        protected ItemListDataUpdater()
        {
        }
    }
}
