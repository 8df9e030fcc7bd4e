/*
 * Bit flags over a 64-bit unsigned value recording which prompts the user chose not to see again;
 * values combine with bitwise OR and are tested with AND.
 */
using System;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// defines prompts for which user can indicate not to show message again
    /// </summary>
    [FlagsAttribute]
    enum NoHelperMsgPrompts : ulong
    {
        /// <summary>
        /// Zero means no prompt is suppressed, and HasFlag with this value is always true.
        /// </summary>
        NullPrompt = 0x0000000000000000, 
        /// <summary>
        /// Interactive prompts use bits 0 through 9; for example NoNotifyObjectID |
        /// NoNotifyLargeFileDefrag gives 0x18.
        /// </summary>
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
        /// Command-line prompts start at bit 32, leaving bits 10 through 31 free, so masking the
        /// lower or upper 32 bits separates the two groups.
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
        NoNotifyLinksCmdLine = 0x0000010000000000
    }
}
