/*
 * Sort orders for folder contents: Default, then an ascending and descending pair for each key.
 */
using System.Windows.Controls;

namespace com.belrenex.diskspectra
{
    enum FolderContentOrder
    {
        /// <summary>
        /// Counting from Default at zero, every Asc value is odd and its Desc partner follows it,
        /// e.g. NameAsc 1, NameDesc 2.
        /// </summary>
        Default, NameAsc, NameDesc, AttrAsc, AttrDesc, SizeAsc, SizeDesc, ChangeAsc
            , ChangeDesc, FragmentAsc, FragmentDesc, FragCountAsc, FragCountDesc, NotesAsc
            , NotesDesc, RatioAsc, RatioDesc, UsedAsc, UsedDesc, OwnerAsc, OwnerDesc
            , SecurityIDAsc, SecurityIDDesc, SecurityIntegrityAsc, SecurityIntegrityDesc, QuotaIDAsc
            , QuotaIDDesc, QuotaAsc, QuotaDesc, QuotaRatioAsc, QuotaRatioDesc, ClustersAsc
            , ClustersDesc
    }
}
