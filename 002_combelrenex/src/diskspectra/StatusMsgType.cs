namespace com.belrenex.diskspectra
{
    /// <summary>
    /// defines values indicating which type of message using status bar
    /// </summary>
    enum StatusMsgType
    {
        /// <summary>
        /// FreeSpace and Item values come in current and operation forms. The operation forms
        /// report work in progress.
        /// </summary>
        FreeSpaceCurrent,
        FreeSpaceOperation,
        ItemCurrent,
        ItemSelectOperation,
        ItemFolderOperation,
        ItemFolderTreeOperation
    }
}
