using System;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// One run of an attribute: Count clusters from the file's cluster FileVCN, at the volume's
    /// cluster VolumeLCN. A run that is not Valid has no clusters on the volume (sparse).
    /// </summary>
    public class FileObjDetailExtentInfo : IComparable<FileObjDetailExtentInfo>
    {
        private bool m_Valid;
        private long m_FileVCN;
        private long m_VolumeLCN;
        private long m_ClusterCount;

        internal FileObjDetailExtentInfo(bool Valid, long FileVCN, long VolumeLCN, long ClusterCount)
        {
            m_Valid = Valid;
            m_FileVCN = FileVCN;
            m_VolumeLCN = VolumeLCN;
            m_ClusterCount = ClusterCount;
        }

        public bool Valid { get { return m_Valid; } }
        public long FileVCN { get { return m_FileVCN; } }
        public long VolumeLCN { get { return m_VolumeLCN; } }
        public long ClusterCount { get { return m_ClusterCount; } }

        /// <summary>Orders runs by volume position, then file position, then length.</summary>
        public int CompareTo(FileObjDetailExtentInfo other)
        {
            if (object.ReferenceEquals(null, other))
                return 1;
            int Result = m_VolumeLCN.CompareTo(other.m_VolumeLCN);
            if (Result == 0)
                Result = m_FileVCN.CompareTo(other.m_FileVCN);
            if (Result == 0)
                Result = m_ClusterCount.CompareTo(other.m_ClusterCount);
            return Result;
        }
    }
}
