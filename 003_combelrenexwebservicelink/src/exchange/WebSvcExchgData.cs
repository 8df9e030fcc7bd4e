using System;
using System.Runtime.InteropServices;

namespace com.belrenex.service.exchange
{
    /// <summary>
    /// The head of every exchange message: its kind, its time (UTC ticks) and the length of its
    /// text, whose UTF-16 characters follow the head in the same block. Each message kind below
    /// starts with this head, so a pointer to one is also a pointer to it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WebSvcExchgData
    {
        public SvcExchgType ExchgType;
        public int TextLength;
        public long TimeTicks;
    }

    /// <summary>The server's answer to Init: its text is the session id.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WebSvcExchgServerData
    {
        public WebSvcExchgData Head;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WebSvcExchgPingData
    {
        public WebSvcExchgData Head;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WebSvcExchgConcludeResp
    {
        public WebSvcExchgData Head;
    }

    /// <summary>A licence-service answer: its text is the LicExch document.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WebSvcExchgProdResp
    {
        public WebSvcExchgData Head;
    }

    /// <summary>A files-service answer: its text is the FileExch document.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WebSvcExchgFileResp
    {
        public WebSvcExchgData Head;
    }

    /// <summary>Makes and reads exchange messages on the unmanaged heap (freed by Module1.delete).</summary>
    internal static unsafe class WebSvcExchg
    {
        internal static WebSvcExchgData* Create(SvcExchgType ExchgType, string Text, DateTime Time)
        {
            Text = Text ?? string.Empty;
            WebSvcExchgData* Data = (WebSvcExchgData*)Marshal.AllocHGlobal(sizeof(WebSvcExchgData) + Text.Length * sizeof(char));
            Data->ExchgType = ExchgType;
            Data->TextLength = Text.Length;
            Data->TimeTicks = Time.ToUniversalTime().Ticks;
            char* Chars = (char*)(Data + 1);
            for (int i = 0; i < Text.Length; i++)
                Chars[i] = Text[i];
            return Data;
        }

        internal static string Text(WebSvcExchgData* Data)
        {
            return (Data == null) ? null : new string((char*)(Data + 1), 0, Data->TextLength);
        }

        internal static DateTime Time(WebSvcExchgData* Data)
        {
            return (Data == null) ? DateTime.MinValue : new DateTime(Data->TimeTicks, DateTimeKind.Utc);
        }
    }
}
