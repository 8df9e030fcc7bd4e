/*
 * Folder list that is either empty or starts with a single parentless DiskFolder for a given root
 * directory.
 */
using System.Collections.Generic;
using System.IO;
namespace com.belrenex.diskspectra
{
    class FoldersList : List<DiskFolder>
    {
        public FoldersList() : base() { }
        public FoldersList(DirectoryInfo RootInfo)
            : base()
        {
            this.Add(new DiskFolder(null, RootInfo));
        }
    }
}
