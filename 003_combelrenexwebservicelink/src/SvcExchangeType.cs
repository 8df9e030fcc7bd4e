using com.belrenex.service.exchange;

namespace com.belrenex.web.service.link
{
    /// <summary>
    /// The managed twin of SvcExchgType: the same members with the same numbers, since one is
    /// cast to the other by value.
    /// </summary>
    public enum SvcExchangeType
    {
        CexInit = SvcExchgType.CexInit,
        SexInit = SvcExchgType.SexInit,
        CexPing = SvcExchgType.CexPing,
        SexPing = SvcExchgType.SexPing,
        CexCloseStart = SvcExchgType.CexCloseStart,
        SexClose = SvcExchgType.SexClose,
        CexProduct = SvcExchgType.CexProduct,
        SexProduct = SvcExchgType.SexProduct,
        CexPrepFileBat = SvcExchgType.CexPrepFileBat,
        SexPrepFileBat = SvcExchgType.SexPrepFileBat,
        CexPrepFile = SvcExchgType.CexPrepFile,
        SexPrepFile = SvcExchgType.SexPrepFile,
        CexLoadFileData = SvcExchgType.CexLoadFileData,
        SexLoadFileData = SvcExchgType.SexLoadFileData
    }
}
