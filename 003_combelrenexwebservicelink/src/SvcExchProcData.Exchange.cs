using System;

namespace com.belrenex.web.service.link
{
    public partial class SvcExchProcData
    {
        /// <summary>Checks that the exchange can be hosted in this process.</summary>
        private void CheckHost()
        {
            throw new NotImplementedException();
        }
    }

    public partial class SvcExchInitData
    {
        /// <summary>Turns a reply text of this exchange into the data it carries.</summary>
        public SvcExchProcData SetProcData(string Data)
        {
            throw new NotImplementedException();
        }

        /// <summary>The text that carries a request of this exchange to the server.</summary>
        public string GetProcData(SvcExchClientReq ReqData)
        {
            throw new NotImplementedException();
        }

        /// <summary>The text that closes this exchange with the server.</summary>
        public string GetConcludeData()
        {
            throw new NotImplementedException();
        }
    }

    public partial class SvcExchLink
    {
        /// <summary>The text that opens an exchange in the client's format.</summary>
        public static string GetInitData(SvcClientFormatType FormatType)
        {
            throw new NotImplementedException();
        }

        /// <summary>Turns the server's answer to the opening text into the exchange it starts.</summary>
        public static SvcExchInitData SetInitData(SvcClientFormatType FormatType, string Data)
        {
            throw new NotImplementedException();
        }
    }

    public partial class SvcExchProductResp
    {
        /// <summary>The response document of a product request.</summary>
        public string ResponseText
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>The server's time of the response.</summary>
        public DateTime ResponseTime
        {
            get { throw new NotImplementedException(); }
        }
    }
}

namespace com.belrenex.web.service.link
{
    public partial class SvcExchPingReq
    {
        public SvcExchPingReq() : base(ProcDataType.PingReq)
        {
            throw new NotImplementedException();
        }
    }

    public partial class SvcExchProductReq
    {
        /// <summary>A product request carrying the request document.</summary>
        public SvcExchProductReq(string RequestText) : base(ProcDataType.ProdReq)
        {
            throw new NotImplementedException();
        }
    }

    public partial class SvcExchFileReq
    {
        /// <summary>A files request of the given kind carrying the request document.</summary>
        public SvcExchFileReq(ProcDataType DataType, string RequestText) : base(DataType)
        {
            throw new NotImplementedException();
        }
    }
}
