/*
 * List of DiskFolder entries; given a root directory, it starts with one entry for it.
 */
using System.Collections.Generic;

namespace com.belrenex.diskspectra
{
  class FoldersList : List<DiskFolder>
  {
    public FoldersList()
    {
    }

    public FoldersList(System.IO.DirectoryInfo RootInfo)
    {
      Add(new DiskFolder(null, RootInfo));
    }
  }
}
