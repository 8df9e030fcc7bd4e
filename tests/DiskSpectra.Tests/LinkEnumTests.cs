using com.belrenex.diskspectra.link;
using Xunit;

namespace DiskSpectra.Tests
{
    public class LinkEnumTests
    {
        // Callers test volume flags and attribute types against the Windows numbers (hard links
        // 0x00400000, named streams 0x00040000, $DATA 0x80), so the enums must carry them.
        [Fact]
        public void FlagsAndAttributeTypesCarryTheWindowsNumbers()
        {
            var Flags = (FileSystemFlags)0x00440000u;
            Assert.True((Flags & FileSystemFlags.FILE_SUPPORTS_HARD_LINKS) != 0);
            Assert.True((Flags & FileSystemFlags.FILE_NAMED_STREAMS) != 0);
            Assert.False((Flags & FileSystemFlags.FILE_VOLUME_QUOTAS) != 0);
            Assert.Equal(0x80u, (uint)NTFSAttrType.ATTR_TYPE_DATA);
            Assert.True(NTFSAttrType.ATTR_TYPE_STANDARD_INFORMATION < NTFSAttrType.ATTR_TYPE_DATA);
            Assert.Equal((int)AppLicenseStatus.LicenseDenied, (int)ProcessLicense.AdminLevelStatus.AdminVerifyNoAdmin);
        }
    }
}
