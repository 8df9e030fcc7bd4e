/*
 * Lists the work-area modes and the kinds of status message; None is zero, so an unset mode means
 * no active work area.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace com.belrenex.diskspectra
{
    internal enum WorkAreaMode
    {
        None,
        ItemDetail,
        FreeSpace,
        FragmentSearch
    }

    internal enum StatusMsgType
    {
        FreeSpaceCurrent,
        FreeSpaceOperation,
        ItemCurrent,
        ItemSelectOperation,
        ItemFolderOperation,
        ItemFolderTreeOperation
    }
}
