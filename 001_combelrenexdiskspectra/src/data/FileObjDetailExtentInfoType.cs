/*
 * Pairs one extent record with a flag marking it as a system extent, which ClusterRange reads to
 * keep system and non-system clusters apart. Ordering puts system entries before non-system ones
 * and then defers to the extent record's own CompareTo, so a sorted list holds the system group
 * first. Within each group the order is the record's own. Equals and all comparison operators go
 * through CompareTo, and the hash uses the record's volume LCN.
 */
using System;
using System.Diagnostics;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra.data
{
    [DebuggerDisplay("{DebuggerDisplayString,nq}")]
    class FileObjDetailExtentInfoType : IComparable
    {
        /// <summary>
        /// Both fields are public and writable; changing one while the object sits in a sorted or
        /// hashed collection changes its order or hash.
        /// </summary>
        public bool IsSystem;
        public FileObjDetailExtentInfo Info;

        public FileObjDetailExtentInfoType(FileObjDetailExtentInfo InfoData, bool IsSystemData)
        {
            IsSystem = IsSystemData;
            Info = InfoData;
        }

        string DebuggerDisplayString
        {
            get
            {
                return string.Format("Valid={0},Sys={1}, VCN/LCN/Cnt={2}/{3}/{4}", Info.Valid, IsSystem, Info.FileVCN, Info.VolumeLCN, Info.ClusterCount); 
            }
        }

        #region IComparable Members

        /// <summary>
        /// Hashes only the volume LCN, ignoring the system flag.
        /// </summary>
        public override int GetHashCode()
        {
            return Info.VolumeLCN.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return this.CompareTo(obj) == 0;
        }

        /// <summary>
        /// Two nulls are equal and one null is not; otherwise Equals decides, which is CompareTo
        /// returning 0.
        /// </summary>
        public static bool operator ==(FileObjDetailExtentInfoType Op1, FileObjDetailExtentInfoType Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
                return true;

            if (object.ReferenceEquals(Op1, null) || object.ReferenceEquals(Op2, null))
                return false;

            return Op1.Equals(Op2);
        }

        public static bool operator !=(FileObjDetailExtentInfoType Op1, FileObjDetailExtentInfoType Op2)
        {
            return !(Op1 == Op2);
        }

        /// <summary>
        /// Null on the left sorts lowest: null &lt; x holds for any non-null x, null &gt; x is
        /// never true, and &lt;= and &gt;= mirror this.
        /// </summary>
        public static bool operator <(FileObjDetailExtentInfoType Op1, FileObjDetailExtentInfoType Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
                return false;

            if (object.ReferenceEquals(Op1, null))
                return true;

            // Op1 is not null or equal to Op2, so check with CompareTo.
            if (Op1.CompareTo(Op2) >= 0)
                return false;

            return true;
        }

        public static bool operator >(FileObjDetailExtentInfoType Op1, FileObjDetailExtentInfoType Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
                return false;

            if (object.ReferenceEquals(Op1, null))
                return false;

            if (Op1.CompareTo(Op2) <= 0)
                return false;

            return true;
        }

        public static bool operator <=(FileObjDetailExtentInfoType Op1, FileObjDetailExtentInfoType Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
                return true;

            if (object.ReferenceEquals(Op1, null))
                return true;

            if (Op1.CompareTo(Op2) > 0)
                return false;

            return true;
        }

        public static bool operator >=(FileObjDetailExtentInfoType Op1, FileObjDetailExtentInfoType Op2)
        {
            if (object.ReferenceEquals(Op1, Op2))
                return true;

            if (object.ReferenceEquals(Op1, null))
                return false;

            if (Op1.CompareTo(Op2) < 0)
                return false;

            return true;
        }

        

        #endregion

        #region IComparable Members

        /// <summary>
        /// Null and objects of other types sort before this one (1), and the same reference gives 0
        /// at once. Differing system flags decide before Info is looked at, with a system entry
        /// returning -1 against a non-system one.
        /// </summary>
        public int CompareTo(object obj)
        {

            if (object.ReferenceEquals(null, obj))
                return 1;

            if (object.ReferenceEquals(this, obj))
                return 0;

            FileObjDetailExtentInfoType tobj = obj as FileObjDetailExtentInfoType;

            if (object.ReferenceEquals(null, tobj))
                return 1;

            if (this.IsSystem != tobj.IsSystem)
            {
                if (IsSystem)
                    return -1;
                else
                    return 1;
            }

            // With equal system flags, the order comes wholly from the extent record's CompareTo.
            return this.Info.CompareTo(tobj.Info);
        }

        #endregion
    }
}
