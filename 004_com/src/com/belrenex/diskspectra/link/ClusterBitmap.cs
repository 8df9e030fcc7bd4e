using System.Collections.Generic;

namespace com.belrenex.diskspectra.link
{
    /// <summary>The volume bitmap as the device hands it over: one bit a cluster, set when used.</summary>
    internal class ClusterBitmap
    {
        private readonly byte[] m_Bits;
        private readonly long m_ClusterCount;

        internal ClusterBitmap(byte[] Bits, ulong ClusterCount)
        {
            m_Bits = Bits;
            m_ClusterCount = (long)ClusterCount;
        }

        internal bool IsUsed(long Lcn)
        {
            return (m_Bits[Lcn >> 3] & (1 << (int)(Lcn & 7))) != 0;
        }

        /// <summary>The end of the run of clusters alike (all used or all free) that starts at Lcn.</summary>
        internal long RunEnd(long Lcn)
        {
            bool Used = IsUsed(Lcn);
            byte Same = Used ? (byte)0xFF : (byte)0;
            long End = Lcn + 1;
            while (End < m_ClusterCount)
            {
                if ((End & 7) == 0 && End + 8 <= m_ClusterCount && m_Bits[End >> 3] == Same)
                    End += 8;
                else if (IsUsed(End) == Used)
                    End++;
                else
                    break;
            }
            return End;
        }

        /// <summary>The runs of used and of free clusters, in order: (first cluster, count, used).</summary>
        internal IEnumerable<KeyValuePair<long, long>> Runs(bool Used)
        {
            for (long Lcn = 0; Lcn < m_ClusterCount;)
            {
                long End = RunEnd(Lcn);
                if (IsUsed(Lcn) == Used)
                    yield return new KeyValuePair<long, long>(Lcn, End - Lcn);
                Lcn = End;
            }
        }

        /// <summary>The first run of at least Count free clusters, or -1.</summary>
        internal long FindFreeRun(long Count)
        {
            foreach (KeyValuePair<long, long> Run in Runs(false))
            {
                if (Run.Value >= Count)
                    return Run.Key;
            }
            return -1;
        }

        internal void Set(long Lcn, long Count, bool Used)
        {
            for (long i = Lcn; i < Lcn + Count; i++)
            {
                if (Used)
                    m_Bits[i >> 3] |= (byte)(1 << (int)(i & 7));
                else
                    m_Bits[i >> 3] &= (byte)~(1 << (int)(i & 7));
            }
        }
    }
}
