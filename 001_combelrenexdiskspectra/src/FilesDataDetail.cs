using System.Collections.Generic;

namespace com.belrenex.diskspectra
{
  /// <summary>
  /// FilesDataDetail is an ItemDataDetail used when the data source is a filesystem list
  /// </summary>
  class FilesDataDetail : ItemDataDetail
  {
    #region Properties

    /// <summary>
    /// Item record
    /// </summary>
    ItemListData m_Item;

    /// <summary>
    /// Item record
    /// </summary>
    public ItemListData ItemInstance { get { return m_Item; } }

    /// <summary>
    /// DataDetail list
    /// </summary>
    public List<ItemDataDetailItem> DetailList
    {
      // Only a DiskFolder has detail rows; any other item gets a new empty list on every read, so
      // rows added to it are lost and the returned list is not shared.
      get { return (m_Item is DiskFolder) ? ((DiskFolder)m_Item).DataDetailList : new List<ItemDataDetailItem>(); }
    }

    #endregion

    #region constructors
    /// <summary>
    /// Create a new FilesDataDetail with the supplied path
    /// </summary>
    /// <param name="Item">The path specified as an ItemListData object</param>
    public FilesDataDetail(ItemListData Item)
    {
      // The item is stored as given, with no null check; a null item yields an empty DetailList.
      m_Item = Item;
    }
    #endregion constructors
  }
}
