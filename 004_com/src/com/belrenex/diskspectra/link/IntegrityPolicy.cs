/*
 * Holds a single named flag value, 0x40.
 */
namespace com.belrenex.diskspectra.link
{
    public enum IntegrityPolicy
    {
        NORunDown = 0x40
    }
}
