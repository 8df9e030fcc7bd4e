namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Event data pairing an exception with a string label supplied by whoever raises it.
    /// </summary>
    internal class ErrorEventArgs : System.EventArgs
    {
        public string ProcessingType { get; private set; }
        public System.Exception Error { get; private set; }


        /// <summary>
        /// Stores both arguments as given, without null checks; nothing else in the class sets them
        /// again.
        /// </summary>
        public ErrorEventArgs(string TypeName, System.Exception ErrorInstance)
        {
            ProcessingType = TypeName;
            Error = ErrorInstance;
        }
    }
}
