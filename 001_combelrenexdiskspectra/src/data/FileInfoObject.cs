/*
 * Wraps one file from the file system as a listing item that reports its name, size, write time,
 * attributes, icon kind, note text and sort position. Both constructors and ResetData end in
 * LoadDetailInfo, which picks the icon kind from the reparse, compressed and encrypted attributes
 * and then calls SetNoteText. The note text and NotesValue read the update data held in
 * InternalUpdateInfo, so assigning UpdateInfo rebuilds the note text. Sorting against folders
 * depends on the active folder sort order, and every other case is passed to CompareToFSObj.
 */
using System;
using System.IO;
using System.Text;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra.data
{
	public class FileInfoObject: FSInfoObject
	{
		#region Private Members
		private FileInfo m_FileInfo;
		/// <summary>
		/// Starts as File, and LoadDetailInfo only changes it while it still holds File, so
		/// ResetData sets it back before reloading.
		/// </summary>
		private ItemImageInstanceType m_ReturnImageType = ItemImageInstanceType.File;
		private string m_ReparseText;
		/// <summary>
		/// Null unless the three-argument constructor supplies one; when set, DispName returns the
		/// BaseRelativeName result instead of the bare file name.
		/// </summary>
		private DirectoryInfo m_FullNameBase;

		internal override void ResetData()
		{
			// A fresh FileInfo is built from the path so attributes and length are read from disk
			// again rather than from the old instance's cached values. The image type and reparse
			// text are cleared because LoadDetailInfo only sets them when a link is found.
			m_FileInfo = new FileInfo(m_FileInfo.FullName);
			m_ReturnImageType = ItemImageInstanceType.File;
			m_ReparseText = null;
			base.ResetData();
			LoadDetailInfo();
		}
		#endregion

		#region Constructors/Init
		public FileInfoObject(FileInfo FileInfo)
		{
			m_FileInfo = FileInfo;
			LoadDetailInfo();
		}

		public FileInfoObject(FileInfo FileInfo, FSUpdateObject UpdateData, DirectoryInfo DisplayFullNameTextBase)
		{
			m_FileInfo = FileInfo;
			m_FullNameBase = DisplayFullNameTextBase;
			InternalUpdateInfo = UpdateData;
			LoadDetailInfo();
		}

		private void LoadDetailInfo()
		{
			// Reparse points are checked first, so a file that gets a relative name keeps
			// JunctionFile and never gets a compressed or encrypted icon.
			if ((m_FileInfo.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
			{
				string mappedVolume;
				string relativeName;
				
				FileSLink.GetReparseNames(m_FileInfo.FullName, out mappedVolume, out relativeName);

				if (!String.IsNullOrEmpty(relativeName))
				{
					m_ReparseText = String.Format("'{0}' soft link", relativeName);
					m_ReturnImageType = ItemImageInstanceType.JunctionFile;
				}
			}
			// Compressed wins over encrypted when both attributes are set.
			if(m_ReturnImageType == ItemImageInstanceType.File)
			{
				if ((m_FileInfo.Attributes & FileAttributes.Compressed) == FileAttributes.Compressed)
				{
					m_ReturnImageType = ItemImageInstanceType.CompressFile;
				}
				else if ((m_FileInfo.Attributes & FileAttributes.Encrypted) == FileAttributes.Encrypted)
				{
					m_ReturnImageType = ItemImageInstanceType.EncryptFile;
				}
			}
			SetNoteText();
		}

		private void SetNoteText()
		{
			StringBuilder sb = new StringBuilder();
			
			if(!String.IsNullOrEmpty(m_ReparseText))
				sb.Append(m_ReparseText);
			
			// Pieces are joined with ", ", so reparse text plus 2 streams and LinkCount 3 gives
			// "'x' soft link, Alt Data Streams=2, Hard Links=2".
			if (null != UpdateInfo)
			{
				if (UpdateInfo.AltStreamsCount > 0)
				{
					string streamsText = String.Format("Alt Data Streams={0:N0}", UpdateInfo.AltStreamsCount);
					if (sb.Length > 0)
						sb.Append(", ");
					sb.Append(streamsText);
				}
				
				if (UpdateInfo.LinkCount > 1)
				{
					// The count shown is LinkCount minus one, so LinkCount 3 shows 2, and the
					// label is "Hard Links" only when reparse text is present.
					string linksText = String.Format(String.IsNullOrEmpty(m_ReparseText) ? "Links={0:N0}" : "Hard Links={0:N0}",
					                                  UpdateInfo.LinkCount - 1);
					
					if (sb.Length > 0)
						sb.Append(", ");
					sb.Append(linksText);
				}
			}
			
			NoteText = sb.ToString();
		}
		#endregion

		#region Public Properties
		protected override ItemImageInstanceType DerivedImageType
		{
			get { return m_ReturnImageType; }
		}
		public override string DispName
		{
			get {
				if (object.ReferenceEquals(null,m_FullNameBase))
					return m_FileInfo.Name;
				
				return BaseRelativeName(m_FileInfo.FullName, m_FullNameBase.FullName);
			}
		}

		public override FSUpdateObject UpdateInfo
		{
			get { return InternalUpdateInfo; }
			set
			{
				InternalUpdateInfo = value;
				// Only the note text is rebuilt, since the image type does not read the update
				// data.
				SetNoteText();
			}
		}

		#endregion

		#region OVERRIDES

		protected override string DerivedLastWriteText
		{
			get
			{
				string rtnVal;
				try
				{
					// Any exception while reading the time yields an empty string instead of
					// propagating.
					rtnVal = m_FileInfo.LastWriteTime.ToString();
				}
				catch
				{
					rtnVal = String.Empty;
				}
				return rtnVal;
			}
		}

		protected override DateTime LastWriteTime
		{
			get	{ return m_FileInfo.LastWriteTime; }
		}

		protected override string Name
		{
			get { return m_FileInfo.Name; }
		}

		public override UInt64 AttrValue
		{
			get
			{
				// Missing update data or a zero AttrVals falls back to the attributes read through
				// FileInfo.
				ulong tVal = (null == InternalUpdateInfo) ? 0 : InternalUpdateInfo.AttrVals;
				if(tVal == 0)
					tVal = GetAttrValue(m_FileInfo.Attributes);
				return tVal; 
			}
		} 

		public override bool IsDirectory
		{
			get { return false; }
		}

		protected override Int64 SizeValue
		{
			get { return m_FileInfo.Length; }
		}

		protected override UInt64 NotesValue
		{
			get
			{
				// Alternate streams take priority over links: 2 streams give 2 << 26 = 134217728,
				// while LinkCount 3 with no streams gives 2 << 20 = 2097152.
				if ((null != UpdateInfo) && (UpdateInfo.AltStreamsCount > 0))
					return (ulong)(UpdateInfo.AltStreamsCount << 26);
				if ((null != UpdateInfo) && (UpdateInfo.LinkCount > 1))
					return (ulong)((UpdateInfo.LinkCount - 1) << 20);
				return 0;
			}
		}

		public override System.IO.FileSystemInfo FileSysInfo
		{
			get { return m_FileInfo; }
		}

		public FileInfo FileInfo
		{
		  get { return m_FileInfo; }
		}
		#endregion
		#region System.Object Overrides
		/// <summary>
		/// Equality and the hash both come from DispName, so two objects showing the same display
		/// name are equal and hash alike.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this,obj))
				return true;
			FileInfoObject tInfoObj = obj as FileInfoObject;
			if(object.ReferenceEquals(null,tInfoObj))
				return false;
			//Extended DirectoryInfo class does not evaluate true if the items are the same
			return this.DispName == tInfoObj.DispName;
		}
		public override int GetHashCode()
		{
			return this.DispName.GetHashCode();
		}
		#endregion

		#region IComparable
		public override int CompareTo(object obj)
		{
			FSInfoObject tInfoObj = obj as FSInfoObject;

			if(object.ReferenceEquals(this,tInfoObj))
				return 0;
			// A null or non-FSInfoObject argument sorts before this file.
			if(object.ReferenceEquals(null,tInfoObj))
				return 1;
			FolderInfoObject folderInfo = tInfoObj as FolderInfoObject;
			
			// In the AttrAsc, AttrDesc and Default orders a file sorts after any folder; in other
			// orders only the base folder item is forced above it, and the rest fall through to
			// CompareToFSObj.
			if(!object.ReferenceEquals(null,folderInfo)) // Folders are always above files
			{
				// sort differently based on SortArttribute.
				switch (AppOptions.ActiveFolderSortOrder)
				{
					case FolderContentOrder.AttrAsc: return 1;
					case FolderContentOrder.AttrDesc: return 1;
					case FolderContentOrder.Default: return 1;
					default:
						if(folderInfo.IsBaseFolderItem)
							return 1;
						break;
				}
				
			}
			return CompareToFSObj(tInfoObj);
		}
		#endregion
	}
}
