/*
 * Client for a licensing web service over WCF. It is built like the file service client but uses
 * LicServiceClient and the WSol exchange format. CallService builds the binding, runs Init,
 * Process and Conclude with stage events, and returns the unwrapped reply. PingService and
 * ProductRequest wrap a request and cast the reply to the type they expect.
 */
using System;
using System.ServiceModel;
using com.belrenex.web.service.link;

namespace com.belrenex.web.service.client
{
    public static class LicSvc
    {
        public delegate void OpCallback(ProcDataType DataType, Uri DestAddress);

        public static event OpCallback InitStarting;

        public static event OpCallback InitDone;

        public static event OpCallback ProcessingStarting;

        public static event OpCallback ProcessingDone;

        public static event OpCallback ConcludeStarting;

        public static event OpCallback ConcludeDone;

        /// <summary>
        /// https gets transport security with no client credential; any other scheme gets none. A
        /// null WebProxyAddress falls back to the default system proxy. OpenTimeout is 1 minute 30
        /// seconds.
        /// </summary>
        private static SvcExchProcData CallService(SvcExchClientReq SrcData, Uri DestAddress, Uri WebProxyAddress, bool ByPassProxyOnLocal)
        {
            SvcExchProcData RespData = null;
            EndpointAddress epa = new EndpointAddress(DestAddress);
            WSHttpBinding wsb = new WSHttpBinding();
            if (epa.Uri.Scheme.ToLower() == "https")
            {
                wsb.Security.Mode = SecurityMode.Transport;
                wsb.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            }
            else
            {
                wsb.Security.Mode = SecurityMode.None;
            }
            wsb.OpenTimeout = new TimeSpan(0, 1, 30);
            if (null == WebProxyAddress)
            {
                wsb.BypassProxyOnLocal = ByPassProxyOnLocal;
                wsb.UseDefaultWebProxy = true;
            }
            else
            {
                wsb.ProxyAddress = WebProxyAddress;
                wsb.BypassProxyOnLocal = ByPassProxyOnLocal;
                wsb.UseDefaultWebProxy = false;
            }
            using (com.belrenex.diskspectra.appclient.LicServiceClient WsProxy = new com.belrenex.diskspectra.appclient.LicServiceClient(wsb, epa))
            {
                if (null != InitStarting) { InitStarting(SrcData.DataType, DestAddress); }
                // Init uses the WSol format. A null parsed reply throws after InitDone fires and
                // before the try, so Conclude doesn't run.
                using (SvcExchInitData SrcInitData = SvcExchLink.SetInitData(SvcClientFormatType.WSol, WsProxy.Init(SvcExchLink.GetInitData(SvcClientFormatType.WSol))))
                {
                    if (null != InitDone) { InitDone(SrcData.DataType, DestAddress); }
                    if (null == SrcInitData) { throw new ApplicationException("Unable to establish communication with the web server"); }
                    try
                    {
                        if (null != ProcessingStarting) { ProcessingStarting(SrcData.DataType, DestAddress); }
                        // Any failure, including a throwing ProcessingStarting handler, becomes an
                        // ApplicationException wrapping the original.
                        RespData = SrcInitData.SetProcData(WsProxy.Process(SrcInitData.GetProcData(SrcData)));
                    }
                    catch (Exception ex) { throw new ApplicationException("There was an error communicating with the web server", ex); }
                    finally
                    {
                        // Each of these steps swallows its own exceptions, so Conclude is still
                        // attempted after a failed Process. ConcludeDone below is unguarded, and
                        // its exception can replace a pending one.
                        try { if (null != ProcessingDone) { ProcessingDone(SrcData.DataType, DestAddress); } }
                        catch { ; }
                        try { if (null != ConcludeStarting) { ConcludeStarting(SrcData.DataType, DestAddress); } }
                        catch { ; }
                        try
                        {
                            using (SrcInitData.SetConcludeData(WsProxy.Conclude(SrcInitData.GetConcludeData())))
                            { ; }
                        }
                        catch { ; }
                        if (null != ConcludeDone) { ConcludeDone(SrcData.DataType, DestAddress); }
                    }
                }
            }
            return RespData;
        }

        public static SvcExchClientPing PingService(Uri DestAddress, Uri WebProxyAddress, bool ByPassProxyOnLocal)
        {
            // Returns null when the reply isn't an SvcExchClientPing.
            return CallService(new SvcExchPingReq(), DestAddress, WebProxyAddress, ByPassProxyOnLocal) as SvcExchClientPing;
        }

        /// <summary>
        /// RequestData is serialized to a string under the LicExch tag and sent as an
        /// SvcExchProductReq. If the reply isn't an SvcExchProductResp, ResponseTime is
        /// DateTime.MinValue and null is returned. Otherwise ResponseText is parsed with the same
        /// tag, and the result is null if the parsed object isn't a ProdReqResp.
        /// </summary>
        public static com.belrenex.web.comm.svc.common.ProdReqResp ProductRequest(com.belrenex.web.comm.svc.common.ProdReq RequestData, Uri DestAddress, Uri WebProxyAddress, bool ByPassProxyOnLocal, out DateTime ResponseTime)
        {
            SvcExchProductResp RespData = CallService(new SvcExchProductReq(com.belrenex.web.comm.svc.common.SvcExchgXML.StringExchangeData(RequestData, "LicExch")), DestAddress, WebProxyAddress, ByPassProxyOnLocal) as SvcExchProductResp;
            if (null == RespData)
            {
                ResponseTime = DateTime.MinValue;
                return null;
            }
            else
            {
                ResponseTime = RespData.ResponseTime;
                return com.belrenex.web.comm.svc.common.SvcExchgXML.ParseExchangeData(RespData.ResponseText, "LicExch") as com.belrenex.web.comm.svc.common.ProdReqResp;
            }
        }
    }
}
