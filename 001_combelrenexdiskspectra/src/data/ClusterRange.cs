/*
 * Groups a file's extent records into runs of clusters, each run being one ClusterRange built from
 * a list of ClusterSubRange pieces. The constructor seeds the range from one record, and
 * AddExtentInfo is then called with each following record. It returns false when the record can't
 * join, for example because of a different system flag or a gap that breaks the run. Valid pieces
 * that sit end to end on the volume are merged, and runs of invalid (skipped) clusters are kept as
 * their own pieces. Two totals are kept: clusters actually placed on the volume, and all clusters
 * including invalid ones. Ranges sort by VCN or LCN depending on a global display option, and the
 * text properties format the run for display.
 */
using com.belrenex.diskspectra.link;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;



namespace com.belrenex.diskspectra.data
{
    [DebuggerDisplay("{DebuggerDisplayString,nq}")]
    class ClusterRange : IComparable, INotifyPropertyChanged 
    {
        /// <summary>
        /// Start LCN and VCN are taken from the first record only and are not changed afterwards.
        /// </summary>
        ulong m_LCNStart;
        ulong m_VCN;
        /// <summary>
        /// Counts clusters in valid pieces only, while m_VirtualClusterCount also counts invalid
        /// pieces; a valid run of 8, a skipped run of 4 and a valid run of 5 give 13 and 17.
        /// </summary>
        ulong m_ClusterCount;
        ulong m_VirtualClusterCount;
        /// <summary>
        /// Set by the first record; every later record with a different flag is refused.
        /// </summary>
        bool m_IsSystem;

        List<ClusterSubRange> m_Subranges = new List<ClusterSubRange>();

        /// <summary>
        /// The flag is copied before AddExtentInfo runs so that its system-flag check passes for
        /// this first record.
        /// </summary>
        public ClusterRange(FileObjDetailExtentInfoType SourceData)
        {
            m_IsSystem = SourceData.IsSystem;
            AddExtentInfo(SourceData);
        }

        /// <summary>
        /// Appends one extent record to the run and keeps both totals in step; true means the
        /// record was absorbed, false means nothing was changed.
        /// </summary>
        public bool AddExtentInfo(FileObjDetailExtentInfoType AddInfo)
        {
            // Ignore Add data that is not the same 'types'.
            if (AddInfo.IsSystem != IsSystem)
                return false;

            // First record: its LCN and VCN become the range's start. Only the valid total is
            // guarded by sr.Valid; the virtual total and start fields are set for an invalid
            // record too, giving a start LCN of UInt64.MaxValue.
            if (m_Subranges.Count == 0)
            {
                ClusterSubRange sr = new ClusterSubRange(AddInfo.Info);
                if (sr.Valid)
                    m_ClusterCount = sr.ClusterCount;
                m_VirtualClusterCount = sr.ClusterCount;
                m_LCNStart = sr.LCN;
                m_VCN = sr.VCN;
                m_Subranges.Add(sr);
                return true;
            }

            // Only the last piece is tried for merging, so a record can only extend the end of the
            // run.
            ClusterSubRange lastrecord = m_Subranges[m_Subranges.Count - 1];

            // Try merging data into the last record.
            if (lastrecord.MergeData(AddInfo.Info))
            {
                // MergeData has already required matching validity, so the valid total grows only
                // when the merged record was valid.
                if (AddInfo.Info.Valid)
                    m_ClusterCount += (ulong)AddInfo.Info.ClusterCount;
                m_VirtualClusterCount += (ulong)AddInfo.Info.ClusterCount;
                return true;
            }

            // Was a proper fault.
            if (lastrecord.Valid && !AddInfo.Info.Valid)
            {
                // Valid piece followed by a skipped run: the skipped clusters count toward the
                // virtual total only and get their own piece, so later valid records can step over
                // them.
                ClusterSubRange sr_fault = new ClusterSubRange(AddInfo.Info);
                m_VirtualClusterCount += sr_fault.ClusterCount;
                m_Subranges.Add(sr_fault);
                return true;
            }

            // New record was valid, but old record was invalid, need to add the invalid record values to the list.
            if( !lastrecord.Valid && AddInfo.Info.Valid)
            {
                // since we couldn't merge with the last record, locate the last valid record and check the stat against this record.
                ClusterSubRange lastvalidrecord = null;
                // Searches backwards from the piece before the last for the nearest valid piece,
                // stopping at the first found; with none, the record is refused.
                for(int i=m_Subranges.Count - 2; i >= 0 && object.ReferenceEquals(null, lastvalidrecord); --i)
                {
                    if (m_Subranges[i].Valid)
                        lastvalidrecord = m_Subranges[i];
                }

                // Joins only if the new record starts exactly where that valid piece ends, e.g. a
                // piece at LCN 100 with 8 clusters accepts LCN 108 but not 110; it is added as a
                // new piece so the skipped piece stays between.
                if(!object.ReferenceEquals(null, lastvalidrecord) && (lastvalidrecord.LCN + lastvalidrecord.ClusterCount == (ulong) AddInfo.Info.VolumeLCN))
                {
                    // Ok this valid record follows a INVALID record, the LCN of this match perfectly with the last Valid record's LCN/Count.
                    // Add in the record.
                    ClusterSubRange sr_data = new ClusterSubRange(AddInfo.Info);
                    m_ClusterCount += sr_data.ClusterCount;
                    m_VirtualClusterCount += sr_data.ClusterCount;
                    m_Subranges.Add(sr_data);
                    return true;
                }
            }

            // Reached for two valid records that are not contiguous, or a valid record after
            // skipped clusters with no matching earlier valid piece.
            return false;
        }

        public ulong ClusterCount
        {
            get
            {
                return m_ClusterCount;
            }
        }

        public ulong VirtualClusterCount
        {
            get
            {
                return m_VirtualClusterCount;
            }
        }

        public ulong LCN
        {
            get
            {
                return m_LCNStart;
            }
        }

        public ulong VCN
        {
            get
            {
                return m_VCN;
            }
        }

        /// <summary>
        /// Returns the internal list itself, not a copy; changes made through it are not reflected
        /// in the two totals.
        /// </summary>
        public List<ClusterSubRange> Subranges
        {
            get
            {
                return m_Subranges;
            }
        }

        public bool IsSystem
        {
            get
            {
                return m_IsSystem;
            }
        }



        #region IComparable Members

        /// <summary>
        /// Null and non-ClusterRange values sort before this one. The key is chosen on each call
        /// from a global option, so Equals and the operators switch between VCN and LCN with it.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (object.ReferenceEquals(null, obj))
                return 1;
            
            ClusterRange cobj = obj as ClusterRange;
            if (object.ReferenceEquals(null, cobj))
                return 1;

            if (AppOptions.DisplayVCNOrderedClusters)
                return m_VCN.CompareTo(cobj.m_VCN);
            else
                return m_LCNStart.CompareTo(cobj.m_LCNStart);
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string ChangeInfo)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(ChangeInfo));
        }

        #endregion

        public string CountText
        {
            get
            {
                // The option string supplies the number format, then " Cluster" is pluralized: 1
                // gives "Cluster", 0 or 2 and more give "Clusters". Uses the valid total, not the
                // virtual one.
                return string.Format(AppOptions.GetDisplayClusterCountsFormatString("{0}", new int[] { 0 }, null)+" Cluster{1}", ClusterCount, ClusterCount == 1 ? string.Empty : "s");
            }
        }
        public string RangeText
        {
            get
            {
                // Fewer than 2 valid clusters shows only the start LCN; otherwise first and last,
                // e.g. LCN 100 with 8 clusters gives 100-107.
                return (ClusterCount < 2) ? string.Format(AppOptions.GetDisplayClustersFormatString("{0}", new int[] { 0 }, 10), LCN) 
                    : string.Format(AppOptions.GetDisplayClustersFormatString("{0}-{1}", new int[] { 0, 1 }, 10), LCN, (ClusterCount + LCN)-1);
            }
        }
        public string SizeText
        {
            get
            {
                // Valid clusters times the active volume's cluster size, e.g. 8 clusters of 4096
                // bytes give 32768.
                ulong size = ClusterCount * FileVolumeData.ActiveVolumeData.ClusterSize;
                return FSUtil.GetLargeByteString(size, AppOptions.GetDisplaySizesFormatString("{0} bytes", new int[] { 0 }, 12), true);
            }
        }

        string DebuggerDisplayString
        {
            get
            {
                // VCN in parentheses, then start LCN and valid count as 16-digit hex.
                return string.Format("({2})-{0:X016}/{1:X016}", m_LCNStart, m_ClusterCount, m_VCN);
            }
        }

        public override bool Equals(object obj)
        {
            return this.CompareTo(obj) == 0;
        }

        public override int GetHashCode()
        {
            return m_LCNStart.GetHashCode();
        }

        /// <summary>
        /// Two nulls are equal and one null is unequal; otherwise Equals decides, comparing only
        /// the current sort key.
        /// </summary>
        public static bool operator ==(ClusterRange Op1, ClusterRange Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
                return true;

            if (object.ReferenceEquals(Op1, null) || object.ReferenceEquals(Op2, null))
                return false;

            return Op1.Equals(Op2);
        }

        public static bool operator !=(ClusterRange Op1, ClusterRange Op2)
        {
            return !(Op1 == Op2);
        }

        /// <summary>
        /// A null left operand sorts lowest: null &lt; x is true unless x is also null, null &gt; x
        /// is never true, and &lt;= and &gt;= follow the same rule.
        /// </summary>
        public static bool operator <(ClusterRange Op1, ClusterRange Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
                return false;

            if (object.ReferenceEquals(Op1, null))
                return true;

            if (Op1.CompareTo(Op2) >= 0)
                return false;

            return true;
        }

        public static bool operator >(ClusterRange Op1, ClusterRange Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
                return false;

            if (object.ReferenceEquals(Op1, null))
                return false;

            if (Op1.CompareTo(Op2) <= 0)
                return false;

            return true;
        }

        public static bool operator <=(ClusterRange Op1, ClusterRange Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
                return true;

            if (object.ReferenceEquals(Op1, null))
                return true;

            if (Op1.CompareTo(Op2) > 0)
                return false;

            return true;
        }

        public static bool operator >=(ClusterRange Op1, ClusterRange Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
                return true;

            if (object.ReferenceEquals(Op1, null))
                return false;

            if (Op1.CompareTo(Op2) < 0)
                return false;

            return true;
        }

        /// <summary>
        /// One contiguous piece of a range: either valid clusters at a volume LCN, or a run of
        /// skipped clusters marked by an LCN of UInt64.MaxValue.
        /// </summary>
        internal class ClusterSubRange
        {
            ulong m_LCN;
            ulong m_VCN;
            ulong m_Count;

            public ClusterSubRange(com.belrenex.diskspectra.link.FileObjDetailExtentInfo SourceData)
            {
                // -1 cast to ulong becomes UInt64.MaxValue, the marker Valid tests for.
                m_LCN = (ulong)(SourceData.Valid ? SourceData.VolumeLCN : -1L);
                m_VCN = (ulong) SourceData.FileVCN;
                m_Count = (ulong) SourceData.ClusterCount;
            }

            /// <summary>
            /// Extends this piece in place. Validity must match, and a valid record must start at
            /// this piece's end, e.g. LCN 100 count 8 takes a record at 108, giving count 16.
            /// Invalid pieces take any invalid record, and the VCN is never checked.
            /// </summary>
            public bool MergeData(com.belrenex.diskspectra.link.FileObjDetailExtentInfo AddData)
            {
                if (AddData.Valid != Valid)
                    return false;

                if (Valid && AddData.VolumeLCN != (long)(m_LCN+m_Count))
                    return false;

                m_Count += (ulong) AddData.ClusterCount;
                return true;
            }

            public ulong ClusterCount
            {
                get
                {
                    return m_Count;
                }
            }

            public ulong LCN
            {
                get
                {
                    return m_LCN;
                }
            }

            public ulong VCN
            {
                get
                {
                    return m_VCN;
                }
            }

            public Boolean Valid
            {
                get
                {
                    // Invalid subranges (skipped clusters) are set to have an LCN of UInt64.Max
                    return !(m_LCN == UInt64.MaxValue);
                }
            }
        }

    }
}
