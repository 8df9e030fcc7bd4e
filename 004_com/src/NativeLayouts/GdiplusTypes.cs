using System.Runtime.InteropServices;

// Plain layouts of the GDI+ types that FileInfoLink_stub.cs writes through pointers.
namespace Gdiplus
{
    /// <summary>An ARGB colour packed as 0xAARRGGBB.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Color
    {
        public uint Argb;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct GpPath
    {
        private byte m_unused;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct GraphicsPath
    {
        public GpPath* nativePath;
        public int lastResult;
    }
}
