/*
 * Abstract source of an item list's data provider and per-item details.
 */
using System.Windows.Data;

namespace com.belrenex.diskspectra
{
    public abstract class ItemListSource
    {
        public abstract ObjectDataProvider DataProvider { get; }
        public abstract ItemDataDetail GetItemDetail(ItemListData Item);
    }
}
