/*
 * Notice kinds: the operation finished, progress so far, or one item processing.
 */
namespace com.belrenex.diskspectra.link
{
    public enum ApplySecUpdateType
    {
        operationComplete = 0,
        progressReport = 1,
        itemProcessing = 2
    }
}
