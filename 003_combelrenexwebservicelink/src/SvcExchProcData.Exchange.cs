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
