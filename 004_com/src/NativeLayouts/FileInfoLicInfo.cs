using System.Runtime.InteropServices;

/// <summary>
/// The licence instance data that a LicenseStatus points at: how the licence was activated and
/// its revision. Allocated on the unmanaged heap and freed by Module1.kcp.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FileInfoLicInfo
{
    /// <summary>How the licence was activated; 10 is a temporary web activation.</summary>
    public int ActivationKind;
    public ushort RevisionLevel;
}
