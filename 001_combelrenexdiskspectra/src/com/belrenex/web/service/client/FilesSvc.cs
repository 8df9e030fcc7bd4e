/*
 * Sends files and pings to an upload web service over WCF. CallService builds a WSHttpBinding from
 * the address scheme and proxy settings, then runs Init, Process and Conclude on one client,
 * raising the static stage events around each step. SendFiles keeps only existing files, hands
 * them with a shared FileXFerResults to CallSendService, and maps any exception to code -1.
 * FileXFerResult and FileXFerResults hold per-file and batch timing and codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using com.belrenex.web.comm.svc.common;
using com.belrenex.web.service.link;

namespace com.belrenex.web.service.client
{
    public static partial class FilesSvc
    {
        public delegate void OpCallback(ProcDataType DataType, Uri DestAddress);
        public delegate void FileOpCallback(string FileName, Uri DestAddress);
        public delegate void FileOpCompleteCallback(string FileName, Uri DestAddress, long SetCode);
        public delegate void FileOpProgressCallback(string FileName, Uri DestAddress, int Intervals, int CurrentInterval);

        /// <summary>
        /// XFerEnd stays DateTime.MaxValue until SetResultCode runs. ResultCode defaults to 0, the
        /// value SaveResult counts as success, so a result saved before its code is set counts as a
        /// success.
        /// </summary>
        public class FileXFerResult
        {
            public string FileName { get; private set; }
            public DateTime XFerStart { get; private set; }
            public DateTime XFerEnd { get; private set; }
            public long ResultCode { get; private set; }
            public long FileSize { get; private set; }

            public FileXFerResult(FileInfo FileInstance)
            {
                FileName = FileInstance.FullName;
                FileSize = FileInstance.Length;
                XFerStart = DateTime.UtcNow;
                XFerEnd = DateTime.MaxValue;
            }

            /// <summary>
            /// Sets the code and stamps XFerEnd with the current UTC time; a later call overwrites
            /// both.
            /// </summary>
            public void SetResultCode(long SetCode)
            {
                ResultCode = SetCode;
                XFerEnd = DateTime.UtcNow;
            }
        }

        public class FileXFerResults
        {
            public DateTime XFerStart { get; private set; }
            public DateTime XFerEnd { get; private set; }
            public long ResultCode { get; private set; }
            public int SuccessCount { get; private set; }
            public List<FileXFerResult> Transfers { get; private set; }

            public FileXFerResults()
            {
                XFerStart = DateTime.UtcNow;
                Transfers = new List<FileXFerResult>();
            }

            /// <summary>
            /// A requested 0 becomes -2 when any saved transfer failed: with 3 saved and 2 at code
            /// 0, SuccessCount 2 &lt; 3 gives -2. A nonzero code such as -1 is kept as given. Save
            /// every result before calling this.
            /// </summary>
            public void SetResultCode(long SetCode)
            {
                ResultCode = SetCode;
                if ((0 == ResultCode) && (SuccessCount < Transfers.Count)) { ResultCode = -2; }
                XFerEnd = DateTime.UtcNow;
            }

            /// <summary>
            /// SuccessCount reads the code at save time, so changing the result's code later
            /// doesn't update it.
            /// </summary>
            public void SaveResult(FileXFerResult Result)
            {
                Transfers.Add(Result);
                if (0 == Result.ResultCode) { ++SuccessCount; }
            }
        }

        public static event OpCallback InitStarting;

        public static event OpCallback InitDone;

        public static event OpCallback ProcessingStarting;

        public static event OpCallback ProcessingDone;

        public static event OpCallback ConcludeStarting;

        public static event OpCallback ConcludeDone;

        public static event OpCallback FileBatchStarting;

        public static event OpCallback FileBatchDone;

        public static event FileOpCallback FileSendStart;

        public static event FileOpCompleteCallback FileSendComplete;

        public static event FileOpProgressCallback FileSendProgress;

        /// <summary>
        /// Builds a new binding and client for each call. https gets transport security without a
        /// client credential; other schemes get none. A null proxy address uses the default system
        /// proxy, otherwise the given proxy is used, and ByPassProxyOnLocal applies either way.
        /// OpenTimeout is 1 minute 30 seconds.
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
            using (com.belrenex.diskspectra.fileappclient.UploadServiceClient WsProxy = new com.belrenex.diskspectra.fileappclient.UploadServiceClient(wsb, epa))
            {
                if (null != InitStarting) { InitStarting(SrcData.DataType, DestAddress); }
                // A null parsed Init reply throws after InitDone has already fired. That throw is
                // outside the try below, so Conclude is skipped in that case.
                using (SvcExchInitData SrcInitData = SvcExchLink.SetInitData(SvcClientFormatType.WSolFile, WsProxy.Init(SvcExchLink.GetInitData(SvcClientFormatType.WSolFile))))
                {
                    if (null != InitDone) { InitDone(SrcData.DataType, DestAddress); }
                    if (null == SrcInitData) { throw new ApplicationException("Unable to establish communication with the web server"); }
                    try
                    {
                        if (null != ProcessingStarting) { ProcessingStarting(SrcData.DataType, DestAddress); }
                        // Any failure here, including one thrown by a ProcessingStarting handler,
                        // is rethrown as ApplicationException with the original as the inner
                        // exception.
                        RespData = SrcInitData.SetProcData(WsProxy.Process(SrcInitData.GetProcData(SrcData)));
                    }
                    catch (Exception ex) { throw new ApplicationException("There was an error communicating with the web server", ex); }
                    finally
                    {
                        // Conclude runs after Process whether it succeeded or not. This handler,
                        // ConcludeStarting and the Conclude call each swallow their own exceptions
                        // so the next step still runs.
                        try { if (null != ProcessingDone) { ProcessingDone(SrcData.DataType, DestAddress); } }
                        catch { ; }
                        try { if (null != ConcludeStarting) { ConcludeStarting(SrcData.DataType, DestAddress); } }
                        catch { ; }
                        try
                        {
                            // The Conclude reply is parsed and disposed at once; its content isn't
                            // used.
                            using (SrcInitData.SetConcludeData(WsProxy.Conclude(SrcInitData.GetConcludeData())))
                            { ; }
                        }
                        catch { ; }
                        // This step isn't guarded like the ones above. A throwing ConcludeDone
                        // handler propagates, and after a Process failure its exception replaces
                        // the ApplicationException.
                        if (null != ConcludeDone) { ConcludeDone(SrcData.DataType, DestAddress); }
                    }
                }
            }
            return RespData;
        }

        /// <summary>
        /// Files missing at call time are dropped and don't appear in the results. Exceptions
        /// inside the try, including from a null FileList, give code -1 with whatever results were
        /// saved; otherwise SetResultCode(0) gives 0 or -2 depending on SuccessCount.
        /// </summary>
        public static FileXFerResults SendFiles(List<FileInfo> FileList, List<FileSvcXferType> FileTypeList, Uri DestAddress, Uri WebProxyAddress, bool ByPassProxyOnLocal)
        {
            FileXFerResults ResultsList = new FileXFerResults();
            List<FileInfo> FileCheckedList = new List<FileInfo>();

            try
            {
                foreach (FileInfo FileInstance in FileList)
                {
                    if (FileInstance.Exists)
                    {
                        FileCheckedList.Add(FileInstance);
                    }
                }

                CallSendService(FileCheckedList, FileTypeList, DestAddress, WebProxyAddress, ByPassProxyOnLocal, ResultsList);

                ResultsList.SetResultCode(0);
            }
            catch (Exception)
            {
                ResultsList.SetResultCode(-1);
            }

            return ResultsList;
        }

        public static com.belrenex.web.service.link.SvcExchClientPing PingService(Uri DestAddress, Uri WebProxyAddress, bool ByPassProxyOnLocal)
        {
            // The reply is cast with as, so a reply of another type yields null rather than an
            // exception.
            return CallService(new com.belrenex.web.service.link.SvcExchPingReq(), DestAddress, WebProxyAddress, ByPassProxyOnLocal) as com.belrenex.web.service.link.SvcExchClientPing;
        }
    }
}
