/*
 * Names the icon variants an item can show (drive, file and folder with their open, mount,
 * junction, fill-size, new, compressed and encrypted forms) and the scales they come in.
 */
using System.Windows;
using System.Windows.Controls;


namespace com.belrenex.diskspectra
{
    public enum ItemImageInstanceType
    {
        DiskDrive,
        File,
        Folder,
        OpenFolder,
        MountFolder,
        JunctionFolder,
        FillSizeFolder,
        UpdatedFillSizeFolder,
        DoneFillSizeFolder,
        NewFile,
        NewFolder,
        JunctionFile,
        CompressFile,
        CompressFolder,
        CompressOpenFolder,
        EncryptFile,
        EncryptFolder,
        EncryptOpenFolder,
    };

    /// <summary>
    /// Three sizes ordered smallest to largest; Small is zero and so the default.
    /// </summary>
    public enum ItemImageScale
    {
        Small,
        MidSmall,
        Larger
    }
}
