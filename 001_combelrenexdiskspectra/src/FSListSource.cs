using System.IO;
using System.Windows.Data;

namespace com.belrenex.diskspectra
{
  /// <summary>
  /// FSListSource is a list of filesystem paths
  /// </summary>
  class FSListSource : ItemListSource
  {
    #region Properties

    /// <summary>
    /// The data provider for this source
    /// </summary>
    public override ObjectDataProvider DataProvider
    {
      get
      {
            // A new provider is built on every read, so each binding gets its own FoldersList.
            // Because it is synchronous, the root folder is built on the calling thread.
            return new ObjectDataProvider
            { 
                IsAsynchronous = false,
                ConstructorParameters = { m_DriveData.RootDirectory }, ObjectType = typeof (FoldersList) 
            };

      }
    }

    /// <summary>
    /// Drive information
    /// </summary>
    public DriveInfo DriveData
    {
      get { return m_DriveData; }
    }
    DriveInfo m_DriveData;

    #endregion
    #region constructors

    /// <summary>
    /// Create an FS list source reference from the path supplied
    /// </summary>
    /// <param name="DriveData">The DriveInfo reference</param>
    public FSListSource(DriveInfo DriveData)
    {
      // A null drive is not rejected here; DataProvider would then fail when it reads
      // RootDirectory.
      this.m_DriveData = DriveData;
    }

    #endregion

    #region methods

    /// <summary>
    /// Create a FilesDataDetail from the ListItem supplied
    /// </summary>
    /// <param name="Item">An item from this ListSource</param>
    /// <returns>An ItemDataDetail</returns>
    public override ItemDataDetail GetItemDetail(ItemListData Item)
    {
      // Every call returns a new detail object, even for the same item.
      return new FilesDataDetail(Item);
    }
    #endregion
  }
}
