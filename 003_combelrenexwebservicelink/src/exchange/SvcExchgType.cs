namespace com.belrenex.service.exchange
{
    /// <summary>
    /// The kinds of message in an exchange: each client (Cex) message and the server (Sex) reply
    /// to it.
    /// </summary>
    public enum SvcExchgType
    {
        CexInit = 1,
        SexInit = 2,
        CexPing = 3,
        SexPing = 4,
        CexCloseStart = 5,
        SexClose = 6,
        CexProduct = 7,
        SexProduct = 8,
        CexPrepFileBat = 9,
        SexPrepFileBat = 10,
        CexPrepFile = 11,
        SexPrepFile = 12,
        CexLoadFileData = 13,
        SexLoadFileData = 14
    }
}
