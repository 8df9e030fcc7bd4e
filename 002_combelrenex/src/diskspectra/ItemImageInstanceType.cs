namespace com.belrenex.diskspectra
{
    /// <summary>
    /// defines common image values
    /// </summary>
    public enum ItemImageInstanceType
    {
        /// <summary>
        /// disk drive image
        /// </summary>
        DiskDrive,
        /// <summary>
        /// file image
        /// </summary>
        File,
        /// <summary>
        /// folder image
        /// </summary>
        Folder,
        /// <summary>
        /// expand folder image
        /// </summary>
        OpenFolder,
        /// <summary>
        /// special image mounted folder
        /// </summary>
        MountFolder,
        /// <summary>
        /// special image junction folder
        /// </summary>
        JunctionFolder,
        /// <summary>
        /// instance with original or new fill image
        /// </summary>
        FillSizeFolder,
        /// <summary>
        /// isntance with updated image
        /// </summary>
        UpdatedFillSizeFolder,
        /// <summary>
        /// defines fill instance at end with sorting on
        /// </summary>
        DoneFillSizeFolder,
        /// <summary>
        /// new file after defrag looked
        /// </summary>
        NewFile,
        /// <summary>
        /// new folder after defrag looked
        /// </summary>
        NewFolder,
        /// <summary>
        /// special image junction file
        /// </summary>
        JunctionFile,
        /// <summary>
        /// special image compressed file
        /// </summary>
        CompressFile,
        /// <summary>
        /// special image compressed folder
        /// </summary>
        CompressFolder,
        /// <summary>
        /// special image compressed open folder
        /// </summary>
        CompressOpenFolder,
        /// <summary>
        /// special image encrypted file
        /// </summary>
        EncryptFile,
        /// <summary>
        /// special image encrypted folder
        /// </summary>
        EncryptFolder,
        /// <summary>
        /// special image open encrypted folder
        /// </summary>
        EncryptOpenFolder,
    }

    /// <summary>
    /// defines image scaling used when building list with file or folder instances
    /// </summary>
    public enum ItemImageScale
    {
        /// <summary>
        /// Listed from smallest to largest, so comparing values follows image size.
        /// </summary>
        Small,
        MidSmall,
        Larger
    }
}
