/*
 * A larger number means a higher integrity level, and medium plus falls between medium and high,
 * so the values can be compared directly.
 */
namespace com.belrenex.diskspectra.link
{
    /// <summary>Mandatory integrity levels (relative ids of the integrity label).</summary>
    public enum IntegrityLevelValues : uint
    {
        SECURITY_MANDATORY_UNTRUSTED_RID = 0x0000,
        SECURITY_MANDATORY_LOW_RID = 0x1000,
        SECURITY_MANDATORY_MEDIUM_RID = 0x2000,
        SECURITY_MANDATORY_MEDIUM_PLUS_RID = 0x2100,
        SECURITY_MANDATORY_HIGH_RID = 0x3000,
        SECURITY_MANDATORY_SYSTEM_RID = 0x4000,
        SECURITY_MANDATORY_PROTECTED_PROCESS_RID = 0x5000
    }
}
