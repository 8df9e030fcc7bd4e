/*
 * Tests that run the product and licence clients and the error-file upload against a local HTTP
 * server. The constructor starts the server on a free loopback port, feeds it an XML data file and
 * an uploads folder, and points the application's service address settings at it. Dispose stops
 * the server and removes the folder. Ask sends one request through LicSvc.ProductRequest and
 * checks the reported response time. The crash test places a record in the registry, sends it with
 * SendErrFiles, then polls until the record is gone and compares the stored uploads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using com.belrenex.diskspectra;
using com.belrenex.diskspectra.link;
using Microsoft.Win32;
using com.belrenex.web.comm.svc.common;
using com.belrenex.web.service.client;
using Xunit;

namespace DiskSpectra.Tests
{
    /// <summary>The web-service jobs, through the clients, against the local stand-in services.</summary>
    public class WebServiceTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own random folder, holding the data file and the uploads.
        /// </summary>
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly WebServices.Server m_Services;
        private readonly Uri m_LicAddress, m_FilesAddress;

        public WebServiceTests()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so the
            // server can bind that port.
            TcpListener FreePort = new TcpListener(IPAddress.Loopback, 0);
            FreePort.Start();
            int Port = ((IPEndPoint)FreePort.LocalEndpoint).Port;
            FreePort.Stop();
            Directory.CreateDirectory(m_Folder);
            string DataFile = Path.Combine(m_Folder, "ServiceData.xml");
            File.WriteAllText(DataFile, "<ServiceData><Messages><ProdMsg><MsgSegments><ProdMsgStr><MsgStr>Spring sale</MsgStr></ProdMsgStr>"
                + "<ProdMsgStr xsi:type=\"ProdMsgLink\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><MsgStr>Shop</MsgStr><StrLink>http%3a%2f%2fshop.example%2f</StrLink></ProdMsgStr>"
                + "</MsgSegments></ProdMsg></Messages><Update Version=\"2.1.0.0\"><ProdMsg><MsgSegments><ProdMsgStr><MsgStr>Version 2.1 is out</MsgStr></ProdMsgStr></MsgSegments></ProdMsg></Update></ServiceData>");
            m_Services = new WebServices.Server(string.Format("http://127.0.0.1:{0}/", Port), DataFile, Path.Combine(m_Folder, "Uploads"));
            m_Services.Start();
            // A run here points the clients' address settings at the stand-in.
            com.belrenex.diskspectra.Properties.Settings.Default.LicSvcAddress = string.Format("http://127.0.0.1:{0}/LicService", Port);
            com.belrenex.diskspectra.Properties.Settings.Default.FilesSvcAddress = string.Format("http://127.0.0.1:{0}/FilesService", Port);
            m_LicAddress = new Uri(com.belrenex.diskspectra.Properties.Settings.Default.LicSvcAddress);
            m_FilesAddress = new Uri(com.belrenex.diskspectra.Properties.Settings.Default.FilesSvcAddress);
        }

        public void Dispose()
        {
            // The server is stopped before its data file and uploads folder are deleted.
            m_Services.Stop();
            Directory.Delete(m_Folder, true);
        }

        private ProdReqResp Ask(ProdReq Request)
        {
            DateTime ResponseTime;
            ProdReqResp Response = LicSvc.ProductRequest(Request, m_LicAddress, null, true, out ResponseTime);
            // The response time must lie within one minute of the current UTC time.
            Assert.True(Math.Abs((DateTime.UtcNow - ResponseTime).TotalMinutes) < 1);
            return Response;
        }

        [Fact]
        public void ProductMessagesAndTheUpdateCheck()
        {
            LicenseLinkInfo Link = FileSLink.AppLicLinkInfo;
            ProdRespMessages Messages = Ask(new ProdVerReqMessages(Link.LicProdReqID, Link.LicProdReqInstID, "2.0.0.0", 1)) as ProdRespMessages;
            Assert.Equal("Spring sale", Messages.Messages[0].MsgSegments[0].MsgStr);
            // UrlDecode turns the escaped link back into the plain address.
            Assert.Equal("http://shop.example/", System.Web.HttpUtility.UrlDecode(((ProdMsgLink)Messages.Messages[0].MsgSegments[1]).StrLink));

            ProdRespUpdates Older = Ask(new ProdVerReqUpdates(Link.LicProdReqID, Link.LicProdReqInstID, "2.0.0.0")) as ProdRespUpdates;
            Assert.Equal("Version 2.1 is out", Older.ProdUpdateMsg.MsgSegments[0].MsgStr);
            ProdRespUpdates Newest = Ask(new ProdVerReqUpdates(Link.LicProdReqID, Link.LicProdReqInstID, "2.1.0.0")) as ProdRespUpdates;
            Assert.Empty(Newest.ProdUpdateMsg.MsgSegments);
        }

        [Fact]
        public void TheLicenceServiceRefusesTrialRegistrationAndConfirmation()
        {
            LicenseLinkInfo Link = FileSLink.AppLicLinkInfo;
            ProdRespTrialLic Trial = Ask(new ProdVerReqTrialLic(Link.LicProdReqID, Link.LicProdReqInstID, "2.0.0.0", Link.LicProdReqVer)) as ProdRespTrialLic;
            // A refused trial request comes back with no licence key.
            Assert.True(string.IsNullOrEmpty(Trial.LicKey));
            ProdRespLicReg Registration = Ask(new ProdVerReqRegLicense(Link.LicProdReqID, Link.LicProdReqInstID, "2.0.0.0", "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY")) as ProdRespLicReg;
            Assert.Equal(0UL, Registration.ConfirmID);
            ProdRespLicRegConfirm Confirm = Ask(new ProdVerReqRegConfirm(Link.LicProdReqID, Link.LicProdReqInstID, "2.0.0.0", 1)) as ProdRespLicRegConfirm;
            Assert.False(Confirm.Confirmed);
            // After all three refusals the application still has no licence.
            Assert.Equal(AppLicenseLevel.NoLicense, FileSLink.LicenseLevel);
        }

        [Fact]
        public void ACrashRecordIsUploadedWholeAtTheNextStartAndCleared()
        {
            string ErrorID;
            FileSLink.RecordAppException(new InvalidOperationException("disk went away"), out ErrorID);
            FileSLink.RecordAppExcOperation("Clearing free space", ref ErrorID);
            string ValueName = "AppErr_" + ErrorID;
            // The first five characters of ErrFilesKeyName are dropped to get the path under
            // LocalMachine.
            RegistryKey ErrKey = Registry.LocalMachine.OpenSubKey(FileSLink.ErrFilesKeyName.Substring(5), true);
            // A dump of the crash, listed with the record's files.
            string Dump = Path.Combine(m_Folder, ErrorID + ".dmp");
            // 150 KB of bytes from a fixed seed, kept in memory for the comparison later.
            byte[] DumpBytes = new byte[150 * 1024];
            new Random(7).NextBytes(DumpBytes);
            File.WriteAllBytes(Dump, DumpBytes);
            // The record value is a list of file paths joined by '|'.
            ErrKey.SetValue(ValueName, ErrKey.GetValue(ValueName) + "|" + Dump);

            // What the start-up offers to send: the listed files of the known kinds.
            List<FileInfo> Listed = new List<string>(((string)ErrKey.GetValue(ValueName)).Split('|')).ConvertAll(f => new FileInfo(f));
            Assert.True(Listed.TrueForAll(f => FSUtil.KnownErrFileTypes.ContainsKey(f.Extension.TrimStart('.'))));
            // Text contents are read now because the upload deletes the files. The dump is
            // compared through DumpBytes.
            string[] Texts = Array.ConvertAll(Listed.ToArray(), f => f.Extension == ".dmp" ? null : File.ReadAllText(f.FullName));
            Assert.True(FSUtil.SendErrFiles(ErrKey, new Dictionary<string, List<FileInfo>> { { ValueName, Listed } }));

            DateTime GiveUp = DateTime.Now.AddSeconds(30);
            // The record is cleared after SendErrFiles returns, so the test polls every 100 ms for
            // up to 30 seconds.
            while (ErrKey.GetValue(ValueName) != null && DateTime.Now < GiveUp)
                System.Threading.Thread.Sleep(100);
            Assert.Null(ErrKey.GetValue(ValueName));
            Assert.True(Listed.TrueForAll(f => !File.Exists(f.FullName)));
            string[] Stored = Directory.GetFiles(Path.Combine(m_Folder, "Uploads"), "*", SearchOption.AllDirectories);
            // The stored dump must match the original byte for byte.
            Assert.Equal(DumpBytes, File.ReadAllBytes(Array.Find(Stored, f => f.EndsWith(".dmp"))));
            for (int i = 0; i < Listed.Count; i++)
                if (Texts[i] != null)
                    Assert.Equal(Texts[i], File.ReadAllText(Array.Find(Stored, f => f.EndsWith(Listed[i].Name))));
        }
    }
}
