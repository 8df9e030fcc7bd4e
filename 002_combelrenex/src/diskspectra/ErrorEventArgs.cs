using System;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Provides the event data for the error event handler that
    /// is to be invoked.
    /// </summary>
    class ErrorEventArgs : EventArgs
    {
        //Type of error
        private string m_TypeName;
        //Error instance data
        private Exception m_Error;

        /// <summary>
        /// Gets the type of error
        /// </summary>
        public string ProcessingType { get { return m_TypeName; } }

        /// <summary>
        /// Get the error data
        /// </summary>
        public Exception Error    {  get {  return  m_Error;   }  }

        /// <summary>
        /// Constructor for event arg
        /// </summary>
        /// <param name="TypeName">Type of error processing</param>
        /// <param name="ErrorInstance">Error data</param>
        public ErrorEventArgs(string TypeName, Exception ErrorInstance)
        {
            // Both values are stored as given with no null check, so handlers must allow a null
            // type name or error.
            m_TypeName = TypeName;
            m_Error = ErrorInstance;
        }
    }
}
