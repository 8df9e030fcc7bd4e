using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace com.belrenex.diskspectra
{
	/// <summary>
	/// String Description Helper Type for building the Create New Item card information.
	/// </summary>
	public class FSObjTypeDesc : IComparable
	{
		private string m_ObjTypeDisplay;
		private string m_ObjTypeDescStr;
		private FSObjType m_ObjType;
		private bool m_TypeHasChildren;

		/// <summary>
		/// Create a new Object Description type initialized with the specified information.
		/// </summary>
		/// <param name="TypeName">The object type display name.</param>
		/// <param name="TypeDesc">A human readable description of the object type.</param>
		/// <param name="ObjType">The enumeration value for this object type.  This member is 
		/// required for references to object type specific information (ie. object creation)
		/// throughout the factory call.</param>
		public FSObjTypeDesc(string TypeName, string TypeDesc, FSObjType ObjType, bool TypeHasChildren)
		{
			m_ObjTypeDisplay = TypeName;
			m_ObjTypeDescStr = TypeDesc;
			m_ObjType = ObjType;
			m_TypeHasChildren = TypeHasChildren;
		} // public FSObjTypeDesc(string TypeName, string TypeDesc, FSObjType ObjType)

		/// <summary>
		/// Return the member variable name
		/// </summary>
		public string Name
		{
			get
			{
				return m_ObjTypeDisplay;
			}
		} // public string Name

		/// <summary>
		/// Return the member property Description
		/// </summary>
		public string Description
		{
			get
			{
				return m_ObjTypeDescStr;
			}
		} // public string Description

		/// <summary>
		/// Return the member variable ObjType
		/// </summary>
		public FSObjType ObjType
		{
			get
			{
				return m_ObjType;
			}
		} // public FSObjType ObjType

		public bool TypeHasChildren
		{
			get
			{
				return m_TypeHasChildren;
			}
		} // public bool TypeHasChildren

		/// <summary>
		/// Sorting is by display name. Strings compare directly to the name, and null or foreign
		/// objects sort before this one.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (object.ReferenceEquals(null, obj))
				return 1;

			// Comparing with a string lets a name be matched against an FSObjTypeDesc without
			// building a descriptor.
			if (obj is string)
				return this.m_ObjTypeDisplay.CompareTo(obj);

			if (!(obj is FSObjTypeDesc))
				return 1;

			FSObjTypeDesc otherDesc = (FSObjTypeDesc)obj;
			return (this.m_ObjTypeDisplay.CompareTo(otherDesc.m_ObjTypeDisplay));
		} // public int CompareTo(object obj)
	} // public class FSObjTypeDesc

	/// <summary>
	/// A singleton prototype factory for creating File System Object Types.
	/// </summary>
	public static class FSObjFactory
	{
		/// <summary>
		/// ClassLock is not taken by any of the factory methods shown here.
		/// </summary>
		private static object s_LockClass = new object();

		private static object ClassLock
		{
			get { return s_LockClass; }
		} // private static object ClassLock

		/// <summary>
		/// Return an ItemListSource implementor for a specific file system folder object.
		/// </summary>
		/// <param name="ObjType">The File System object type from which to return an implementor.</param>
		/// <param name="SrcData">The initialization data for the object list source.</param>
		/// <returns>An ItemListSource implementor that will work with the functionality determined by 
		/// the current VZSUI classes and mechanisms.</returns>
		public static ItemListSource GetItemListSource(FSObjType ObjType, object SrcData)
		{
			switch (ObjType)
			{
				case FSObjType.Folders:
					{
						// The as cast gives null when SrcData is not a DriveInfo, and FSListSource
						// receives that null.
						return new FSListSource(SrcData as DriveInfo);
					} // case FSObjType.Folders:

				default:
					{
						// Only Folders has a list source; the other listed types fall through to
						// here and return null.
						Debug.Assert(false);
						return null;
					} // default:
			} // switch (ObjType)
		} // public static ItemListSource GetItemListSource(FSObjType ObjType, object SrcData)

		/// <summary>
		/// Get a collection of all available file system object types and corresponding descriptions.
		/// </summary>
		/// <returns>A generic list of FSObjTypeDesc file system object type description structure.</returns>
		public static List<FSObjTypeDesc> GetObjTypes()
		{
			List<FSObjTypeDesc> ObjList = new List<FSObjTypeDesc>();

			ObjList.Add(new FSObjTypeDesc("Folders", "Files and Folders", FSObjType.Folders, true));
			ObjList.Add(new FSObjTypeDesc("Registry", "Registry Keys", FSObjType.RegKeys, true));
			ObjList.Add(new FSObjTypeDesc("Processes", "Process and Threads", FSObjType.Processes, true));
			ObjList.Add(new FSObjTypeDesc("Windows", "Window Stations and Desktops", FSObjType.Windows, true));
			// The list is sorted by display name, so the order of the Add calls does not matter to
			// callers.
			ObjList.Sort();
			return ObjList;
		} // public static List<FSObjTypeDesc> GetObjTypes()
	} // public static class FSObjFactory
} // namespace com.belrenex.diskspectra
