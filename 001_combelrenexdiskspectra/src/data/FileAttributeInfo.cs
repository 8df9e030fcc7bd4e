/*
 * Collects every extent of one NTFS attribute, identified by its type and name, possibly drawn
 * from several file records. From them it derives cluster totals, merged cluster ranges and sizes.
 * AddExtent appends data under the lock and clears m_CountsUpdated. Each count-based getter first
 * calls UpdateInternalCounts, which rebuilds all derived fields once after every change. Two
 * instances are equal when they share type and name.
 */
using System;
using System.Collections.Generic;

using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra.data {
   internal class FileAttributeInfo {
      private object m_LockObj = new object();
      /// <summary>
      /// Casting -1 gives a type that matches no case, so until the constructor assigns a real
      /// type, DetailDisplayName would show "??".
      /// </summary>
      private NTFSAttrType m_Type = unchecked((NTFSAttrType) (-1));
      private List<FileObjDetailExtents> m_ExtentsInfoList = new List<FileObjDetailExtents>();
      /// <summary>
      /// This is the flattened list of single extents, each tagged with its system flag, and
      /// UpdateInternalCounts sorts it in place.
      /// </summary>
      private List<FileObjDetailExtentInfoType> m_ExtentList = new List<FileObjDetailExtentInfoType>();
      private Boolean m_Directory;
      private String m_Name;
      /// <summary>
      /// The field is volatile so the unlocked first check in UpdateInternalCounts sees writes made
      /// under the lock by other threads.
      /// </summary>
      private volatile Boolean m_CountsUpdated;
      private UInt64 m_ClusterCount;
      private UInt64 m_UsedClusterCount;
      private UInt32 m_ExtentCount;
      private UInt32 m_ResidentDataSize;
      private UInt64 m_FileSize;
      private HashSet<UInt64> m_FileIDList;
      private List<ClusterRange> m_ClusterRangeList;

      private object LockObj {
         get {
            return m_LockObj;
         }
      }
      /// <summary>
      /// Some cases pick a fixed label, such as a Data attribute named "x" giving "Data Stream -
      /// 'x'", or an index root named "$I30" giving "Folder Index". Otherwise the fallback below is
      /// used, for example "'x' [Object ID]", or "[Object ID]  (no name)" when there is no name.
      /// </summary>
      public String DetailDisplayName {
         get {
            String retval = String.Empty;
            String baseType = String.Empty;

            switch (m_Type) {
               case NTFSAttrType.ATTR_TYPE_STANDARD_INFORMATION:
                  baseType = "Standard Info";
                  break;
               case NTFSAttrType.ATTR_TYPE_ATTRIBUTE_LIST:
                  baseType = "Attribute List";
                  break;
               case NTFSAttrType.ATTR_TYPE_FILE_NAME:
                  baseType = " File Name";
                  break;
               case NTFSAttrType.ATTR_TYPE_OBJECT_ID:
                  baseType = "Object ID";
                  break;
               case NTFSAttrType.ATTR_TYPE_SECURITY_DESCRIPTOR:
                  baseType = "Security Descriptor";
                  break;
               case NTFSAttrType.ATTR_TYPE_VOLUME_NAME:
                  baseType = "Volume Name";
                  break;
               case NTFSAttrType.ATTR_TYPE_VOLUME_INFORMATION:
                  baseType = "Volume Info";
                  break;
               case NTFSAttrType.ATTR_TYPE_DATA:
                  baseType = "Data";
                  if (String.IsNullOrEmpty(m_Name)) {
                     retval = "Data";
                  } else {
                     retval = String.Format("Data Stream - '{0}'", m_Name);
                  }
                  break;
               case NTFSAttrType.ATTR_TYPE_INDEX_ROOT:
                  baseType = "Index Root";
                  if (m_Name == "$I30" || m_Name == "$I30Data") {
                     retval = "Folder Index";
                  }
                  break;
               case NTFSAttrType.ATTR_TYPE_INDEX_ALLOCATION:
                  baseType = "Index Allocation";
                  if (m_Name == "$I30" || m_Name == "$I30Data") {
                     retval = "Folder Index Allocation";
                  }
                  break;
               case NTFSAttrType.ATTR_TYPE_BITMAP:
                  baseType = "Bitmap";
                  if (m_Name == "$I30" || m_Name == "$I30Data") {
                     retval = "Folder Use Bitmap";
                  }
                  break;
               case NTFSAttrType.ATTR_TYPE_REPARSE_POINT:
                  baseType = "Reparse Point";
                  break;
               case NTFSAttrType.ATTR_TYPE_EA_INFORMATION:
                  baseType = "Extended Attributes Info";
                  break;
               case NTFSAttrType.ATTR_TYPE_EA:
                  baseType = "Extended Attributes";
                  break;
               case NTFSAttrType.ATTR_TYPE_PROPERTY_SET:
                  baseType = "Property Set";
                  break;
               case NTFSAttrType.ATTR_TYPE_LOGGED_UTILITY_STREAM:
                  baseType = "Logged Utility Stream";
                  if (m_Name == "$TXF_DATA") {
                     retval = "Transactional File System";
                  } else if (m_Name == "$EFS") {
                     retval = "Encryption File System";
                  }
                  break;
               default:
                  baseType = "??";
                  break;
            }

            // A fixed label chosen above is kept, and only an empty result falls back to the name
            // plus base type.
            if (String.IsNullOrEmpty(retval)) {

               if (String.IsNullOrEmpty(m_Name)) {
                  retval = String.Format("[{0}]  (no name)", baseType);
               } else {
                  retval = String.Format("'{0}' [{1}]", m_Name, baseType);
               }
            }

            return retval;
         }
      }

      /// <summary>
      /// The method uses double-checked locking: a fast return happens when the counts are current,
      /// and the flag is checked again inside the lock because another thread may have just
      /// finished the rebuild.
      /// </summary>
      private void UpdateInternalCounts() {
         if (m_CountsUpdated) { return; }

         lock (LockObj) {
            if (m_CountsUpdated) { return; }

            // Sorting puts adjacent extents next to each other so that AddExtentInfo can merge
            // them into one range.
            m_ExtentList.Sort();

            m_FileIDList = new HashSet<UInt64>();
            m_ClusterRangeList = new List<ClusterRange>();
            m_UsedClusterCount = 0;
            m_ClusterCount = 0;
            m_ResidentDataSize = 0;
            m_FileSize = 0;
            m_ExtentCount = (UInt32) ((m_ExtentList.Count > 0) ? 1 : 0);

            // IDs are deduplicated by the set, while sizes are summed across records, so records
            // with FileSize 4096 and 8192 give 12288.
            foreach (FileObjDetailExtents item in m_ExtentsInfoList) {
               m_FileIDList.Add(item.FileID);
               m_ResidentDataSize += item.ResidentDataSize;
               m_FileSize += (UInt64) item.FileSize;
            }

            if (m_ExtentList.Count > 0) {

               ClusterRange thisRange = null;
               // When AddExtentInfo rejects an extent, the open range is closed and its totals are
               // added before a new range starts; for example, if A and B merge and C does not,
               // the result is the ranges [A+B] and [C].
               foreach (FileObjDetailExtentInfoType e in m_ExtentList) {

                  if (object.ReferenceEquals(null, thisRange)) {
                     thisRange = new ClusterRange(e);
                     m_ClusterRangeList.Add(thisRange);
                  } else if (!thisRange.AddExtentInfo(e)) {

                     m_ClusterCount += thisRange.VirtualClusterCount;
                     m_UsedClusterCount += thisRange.ClusterCount;

                     thisRange = new ClusterRange(e);
                     m_ClusterRangeList.Add(thisRange);
                  }
               }

               // The last open range never reaches the else branch, so its totals are added here.
               if (!object.ReferenceEquals(null, thisRange)) {
                  // just add the last range
                  m_ClusterCount += thisRange.VirtualClusterCount;
                  m_UsedClusterCount += thisRange.ClusterCount;

               }

               lock (AppOptions.OptionsLock) {
                  m_ClusterRangeList.Sort();
               }
            }

            // The flag is set only after every field is rebuilt, so an unlocked reader never sees
            // half-computed values.
            m_CountsUpdated = true;
         }
      }

      /// <summary>
      /// The getter returns the internal set itself, so a caller's changes to it alter this
      /// object's state.
      /// </summary>
      public HashSet<UInt64> FileIDList {
         get {
            UpdateInternalCounts();
            return m_FileIDList;
         }
      }

      public UInt64 ClustersUsed {
         get {
            UpdateInternalCounts();

            return m_UsedClusterCount;
         }
      }
      public UInt64 ClusterCount {
         get {
            UpdateInternalCounts();
            return m_ClusterCount;
         }
      }
      public String Name {
         get {
            return m_Name;
         }
      }
      /// <summary>
      /// With no ranges the result is 0, which looks the same as a range starting at LCN 0.
      /// </summary>
      public UInt64 LowestLCN {
         get {
            UpdateInternalCounts();

            if (m_ClusterRangeList.Count == 0) {
               return 0;
            }

            return m_ClusterRangeList[0].LCN;
         }
      }

      /// <summary>
      /// This getter does not call UpdateInternalCounts and takes no lock, so the list may still be
      /// unsorted.
      /// </summary>
      public List<FileObjDetailExtentInfoType> ExtentList {
         get {
            return m_ExtentList;
         }
      }
      public List<ClusterRange> ClusterRanges {
         get {
            UpdateInternalCounts();
            return m_ClusterRangeList;
         }
      }

      /// <summary>
      /// Each read builds a new display list, which also subscribes a new option listener.
      /// </summary>
      public ClusterRangeDisplayList ClusterRangesDisplayList {
         get {
            return new ClusterRangeDisplayList(ClusterRanges);
         }
      }

      /// <summary>
      /// These sizes call UpdateInternalCounts first, so they reflect every extent added so far.
      /// </summary>
      public UInt32 ResidentDataSize {
         get {
            UpdateInternalCounts();
            return m_ResidentDataSize;
         }
      }
      public UInt64 FileSize {
         get {
            UpdateInternalCounts();
            return m_FileSize;
         }
      }

      /// <summary>
      /// The value is the file size plus the resident size, for example 12288 + 700 = 12988.
      /// </summary>
      public UInt64 DataSize {
         get {
            return (UInt64)FileSize + ResidentDataSize;
         }
      }
      public NTFSAttrType AttrType {
         get {
            return m_Type;
         }
      }

      /// <summary>
      /// The method filters the raw per-record extents by file record ID and returns a new list
      /// without locking.
      /// </summary>
      public List<FileObjDetailExtents> FileRecordDetailExtents(UInt64 FileRecordID) {
         List<FileObjDetailExtents> myList = new List<FileObjDetailExtents>();

         foreach (FileObjDetailExtents item in m_ExtentsInfoList) {
            if (item.FileID == FileRecordID) {
               myList.Add(item);
            }
         }

         return myList;
      }


      /// <summary>
      /// Type and name are taken from the first extents before AddExtent runs, so its match check
      /// always passes here.
      /// </summary>
      public FileAttributeInfo(FileObjDetailExtents BaseExtents, Boolean BaseIsSystem, Boolean BaseIsDir) {
         m_Type = BaseExtents.AttrType;
         m_Name = BaseExtents.AttrName;
         m_Directory = BaseIsDir;

         AddExtent(BaseExtents, BaseIsSystem);
      }
      public void AddExtent(FileObjDetailExtents NewExtents, Boolean SystemExtents) {

         // Extents with a different name or type are ignored silently.
         if (NewExtents.AttrName != m_Name || NewExtents.AttrType != m_Type) {
            return;
         }
         // On a non-directory, every attribute other than Data is marked as system.
         if (!m_Directory && m_Type != NTFSAttrType.ATTR_TYPE_DATA) {
            SystemExtents = true;
         }

         lock (LockObj) {
            // Clearing the flag under the lock makes the next count-based getter rebuild
            // everything.
            m_CountsUpdated = false;

            m_ExtentsInfoList.Add(NewExtents);
            foreach (FileObjDetailExtentInfo item in NewExtents.ExtentList) {
               m_ExtentList.Add(new FileObjDetailExtentInfoType(item, SystemExtents));
            }
         }
      }

      /// <summary>
      /// Only type and name are compared, so two instances holding different extents can still be
      /// equal.
      /// </summary>
      public override bool Equals(object obj) {
         if (object.ReferenceEquals(null, obj)) {
            return false;
         }
         FileAttributeInfo theObj = obj as FileAttributeInfo;
         if (object.ReferenceEquals(null, theObj)) {
            return false;
         }

         if (m_Type != theObj.m_Type) { return false; }
         if (m_Name != theObj.m_Name) { return false; }

         return true;
      }

      public override int GetHashCode() {
         // The hash combines the same two fields that Equals compares, and a null name contributes
         // 0.
         return ((Enum) m_Type).GetHashCode() ^ (m_Name == null ? 0 : m_Name.GetHashCode());
      }

   }
}
