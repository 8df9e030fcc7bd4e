/*
 * Defragment options as bit flags; None, the empty set, is the only value.
 */
using System;

namespace com.belrenex.diskspectra.link
{
    [Flags]
    public enum DefragOptionFlags
    {
        None = 0
    }
}
