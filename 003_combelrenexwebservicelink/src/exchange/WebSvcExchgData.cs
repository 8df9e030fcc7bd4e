using System.Runtime.InteropServices;

namespace com.belrenex.service.exchange
{
    /// <summary>
    /// The head of every exchange message: its kind. Each message kind below starts with it, so a
    /// pointer to one is also a pointer to this head.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WebSvcExchgData
    {
        public SvcExchgType ExchgType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WebSvcExchgServerData
    {
        public WebSvcExchgData Head;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WebSvcExchgPingData
    {
        public WebSvcExchgData Head;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WebSvcExchgConcludeResp
    {
        public WebSvcExchgData Head;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WebSvcExchgProdResp
    {
        public WebSvcExchgData Head;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WebSvcExchgFileResp
    {
        public WebSvcExchgData Head;
    }
}
