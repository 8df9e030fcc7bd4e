/*
 * Gives each ATL structure a blittable sequential layout, so pointer casts and field writes land
 * at the offsets native code uses. Several are a single pointer at offset 0, which Module1's jvd,
 * jvg, jvp and jvl write directly.
 */
using System.Runtime.InteropServices;

// Plain layouts of the ATL types that FileInfoLink_stub.cs reaches through pointers. Each holds
// only the fields that code reads or writes, at the offsets it uses.
namespace ATL
{
    /// <summary>
    /// In a 64-bit process cbSize takes offsets 0 to 3. Four bytes of padding follow, because the
    /// critical section starts with a long. The 40-byte section then fills 8 to 47, and
    /// m_pCreateWndList sits at 48. Reordering these fields shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct _ATL_WIN_MODULE70
    {
        public uint cbSize;
        public _RTL_CRITICAL_SECTION m_csWindowCreate;
        public unsafe _AtlCreateWndData* m_pCreateWndList;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct _AtlCreateWndData
    {
        public void* m_pThis;
        public uint m_dwThreadID;
        /// <summary>
        /// In a 64-bit process, padding after the 4-byte thread id puts this pointer at offset 16.
        /// </summary>
        public _AtlCreateWndData* m_pNext;
    }

    /// <summary>The thunk block that jrp fills: the window procedure and the object it calls.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct _stdcallthunk
    {
        /// <summary>
        /// A ulong holds a 64-bit procedure address whatever the process's pointer size, and
        /// m_pThis follows at offset 8.
        /// </summary>
        public ulong m_proc;
        public void* m_pThis;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct CDynamicStdCallThunk
    {
        public _stdcallthunk* pThunk;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct CComBSTR
    {
        public char* m_str;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CAtlWinModule
    {
        public _ATL_WIN_MODULE70 m_module;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CAtlException
    {
        /// <summary>
        /// A signed int, so failure HRESULTs are negative values.
        /// </summary>
        public int m_hr;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CComCriticalSection
    {
        public _RTL_CRITICAL_SECTION m_sec;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CComVariant
    {
        public tagVARIANT m_var;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct CHandle
    {
        public void* m_h;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CAtlReleaseManagedClassFactories
    {
        /// <summary>
        /// The single private byte gives the struct a non-zero size so it can be reached through a
        /// pointer; nothing here reads it.
        /// </summary>
        private byte m_unused;
    }

    /// <summary>Smart-pointer holders: a pointer at offset 0.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct pq
    {
        public void* p;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct ru
    {
        /// <summary>
        /// Module1.jvd stores a long here, reinterpreted as a pointer.
        /// </summary>
        public void* p;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct cib
    {
        public IUnknown* p;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct rw
    {
        public IUnknown* p;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct rx
    {
        /// <summary>
        /// Module1.jvg sets this to null, and Module1.jvp stores the IUnknown pointer it is given.
        /// </summary>
        public IUnknown* p;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct cie
    {
        public ITypeLib* p;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct cjl
    {
        /// <summary>
        /// Module1.jvl sets this to null.
        /// </summary>
        public ITypeLib* p;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct cjm
    {
        private byte m_unused;
    }
}
