namespace com.belrenex.diskspectra
{
    /// <summary>
    /// defines message prompt window button configurations
    /// </summary>
    public enum MessagePromptButton
    {
        /// <summary>
        /// acknowledge message
        /// </summary>
        OK,
        /// <summary>
        /// generic cancel of operation
        /// </summary>
        Cancel,
        /// <summary>
        /// affirme message
        /// </summary>
        Yes,
        /// <summary>
        /// denial of message
        /// </summary>
        No
    };
}
