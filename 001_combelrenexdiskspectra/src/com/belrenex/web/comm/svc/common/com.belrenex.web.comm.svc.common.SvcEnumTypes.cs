/*
 * Lists service batch and file transfer kinds; Unknown is zero in both.
 */
namespace com.belrenex.web.comm.svc.common
{
    public enum FileSvcBatchType
    {
        Unknown,
        FileServiceErrorReport,
        /// <summary>
        /// Set explicitly to 1101, while FileServiceErrorReport stays 1.
        /// </summary>
        FileServiceWebUpload = 1101
    };

    public enum FileSvcXferType
    {
        Unknown,
        FileXferAppException,
        FileXferAppDump,
        FileXferAppErrList,
        FileXferAppHeapDump
    };
}
