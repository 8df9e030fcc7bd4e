namespace com.belrenex.dscmd
{
    /// <summary>
    /// defines options in processor command string as number shift
    /// </summary>
    enum ProcCmdOption
    {
        /// <summary>
        /// mutes console display
        /// </summary>
        Quiet = 0,
        /// <summary>
        /// uses idle cpu cycles
        /// </summary>
        LowPriority = 1
    }
}
