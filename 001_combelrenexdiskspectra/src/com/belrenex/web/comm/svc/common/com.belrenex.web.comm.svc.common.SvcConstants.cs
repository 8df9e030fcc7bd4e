/*
 * Holds the root element names for license and file exchange requests.
 */
namespace com.belrenex.web.comm.svc.common
{
    static class SvcExchConstants
    {
        public const string ProdReqRootElementName = "LicExch";
        public const string FileReqRootElementName = "FileExch";

    }

}
