/*
 * An exception type that adds no state of its own and passes its message, inner exception and
 * serialization data straight to ApplicationException.
 */
using System;
using System.Runtime.Serialization;

namespace com.belrenex.web.comm.svc.common
{
    [Serializable]
    public class SvcExchException : ApplicationException
    {
        public SvcExchException()
        {
        }

        public SvcExchException(string message) : base(message)
        {
        }

        /// <summary>
        /// Used by the Serializable runtime path to rebuild the exception from serialized data.
        /// </summary>
        protected SvcExchException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public SvcExchException(string message, Exception innerException) : base(message, innerException)
        {
            
        }
    }
}
