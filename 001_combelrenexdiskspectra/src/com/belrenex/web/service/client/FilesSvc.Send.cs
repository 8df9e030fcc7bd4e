/*
 * Uploads files to a web service over WCF. CallSendService builds the HTTP binding and opens an
 * exchange whose init data (SrcInitData) wraps every later request and reply. It then prepares the
 * batch and hands each accepted file to SendFileData. SendFileData drives the per-file prepare and
 * chunk-load steps through SendRequest, which serialises one request and parses the reply. Once
 * init succeeds, a conclude call is made even when a step throws, and each progress event is
 * raised only when it has a subscriber.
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
        /// <summary>
        /// Sends the files of the list as one batch in one exchange with the upload service: the
        /// batch (PrepBatch), then for each file the service takes its preparation (PrepFile) and
        /// its data in the chunks the service asks for (LoadData). A result is saved in
        /// XFerResults for each file the service took, with the service's load result (0 = stored).
        /// </summary>
        private static void CallSendService(List<FileInfo> FileList, List<FileSvcXferType> FileTypeList, Uri DestAddress, Uri WebProxyAddress, bool ByPassProxyOnLocal, FileXFerResults XFerResults)
        {
            EndpointAddress epa = new EndpointAddress(DestAddress);
            WSHttpBinding wsb = new WSHttpBinding();
            // The scheme comparison ignores case. HTTPS gets transport security with no client
            // credentials, and any other scheme is sent unsecured.
            if (epa.Uri.Scheme.ToLower() == "https")
            {
                wsb.Security.Mode = SecurityMode.Transport;
                wsb.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            }
            else
            {
                wsb.Security.Mode = SecurityMode.None;
            }
            // The open timeout is 90 seconds (0 h, 1 min, 30 s).
            wsb.OpenTimeout = new TimeSpan(0, 1, 30);
            wsb.BypassProxyOnLocal = ByPassProxyOnLocal;
            // With no explicit proxy address, the system default proxy is used.
            wsb.UseDefaultWebProxy = (null == WebProxyAddress);
            if (null != WebProxyAddress)
            {
                wsb.ProxyAddress = WebProxyAddress;
            }

            // These are parallel arrays, so index i describes FileList[i]. FileTypeList must
            // therefore have at least as many entries as FileList.
            string[] Names = new string[FileList.Count];
            long[] Lengths = new long[FileList.Count];
            int[] Types = new int[FileList.Count];
            long[] Times = new long[FileList.Count];
            for (int i = 0; i < FileList.Count; i++)
            {
                Names[i] = FileList[i].FullName;
                Lengths[i] = FileList[i].Length;
                Types[i] = (int)FileTypeList[i];
                // Times are sent as UTC ticks, so the value does not depend on the local time
                // zone.
                Times[i] = FileList[i].LastWriteTimeUtc.Ticks;
            }

            using (com.belrenex.diskspectra.fileappclient.UploadServiceClient WsProxy = new com.belrenex.diskspectra.fileappclient.UploadServiceClient(wsb, epa))
            {
                if (null != InitStarting) { InitStarting(ProcDataType.PrepFileBatchReq, DestAddress); }
                using (SvcExchInitData SrcInitData = SvcExchLink.SetInitData(SvcClientFormatType.WSolFile, WsProxy.Init(SvcExchLink.GetInitData(SvcClientFormatType.WSolFile))))
                {
                    if (null != InitDone) { InitDone(ProcDataType.PrepFileBatchReq, DestAddress); }
                    // An exchange that cannot be initialised ends the send with an exception
                    // before any batch is prepared.
                    if (null == SrcInitData) { throw new ApplicationException("Unable to establish communication with the web server"); }
                    try
                    {
                        if (null != FileBatchStarting) { FileBatchStarting(ProcDataType.PrepFileBatchReq, DestAddress); }
                        FileReqBatchResp BatchResp = SendRequest(SrcInitData, ProcDataType.PrepFileBatchReq,
                            new FileReqBatch(FileSvcBatchType.FileServiceErrorReport, Names, Lengths, Types, Times), Data => WsProxy.PrepBatch(Data)) as FileReqBatchResp;
                        // A missing or non-batch reply means no file is sent.
                        if (null == BatchResp) { throw new ApplicationException("The web server did not accept the files"); }
                        if (null != FileBatchDone) { FileBatchDone(ProcDataType.PrepFileBatchResp, DestAddress); }

                        // The loop stops at the shorter of the two reply arrays, pairing each
                        // accepted name with the file ID at the same index.
                        for (int i = 0; i < BatchResp.ValidFileNames.Length && i < BatchResp.FileIDs.Length; i++)
                        {
                            // Files are matched by full name. A name the service returns that is
                            // not in the list is skipped, and no result is saved for it.
                            FileInfo SendFile = FileList.Find(Item => Item.FullName == BatchResp.ValidFileNames[i]);
                            if (null != SendFile)
                            {
                                XFerResults.SaveResult(SendFileData(WsProxy, SrcInitData, BatchResp, BatchResp.FileIDs[i], SendFile, DestAddress));
                            }
                        }
                    }
                    finally
                    {
                        try
                        {
                            // Concluding is best effort: its failures are swallowed so they cannot
                            // replace an exception from the batch.
                            using (SrcInitData.SetConcludeData(WsProxy.Conclude(SrcInitData.GetConcludeData())))
                            { ; }
                        }
                        catch { ; }
                        if (null != ConcludeDone) { ConcludeDone(ProcDataType.Conclude, DestAddress); }
                    }
                }
            }
        }

        /// <summary>Sends one file of a batch in the service's chunks; its result carries the last load result.</summary>
        private static FileXFerResult SendFileData(com.belrenex.diskspectra.fileappclient.UploadServiceClient WsProxy, SvcExchInitData SrcInitData,
            FileReqBatchResp BatchResp, long FileID, FileInfo SendFile, Uri DestAddress)
        {
            FileXFerResult Result = new FileXFerResult(SendFile);
            if (null != FileSendStart) { FileSendStart(SendFile.FullName, DestAddress); }
            // If the prepare reply is missing, this stays -1 and the file is reported as not
            // stored.
            long LoadResult = -1;
            try
            {
                FileReqFilePrepResp PrepResp = SendRequest(SrcInitData, ProcDataType.PrepFileReq,
                    new FileReqFilePrep(BatchResp.BatchID, BatchResp.BatchInstID, SendFile.FullName, FileID), Data => WsProxy.PrepFile(Data)) as FileReqFilePrepResp;
                if (null != PrepResp)
                {
                    using (FileStream Input = SendFile.OpenRead())
                    {
                        // The chunk size comes from the service's IntervalSize.
                        byte[] Chunk = new byte[PrepResp.IntervalSize];
                        // A file the service expects in zero sequences is counted as stored
                        // without sending any data.
                        LoadResult = (PrepResp.SequenceCount == 0) ? 0 : -1;
                        for (int Sequence = 0; Sequence < PrepResp.SequenceCount; Sequence++)
                        {
                            int Size = 0, Read;
                            // The buffer is filled fully unless the file ends first, so only the
                            // last chunk can be short. Example: 10,000 bytes with IntervalSize
                            // 4096 and SequenceCount 3 are sent as 4096, 4096 and 1808 bytes.
                            while (Size < Chunk.Length && (Read = Input.Read(Chunk, Size, Chunk.Length - Size)) > 0)
                            {
                                Size += Read;
                            }
                            // The data is copied so the array sent is exactly Size bytes long, not
                            // the full buffer.
                            byte[] ChunkData = new byte[Size];
                            Array.Copy(Chunk, ChunkData, Size);
                            // Sequence numbers continue from the service's InitLoadSequence, and
                            // the last chunk carries the final flag.
                            FileReqFileLoadResp LoadResp = SendRequest(SrcInitData, ProcDataType.LoadFileDataReq,
                                new FileReqFileLoad(BatchResp.BatchID, BatchResp.BatchInstID, FileID, PrepResp.InitLoadSequence + Sequence, Size, Sequence == PrepResp.SequenceCount - 1),
                                Data => WsProxy.LoadData(Data, ChunkData)) as FileReqFileLoadResp;
                            LoadResult = (null == LoadResp) ? -1 : LoadResp.LoadResult;
                            if (null != FileSendProgress) { FileSendProgress(SendFile.FullName, DestAddress, PrepResp.SequenceCount, Sequence + 1); }
                            // Any nonzero load result stops this file at that chunk; the remaining
                            // chunks are not sent.
                            if (0 != LoadResult)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (CommunicationException)
            {
                // Communication failures mark only this file as failed, so the batch goes on with
                // the next file. Other exception types leave the method.
                LoadResult = -1;
            }
            Result.SetResultCode(LoadResult);
            if (null != FileSendComplete) { FileSendComplete(SendFile.FullName, DestAddress, LoadResult); }
            return Result;
        }

        /// <summary>Sends one FileExch request through the given operation and reads the reply's document.</summary>
        private static FileReqResp SendRequest(SvcExchInitData SrcInitData, ProcDataType DataType, FileReq Request, Func<string, string> Operation)
        {
            // The request is serialised as XML named FileExch and tagged with its data type.
            using (SvcExchFileReq ReqData = new SvcExchFileReq(DataType, SvcExchgXML.StringExchangeData(Request, "FileExch")))
            using (SvcExchProcData RespData = SrcInitData.SetProcData(Operation(SrcInitData.GetProcData(ReqData))))
            {
                // Only a file response is parsed. Any other reply yields null, which the callers
                // treat as the step being refused.
                return (RespData is SvcExchFileResp) ? SvcExchgXML.ParseExchangeData(RespData.ResponseText, "FileExch") as FileReqResp : null;
            }
        }
    }
}
