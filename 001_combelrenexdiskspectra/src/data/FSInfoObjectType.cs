/*
 * Distinguishes folders from files; Folder is zero and so the default.
 */
namespace com.belrenex.diskspectra.data
{
    public enum FSInfoObjectType
    {
        Folder,
        File
    };
}
