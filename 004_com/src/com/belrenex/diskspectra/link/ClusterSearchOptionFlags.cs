/*
 * Search options as bit flags: each value is its own bit, so options combine with bitwise OR, such
 * as 0x1 | 0x8 = 0x9.
 */
using System;

namespace com.belrenex.diskspectra.link
{
    [Flags]
    public enum ClusterSearchOptionFlags
    {
        CLUSTER_SEARCH_FORWARD = 0x1,
        SEARCH_FROM_END = 0x2,
        SEARCH_FOR_MATCHES = 0x4,
        SEARCH_CASE_SENSITIVE = 0x8,
        SEARCH_MATCH_START = 0x10,
        SEARCH_FLOAT_DOUBLE_WIDTH = 0x20,
        SEARCH_INT_IS_SIGNED = 0x40,
        SEARCH_INT_IS_UNSIGNED = 0x80
    }
}
