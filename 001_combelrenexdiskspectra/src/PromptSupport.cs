/*
 * Supplies the icon, button and suppression-flag vocabularies for message prompts; the first two
 * are plain choices, while the third is a bit mask in which one ulong can carry many "don't notify
 * again" settings at once.
 */
namespace com.belrenex.diskspectra
{
    /// <summary>
    /// None is zero, so an unset icon shows nothing rather than an information symbol.
    /// </summary>
    public enum MsgIconType
    {
        None,
        Info,
        Warning,
        Error,
        Question,
        BlueCheck,
        GreenCheck,
        Pending,
        Undo,
        BlueFlag,
        GreenFlag,
        PurpleFlag,
        RedFlag,
        YellowFlag
    };

    public enum MessagePromptButton
    {
        OK,
        Cancel,
        Yes,
        No
    }

    /// <summary>
    /// Members are single bits, so they combine with bitwise OR and are tested with AND:
    /// NoNotifyClusterClear | NoNotifyDefragChanges is 0x5, and NullPrompt (0) means no suppression
    /// is set.
    /// </summary>
    enum NoHelperMsgPrompts : ulong
    {
        NullPrompt = 0,

        NoNotifyClusterClear = 0x0000000000000001,
        NoNotifyAllClusterClear = 0x0000000000000002,
        NoNotifyDefragChanges = 0x0000000000000004,
        NoNotifyObjectID = 0x0000000000000008,
        NoNotifyLargeFileDefrag = 0x0000000000000010,
        NoNotifyVolumeUseHighlight = 0x0000000000000020,
        NoNotifyLimitedUseSubfolders = 0x0000000000000040,
        NoNotifyScreenResolution = 0x0000000000000080,
        NoNotifyScreenColorResolution = 0x0000000000000100,
        NoNotifyExpandHighlightedSubfolders = 0x0000000000000200,

        /// <summary>
        /// Command-line notices start at bit 32, leaving the low 32 bits to the interactive notices
        /// above.
        /// </summary>
        NoNotifyClearAllFreeSpaceCmdLine = 0x0000000100000000,
        NoNotifyClearFreeSpaceClusterCmdLine = 0x0000000200000000,
        NoNotifyDefragItemCmdLine = 0x0000000400000000,
        NoNotifyFindFragmentsCmdLine = 0x0000000800000000,

        NoNotifyMinSizeCmdLine = 0x0000000800000000,
        NoNotifyMaxSizeCmdLine = 0x0000001000000000,
        NoNotifyMinQuotaCmdLine = 0x0000002000000000,
        NoNotifyMaxQuotaCmdLine = 0x0000004000000000,
        NoNotifyStreamsCmdLine = 0x0000008000000000,
        NoNotifyLinksCmdLine = 0x0000010000000000,
    }
}
