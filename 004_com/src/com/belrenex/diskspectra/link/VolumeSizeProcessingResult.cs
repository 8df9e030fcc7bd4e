using System;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// The size result of one folder: its usage, the alternative usage when one is counted, its
    /// share of its parent, and where it lies between the smallest and largest of its siblings
    /// (0 to 1; double.MinValue when there is no such place).
    /// </summary>
    public class VolumeSizeProcessingResult
    {
        private ulong m_UsageSize;
        private ulong? m_AltUsageSize;
        private double m_PercentUsage;
        private double m_UsageOffset;
        private DateTime m_CreateTime;

        public VolumeSizeProcessingResult(ulong UsageSize, ulong? AltUsageSize, double PercentUsage, double UsageOffset)
        {
            m_UsageSize = UsageSize;
            m_AltUsageSize = AltUsageSize;
            m_PercentUsage = PercentUsage;
            m_UsageOffset = UsageOffset;
            m_CreateTime = DateTime.Now;
        }

        public ulong UsageSize { get { return m_UsageSize; } }
        public ulong? AltUsageSize { get { return m_AltUsageSize; } }
        public double PercentUsage { get { return m_PercentUsage; } }
        public double UsageOffset { get { return m_UsageOffset; } }
        /// <summary>True when the folder uses any space.</summary>
        public bool SpaceIsUsed { get { return m_UsageSize > 0 || (m_AltUsageSize.HasValue && m_AltUsageSize.Value > 0); } }
        public DateTime CreateTime { get { return m_CreateTime; } }
    }
}
