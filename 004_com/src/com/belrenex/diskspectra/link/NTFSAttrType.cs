/*
 * The codes step by 0x10, so comparing the underlying uint values orders attributes by type, from
 * standard information lowest to the logged utility stream highest.
 */
namespace com.belrenex.diskspectra.link
{
    /// <summary>NTFS attribute type codes; they sort in this order.</summary>
    public enum NTFSAttrType : uint
    {
        ATTR_TYPE_STANDARD_INFORMATION = 0x10,
        ATTR_TYPE_ATTRIBUTE_LIST = 0x20,
        ATTR_TYPE_FILE_NAME = 0x30,
        ATTR_TYPE_OBJECT_ID = 0x40,
        ATTR_TYPE_SECURITY_DESCRIPTOR = 0x50,
        ATTR_TYPE_VOLUME_NAME = 0x60,
        ATTR_TYPE_VOLUME_INFORMATION = 0x70,
        /// <summary>
        /// This type holds a file's contents, for the unnamed stream and named streams alike.
        /// </summary>
        ATTR_TYPE_DATA = 0x80,
        ATTR_TYPE_INDEX_ROOT = 0x90,
        ATTR_TYPE_INDEX_ALLOCATION = 0xA0,
        ATTR_TYPE_BITMAP = 0xB0,
        ATTR_TYPE_REPARSE_POINT = 0xC0,
        ATTR_TYPE_EA_INFORMATION = 0xD0,
        ATTR_TYPE_EA = 0xE0,
        ATTR_TYPE_PROPERTY_SET = 0xF0,
        ATTR_TYPE_LOGGED_UTILITY_STREAM = 0x100
    }
}
