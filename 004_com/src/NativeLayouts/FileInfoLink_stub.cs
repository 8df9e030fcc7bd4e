/*
 * Declares native entry points and thin pointer helpers for ATL, GDI+, OLE Automation and kernel
 * objects, plus the managed classes that carry volume, quota, cluster-extent and free-space
 * results. Most helpers treat the first 8 bytes of a native wrapper as the pointer or handle it
 * owns, and read, replace or zero that slot directly. The NativeLayouts structs forward their copy
 * and release to Module1. VolumeInfo and QuotaUserInfo copy native strings into managed strings
 * once, at construction. FreeSpaceMatch orders matches by offset and then by length, and its
 * equality, comparison and operator-style methods are all built on that order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.VisualC;

internal unsafe partial class Module1
{
    /// <summary>
    /// Has no DllImport: the Unmanaged implementation flag binds it to native code in the same
    /// module. It releases what AllocThunkNative hands out.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void FreeThunkNative(void* p0);

    /// <summary>
    /// Can return null; InvokeThunk checks for that before it stores or uses the result.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* AllocThunkNative();

    /// <summary>
    /// Every import passes raw pointers and integers, which are blittable, so nothing is marshaled;
    /// string and structure arguments must already be native buffers that stay valid for the whole
    /// call.
    /// </summary>
    [DllImport("User32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int MessageBoxW(HWND__* p0, char* p1, char* p2, uint p3);

    [DllImport("atl.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* AtlWinModuleExtractCreateWndData(ATL._ATL_WIN_MODULE70* p0);

    [DllImport("atl.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void AtlWinModuleAddCreateWndData(ATL._ATL_WIN_MODULE70* p0, ATL._AtlCreateWndData* p1, void* p2);

    [DllImport("User32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern long SendMessageW(HWND__* p0, uint p1, ulong p2, long p3);

    /// <summary>
    /// Returns an HRESULT, which CopyVariant hands back unchanged.
    /// </summary>
    [DllImport("oleaut32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int VariantCopy(tagVARIANT* p0, tagVARIANT* p1);

    [DllImport("oleaut32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void SysFreeString(char* p0);

    /// <summary>
    /// IsEqualGUID calls this with a fixed length of 16 bytes.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int memcmp(void* p0, void* p1, ulong p2);

    /// <summary>
    /// InitCriticalSection uses this to zero a fixed 40-byte block.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void* memset(void* p0, int p1, ulong p2);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void DeleteCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void LeaveCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void EnterCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [DllImport("user32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern char* CharNextW(char* p0);

    [DllImport("oleaut32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint SysStringByteLen(char* p0);

    /// <summary>
    /// RaiseSehException always passes zero arguments and a null argument array.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void RaiseException(uint p0, uint p1, uint p2, ulong* p3);

    /// <summary>
    /// CopyBstr passes the byte length reported by SysStringByteLen, so the copy keeps embedded
    /// zero characters and odd byte counts.
    /// </summary>
    [DllImport("oleaut32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern char* SysAllocStringByteLen(sbyte* p0, uint p1);

    /// <summary>
    /// Returns an errno-style code, which CopyStringSafe sends through ConvertErrorToHResult.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int wcsncpy_s(char* p0, ulong p1, char* p2, ulong p3);

    [DllImport("oleaut32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint SysStringLen(char* p0);

    /// <summary>
    /// Packs the four channels into one 32-bit value, with alpha in the top byte and blue in the
    /// low byte; for example a=0xFF, r=0x10, g=0x20, b=0x30 gives 0xFF102030.
    /// </summary>
    internal static uint MakeArgb(byte a, byte r, byte g, byte b)
    {
        uint h = (uint)b | ((uint)g << 8) | ((uint)r << 16) | ((uint)a << 24);
        return h;
    }

    /// <summary>
    /// Stores the packed value in the first 4 bytes of the Color and returns the same pointer, so
    /// calls can be chained.
    /// </summary>
    internal static Gdiplus.Color* WriteArgb(Gdiplus.Color* h, byte a, byte r, byte g, byte b)
    {
        *(int*)h = (int)MakeArgb(a, r, g, b);
        return h;
    }

    internal static void FreeThunk(void* pThunk)
    {
        FreeThunkNative(pThunk);
    }

    /// <summary>
    /// The first 8 bytes of the thunk holder store the allocated thunk; a zero there means nothing
    /// was ever allocated, so no free is attempted.
    /// </summary>
    internal static void ReleaseThunk(ATL.CDynamicStdCallThunk* a)
    {
        if (*(long*)a != 0)
        {
            FreeThunk((void*)(*(long*)a));
        }
    }

    internal static void* ThunkToPointer(ATL._stdcallthunk* a)
    {
        void* b = (void*)a;
        return b;
    }

    /// <summary>
    /// Returns the stored pointer as is, so it is null until InvokeThunk has allocated a thunk.
    /// </summary>
    internal static void* GetThunkPointer(ATL.CDynamicStdCallThunk* a)
    {
        void* b = ThunkToPointer((ATL._stdcallthunk*)(*(long*)a));
        return b;
    }

    /// <summary>
    /// Goes straight to AllocThunkNative; callers must handle a null result.
    /// </summary>
    internal static void* AllocThunk(ulong a)
    {
        void* b = AllocThunkNative();
        return b;
    }

    /// <summary>
    /// Allocates the thunk lazily on first use and stores it in the holder's first 8 bytes. Later
    /// calls reuse the stored thunk and pass it to jrp together with proc and pThis. If allocation
    /// fails, the method returns 0 and the slot stays zero, so the next call tries to allocate
    /// again.
    /// </summary>
    internal static int InvokeThunk(ATL.CDynamicStdCallThunk* a, ulong proc, void* pThis)
    {
        int b;
        if (*(long*)a == 0)
        {
            ATL._stdcallthunk* g = (ATL._stdcallthunk*)AllocThunk(0x16);
            *(long*)a = (nint)g;
            // Reads the slot again after the store, because a null allocation has just been
            // written there.
            if (*(long*)a == 0)
            {
                b = 0;
            }
            else
            {
                b = jrp((ATL._stdcallthunk*)(*(long*)a), proc, pThis);
            }
        }
        else
        {
            b = jrp((ATL._stdcallthunk*)(*(long*)a), proc, pThis);
        }
        return b;
    }

    internal static int MessageBox(HWND__* hWnd, char* lpText, char* lpCaption, uint uType)
    {
        int a = MessageBoxW(hWnd, lpText, lpCaption, uType);
        return a;
    }

    /// <summary>
    /// Frees the string held in the wrapper's first 8 bytes; the slot itself is not cleared here.
    /// </summary>
    internal static void FreeBstr(ATL.CComBSTR* a)
    {
        SysFreeString((char*)(*(long*)a));
    }

    /// <summary>
    /// Casts CAtlWinModule to _ATL_WIN_MODULE70, so the two types are treated as sharing one layout
    /// at that address.
    /// </summary>
    internal static void* GetCreateWndData(ATL.CAtlWinModule* a)
    {
        void* b = AtlWinModuleExtractCreateWndData((ATL._ATL_WIN_MODULE70*)a);
        return b;
    }

    internal static void AddCreateWndDataEntry(ATL.CAtlWinModule* a, ATL._AtlCreateWndData* pData, void* pObject)
    {
        AtlWinModuleAddCreateWndData((ATL._ATL_WIN_MODULE70*)a, pData, pObject);
    }

    /// <summary>
    /// Writes the HRESULT into the exception object's first 4 bytes and returns the same pointer.
    /// </summary>
    internal static ATL.CAtlException* SetHResult(ATL.CAtlException* a, int hr)
    {
        *(int*)a = hr;
        return a;
    }

    /// <summary>
    /// Only zeroes the 40 bytes; this step makes no kernel call to set up the section.
    /// </summary>
    internal static ATL.CComCriticalSection* InitCriticalSection(ATL.CComCriticalSection* a)
    {
        memset((void*)a, 0, (ulong)40);
        return a;
    }

    internal static void DisposeCriticalSection(ATL.CComCriticalSection* a)
    {
    }

    /// <summary>
    /// The kernel call reports nothing back, so this and the enter and leave helpers below return 0
    /// unconditionally.
    /// </summary>
    internal static int DestroyCriticalSection(ATL.CComCriticalSection* a)
    {
        DeleteCriticalSection((_RTL_CRITICAL_SECTION*)a);
        int b = 0;
        return b;
    }

    internal static int LeaveSection(ATL.CComCriticalSection* a)
    {
        LeaveCriticalSection((_RTL_CRITICAL_SECTION*)a);
        int b = 0;
        return b;
    }

    internal static int EnterSection(ATL.CComCriticalSection* a)
    {
        EnterCriticalSection((_RTL_CRITICAL_SECTION*)a);
        int b = 0;
        return b;
    }

    internal static long SendMessage(HWND__* hWnd, uint Msg, ulong wParam, long lParam)
    {
        long a = SendMessageW(hWnd, Msg, wParam, lParam);
        return a;
    }

    /// <summary>
    /// Compares the two GUIDs byte by byte over 16 bytes and returns 1 or 0 in the BOOL style, not
    /// a C# bool.
    /// </summary>
    internal static int IsEqualGUID(_GUID* rguid1, _GUID* rguid2)
    {
        int b;
        if (memcmp((void*)rguid1, (void*)rguid2, (ulong)16) == 0)
        {
            b = 1;
        }
        else
        {
            b = 0;
        }
        int a = b;
        return a;
    }

    /// <summary>
    /// Overwrites the path's first 8 bytes with the native path pointer; whatever pointer was there
    /// before is not read.
    /// </summary>
    internal static void SetNativePath(Gdiplus.GraphicsPath* a, Gdiplus.GpPath* nativePath)
    {
        *(long*)a = (nint)nativePath;
    }

    internal static void RaiseSehException(uint dwExceptionCode, uint dwExceptionFlags)
    {
        RaiseException(dwExceptionCode, dwExceptionFlags, 0, null);
    }

    /// <summary>
    /// Maps the copy routine's error code to a call to jsd. Codes 0 and 80 pass without that call.
    /// Code 12 passes one value, 22 and 34 share another, and every other code passes a third.
    /// Whenever control comes back, the original code is returned unchanged; for example, 80 comes
    /// back as 80 even though jsd is never called for it.
    /// </summary>
    internal static int ConvertErrorToHResult(int nError)
    {
        int a = nError;
        switch (a)
        {
            case 0:
            case 80:
                break;
            case 12:
                jsd(-2147024882);
                break;
            case 22:
            case 34:
                jsd(-2147024809);
                break;
            default:
                jsd(-2147467259);
                break;
        }
        int b = nError;
        return b;
    }

    /// <summary>
    /// Returns the wcsncpy_s code after ConvertErrorToHResult has seen it, not an HRESULT.
    /// </summary>
    internal static int CopyStringSafe(char* _Dest, ulong _SizeInChars, char* _Source, ulong _Count)
    {
        int a = ConvertErrorToHResult(wcsncpy_s(_Dest, _SizeInChars, _Source, _Count));
        return a;
    }

    /// <summary>
    /// Reads the pointer stored in lp's first 8 bytes and passes it to jvd, with the destination
    /// viewed as ATL.ru, then returns the destination.
    /// </summary>
    [SpecialName]
    internal static ATL.pq* AssignPq(ATL.pq* a, ATL.pq* lp)
    {
        jvd((ATL.ru*)a, *(long*)lp);
        return a;
    }

    /// <summary>
    /// Reads lp's first 8 bytes as an IUnknown pointer and hands it to AttachUnknown for the
    /// destination.
    /// </summary>
    [SpecialName]
    internal static ATL.cib* AssignCib(ATL.cib* a, ATL.cib* lp)
    {
        AttachUnknown((ATL.rw*)a, (IUnknown*)(*(long*)lp));
        return a;
    }

    internal static void ReleaseRw(ATL.rw* a)
    {
        jvg((ATL.rx*)a);
    }

    /// <summary>
    /// Zeroes the pointer without freeing the string it held; use FreeBstr first if the wrapper
    /// owns that string.
    /// </summary>
    internal static ATL.CComBSTR* ResetBstr(ATL.CComBSTR* a)
    {
        *(long*)a = 0;
        return a;
    }

    /// <summary>
    /// Stores a fresh copy of src in the destination's pointer slot. Copying a null source gives
    /// null, which is expected. A null result from a non-null source means allocation failed, and
    /// jsd then gets the same value ConvertErrorToHResult uses for code 12.
    /// </summary>
    [SpecialName]
    internal static ATL.CComBSTR* AssignBstr(ATL.CComBSTR* a, ATL.CComBSTR* src)
    {
        *(long*)a = (long)CopyBstr(src);
        if (!IsBstrNull(src))
        {
            if (IsBstrNull(a))
            {
                jsd(-2147024882);
            }
        }
        return a;
    }

    /// <summary>
    /// Returns the length in UTF-16 characters; SysStringLen gives 0 for a null pointer.
    /// </summary>
    internal static uint GetBstrLength(ATL.CComBSTR* a)
    {
        uint b = SysStringLen((char*)(*(long*)a));
        return b;
    }

    internal static char* GetBstrPointer(ATL.CComBSTR* a)
    {
        char* b = (char*)(*(long*)a);
        return b;
    }

    /// <summary>
    /// Returns the address of the pointer slot itself, so a callee can write a new string straight
    /// into the wrapper.
    /// </summary>
    internal static char** GetBstrAddress(ATL.CComBSTR* a)
    {
        char** b = (char**)a;
        return b;
    }

    /// <summary>
    /// Returns null for a null wrapper; otherwise it allocates a new string with the source's byte
    /// length. For example, a 3-character string has a byte length of 6, and the copy gets the same
    /// 6 bytes.
    /// </summary>
    internal static char* CopyBstr(ATL.CComBSTR* a)
    {
        char* b;
        if (IsBstrNull(a))
        {
            b = null;
        }
        else if (*(long*)a != 0)
        {
            b = SysAllocStringByteLen((sbyte*)((nint)(*(long*)a)), SysStringByteLen((char*)(*(long*)a)));
        }
        else
        {
            b = SysAllocStringByteLen(null, 0);
        }
        return b;
    }

    /// <summary>
    /// True only when the stored pointer is zero; a non-null string of length 0 counts as not null.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsBstrNull(ATL.CComBSTR* a)
    {
        int g;
        if (*(long*)a == 0)
        {
            g = 1;
        }
        else
        {
            g = 0;
        }
        bool b = g != 0;
        return b;
    }

    /// <summary>
    /// The exact negation of IsBstrEmpty.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsBstrNonEmpty(ATL.CComBSTR* a, int nNull)
    {
        int g;
        if (!IsBstrEmpty(a, nNull))
        {
            g = 1;
        }
        else
        {
            g = 0;
        }
        bool b = g != 0;
        return b;
    }

    /// <summary>
    /// The result is the same as IsBstrNull, so a zero-length string that is not null reports false
    /// here.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsBstrEmpty(ATL.CComBSTR* a, int nNull)
    {
        bool b = IsBstrNull(a);
        return b;
    }

    /// <summary>
    /// Sets the first 2 bytes, the variant type field, to 0 so the destination reads as an empty
    /// VARIANT before jup copies varSrc into it.
    /// </summary>
    [SpecialName]
    internal static ATL.CComVariant* AssignVariant(ATL.CComVariant* a, ATL.CComVariant* varSrc)
    {
        *(short*)a = 0;
        jup(a, (tagVARIANT*)varSrc);
        return a;
    }

    internal static int CopyVariant(ATL.CComVariant* a, tagVARIANT* pSrc)
    {
        int b = VariantCopy((tagVARIANT*)a, pSrc);
        return b;
    }

    /// <summary>
    /// Moves ownership of the handle: the destination is zeroed first and then takes the value
    /// detached from h. For example, if h holds 0x1234, afterwards the destination holds 0x1234 and
    /// h holds 0.
    /// </summary>
    [SpecialName]
    internal static ATL.CHandle* AssignHandle(ATL.CHandle* a, ATL.CHandle* h)
    {
        *(long*)a = 0;
        SetHandle(a, DetachHandle(h));
        return a;
    }

    internal static void SetHandle(ATL.CHandle* a, void* h)
    {
        *(long*)a = (nint)h;
    }

    /// <summary>
    /// Reads the stored handle, zeroes the slot and returns the old value, so h no longer refers to
    /// the handle.
    /// </summary>
    internal static void* DetachHandle(ATL.CHandle* a)
    {
        void* b;
        void* g = (void*)(*(long*)a);
        *(long*)a = 0;
        b = g;
        return b;
    }

    internal static ATL.CAtlReleaseManagedClassFactories* ReturnSelf(ATL.CAtlReleaseManagedClassFactories* a)
    {
        return a;
    }

    /// <summary>
    /// Returns the character index just past the last '\\', '/' or ':' (code units 92, 47 and 58),
    /// which is where the file name starts; a null path returns 0. It steps with CharNextW rather
    /// than one code unit at a time. For example, "C:\\dir\\a.txt" ends with g just past the second
    /// backslash, giving 7; a path with no separator gives 0.
    /// </summary>
    internal static uint GetFileNameOffset(char* lpszPathName)
    {
        char* a;
        char* b;
        char* g;
        uint h;
        if (lpszPathName == null)
        {
            h = 0;
        }
        else
        {
            g = lpszPathName;
            a = lpszPathName;
            while (*(ushort*)a != 0)
            {
                b = CharNextW(a);
                if (*(ushort*)a == 92)
                {
                    g = b;
                }
                else if (*(ushort*)a == 47)
                {
                    g = b;
                }
                else if (*(ushort*)a == 58)
                {
                    g = b;
                }
                a = b;
            }
            // The pointer difference is in bytes, and UTF-16 code units are 2 bytes each, so
            // shifting by 1 turns it into a character count (14 bytes gives 7).
            h = (uint)(((nint)g - (nint)lpszPathName) >> 1);
        }
        return h;
    }

    internal static void ReleaseTypeLibHolder(ATL.cie* a)
    {
        jvl((ATL.cjl*)a);
    }

    internal static ATL.rw* AttachUnknown(ATL.rw* a, IUnknown* lp)
    {
        jvp((ATL.rx*)a, lp);
        return a;
    }

    /// <summary>
    /// Clears the stored type-library pointer through ClearTypeLibPointer and returns the holder
    /// for chaining.
    /// </summary>
    internal static ATL.cie* ClearTypeLibHolder(ATL.cie* a)
    {
        ClearTypeLibPointer((ATL.cjl*)a);
        return a;
    }

    /// <summary>
    /// Reads the holder's first 8 bytes as the type-library interface pointer, which is null after
    /// ClearTypeLibPointer.
    /// </summary>
    internal static ITypeLib* GetTypeLib(ATL.cjl* a)
    {
        ITypeLib* b = (ITypeLib*)(*(long*)a);
        return b;
    }

    /// <summary>
    /// Returns the address of the slot, so a loader can write an interface pointer straight into
    /// the holder.
    /// </summary>
    internal static ITypeLib** GetTypeLibAddress(ATL.cjl* a)
    {
        ITypeLib** b = (ITypeLib**)a;
        return b;
    }

    /// <summary>
    /// Reinterprets the same stored pointer as ATL.cjm without changing it.
    /// </summary>
    internal static ATL.cjm* GetTypeLibInfo(ATL.cjl* a)
    {
        ATL.cjm* b = (ATL.cjm*)(*(long*)a);
        return b;
    }

    /// <summary>
    /// Zeroes the slot without releasing the interface it held.
    /// </summary>
    internal static ATL.cjl* ClearTypeLibPointer(ATL.cjl* a)
    {
        *(long*)a = 0;
        return a;
    }
}

namespace NativeLayouts
{
    /// <summary>
    /// Size fixes the native layout at 40 bytes even though only one 8-byte field is declared; the
    /// remaining bytes are opaque storage that only the native code touches.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 40)]
    [DebugInfoInPDB]
    [MiscellaneousBits(64)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct SectionBuffer
    {
        private long storage;

        /// <summary>
        /// Copying goes through Module1.jvx rather than a plain struct copy.
        /// </summary>
        [SpecialName]
        public static unsafe void AssignFrom(SectionBuffer* a, SectionBuffer* b)
        {
            Module1.jvx(a, b);
        }

        [SpecialName]
        public static unsafe void Release(SectionBuffer* a)
        {
            Module1.jvy(a);
        }
    }

    [DebugInfoInPDB]
    [MiscellaneousBits(64)]
    [NativeCppClass]
    internal struct ValueBuffer
    {
        /// <summary>
        /// Copying goes through Module1.hal rather than a plain struct copy.
        /// </summary>
        [SpecialName]
        public static unsafe void AssignFrom(ValueBuffer* a, ValueBuffer* b)
        {
            Module1.hal(a, b);
        }
    }

}

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// An immutable snapshot of one volume. Every string is copied out of native memory when the
    /// object is built, so the native buffers are not referenced afterwards.
    /// </summary>
    public class VolumeInfo
    {
        private string m_Label;

        private string m_Path;

        private string m_Name;

        private string m_FileSys;

        private List<string> m_MountPoints;

        private FileSystemFlags m_Flags;

        private uint m_SerialNumber;

        /// <summary>
        /// new string(char*) returns an empty string for a null pointer, so a missing label or path
        /// becomes "" rather than null.
        /// </summary>
        internal unsafe VolumeInfo(char* VolumeName, char* Label, char* Path, char* FileSys, NativeLayouts.ed* MountPoints, uint SerialNumber, uint FileSysFlags)
        {
            m_Label = new string(Label);
            m_Path = new string(Path);
            m_Name = new string(VolumeName);
            m_FileSys = new string(FileSys);
            // The value from hed is cast to int and used here as the list capacity; the loop below
            // uses it again as its bound.
            m_MountPoints = new List<string>((int)Module1.hed(MountPoints));
            m_Flags = (FileSystemFlags)FileSysFlags;
            m_SerialNumber = SerialNumber;
            int length = (int)Module1.hed(MountPoints);
            for (ulong i = 0; i < (ulong)(long)length; i++)
            {
                // hee returns the address of slot i; its first 8 bytes are read as a pointer to a
                // zero-terminated string, which is copied into a new managed string.
                m_MountPoints.Add(new string((char*)((nint)(*(long*)Module1.hee(MountPoints, i)))));
            }
        }

        public string Label
        {
            get
            {
                string Label = m_Label;
                return Label;
            }
        }

        public string Path
        {
            get
            {
                string Label = m_Path;
                return Label;
            }
        }

        public string Name
        {
            get
            {
                string Label = m_Name;
                return Label;
            }
        }

        public string FileSystem
        {
            get
            {
                string Label = m_FileSys;
                return Label;
            }
        }

        /// <summary>
        /// Returns the internal list itself, so a change made by a caller changes this object's
        /// mount points.
        /// </summary>
        public List<string> MountPoints
        {
            get
            {
                List<string> Label = m_MountPoints;
                return Label;
            }
        }

        public uint SerialNumber
        {
            get
            {
                uint Label = m_SerialNumber;
                return Label;
            }
        }

        /// <summary>
        /// The raw native flag bits are cast to the enum without checking them, so bits outside the
        /// named values are kept.
        /// </summary>
        public FileSystemFlags Flags
        {
            get
            {
                FileSystemFlags Label = m_Flags;
                return Label;
            }
        }
    }

    public class QuotaUserInfo
    {
        private string m_UserName;

        private uint m_QuoteID;

        /// <summary>
        /// Used when only the ID is known; the user name is then an empty string, never null.
        /// </summary>
        public QuotaUserInfo(uint QuotaID)
        {
            m_UserName = string.Empty;
            m_QuoteID = QuotaID;
        }

        /// <summary>
        /// Copies the native user name into a managed string; a null pointer gives an empty string.
        /// </summary>
        internal unsafe QuotaUserInfo(char* pUserName, uint QuotaID)
        {
            m_UserName = new string(pUserName);
            m_QuoteID = QuotaID;
        }

        public string UserName
        {
            get
            {
                string Label = m_UserName;
                return Label;
            }
        }

        public uint QuotaID
        {
            get
            {
                uint Label = m_QuoteID;
                return Label;
            }
        }
    }

    /// <summary>
    /// Holds one cluster run as given to the constructor: its type, its starting VolumeLCN and its
    /// ClusterCount. Instances are read-only after construction.
    /// </summary>
    public class ClusterExtentInfo
    {
        private ClusterType m_ClusterType;

        private long m_VolumeLCN;

        private long m_ClusterCount;

        internal ClusterExtentInfo(ClusterType ClusterType, long VolumeLCN, long ClusterCount)
        {
            m_ClusterType = ClusterType;
            m_VolumeLCN = VolumeLCN;
            m_ClusterCount = ClusterCount;
        }

        public long ClusterCount
        {
            get
            {
                long Label = m_ClusterCount;
                return Label;
            }
        }

        public long VolumeLCN
        {
            get
            {
                long Label = m_VolumeLCN;
                return Label;
            }
        }

        public ClusterType FileClusterType
        {
            get
            {
                ClusterType Label = m_ClusterType;
                return Label;
            }
        }
    }

    /// <summary>
    /// Orders matches by MatchOffset and then by MatchLength, so (10,5) comes before (10,7), and
    /// (10,7) comes before (11,0). Equal matches share a hash because the hash is offset XOR
    /// length; different matches such as (3,5) and (5,3) can share one too.
    /// </summary>
    public class FreeSpaceMatch : IComparable
    {
        private uint m_MatchOffset;

        private uint m_MatchLength;

        internal FreeSpaceMatch(uint MatchOffset, uint MatchLength)
        {
            m_MatchOffset = MatchOffset;
            m_MatchLength = MatchLength;
        }

        public uint MatchOffset
        {
            get
            {
                uint Label = m_MatchOffset;
                return Label;
            }
        }

        public uint MatchLength
        {
            get
            {
                uint Label = m_MatchLength;
                return Label;
            }
        }

        /// <summary>
        /// True exactly when CompareTo returns 0, so null or an object of another type is never
        /// equal, because CompareTo returns 1 for those.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object Cmp)
        {
            int g;
            if (this.CompareTo(Cmp) == 0)
            {
                g = 1;
            }
            else
            {
                g = 0;
            }
            bool a = g != 0;
            return a;
        }

        public override int GetHashCode()
        {
            int a = (int)(m_MatchOffset ^ m_MatchLength);
            return a;
        }

        /// <summary>
        /// Null and objects that are not a FreeSpaceMatch return 1, so this instance sorts after
        /// them. Otherwise the result comes from op_LessThan and op_GreaterThan, and 0 when neither
        /// holds.
        /// </summary>
        public virtual int CompareTo(object obj)
        {
            int a;
            FreeSpaceMatch b = null;
            if (object.ReferenceEquals(obj, null))
            {
                a = 1;
            }
            else if (object.ReferenceEquals(this, obj))
            {
                a = 0;
            }
            else
            {
                b = obj as FreeSpaceMatch;
                if (object.ReferenceEquals(b, null))
                {
                    a = 1;
                }
                else if (this.op_LessThan(b))
                {
                    a = -1;
                }
                else if (this.op_GreaterThan(b))
                {
                    a = 1;
                }
                else
                {
                    a = 0;
                }
            }
            return a;
        }

        /// <summary>
        /// These operator-named methods are instance methods, so C#'s == and &lt; do not use them;
        /// they must be called by name, for example a.op_LessThan(b). Two different instances are
        /// equal when both offset and length match.
        /// </summary>
        [SpecialName]
        [return: MarshalAs(UnmanagedType.U1)]
        public bool op_Equality(FreeSpaceMatch Cmp)
        {
            bool a;
            if (object.ReferenceEquals(this, Cmp))
            {
                a = true;
            }
            else if (object.ReferenceEquals(Cmp, null))
            {
                a = false;
            }
            else
            {
                int g;
                if (m_MatchOffset == Cmp.m_MatchOffset && m_MatchLength == Cmp.m_MatchLength)
                {
                    g = 1;
                }
                else
                {
                    g = 0;
                }
                a = g != 0;
            }
            return a;
        }

        /// <summary>
        /// Treats null as smaller than any match, so a null argument returns true.
        /// </summary>
        [SpecialName]
        [return: MarshalAs(UnmanagedType.U1)]
        public bool op_GreaterThan(FreeSpaceMatch Cmp)
        {
            bool a;
            if (object.ReferenceEquals(this, Cmp))
            {
                a = false;
            }
            else if (object.ReferenceEquals(Cmp, null))
            {
                a = true;
            }
            else if (m_MatchOffset > Cmp.m_MatchOffset)
            {
                a = true;
            }
            else if (m_MatchOffset < Cmp.m_MatchOffset)
            {
                a = false;
            }
            else if (m_MatchLength > Cmp.m_MatchLength)
            {
                a = true;
            }
            else
            {
                a = false;
            }
            return a;
        }

        /// <summary>
        /// A null argument returns false, which agrees with op_GreaterThan treating null as
        /// smallest.
        /// </summary>
        [SpecialName]
        [return: MarshalAs(UnmanagedType.U1)]
        public bool op_LessThan(FreeSpaceMatch Cmp)
        {
            bool a;
            if (object.ReferenceEquals(this, Cmp))
            {
                a = false;
            }
            else if (object.ReferenceEquals(Cmp, null))
            {
                a = false;
            }
            else if (m_MatchOffset < Cmp.m_MatchOffset)
            {
                a = true;
            }
            else if (m_MatchOffset > Cmp.m_MatchOffset)
            {
                a = false;
            }
            else if (m_MatchLength < Cmp.m_MatchLength)
            {
                a = true;
            }
            else
            {
                a = false;
            }
            return a;
        }

        /// <summary>
        /// The negation of op_Equality, so a null argument returns true.
        /// </summary>
        [SpecialName]
        [return: MarshalAs(UnmanagedType.U1)]
        public bool op_Inequality(FreeSpaceMatch Cmp)
        {
            int g;
            if (!this.op_Equality(Cmp))
            {
                g = 1;
            }
            else
            {
                g = 0;
            }
            bool a = g != 0;
            return a;
        }

        /// <summary>
        /// The negation of op_LessThan, so a null argument returns true.
        /// </summary>
        [SpecialName]
        [return: MarshalAs(UnmanagedType.U1)]
        public bool op_GreaterThanOrEqual(FreeSpaceMatch Cmp)
        {
            int g;
            if (!this.op_LessThan(Cmp))
            {
                g = 1;
            }
            else
            {
                g = 0;
            }
            bool a = g != 0;
            return a;
        }

        /// <summary>
        /// The negation of op_GreaterThan, so a null argument returns false.
        /// </summary>
        [SpecialName]
        [return: MarshalAs(UnmanagedType.U1)]
        public bool op_LessThanOrEqual(FreeSpaceMatch Cmp)
        {
            int g;
            if (!this.op_GreaterThan(Cmp))
            {
                g = 1;
            }
            else
            {
                g = 0;
            }
            bool a = g != 0;
            return a;
        }
    }
}
