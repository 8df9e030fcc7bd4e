/*
 * Wraps native exchange records, reached through WebSvcExchgData pointers, in disposable managed
 * objects that each carry a ProcDataType tag. The base class owns at most one pointer. A response
 * class takes it in its constructor through AssignData, a request class hands it back through
 * GetExchgData, and the base StdDispose deletes it with Module1.delete. Each derived Dispose(bool)
 * runs its own empty cleanup and then calls base.Dispose with the same flag inside a finally, so
 * the release in the base runs after the derived steps even if one throws. SvcExchLink builds the
 * Init text and turns the server's Init reply into an SvcExchInitData.
 */
using System;
using com.belrenex.service.exchange;
//-----------------------------------------------------------------------------------------------------------------------------------------
namespace com.belrenex.web.service.link
{
    public partial class SvcExchProcData : IDisposable
    {
        /// <summary>
        /// Builds the tag from an exchange type: the tag starts at None and the pointer at null,
        /// then SetDataType maps the type. The cast to SvcExchgType goes by numeric value, so both
        /// enums must give each exchange the same number.
        /// </summary>
        internal unsafe SvcExchProcData(SvcExchangeType ExchType)
        {
            m_DataType = ProcDataType.None;
            m_pData    = null;

            SetDataType((SvcExchgType)ExchType);
            return;
        }
        /// <summary>
        /// Takes the tag directly, as the request and response subclasses do; the pointer stays
        /// null until a subclass calls AssignData.
        /// </summary>
        internal unsafe SvcExchProcData(ProcDataType DataType)
        {
            m_DataType = DataType;
            m_pData    = null;

            CheckHost();

            return;
        }

        /// <summary>
        /// Maps each Cex type to a request tag and each Sex type to the matching response tag; for
        /// example CexPrepFile gives PrepFileReq and SexPrepFile gives PrepFileResp, while
        /// CexCloseStart and SexClose give ConcludeReq and Conclude. A type with no case leaves the
        /// tag unchanged, which from the first constructor means None.
        /// </summary>
        private void SetDataType(SvcExchgType ExchType)
        {
            CheckHost();

            switch (ExchType)
            {
                case SvcExchgType.CexInit:        { this.m_DataType = ProcDataType.InitReq;    break; }
                case SvcExchgType.SexInit:        { this.m_DataType = ProcDataType.Init;       break; }
                case SvcExchgType.CexPing:        { this.m_DataType = ProcDataType.PingReq;    break; }
                case SvcExchgType.SexPing:        { this.m_DataType = ProcDataType.Ping;       break; }
                case SvcExchgType.CexCloseStart:  { this.m_DataType = ProcDataType.ConcludeReq; break; }
                case SvcExchgType.SexClose:       { this.m_DataType = ProcDataType.Conclude;   break; }
                case SvcExchgType.CexProduct:     { this.m_DataType = ProcDataType.ProdReq;    break; }
                case SvcExchgType.SexProduct:     { this.m_DataType = ProcDataType.ProdResp;   break; }
                case SvcExchgType.CexPrepFileBat: { this.m_DataType = ProcDataType.PrepFileBatchReq; break; }
                case SvcExchgType.SexPrepFileBat: { this.m_DataType = ProcDataType.PrepFileBatchResp; break; }
                case SvcExchgType.CexPrepFile:    { this.m_DataType = ProcDataType.PrepFileReq; break; }
                case SvcExchgType.SexPrepFile:    { this.m_DataType = ProcDataType.PrepFileResp; break; }
                case SvcExchgType.CexLoadFileData: { this.m_DataType = ProcDataType.LoadFileDataReq; break; }
                case SvcExchgType.SexLoadFileData: { this.m_DataType = ProcDataType.LoadFileDataResp; break; }
            }

            return;
        }

        /// <summary>
        /// Assigns pData to m_pData if m_pData is null (not yet assigned)
        /// Returns true if data assigned, false otherwise
        /// </summary>
        /// <param name="pData">
        /// The data to assign
        /// </param>
        /// <returns></returns>
        unsafe protected bool AssignData(WebSvcExchgData* pData)
        {
            // Once a pointer is set it is kept: a second call returns false and leaves the first
            // pointer in place, so the object never holds two records. From here on the object
            // owns the record and deletes it on Dispose, so the caller must not delete it.
            if (null != m_pData)
                return false;

            m_pData = pData;

            return true;
        }

        /// <summary>
        /// Returns the owned pointer without giving up ownership. It is null before AssignData and
        /// after Dispose, and a copy taken earlier points to deleted memory once StdDispose has
        /// run.
        /// </summary>
        unsafe protected WebSvcExchgData* Data()
        {
            return m_pData;
        }

        /// <summary>
        /// Both branches end in StdDispose: true goes through DisposeManaged, which also calls
        /// GC.SuppressFinalize, and false calls StdDispose directly. Subclass overrides reach this
        /// method through base.Dispose after their own steps.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeManaged();
            }
            else
            {
                StdDispose();
            }
        }

        public void Dispose()
        {
            // Dispose(true) is virtual, so this runs the most derived override, whose chain of
            // base calls ends in this class's Dispose(bool).
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        private void DisposeManaged()
        {
            StdDispose();

            System.GC.SuppressFinalize(this);

            return;
        }

        /// <summary>
        /// Deletes the native record and nulls the field, so a second Dispose finds null and
        /// deletes nothing.
        /// </summary>
        private unsafe void StdDispose()
        {
            if (null != m_pData)
            {
                Module1.delete(m_pData);
                m_pData = null;
            }
        }

        /// <summary>
        /// Set only by the constructors or SetDataType; the DataType getter is its only public
        /// reader.
        /// </summary>
        private ProcDataType m_DataType;               // <<m
        /// <summary>
        /// The native record this object owns; null until AssignData succeeds and again after
        /// StdDispose.
        /// </summary>
        private unsafe WebSvcExchgData* m_pData;       // <<m

        public ProcDataType DataType
        {
            // Read-only, so the tag cannot change after construction.
            get { return m_DataType; }
        }
    };

    //--------------------------------------------------------------------------------------------------------------------------------------

    public abstract class SvcExchClientReq : SvcExchProcData
    {
        /// <summary>
        /// Base for request objects that expose their record through GetExchgData. Every subclass
        /// shown implements it as Data(), so ownership stays with the object and the result is null
        /// until AssignData runs.
        /// </summary>
        internal abstract unsafe WebSvcExchgData* GetExchgData();

        /// <summary>
        /// The two constructors mirror the base ones: one goes through the exchange-type mapping,
        /// the other takes the tag directly.
        /// </summary>
        protected SvcExchClientReq(SvcExchangeType ExchType) : base(ExchType)
        {
            return;
        }

        protected SvcExchClientReq(ProcDataType DataType) : base(DataType)
        {
            return;
        }

        /// <summary>
        /// Runs this class's cleanup and then the base one, and the finally makes sure
        /// base.Dispose, which deletes the record, still runs if the step above throws. The private
        /// DisposeManaged and StdDispose here hide the base ones by name; they do not override
        /// them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    // Passing true keeps the same mode down the chain, so the base takes its
                    // DisposeManaged path.
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    StdDispose();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        /// <summary>
        /// Only calls the empty StdDispose and suppresses finalization; calling SuppressFinalize
        /// more than once on the same object has no further effect.
        /// </summary>
        private void DisposeManaged()
        {
            StdDispose();

            System.GC.SuppressFinalize(this);

            return;
        }

        /// <summary>
        /// Empty because this class holds no resource of its own.
        /// </summary>
        private void StdDispose()
        {
            return;
        }
    };

    public class SvcExchInitReq : SvcExchClientReq
    {
        /// <summary>
        /// Request tagged InitReq. Nothing in this class calls AssignData, so GetExchgData returns
        /// null unless a derived class assigns a record.
        /// </summary>
        internal SvcExchInitReq() : base(ProcDataType.InitReq)
        {
            return;
        }

        internal override unsafe WebSvcExchgData* GetExchgData()
        {
            return Data();
        }

        /// <summary>
        /// Same order as the SvcExchClientReq override: this class's own step first, then the base
        /// one in the finally.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    StdDispose();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManaged()
        {
            StdDispose();

            System.GC.SuppressFinalize(this);

            return;
        }

        private void StdDispose()
        {
            return;
        }
	};

    //--------------------------------------------------------------------------------------------------------------------------------------

    public class SvcExchConcludeReq : SvcExchClientReq
    {

        /// <summary>
        /// Request tagged ConcludeReq; as with SvcExchInitReq, nothing in this class assigns a
        /// record.
        /// </summary>
        internal SvcExchConcludeReq() : base(ProcDataType.ConcludeReq)
        {
            return;
        }

        internal override unsafe WebSvcExchgData* GetExchgData()
        {
            return Data();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    StdDispose();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManaged()
        {
            StdDispose();

            System.GC.SuppressFinalize(this);

            return;
        }

        private void StdDispose()
        {
            return;
        }
	};

    //--------------------------------------------------------------------------------------------------------------------------------------

    public class SvcExchConcludeData : SvcExchProcData
    {
        /// <summary>
        /// Response tagged Conclude, the tag SetDataType gives for SexClose. It takes ownership of
        /// pCloseData, which is cast to the WebSvcExchgData base type so that AssignData can hold
        /// it.
        /// </summary>
        internal unsafe SvcExchConcludeData(WebSvcExchgConcludeResp* pCloseData) : base (ProcDataType.Conclude)
        {
            // bOk stays false only if AssignData throws, and the finally then disposes the base
            // before the exception leaves the constructor. Since the base constructor left the
            // pointer null, AssignData returns true here, so its result is not checked.
            bool bOk = false;

            try
            {
                AssignData((WebSvcExchgData*) pCloseData);

                bOk = true;
            }
            finally
            {
                // This calls the base implementation directly, not the virtual override, so no
                // derived cleanup runs on a failed construction.
                if (!bOk)
                  base.Dispose(true);
            }
            return;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    StdDispose();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManaged()
        {
            StdDispose();

            System.GC.SuppressFinalize(this);

            return;
        }

        private void StdDispose()
        {
            return;
        }
    };

    //--------------------------------------------------------------------------------------------------------------------------------------

    public partial class SvcExchInitData : SvcExchProcData
    {
        /// <summary>
        /// Response tagged Init. It stores the client format in m_FormatType and then takes
        /// ownership of the server record through the same guarded AssignData.
        /// </summary>
        internal unsafe SvcExchInitData(SvcClientFormatType FormatType, WebSvcExchgServerData* pServerExchgData) : base (ProcDataType.Init)
        {
            m_FormatType = FormatType;

            bool bOk = false;

            try
            {
                AssignData((WebSvcExchgData*)pServerExchgData);

                bOk = true;
            }
            finally
            {
                if (!bOk)
                  base.Dispose(true);
            }
            return;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    StdDispose();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManaged()
        {
            StdDispose();

            System.GC.SuppressFinalize(this);

            return;
        }

        private void StdDispose()
        {
            return;
        }

        /// <summary>
        /// Passes the text to SetProcData and keeps the result only if it is an
        /// SvcExchConcludeData; any other result, or null, gives null because of the as cast.
        /// </summary>
        public SvcExchConcludeData SetConcludeData(string Data)
        {
            return SetProcData(Data) as SvcExchConcludeData;
        }

        private SvcClientFormatType m_FormatType;         //<<m the client format
    };

    //--------------------------------------------------------------------------------------------------------------------------------------

    public partial class SvcExchPingReq : SvcExchClientReq
    {
        /// <summary>
        /// Ping request: returns the owned record unchanged, which is null until AssignData runs.
        /// </summary>
        internal override unsafe WebSvcExchgData* GetExchgData()
        {
            return Data();
        }

        /// <summary>
        /// Same order as the other overrides: this class's own empty step first, then the base
        /// release in the finally.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    StdDispose();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManaged()
        {
            StdDispose();

            System.GC.SuppressFinalize(this);

            return;
        }

        private void StdDispose()
        {
            return;
        }
    };

    //--------------------------------------------------------------------------------------------------------------------------------------

    public class SvcExchClientPing : SvcExchProcData
    {

        /// <summary>
        /// Response tagged Ping that takes ownership of pPingData through the same guarded
        /// AssignData as SvcExchConcludeData.
        /// </summary>
        internal unsafe SvcExchClientPing(WebSvcExchgPingData* pPingData) : base(ProcDataType.Ping)
        {
            bool bOk = false;

            try
            {
                AssignData((WebSvcExchgData*)pPingData);

                bOk = true;
            }
            finally
            {
                if (!bOk)
                  base.Dispose(true);
            }
            return;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    StdDispose();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManaged()
        {
            StdDispose();

            System.GC.SuppressFinalize(this);

            return;
        }

        private void StdDispose()
        {
            return;
        }
    };

    //-------------------------------------------------------------------------------------------------------------------------------------

    public partial class SvcExchProductReq : SvcExchClientReq
    {
        /// <summary>
        /// Product request: returns the owned record, which the caller may read but must not
        /// delete.
        /// </summary>
        internal override unsafe WebSvcExchgData* GetExchgData()
        {
            return Data();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    StdDispose();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManaged()
        {
            StdDispose();
            System.GC.SuppressFinalize(this);
            return;
        }

        private void StdDispose()
        {
            return;
        }
    };

    //------------------------------------------------------------------------------

    public class SvcExchProductResp : SvcExchProcData
    {
        /// <summary>
        /// Response tagged ProdResp; once construction succeeds, this object deletes pRespData on
        /// Dispose.
        /// </summary>
        internal unsafe SvcExchProductResp(WebSvcExchgProdResp* pRespData) : base(ProcDataType.ProdResp)
        {
            
            bool bOk = false;

            try
            {
                AssignData((WebSvcExchgData*)pRespData);

                bOk = true;
            }
            finally
            {
                if (!bOk)
                  base.Dispose(true);
            }
            return;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    StdDispose();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManaged()
        {
            StdDispose();
            System.GC.SuppressFinalize(this);
            return;
        }

        private void StdDispose()
        {
            return;
        }
    };

    //------------------------------------------------------------------------------

    public partial class SvcExchFileReq : SvcExchClientReq
    {
        /// <summary>
        /// File request: returns the owned record without handing it over.
        /// </summary>
        internal override unsafe WebSvcExchgData* GetExchgData()
        {
            return Data();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    StdDispose();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManaged()
        {
            StdDispose();
            System.GC.SuppressFinalize(this);
            return;
        }

        private void StdDispose()
        {
            return;
        }
    };

    //------------------------------------------------------------------------------

    public class SvcExchFileResp : SvcExchProcData
    {
        /// <summary>
        /// File response whose tag comes from the caller rather than being fixed, so the same class
        /// can be built with any of the file response tags, such as PrepFileResp or
        /// LoadFileDataResp.
        /// </summary>
        internal unsafe SvcExchFileResp(ProcDataType DataType, WebSvcExchgFileResp* pRespData) : base(DataType)
        {
            
            bool bOk = false;

            try
            {
                AssignData((WebSvcExchgData*)pRespData);

                bOk = true;
            }
            finally
            {
                if (!bOk)
                  base.Dispose(true);
            }
            return;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    StdDispose();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManaged()
        {
            StdDispose();
            System.GC.SuppressFinalize(this);
            return;
        }

        private void StdDispose()
        {
            return;
        }
    };

    //------------------------------------------------------------------------------
    //------------------------------------------------------------------------------

    public class SvcExchLink
    {
        /// <summary>
        /// The private constructor means the class is used only through its static methods.
        /// </summary>
        private SvcExchLink()
        {
        }

        /// <summary>The Init text that opens a session in the client's format.</summary>
        public static string GetInitData(SvcClientFormatType FormatType)
        {
            // Passes CexInit with both middle arguments null, which leaves the format as the only
            // caller-supplied input.
            return SvcExchProcData.Envelope(SvcExchgType.CexInit, null, null, FormatType);
        }

        /// <summary>
        /// The session that the server's answer to Init opened; null when the answer opens none
        /// in this format.
        /// </summary>
        public static unsafe SvcExchInitData SetInitData(SvcClientFormatType FormatType, string InitReply)
        {
            System.Xml.Linq.XElement Env = SvcExchProcData.ReadEnvelope(InitReply);
            // Accepts the reply only if it read as an envelope of type SexInit whose Format
            // attribute equals FormatType.ToString(), the enum name, and whose Session attribute
            // is present and non-empty. A missing attribute casts to null, which fails the
            // comparison or the empty test, so the method returns null rather than throwing.
            if (Env == null || SvcExchProcData.EnvelopeType(Env) != SvcExchgType.SexInit
                || (string)Env.Attribute("Format") != FormatType.ToString() || string.IsNullOrEmpty((string)Env.Attribute("Session")))
                return null;
            // Creates the native server record from the session string and the current UTC time,
            // then hands it to SvcExchInitData, which owns it and deletes it on Dispose, so the
            // caller must dispose the returned object.
            return new SvcExchInitData(FormatType, (WebSvcExchgServerData*)WebSvcExchg.Create(SvcExchgType.SexInit, (string)Env.Attribute("Session"), DateTime.UtcNow));
        }

    };
}
