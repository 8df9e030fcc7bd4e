/*
 * Contract pairing a list item with its detail rows, as returned by GetItemDetail.
 */
using System.Collections.Generic;
using com.belrenex.diskspectra.data;
using com.belrenex.diskspectra;

namespace com.belrenex.diskspectra
{
    public interface ItemDataDetail
    {
        ItemListData ItemInstance { get; }

        List<ItemDataDetailItem> DetailList { get; }
    }
}
