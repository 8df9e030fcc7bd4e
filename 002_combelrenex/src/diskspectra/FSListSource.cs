/*
 * Links one drive to a WPF ObjectDataProvider that builds a FoldersList from the drive's root
 * directory, and wraps items chosen from that list in a FilesDataDetail.
 */
using System.IO;
using System.Windows.Data;
using System.Windows;

namespace com.belrenex.diskspectra
{
    internal class FSListSource : ItemListSource
    {
        private DriveInfo m_DriveData;

        public override ObjectDataProvider DataProvider
        {
            get
            {
                // A new synchronous provider is made on each read; a null drive throws here rather
                // than in the constructor.
                return new ObjectDataProvider() { IsAsynchronous = false, ConstructorParameters = { this.m_DriveData.RootDirectory }, ObjectType = typeof(FoldersList) };
            }
        }

        public DriveInfo DriveData
        {
            get { return this.m_DriveData; }
        }

        public FSListSource(DriveInfo DriveData)
            : base()
        {
            this.m_DriveData = DriveData;
        }

        public override ItemDataDetail GetItemDetail(ItemListData Item)
        {
            return new FilesDataDetail(Item);
        }
    }
}
