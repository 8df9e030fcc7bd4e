/*
 * Pairs one extent with a flag marking it as system metadata and orders it so that system extents
 * come before all others, with ties settled by the extent's own comparison. Equality and the
 * relational operators all go through CompareTo, and a null operand sorts below any instance.
 */
namespace com.belrenex.diskspectra.data
{
	using System;
	using com.belrenex.diskspectra.link ;
	using System.Diagnostics;

	/// ------------------------------------------------------
	/// <summary>
	/// Represents the extent info as tagged for system.
	/// SYstem means metadata.
	/// </summary>
	/// ------------------------------------------------------
	[DebuggerDisplay("{DebuggerDisplayString,nq}")]
	internal class FileObjDetailExtentInfoType : IComparable
	{
		public bool IsSystem ;
		public FileObjDetailExtentInfo Info ;

		public FileObjDetailExtentInfoType(
			FileObjDetailExtentInfo InfoData,
			bool IsSystemData)
		{
			IsSystem = IsSystemData ;
			Info = InfoData ;
		}
		private string DebuggerDisplayString
		{
			get
			{
				return string.Format(
					"Valid={0},Sys={1}, VCN/LCN/Cnt={2}/{3}/{4}",
					Info.Valid,
					IsSystem,
					Info.FileVCN,
					Info.VolumeLCN,
					Info.ClusterCount);
			}
		}

		public override int GetHashCode()
		{
			return Info.VolumeLCN.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			// Two instances are equal when CompareTo returns 0, meaning the same system flag and
			// extent data that compares equal.
			return (CompareTo(obj) == 0) ;
		}

		public static bool operator == (FileObjDetailExtentInfoType Op1, FileObjDetailExtentInfoType Op2)
		{
			if(object.ReferenceEquals(Op1, Op2))
			{
				return true ;
			}
			if(object.ReferenceEquals(Op1, null) ||
			   object.ReferenceEquals(Op2, null) )
			{
				return false ;
			}
			return Op1.Equals(Op2) ;
		}

		public static bool operator != (FileObjDetailExtentInfoType Op1, FileObjDetailExtentInfoType Op2)
		{
			return !(Op1 == Op2) ;
		}

		public static bool operator < (FileObjDetailExtentInfoType Op1, FileObjDetailExtentInfoType Op2)
		{
			if(object.ReferenceEquals(Op1, Op2))
			{
				return false ;
			}
			// A null left operand counts as smaller than any instance; a null right operand
			// reaches CompareTo, which returns 1, so the instance is greater.
			if(object.ReferenceEquals(Op1, null))
			{
				return true ;
			}

			if(Op1.CompareTo(Op2) >= 0)
			{
				return false ;
			}
			return true ;
		}

		public static bool operator > (FileObjDetailExtentInfoType Op1, FileObjDetailExtentInfoType Op2)
		{
			if(object.ReferenceEquals(Op1, Op2))
			{
				return false ;
			}
			if(object.ReferenceEquals(Op1, null))
			{
				return false ;
			}

			if(Op1.CompareTo(Op2) <= 0)
			{
				return false ;
			}
			return true ;
		}

		public static bool operator <= (FileObjDetailExtentInfoType Op1, FileObjDetailExtentInfoType Op2)
		{
			if(object.ReferenceEquals(Op1, Op2))
			{
				return true ;
			}
			if(object.ReferenceEquals(Op1, null))
			{
				return true ;
			}

			if(Op1.CompareTo(Op2) > 0)
			{
				return false ;
			}
			return true ;
		}

		public static bool operator >= (FileObjDetailExtentInfoType Op1, FileObjDetailExtentInfoType Op2)
		{
			if(object.ReferenceEquals(Op1, Op2))
			{
				return true ;
			}
			if(object.ReferenceEquals(Op1, null))
			{
				return false ;
			}

			if(Op1.CompareTo(Op2) < 0)
			{
				return false ;
			}
			return true ;
		}

		public int CompareTo(object obj)
		{
			if(object.ReferenceEquals(null, obj))
			{
				return 1 ;
			}
			// The same reference is equal without looking at the extent data.
			if(object.ReferenceEquals(this, obj))
			{
				return 0 ;
			}

			FileObjDetailExtentInfoType OpCompare = obj as FileObjDetailExtentInfoType ;
			if(object.ReferenceEquals(null, OpCompare))
			{
				// Any object of another type sorts after this one, as null does.
				return 1 ;
			}

			// System extents sort first: a system extent against a non-system one gives -1, and
			// the reverse gives 1. FileAttributeInfo sorts its extents this way, which keeps
			// system ranges at the front.
			if(IsSystem != OpCompare.IsSystem)
			{
				if(IsSystem)
				{
					return -1 ;
				}
				else
				{
					return 1 ;
				}
			}

			// Within the same flag, order is decided by the extent data's own CompareTo.
			return Info.CompareTo(OpCompare.Info) ;
		}
	}
}
