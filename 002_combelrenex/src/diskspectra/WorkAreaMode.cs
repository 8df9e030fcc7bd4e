namespace com.belrenex.diskspectra
{
    /// <summary>
    /// defines different types of file space report display
    /// </summary>
    enum WorkAreaMode
    {
        /// <summary>
        /// default no parameter selected
        /// </summary>
        None,
        /// <summary>
        /// current instance is set to unqiue file system object type
        /// </summary>
        /// <remarks>
        /// contains only detail list display
        /// </remarks>
        ItemDetail,
        /// <summary>
        /// free space is current instance
        /// </summary>
        FreeSpace,
        /// <summary>
        /// find file or folder fragments is current instance
        /// </summary>
        FragmentSearch
    }
}
