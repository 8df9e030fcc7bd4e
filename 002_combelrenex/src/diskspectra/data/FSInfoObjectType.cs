namespace com.belrenex.diskspectra.data
{
    /// <summary>
    /// defines file system ojbect type
    /// </summary>
    public enum FSInfoObjectType
    {
        /// <summary>
        /// indicates object is folder reference
        /// </summary>
        Folder,
        /// <summary>
        /// indicates normal file reference
        /// </summary>
        File
    }
}
