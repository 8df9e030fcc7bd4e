// Stand-in for the licence and files web services: one small SOAP 1.2 server on this machine for
// both contracts (licence: Init/Process/Conclude; upload: Init/Process/PrepBatch/PrepFile/LoadData/
// Conclude). Every licence request (trial key, registration, confirmation) is refused; product
// messages and the update check are answered from ServiceData.xml; uploaded files are stored whole
// in the folder it is given.
//   mono WebServices.exe http://127.0.0.1:8731/ [ServiceData.xml] [upload folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace WebServices
{
    public class Server
    {
        private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace Addressing = "http://www.w3.org/2005/08/addressing";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        private const string LicenseNs = "com.belrenex.service.license";
        private const string UploadNs = "com.belrenex.service.upload";

        private readonly HttpListener m_Listener = new HttpListener();
        private readonly XElement m_Data;
        private readonly string m_UploadFolder;
        private readonly object m_Lock = new object();
        private readonly HashSet<string> m_Sessions = new HashSet<string>();
        // Per file id: where it is stored, how long it is, and the next sequence expected.
        private readonly Dictionary<long, UploadFile> m_Uploads = new Dictionary<long, UploadFile>();
        private long m_LastID;
        private const int c_IntervalSize = 64 * 1024;

        private class UploadFile
        {
            public string Path;
            public long Length;
            public int NextSequence;
        }

        public Server(string Prefix, string DataFile, string UploadFolder)
        {
            m_Data = XElement.Load(DataFile);
            m_UploadFolder = UploadFolder;
            m_Listener.Prefixes.Add(Prefix);
        }

        public void Start()
        {
            m_Listener.Start();
            m_Listener.BeginGetContext(OnRequest, null);
        }

        public void Stop()
        {
            m_Listener.Close();
        }

        public static void Main(string[] args)
        {
            string Home = AppDomain.CurrentDomain.BaseDirectory;
            Server Services = new Server(args.Length > 0 ? args[0] : "http://127.0.0.1:8731/",
                args.Length > 1 ? args[1] : Path.Combine(Home, "ServiceData.xml"),
                args.Length > 2 ? args[2] : Path.Combine(Home, "Uploads"));
            Services.Start();
            Console.WriteLine("Serving on {0}; press Enter to stop.", args.Length > 0 ? args[0] : "http://127.0.0.1:8731/");
            Console.ReadLine();
            Services.Stop();
        }

        private void OnRequest(IAsyncResult Result)
        {
            HttpListenerContext Context;
            try
            {
                Context = m_Listener.EndGetContext(Result);
                m_Listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            try
            {
                XDocument Request;
                using (Stream Body = Context.Request.InputStream)
                    Request = XDocument.Load(Body);
                XElement Operation = Request.Root.Element(Soap + "Body").Elements().First();
                string AnswerText = Answer(Operation);
                string MessageID = (string)Request.Root.Element(Soap + "Header")?.Element(Addressing + "MessageID");
                XNamespace Ns = Operation.Name.Namespace;
                string Op = Operation.Name.LocalName;
                XElement Header = new XElement(Soap + "Header",
                    new XElement(Addressing + "Action", new XAttribute(Soap + "mustUnderstand", "1"),
                        string.Format("{0}/{1}/{2}Response", Ns.NamespaceName, Ns.NamespaceName == LicenseNs ? "LicService" : "UploadService", Op)));
                if (MessageID != null)
                    Header.Add(new XElement(Addressing + "RelatesTo", MessageID));
                XDocument Reply = new XDocument(new XElement(Soap + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "s", Soap), new XAttribute(XNamespace.Xmlns + "a", Addressing),
                    Header,
                    new XElement(Soap + "Body", new XElement(Ns + (Op + "Response"), new XElement(Ns + (Op + "Result"), AnswerText)))));
                byte[] Bytes = Encoding.UTF8.GetBytes(Reply.ToString(SaveOptions.DisableFormatting));
                Context.Response.ContentType = "application/soap+xml; charset=utf-8";
                Context.Response.ContentLength64 = Bytes.Length;
                Context.Response.OutputStream.Write(Bytes, 0, Bytes.Length);
            }
            catch (Exception)
            {
                Context.Response.StatusCode = 500;
            }
            Context.Response.Close();
        }

        /// <summary>The text that answers one operation: an exchange envelope.</summary>
        private string Answer(XElement Operation)
        {
            XElement Env = XElement.Parse(Operation.Elements().First().Value);
            string Type = (string)Env.Attribute("Type");
            string Session = (string)Env.Attribute("Session");
            if (Type == "CexInit")
            {
                Session = Guid.NewGuid().ToString("D");
                lock (m_Lock)
                    m_Sessions.Add(Session);
                return Envelope("SexInit", Session, null, (string)Env.Attribute("Format"));
            }
            lock (m_Lock)
            {
                if (Session == null || !m_Sessions.Contains(Session))
                    throw new InvalidOperationException("No such session");
            }
            switch (Type)
            {
                case "CexCloseStart":
                    lock (m_Lock)
                        m_Sessions.Remove(Session);
                    return Envelope("SexClose", Session, null, null);
                case "CexPing":
                    return Envelope("SexPing", Session, null, null);
                case "CexProduct":
                    return Envelope("SexProduct", Session, LicenseAnswer(XElement.Parse(Env.Value)), null);
                case "CexPrepFileBat":
                    return Envelope("SexPrepFileBat", Session, PrepBatch(XElement.Parse(Env.Value)), null);
                case "CexPrepFile":
                    return Envelope("SexPrepFile", Session, PrepFile(XElement.Parse(Env.Value)), null);
                case "CexLoadFileData":
                    XElement FileData = Operation.Elements().Skip(1).FirstOrDefault();
                    return Envelope("SexLoadFileData", Session,
                        LoadData(XElement.Parse(Env.Value), FileData == null ? new byte[0] : Convert.FromBase64String(FileData.Value)), null);
            }
            throw new InvalidOperationException("Unknown exchange " + Type);
        }

        private static string Envelope(string Type, string Session, string Text, string Format)
        {
            XElement Env = new XElement("SvcExch", new XAttribute("Type", Type), new XAttribute("Session", Session),
                new XAttribute("Time", DateTime.UtcNow.ToString("o")));
            if (Format != null)
                Env.Add(new XAttribute("Format", Format));
            if (Text != null)
                Env.Add(new XText(Text));
            return Env.ToString(SaveOptions.DisableFormatting);
        }

        private static string Exchange(string Root, string TypeName, XElement Request, params object[] Content)
        {
            XElement Answer = new XElement(TypeName, new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
                Request.Element("ProductID"), Request.Element("ProductInstID"), Content);
            return new XElement(Root, Answer).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Answers a LicExch request: messages, updates, or a refused licence request.</summary>
        private string LicenseAnswer(XElement LicExch)
        {
            XElement Request = LicExch.Elements().First();
            switch (Request.Name.LocalName)
            {
                case "ProdVerReqMessages":
                    return Exchange("LicExch", "ProdRespMessages", Request, new XElement("Messages", m_Data.Element("Messages").Elements()));
                case "ProdVerReqUpdates":
                    XElement Update = m_Data.Element("Update");
                    bool Newer = new Version((string)Update.Attribute("Version")) > new Version((string)Request.Element("ProductVer"));
                    return Exchange("LicExch", "ProdRespUpdates", Request,
                        new XElement("ProdUpdateMsg", Newer ? Update.Element("ProdMsg").Elements() : new[] { new XElement("MsgSegments") }));
                case "ProdVerReqTrialLic":
                    return Exchange("LicExch", "ProdRespTrialLic", Request, new XElement("LicKey", string.Empty));
                case "ProdVerReqRegLicense":
                    return Exchange("LicExch", "ProdRespLicReg", Request, new XElement("RegisterTime", DateTime.UtcNow.ToString("o")),
                        new XElement("ConfirmID", 0), new XElement("ProdRegMsg", "The license key was not accepted."),
                        new XElement("ProdRegActivation", string.Empty), new XElement("ProdRegCount", 0));
                case "ProdVerReqRegConfirm":
                    return Exchange("LicExch", "ProdRespLicRegConfirm", Request, new XElement("Confirmed", false),
                        new XElement("ProdConfirmMsg", "The license was not confirmed."));
            }
            throw new InvalidOperationException("Unknown request " + Request.Name.LocalName);
        }

        /// <summary>A batch of files: each named file that has a length gets an id.</summary>
        private string PrepBatch(XElement FileExch)
        {
            XElement Batch = FileExch.Element("FileReqBatch");
            string[] Names = Batch.Element("FileNames").Elements().Select(e => e.Value).ToArray();
            long[] Lengths = Batch.Element("FileLengths").Elements().Select(e => (long)e).ToArray();
            long BatchID;
            List<XElement> ValidNames = new List<XElement>(), IDs = new List<XElement>();
            lock (m_Lock)
            {
                BatchID = ++m_LastID;
                string BatchFolder = Path.Combine(m_UploadFolder, BatchID.ToString());
                Directory.CreateDirectory(BatchFolder);
                for (int i = 0; i < Names.Length && i < Lengths.Length; i++)
                {
                    long FileID = ++m_LastID;
                    // The client's path may use either separator; only the file name is kept.
                    string Name = Names[i].Substring(Names[i].LastIndexOfAny(new[] { '\\', '/' }) + 1);
                    m_Uploads[FileID] = new UploadFile { Path = Path.Combine(BatchFolder, Name), Length = Lengths[i] };
                    File.WriteAllBytes(m_Uploads[FileID].Path, new byte[0]);
                    ValidNames.Add(new XElement("string", Names[i]));
                    IDs.Add(new XElement("long", FileID));
                }
            }
            return new XElement("FileExch", new XElement("FileReqBatchResp", new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
                new XElement("BatchInstID", Guid.NewGuid()), new XElement("BatchID", BatchID),
                new XElement("ValidFileNames", ValidNames), new XElement("FileIDs", IDs))).ToString(SaveOptions.DisableFormatting);
        }

        private static int ChunkCount(long Length)
        {
            return (int)((Length + c_IntervalSize - 1) / c_IntervalSize);
        }

        /// <summary>One file of a batch: the chunk size and how many chunks it takes.</summary>
        private string PrepFile(XElement FileExch)
        {
            long FileID = (long)FileExch.Element("FileReqFilePrep").Element("LoadID");
            UploadFile Upload;
            lock (m_Lock)
                Upload = m_Uploads[FileID];
            int Count = ChunkCount(Upload.Length);
            return new XElement("FileExch", new XElement("FileReqFilePrepResp",
                new XElement("InitLoadSequence", 0), new XElement("IntervalSize", c_IntervalSize), new XElement("SequenceCount", Count)))
                .ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>One chunk of a file, stored in order; 0 when taken.</summary>
        private string LoadData(XElement FileExch, byte[] Data)
        {
            XElement Load = FileExch.Element("FileReqFileLoad");
            long FileID = (long)Load.Element("LoadID");
            int Sequence = (int)Load.Element("SequenceID");
            long Result = 0;
            UploadFile Upload;
            lock (m_Lock)
            {
                Upload = m_Uploads[FileID];
                if (Sequence != Upload.NextSequence || Data.Length != (int)Load.Element("DataSize"))
                    Result = 1;
                else
                {
                    using (FileStream Stored = new FileStream(Upload.Path, FileMode.Append))
                        Stored.Write(Data, 0, Data.Length);
                    Upload.NextSequence++;
                }
            }
            long Remaining = Upload.Length - new FileInfo(Upload.Path).Length;
            int Count = ChunkCount(Upload.Length);
            return new XElement("FileExch", new XElement("FileReqFileLoadResp",
                new XElement("LoadResult", Result), new XElement("SequenceRemainingCount", Count - Upload.NextSequence),
                new XElement("SizeRemaining", (int)Remaining))).ToString(SaveOptions.DisableFormatting);
        }
    }
}
