/*
 * Holds one list item and exposes its detail rows, which only DiskFolder items supply.
 */
using System.Collections.Generic;
using com.belrenex.diskspectra.data;
using com.belrenex.diskspectra;

namespace com.belrenex.diskspectra
{
    internal class FilesDataDetail : ItemDataDetail
    {
        ItemListData m_Item;

        public FilesDataDetail(ItemListData Item)
            : base()
        {
            m_Item = Item;
        }

        public ItemListData ItemInstance
        {
            get { return this.m_Item; }
        }

        public List<ItemDataDetailItem> DetailList
        {
            get
            {
                // Other item types, and a null item, fall through to a new empty list on every
                // read.
                if (m_Item is DiskFolder)
                    return ((DiskFolder)m_Item).DataDetailList;
                return new List<ItemDataDetailItem>();
            }
        }
    }
}
