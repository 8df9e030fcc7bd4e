using System.Runtime.InteropServices;

namespace NativeLayouts
{
    /// <summary>
    /// A list of zero-terminated UTF-16 strings (a volume's mount points): Count pointers at
    /// Items. Module1.hed gives the count and Module1.hee the address of one entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct ed
    {
        public char** Items;
        public ulong Count;
    }
}
