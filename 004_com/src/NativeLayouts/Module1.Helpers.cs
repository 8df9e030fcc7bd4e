using System;
using System.Runtime.InteropServices;

/// <summary>
/// The Module1 helpers that the link's files call and the native part held: thunk set-up, error
/// throw, smart-pointer and buffer assignment, the mount-point list and the licence info.
/// </summary>
internal unsafe partial class Module1
{
    /// <summary>Fills a thunk with the procedure and the object it calls; 1 when done.</summary>
    internal static int jrp(ATL._stdcallthunk* thunk, ulong proc, void* pThis)
    {
        thunk->m_proc = proc;
        thunk->m_pThis = pThis;
        return 1;
    }

    /// <summary>Throws the failure that an HRESULT names.</summary>
    internal static void jsd(int hr)
    {
        throw new COMException(null, hr);
    }

    internal static void jvd(ATL.ru* p, long ptr)
    {
        p->p = (void*)ptr;
    }

    internal static void jvg(ATL.rx* p)
    {
        p->p = null;
    }

    internal static void jvp(ATL.rx* p, IUnknown* lp)
    {
        p->p = lp;
    }

    internal static void jvl(ATL.cjl* p)
    {
        p->p = null;
    }

    internal static void jup(ATL.CComVariant* dst, tagVARIANT* src)
    {
        dst->m_var = *src;
    }

    internal static void jvx(NativeLayouts.SectionBuffer* a, NativeLayouts.SectionBuffer* b)
    {
        *a = *b;
    }

    internal static void jvy(NativeLayouts.SectionBuffer* a)
    {
        *a = default(NativeLayouts.SectionBuffer);
    }

    internal static void hal(NativeLayouts.ValueBuffer* a, NativeLayouts.ValueBuffer* b)
    {
        *a = *b;
    }

    internal static ulong hed(NativeLayouts.ed* v)
    {
        return v->Count;
    }

    internal static char** hee(NativeLayouts.ed* v, ulong index)
    {
        return v->Items + index;
    }

    internal static void kcp(FileInfoLicInfo* p)
    {
        if (p != null)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }
    }

    internal static int krx(FileInfoLicInfo* p)
    {
        return (p == null) ? 0 : p->ActivationKind;
    }

    internal static ushort krw(FileInfoLicInfo* p)
    {
        return (p == null) ? (ushort)0 : p->RevisionLevel;
    }
}
