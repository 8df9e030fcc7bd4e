using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// What a free-space search looks for in the bytes of one cluster (FileVolumeLinkInfo.FindFreeSpace):
    /// <list type="bullet">
    /// <item>None: any free cluster; with SEARCH_FOR_MATCHES only one that is all zeros (a cleared one).</item>
    /// <item>NonZeroData: a cluster with any byte that is not zero; the match spans the first to the last such byte.</item>
    /// <item>TextString: the text's ASCII bytes (SearchBinary when given), ignoring the case of letters unless
    /// SEARCH_CASE_SENSITIVE; with SEARCH_MATCH_START only where no letter or digit comes just before.</item>
    /// <item>Numeric: the integer as 8 bytes, and as 4 when it fits (signed and/or unsigned as the flags say), and
    /// the number as a double, and as a float unless SEARCH_FLOAT_DOUBLE_WIDTH; all little-endian, at any offset.</item>
    /// </list>
    /// </summary>
    internal class FreeSpaceSearch
    {
        private readonly FreeSpaceSearchMode m_Mode;
        private readonly bool m_ZeroOnly;
        private readonly bool m_CaseSensitive;
        private readonly bool m_MatchStart;
        private readonly List<byte[]> m_Patterns = new List<byte[]>();

        internal FreeSpaceSearch(ClusterSearchOptionFlags Options, FreeSpaceSearchMode Mode, string SearchText, byte[] SearchBinary, double SearchFloat, long SearchInt)
        {
            m_Mode = Mode;
            m_ZeroOnly = (Options & ClusterSearchOptionFlags.SEARCH_FOR_MATCHES) != 0;
            m_CaseSensitive = (Options & ClusterSearchOptionFlags.SEARCH_CASE_SENSITIVE) != 0;
            m_MatchStart = (Options & ClusterSearchOptionFlags.SEARCH_MATCH_START) != 0;
            if (Mode == FreeSpaceSearchMode.TextString)
            {
                byte[] Text = SearchBinary ?? Encoding.ASCII.GetBytes(SearchText ?? string.Empty);
                if (Text.Length > 0)
                    m_Patterns.Add(Text);
            }
            else if (Mode == FreeSpaceSearchMode.Numeric)
            {
                if ((Options & (ClusterSearchOptionFlags.SEARCH_INT_IS_SIGNED | ClusterSearchOptionFlags.SEARCH_INT_IS_UNSIGNED)) != 0)
                    m_Patterns.Add(BitConverter.GetBytes(SearchInt));
                if ((Options & ClusterSearchOptionFlags.SEARCH_INT_IS_SIGNED) != 0 && SearchInt >= int.MinValue && SearchInt <= int.MaxValue)
                    m_Patterns.Add(BitConverter.GetBytes((int)SearchInt));
                if ((Options & ClusterSearchOptionFlags.SEARCH_INT_IS_UNSIGNED) != 0 && SearchInt >= 0 && SearchInt <= uint.MaxValue)
                    m_Patterns.Add(BitConverter.GetBytes((uint)SearchInt));
                m_Patterns.Add(BitConverter.GetBytes(SearchFloat));
                if ((Options & ClusterSearchOptionFlags.SEARCH_FLOAT_DOUBLE_WIDTH) == 0)
                    m_Patterns.Add(BitConverter.GetBytes((float)SearchFloat));
            }
        }

        /// <summary>The matches in a cluster's bytes (an empty list for a match with nothing to mark), or null for none.</summary>
        internal List<FreeSpaceMatch> Match(byte[] Data)
        {
            switch (m_Mode)
            {
                case FreeSpaceSearchMode.NonZeroData:
                    int First = Array.FindIndex(Data, b => b != 0);
                    if (First < 0)
                        return null;
                    return new List<FreeSpaceMatch> { new FreeSpaceMatch((uint)First, (uint)(Array.FindLastIndex(Data, b => b != 0) + 1 - First)) };
                case FreeSpaceSearchMode.TextString:
                case FreeSpaceSearchMode.Numeric:
                    List<FreeSpaceMatch> Found = new List<FreeSpaceMatch>();
                    foreach (byte[] Pattern in m_Patterns)
                    {
                        for (int Offset = 0; Offset + Pattern.Length <= Data.Length; Offset++)
                        {
                            if (MatchesAt(Data, Offset, Pattern) && !Found.Contains(new FreeSpaceMatch((uint)Offset, (uint)Pattern.Length)))
                                Found.Add(new FreeSpaceMatch((uint)Offset, (uint)Pattern.Length));
                        }
                    }
                    Found.Sort();
                    return Found.Count > 0 ? Found : null;
                default:
                    return (!m_ZeroOnly || Data.All(b => b == 0)) ? new List<FreeSpaceMatch>() : null;
            }
        }

        private bool MatchesAt(byte[] Data, int Offset, byte[] Pattern)
        {
            if (m_Mode == FreeSpaceSearchMode.TextString && m_MatchStart && Offset > 0 && char.IsLetterOrDigit((char)Data[Offset - 1]))
                return false;
            for (int i = 0; i < Pattern.Length; i++)
            {
                byte a = Data[Offset + i], b = Pattern[i];
                if (a != b && (m_Mode != FreeSpaceSearchMode.TextString || m_CaseSensitive || char.ToUpperInvariant((char)a) != char.ToUpperInvariant((char)b) || a > 127))
                    return false;
            }
            return true;
        }
    }
}
