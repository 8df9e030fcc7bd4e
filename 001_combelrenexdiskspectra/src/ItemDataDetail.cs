/*
 * Pairs one list item with a list of its detail entries, both exposed read-only.
 */
using System.Collections.Generic;

namespace com.belrenex.diskspectra
{
    public interface ItemDataDetail
    {
        ItemListData ItemInstance
        {
            get;
        }

        List<ItemDataDetailItem> DetailList
        {
            get;
        }
}
}
