namespace com.belrenex.web.service.link
{
    /// <summary>The kind of exchange data an SvcExchProcData holds: each request and its reply.</summary>
    public enum ProcDataType
    {
        None = 0,
        InitReq,
        Init,
        PingReq,
        Ping,
        ConcludeReq,
        Conclude,
        ProdReq,
        ProdResp,
        PrepFileBatchReq,
        PrepFileBatchResp,
        PrepFileReq,
        PrepFileResp,
        LoadFileDataReq,
        LoadFileDataResp
    }
}
