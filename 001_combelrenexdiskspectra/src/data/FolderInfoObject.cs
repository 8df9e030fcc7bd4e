/*
 * Wraps one directory as a listing item with a display name, write time, attributes, icon kind,
 * note text and sort position, in the same way as the file item but adding a base-folder entry.
 * LoadDetailInfo picks the icon kind from the mount point, junction, compressed and encrypted
 * attributes and ends in SetNoteText. All three constructors, ResetData and each assignment to
 * UpdateInfo run it. The base-folder flag, set only by the two-argument constructor, changes
 * DispName and IsBaseFolderItem and puts that entry ahead of other folders and files when sorting.
 */
using System;
using System.IO;
using System.Text;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra.data
{
	public class FolderInfoObject: FSInfoObject
	{
		#region Private Members
		private DirectoryInfo m_DirInfo;
		private ItemImageInstanceType m_ReturnImageType = ItemImageInstanceType.Folder;
		/// <summary>
		/// True only when the two-argument constructor passes true; the entry then stands for the
		/// folder being listed.
		/// </summary>
		private bool m_IsCurrentBaseDir;
		private string m_ReparseText;
		private DirectoryInfo m_FullNameBase;

		internal override void ResetData()
		{
			// Rebuilding the DirectoryInfo from its path makes attributes be read from disk again.
			// The image type and reparse text are cleared because LoadDetailInfo only changes them
			// when a link or attribute is found.
			m_DirInfo = new DirectoryInfo(m_DirInfo.FullName);
			m_ReturnImageType = ItemImageInstanceType.Folder;
			m_ReparseText = null;
			base.ResetData();
			LoadDetailInfo();
		}
		#endregion

		#region Constructors/Init
		public FolderInfoObject(DirectoryInfo DirInfo)
		{
			m_DirInfo = DirInfo;
			LoadDetailInfo();
		}

		public FolderInfoObject(DirectoryInfo DirInfo, FSUpdateObject UpdateData, DirectoryInfo DisplayFullNameTextBase)
		{
			m_DirInfo = DirInfo;
			m_FullNameBase = DisplayFullNameTextBase;
			InternalUpdateInfo = UpdateData;
			LoadDetailInfo();
		}

		public FolderInfoObject(DirectoryInfo DirInfo, bool IsCurrentBaseDir)
		{
			m_DirInfo = DirInfo;
			m_IsCurrentBaseDir = IsCurrentBaseDir;
			LoadDetailInfo();
		}

		private void SetNoteText()
		{
			StringBuilder sb = new StringBuilder();
			
			if(!String.IsNullOrEmpty(m_ReparseText))
				sb.Append(m_ReparseText);
			
			if (null != UpdateInfo)
			{
				if (UpdateInfo.AltStreamsCount > 0)
				{
					// Folders use "Data Streams" and always "Links", unlike the file item, so 1
					// stream and LinkCount 2 give "Data Streams=1, Links=1".
					string streamsText = String.Format("Data Streams={0:N0}", UpdateInfo.AltStreamsCount);
					if (sb.Length > 0)
						sb.Append(", ");
					sb.Append(streamsText);
				}
				
				if (UpdateInfo.LinkCount > 1)
				{
					string linksText = String.Format("Links={0:N0}", UpdateInfo.LinkCount - 1);
					
					if (sb.Length > 0)
						sb.Append(", ");
					sb.Append(linksText);
				}
			}
			
			NoteText = sb.ToString();
		}

		private void LoadDetailInfo()
		{
			if ((m_DirInfo.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
			{
				string mappedVolume;
				string relativeName;
				
				FileSLink.GetReparseNames(m_DirInfo.FullName, out mappedVolume, out relativeName);
				
				// A mapped volume is tested before a relative name, so a mount point wins over a
				// junction when both come back.
				if (!String.IsNullOrEmpty(mappedVolume))
				{
					m_ReparseText = String.Format("'{0}' mount point", FSUtil.FormatVolumeDisplay(mappedVolume));
					m_ReturnImageType = ItemImageInstanceType.MountFolder;
				}
				else if (!String.IsNullOrEmpty(relativeName))
				{
					m_ReparseText = String.Format("'{0}' junction", relativeName);
					m_ReturnImageType = ItemImageInstanceType.JunctionFolder;
				}
			}

			// Compressed and encrypted icons apply only when no mount point or junction was found,
			// and compressed wins over encrypted.
			if(m_ReturnImageType == ItemImageInstanceType.Folder)
			{
				if ((m_DirInfo.Attributes & FileAttributes.Compressed) == FileAttributes.Compressed)
					m_ReturnImageType = ItemImageInstanceType.CompressFolder;
				else if ((m_DirInfo.Attributes & FileAttributes.Encrypted) == FileAttributes.Encrypted)
					m_ReturnImageType = ItemImageInstanceType.EncryptFolder;
			}
			SetNoteText();
		}
		#endregion

		#region Public Properties
		public override bool IsBaseFolderItem
		{
			get { return m_IsCurrentBaseDir; }
		}

		public override FSUpdateObject UpdateInfo
		{
			get { return InternalUpdateInfo; }
			set
			{
				InternalUpdateInfo = value;
				// Unlike the file item, the whole detail load reruns here, reading attributes and
				// reparse names again before rebuilding the note text.
				LoadDetailInfo();
			}
		}
		public override string DispName
		{
			get
			{
				// The base folder shows as a dot plus its name, so a folder named src displays ".
				// [src]". This check comes before any name base.
				if(m_IsCurrentBaseDir)
					return String.Format(". [{0}]",m_DirInfo.Name);
				
				if (object.ReferenceEquals(null, m_FullNameBase))
					return m_DirInfo.Name;
				
				return BaseRelativeName(m_DirInfo.FullName, m_FullNameBase.FullName);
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
					// Any exception while reading the time gives an empty string.
					rtnVal = m_DirInfo.LastWriteTime.ToString();
				}
				catch
				{
					rtnVal = String.Empty;
				}
				return rtnVal;
			}
		}

		protected override ItemImageInstanceType DerivedImageType
		{
			get { return m_ReturnImageType; }
		}

		protected override DateTime LastWriteTime
		{
			get { return m_DirInfo.LastWriteTime; }
		}

		protected override string Name
		{
			get { return m_DirInfo.Name; }
		}

		public override UInt64 AttrValue
		{
			get
			{
				// Falls back to the DirectoryInfo attributes when there is no update data or its
				// AttrVals is zero.
				ulong tVal = (null == InternalUpdateInfo) ? 0 : InternalUpdateInfo.AttrVals;
				if(tVal == 0)
					tVal = GetAttrValue(m_DirInfo.Attributes);
				return tVal; 
			}
		} 

		public override bool IsDirectory
		{
			get { return true; }
		}

		protected override Int64 SizeValue
		{
			// Folders report -1 instead of a length.
			get { return -1; }
		}

		protected override UInt64 NotesValue
		{
			get
			{
				// Same encoding as for files, with streams winning over links: 3 streams give 3 <<
				// 26 = 201326592, and LinkCount 2 alone gives 1 << 20 = 1048576.
				if ((null != UpdateInfo) && (UpdateInfo.AltStreamsCount > 0))
					return (ulong)(UpdateInfo.AltStreamsCount << 26);
				if ((null != UpdateInfo) && (UpdateInfo.LinkCount > 1))
					return (ulong)((UpdateInfo.LinkCount - 1) << 20);
				return 0;
			}
		}

		public DirectoryInfo DirectoryInfo
		{
		  get { return m_DirInfo; }
		}

		public override System.IO.FileSystemInfo FileSysInfo
		{
			get { return m_DirInfo; }
		}
		#endregion

		#region System.Object Overrides
		/// <summary>
		/// Equality and hash use DispName, so a base folder entry ". [src]" and a plain "src" entry
		/// for the same directory are not equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this,obj))
				return true;
			FolderInfoObject tInfoObj = obj as FolderInfoObject;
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
			// A null or non-FSInfoObject argument sorts before this folder.
			if(object.ReferenceEquals(null,tInfoObj))
				return 1;
			FileInfoObject fileInfo = tInfoObj as FileInfoObject;
			FolderInfoObject folderInfo = tInfoObj as FolderInfoObject;
			
			if(!object.ReferenceEquals(null,folderInfo)) // check for base dir first
			{
				// Between two folders the base folder entry sorts first, whatever the sort order.
				// Two base folders, or two ordinary ones, go on to the later checks.
				if(m_IsCurrentBaseDir != folderInfo.m_IsCurrentBaseDir)
				{
					if(m_IsCurrentBaseDir)
						return -1;
					if(folderInfo.m_IsCurrentBaseDir)
						return 1;
				}
			}
			
			if(!object.ReferenceEquals(null,fileInfo))
			{ // Folders are always above files
				// In the AttrAsc, AttrDesc and Default orders every folder sorts before any file;
				// in other orders only the base folder is forced first, and the rest fall through
				// to CompareToFSObj.
				switch (AppOptions.ActiveFolderSortOrder)
				{
					case FolderContentOrder.AttrAsc: return -1;
					case FolderContentOrder.AttrDesc: return -1;
					case FolderContentOrder.Default: return -1;
					default:
						if(m_IsCurrentBaseDir)
							return -1;
						break;
				}
			}
			
			return CompareToFSObj(tInfoObj);
		}
		#endregion
	}
}
