using System;
using System.Globalization;
using System.Xml.Linq;
using com.belrenex.service.exchange;

namespace com.belrenex.web.service.link
{
    // The exchange's envelope: each string that Init, Process and Conclude carry is one element
    //   <SvcExch Type="CexProduct" Format="WSol" Session="{session id}" Time="{UTC time}">document</SvcExch>
    // Type is the SvcExchgType of the message, Format the client's format (Init only), Session the
    // id the server gave at Init, Time the server's time (answers only), and the text the LicExch
    // or FileExch document the message carries.
    public partial class SvcExchProcData
    {
        internal const string EnvelopeName = "SvcExch";

        /// <summary>
        /// The exchange keeps its messages in this process's memory and needs no other host, so
        /// there is nothing that could be missing.
        /// </summary>
        private void CheckHost()
        {
        }

        /// <summary>The document an answer carries.</summary>
        public unsafe string ResponseText
        {
            get { return WebSvcExchg.Text(Data()); }
        }

        /// <summary>The server's time when it answered (UTC).</summary>
        public unsafe DateTime ResponseTime
        {
            get { return WebSvcExchg.Time(Data()); }
        }

        internal static string Envelope(SvcExchgType Type, string Session, string Text, SvcClientFormatType? Format = null)
        {
            XElement Env = new XElement(EnvelopeName, new XAttribute("Type", Type.ToString()));
            if (Format.HasValue)
                Env.Add(new XAttribute("Format", Format.Value.ToString()));
            if (Session != null)
                Env.Add(new XAttribute("Session", Session));
            if (!string.IsNullOrEmpty(Text))
                Env.Add(new XText(Text));
            return Env.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Reads an envelope; null when the text is not one.</summary>
        internal static XElement ReadEnvelope(string Text)
        {
            try
            {
                XElement Env = XElement.Parse(Text ?? string.Empty);
                return (Env.Name.LocalName == EnvelopeName) ? Env : null;
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
        }

        internal static SvcExchgType? EnvelopeType(XElement Env)
        {
            SvcExchgType Type;
            return Enum.TryParse((string)Env.Attribute("Type"), out Type) ? Type : (SvcExchgType?)null;
        }
    }

    public partial class SvcExchInitData
    {
        internal unsafe string Session
        {
            get { return WebSvcExchg.Text(Data()); }
        }

        /// <summary>The Process text that carries a request in this session.</summary>
        public unsafe string GetProcData(SvcExchClientReq Request)
        {
            WebSvcExchgData* ReqData = Request.GetExchgData();
            return Envelope(ReqData->ExchgType, Session, WebSvcExchg.Text(ReqData));
        }

        /// <summary>The Conclude text that closes this session.</summary>
        public string GetConcludeData()
        {
            return Envelope(SvcExchgType.CexCloseStart, Session, null);
        }

        /// <summary>
        /// Turns an answer of this session into the data it carries; null when the text is not an
        /// answer of this session.
        /// </summary>
        public unsafe SvcExchProcData SetProcData(string Data)
        {
            XElement Env = ReadEnvelope(Data);
            if (Env == null || (string)Env.Attribute("Session") != Session)
                return null;
            SvcExchgType? Type = EnvelopeType(Env);
            if (!Type.HasValue)
                return null;
            DateTime Time;
            if (!DateTime.TryParse((string)Env.Attribute("Time"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out Time))
                Time = DateTime.UtcNow;
            WebSvcExchgData* Answer = WebSvcExchg.Create(Type.Value, Env.Value, Time);
            switch (Type.Value)
            {
                case SvcExchgType.SexPing: return new SvcExchClientPing((WebSvcExchgPingData*)Answer);
                case SvcExchgType.SexClose: return new SvcExchConcludeData((WebSvcExchgConcludeResp*)Answer);
                case SvcExchgType.SexProduct: return new SvcExchProductResp((WebSvcExchgProdResp*)Answer);
                case SvcExchgType.SexPrepFileBat: return new SvcExchFileResp(ProcDataType.PrepFileBatchResp, (WebSvcExchgFileResp*)Answer);
                case SvcExchgType.SexPrepFile: return new SvcExchFileResp(ProcDataType.PrepFileResp, (WebSvcExchgFileResp*)Answer);
                case SvcExchgType.SexLoadFileData: return new SvcExchFileResp(ProcDataType.LoadFileDataResp, (WebSvcExchgFileResp*)Answer);
            }
            Module1.delete(Answer);
            return null;
        }
    }

    public partial class SvcExchPingReq
    {
        public unsafe SvcExchPingReq() : base(ProcDataType.PingReq)
        {
            AssignData(WebSvcExchg.Create(SvcExchgType.CexPing, null, DateTime.UtcNow));
        }
    }

    public partial class SvcExchProductReq
    {
        /// <summary>A licence-service request carrying a LicExch document.</summary>
        public unsafe SvcExchProductReq(string RequestText) : base(ProcDataType.ProdReq)
        {
            AssignData(WebSvcExchg.Create(SvcExchgType.CexProduct, RequestText, DateTime.UtcNow));
        }
    }

    public partial class SvcExchFileReq
    {
        /// <summary>
        /// A files-service request carrying a FileExch document: a batch, a file or a file's data
        /// (PrepFileBatchReq, PrepFileReq or LoadFileDataReq).
        /// </summary>
        public unsafe SvcExchFileReq(ProcDataType DataType, string RequestText) : base(DataType)
        {
            SvcExchgType Type = (DataType == ProcDataType.PrepFileBatchReq) ? SvcExchgType.CexPrepFileBat
                : (DataType == ProcDataType.PrepFileReq) ? SvcExchgType.CexPrepFile : SvcExchgType.CexLoadFileData;
            AssignData(WebSvcExchg.Create(Type, RequestText, DateTime.UtcNow));
        }
    }
}
