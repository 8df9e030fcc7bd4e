/*
 * Defines the item kinds, object categories and folder sort orders the program uses; each enum
 * starts with an Unknown or Default member at zero, so an unset field falls back to it.
 */
namespace com.belrenex.diskspectra
{
    public enum FSItemType
    {
        Unknown,
        Folder,
        File,
        RegKey,
        Process,
        Thread,
        ProcessToken,
        ThreadToken,
        WindowStation,
        Desktop
    };

    public enum FSObjType
    {
        Unknown,
        Folders,
        RegKeys,
        Processes,
        Windows,
        Shares,
        Printers,
        Services
    };

    /// <summary>
    /// Sort keys come in Asc/Desc pairs after Default, so every Asc value is odd and its Desc is
    /// one higher: NameAsc is 1 and NameDesc 2, ClustersAsc 31 and ClustersDesc 32; inserting a
    /// member shifts the values after it.
    /// </summary>
    internal enum FolderContentOrder
    {
        Default,
        NameAsc,
        NameDesc,
        AttrAsc,
        AttrDesc,
        SizeAsc,
        SizeDesc,
        ChangeAsc,
        ChangeDesc,
        FragmentAsc,
        FragmentDesc,
        FragCountAsc,
        FragCountDesc,
        NotesAsc,
        NotesDesc,
        RatioAsc,
        RatioDesc,
        UsedAsc,
        UsedDesc,
        OwnerAsc,
        OwnerDesc,
        SecurityIDAsc,
        SecurityIDDesc,
        SecurityIntegrityAsc,
        SecurityIntegrityDesc,
        QuotaIDAsc,
        QuotaIDDesc,
        QuotaAsc,
        QuotaDesc,
        QuotaRatioAsc,
        QuotaRatioDesc,
        ClustersAsc,
        ClustersDesc
    };

}
