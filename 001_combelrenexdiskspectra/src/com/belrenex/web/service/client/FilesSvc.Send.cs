using System;
using System.Collections.Generic;
using System.IO;
using com.belrenex.web.comm.svc.common;

namespace com.belrenex.web.service.client
{
    public static partial class FilesSvc
    {
        /// <summary>
        /// Sends the files of the list as one batch and saves a result for each in XFerResults.
        /// </summary>
        private static void CallSendService(List<FileInfo> FileList, List<FileSvcXferType> FileTypeList, Uri DestAddress, Uri WebProxyAddress, bool ByPassProxyOnLocal, FileXFerResults XFerResults)
        {
            throw new NotImplementedException();
        }
    }
}
