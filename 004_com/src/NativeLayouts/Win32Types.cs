using System.Runtime.InteropServices;

// Plain layouts of the Win32 and COM types that FileInfoLink_stub.cs reaches through pointers.
// _GUID and IUnknown are declared here because framework assemblies hold internal types of the
// same names.

[StructLayout(LayoutKind.Sequential)]
internal struct HWND__
{
    public int unused;
}

/// <summary>A VARIANT: its type at offset 0, 24 bytes in all.</summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct tagVARIANT
{
    public ushort vt;
}

[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct _RTL_CRITICAL_SECTION
{
    public long DebugInfo;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _GUID
{
    public uint Data1;
    public ushort Data2;
    public ushort Data3;
    public fixed byte Data4[8];
}

/// <summary>A COM object: its vtable pointer.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct IUnknown
{
    public void* lpVtbl;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct ITypeLib
{
    public void* lpVtbl;
}
