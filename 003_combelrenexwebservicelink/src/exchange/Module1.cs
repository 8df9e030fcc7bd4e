using System;
using System.Runtime.InteropServices;
using com.belrenex.service.exchange;

/// <summary>The native helpers the exchange wrappers call.</summary>
internal unsafe partial class Module1
{
    /// <summary>Frees an exchange message allocated on the unmanaged heap.</summary>
    internal static void delete(WebSvcExchgData* p)
    {
        if (p != null)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }
    }
}
