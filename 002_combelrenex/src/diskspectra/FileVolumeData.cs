/*
 * Wraps one drive's volume link and exposes it through a .NET-friendly surface. It caches the
 * volume's geometry and flags when constructed. It forwards folder reads, free-space search and
 * clearing, streams, links and defragmentation to the link object. It relays the link's progress
 * callbacks as events, where subscribers can cancel by setting a flag. A process-wide active
 * instance is held in a static field behind a class lock, and each instance guards its own mutable
 * state with a per-instance lock. Dispose detaches the seven relayed callbacks and then disposes
 * the link.
 */
using System;
using System.IO;
using com.belrenex.diskspectra.link;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Text;

namespace com.belrenex.diskspectra
{
	[DebuggerDisplay("{DebuggerDisplayString,nq}")]
	public class FileVolumeData : IDisposable
	{
		/// <summary>
		/// The single process-wide active volume; read and written only through ActiveVolumeData
		/// under s_LockClass.
		/// </summary>
		private static FileVolumeData	s_ActiveVolumeData = null;

		static object	s_LockClass = new object();

		/// <summary>
		/// Per-instance lock guarding the link's IsActive and ActiveTickTime access and the
		/// m_SectorLoadWorker slot.
		/// </summary>
		private object					m_LockObject = new object();

		private DriveInfo				m_DriveInfo;

		private FileVolumeLinkInfo		m_LinkInfo;

		private bool					m_Disposed;

		/// <summary>
		/// The geometry and flag fields below are filled once by LoadLinkInfo from the
		/// constructors. ReloadSectorData does not call it, so these getters keep their
		/// construction-time values, while FreeClusters and QuotaUsers read the link live.
		/// </summary>
		private ulong					m_SerialNumber;

		private uint					m_SectorSize;

		private uint					m_ClusterSize;

		private uint					m_FileSystemRecordSize;

		private uint					m_FileSystemDirEntrySize;

		private ulong					m_SectorCount;

		private ulong					m_ClusterCount;

		private FileSystemFlags			m_VolumeFlags;

		/// <summary>
		/// Non-null only while a background sector refresh is running; used to reject overlapping
		/// background reloads.
		/// </summary>
		private BackgroundWorker		m_SectorLoadWorker;


		/// <summary>
		/// Each relayed progress event below is raised from the matching LinkInfo_ handler with
		/// this instance as sender. Setting Cancelled on the args, where the args type has it,
		/// makes the handler return false to the link.
		/// </summary>
		public delegate	void			ClusterSearchUpdateFunc(object sender, ClusterSearchUpdateEventArgs args);

		public event ClusterSearchUpdateFunc	ClusterSearchUpdate;


		public delegate	void			ClusterClearUpdateFunc(object sender, ClusterClearUpdateEventArgs args);

		public event ClusterClearUpdateFunc		ClusterClearUpdate;


		public delegate void			ClusterMappingUpdateFunc(object sender, FileVolumeClusterUpdateEventArgs args);

		public event ClusterMappingUpdateFunc	ClusterMappingUpdate;


		public delegate void			ClusterMappingActivateFunc(object sender, ClusterMapActivateEventArgs args);

		public event ClusterMappingActivateFunc	ClusterMappingStart;


		public event ClusterMappingActivateFunc	ClusterMappingEnd;


		public delegate	void			DefragItemUpdateFunc(object sender,
											  DefragItemUpdateEventArgs args);
		public event DefragItemUpdateFunc	DefragItemUpdate;


		public delegate void			EditSecApplyUpdateFund(object sender,
											  ApplySecUpdateUpdateEventArgs args);
		public event EditSecApplyUpdateFund		EditSecApplyUpdate;


		/// <summary>
		/// Pages through a folder's contents with repeated ReadNextList calls. The link assigns the
		/// read handle through the ref argument on the first call. Disposing closes that handle
		/// through the owning volume.
		/// </summary>
		public	class FolderContentsReadHandle : IDisposable
		{
			FileVolumeData		m_VolumeData;
			DirectoryInfo		m_FolderObj;
			/// <summary>
			/// Zero means no read has opened a link handle yet, or the handle was closed by
			/// Dispose.
			/// </summary>
			uint				m_ReadHandle;
			uint				m_MaxRetSize;
			bool				m_GetDeleted;
			bool				m_IncludeBaseFolder;
			bool				m_ComputeFolderDirEntriesSize;
			int					m_MinFragIndex;
			int					m_MinClusterUse;
			bool				m_IncludeSubDirs;
			bool				m_Diposed;
			FragmentSearchSubMode	m_SearchMode;

			/// <summary>
			/// Runs once. It closes the link handle only when a read actually opened one, so
			/// disposing a handle that was never read makes no call to the volume.
			/// </summary>
			void	Dispose(bool Disposing)
			{
				if (!m_Diposed)
				{
					if (m_ReadHandle > 0)
					{
						m_VolumeData.CloseGetFolderContentsHandle(m_ReadHandle);

						m_ReadHandle = 0;
					}

					m_Diposed = true;
				}
			}

			public	FolderContentsReadHandle(FileVolumeData VolumeData, DirectoryInfo FolderObj,
				uint MaxRetSize,
				bool GetDeleted,
				bool IncludeBaseFolder,
				bool ComputeFolderDirEntriesSize,
				int MinFragIndex,
				bool IncludeSubDirs,
				FragmentSearchSubMode FilterSearchMode,
				int MinFilterClusterUse)
			{
				m_VolumeData = VolumeData;
				m_FolderObj = FolderObj;
				m_MaxRetSize = MaxRetSize;
				m_GetDeleted = GetDeleted;
				m_IncludeBaseFolder = IncludeBaseFolder;
				m_ComputeFolderDirEntriesSize = ComputeFolderDirEntriesSize;
				m_MinFragIndex = MinFragIndex;
				m_MinClusterUse = MinFilterClusterUse;
				m_IncludeSubDirs = IncludeSubDirs;
				m_SearchMode = FilterSearchMode;
			}

			~FolderContentsReadHandle()
			{
				this.Dispose(false);
			}

			/// <summary>
			/// The base folder is requested only while m_ReadHandle is still 0, that is on the
			/// first call. Once the link hands back a non-zero handle, later pages no longer ask
			/// for it. LastRead and ReadingBaseFolder are caller-held cursor state passed through
			/// by reference.
			/// </summary>
			public List<FileObjDetail>		ReadNextList(int MaxRunTime,
													ref string LastRead,
													ref bool ReadingBaseFolder)
			{
				return m_VolumeData.GetFolderContentsDetailObjs(m_FolderObj,
															m_MaxRetSize,
															m_GetDeleted,
															m_IncludeBaseFolder && m_ReadHandle == 0,
															m_IncludeSubDirs, 
															m_ComputeFolderDirEntriesSize,
															m_MinFragIndex,
															m_SearchMode,
															m_MinClusterUse,
															MaxRunTime, 
															ref m_ReadHandle, 
															ref LastRead, 
															ref ReadingBaseFolder);
			}

			public bool IsHandleActive
			{
				get
				{
					return m_ReadHandle == 0 ? false : true;
				}
			}

			public void	Dispose()
			{
				this.Dispose(true);

				GC.SuppressFinalize(this);
			}
		}


		/// <summary>
		/// The link must exist before SetLinkEvents subscribes to it and before LoadLinkInfo reads
		/// the geometry from it.
		/// </summary>
		public	FileVolumeData(DriveInfo VolumeDrive)
		{
			m_DriveInfo = VolumeDrive;

			m_LinkInfo = FileSLink.GetVolumeLink(m_DriveInfo.Name);

			this.SetLinkEvents();

			this.LoadLinkInfo();
		}

		/// <summary>
		/// Same sequence as the DriveInfo constructor, but the DriveInfo is built from the given
		/// name first.
		/// </summary>
		public	FileVolumeData(string VolumeName)
		{
			m_DriveInfo = new DriveInfo(VolumeName);

			m_LinkInfo = FileSLink.GetVolumeLink(m_DriveInfo.Name);

			this.SetLinkEvents();

			this.LoadLinkInfo();
		}

		~FileVolumeData()
		{
			this.Dispose(false);
		}

		object	ObjLock
		{
			get
			{
				return m_LockObject;
			}
		}

		/// <summary>
		/// Replacing the active volume with a different instance resets the volume-use tree option
		/// under the class lock before storing the new value. Assigning the same reference returns
		/// early, so no reset or collection happens. GC.Collect runs after the lock is released.
		/// </summary>
		internal static	FileVolumeData	ActiveVolumeData
		{
			get
			{
				lock (ClassLock)
				{
					return s_ActiveVolumeData;
				}
			}

			set
			{
				lock (ClassLock)
				{
					if (object.ReferenceEquals(s_ActiveVolumeData, value))
					{
						return;
					}

					AppOptions.SetVolumeUseTreeOption(false, null, null, SizeUseProcessType.Files, false, int.MaxValue);

					s_ActiveVolumeData = value;
				}

				GC.Collect();
				return;
			}
		}

		static	object	ClassLock
		{
			get
			{
				return s_LockClass;
			}
		}

		string	DebuggerDisplayString
		{
			get
			{
				return m_DriveInfo.Name;
			}
		}

		public bool	IsActive
		{
			get
			{
				lock (ObjLock)
				{
					return m_LinkInfo.IsActive;
				}
			}

			set
			{
				lock (ObjLock)
				{
					m_LinkInfo.IsActive = value;
				}
			}
		}

		/// <summary>
		/// Returns 0 when there is no link object instead of throwing.
		/// </summary>
		public	long		ActiveTickTime
		{
			get
			{
				lock (ObjLock)
				{
					if (object.ReferenceEquals(null, m_LinkInfo))
					{
						return 0;
					}

					return m_LinkInfo.ActiveTickTime;
				}
			}
		}

		public DriveInfo	DriveInfo
		{
			get
			{
				return m_DriveInfo;
			}
		}

		public string DisplayVolumeName
		{
			get
			{
				return m_DriveInfo.Name;
			}
		}

		public string			VolumeDeviceName
		{
			get
			{
				return m_LinkInfo.DeviceName;
			}
		}

		public ulong			SerialNumber
		{
			get
			{
				return m_SerialNumber;
			}
		}

		public uint				SectorSize
		{
			get
			{
				return m_SectorSize;
			}
		}

		public uint				ClusterSize
		{
			get
			{
				return m_ClusterSize;
			}
		}

		public uint				FileSystemRecordSize
		{
			get
			{
				return m_FileSystemRecordSize;
			}
		}

		public uint				FileSystemDirEntrySize
		{
			get
			{
				return m_FileSystemDirEntrySize;
			}
		}

		public ulong			SectorCount
		{
			get
			{
				return m_SectorCount;
			}
		}

		public ulong			ClusterCount
		{
			get
			{
				return m_ClusterCount;
			}
		}

		public ulong			FreeClusters
		{
			get
			{
				return m_LinkInfo.FreeClusters;
			}
		}

		public List<QuotaUserInfo>	QuotaUsers
		{
			get
			{
				return m_LinkInfo.QuotaUsers;
			}
		}

		public FileVolumeLinkInfo	VolumeLink
		{
			get
			{
				return m_LinkInfo;
			}
		}

		public bool					QuotasEnabled
		{
			get
			{
				return m_LinkInfo.QuotasEnabled;
			}
		}

		public FileSystemFlags		VolumeFlags
		{
			get
			{
				return m_VolumeFlags;
			}
		}

		/// <summary>
		/// Builds a comma-separated label list, one label for each flag set, in the fixed order
		/// below. For example, Unicode plus Named Streams gives "Unicode File Naming, Named
		/// Streams". No flags gives an empty string. Any exception is turned into "??? (message)"
		/// rather than propagating.
		/// </summary>
		public string			VolumeFlagNameSet
		{
			get
			{
				StringBuilder	Result = new StringBuilder();

				try
				{
					FileSystemFlags	Flags = this.VolumeFlags;
					List<string>	FlagStrings = new List<string>();

					if ((Flags & FileSystemFlags.FileCompression) == FileSystemFlags.FileCompression)
					{
						FlagStrings.Add("Compressed Volume");
					}

					if ((Flags & FileSystemFlags.AttributeExtensions) == FileSystemFlags.AttributeExtensions)
					{
						FlagStrings.Add("Extended Attributes");
					}

					if ((Flags & FileSystemFlags.VolumeIsReadOnly) == FileSystemFlags.VolumeIsReadOnly)
					{
						FlagStrings.Add("Read Only");
					}

					if ((Flags & FileSystemFlags.SequentialWriteOnceOnly) == FileSystemFlags.SequentialWriteOnceOnly)
					{
						FlagStrings.Add("Sequential Write-Once Volume");
					}

					if ((Flags & FileSystemFlags.RemoteStorage) == FileSystemFlags.RemoteStorage)
					{
						FlagStrings.Add("Remote Storage");
					}

					if ((Flags & FileSystemFlags.Encryption) == FileSystemFlags.Encryption)
					{
						FlagStrings.Add("Encryption");
					}

					if ((Flags & FileSystemFlags.FileLevelCompression) == FileSystemFlags.FileLevelCompression)
					{
						FlagStrings.Add("File Compression");
					}

					if ((Flags & FileSystemFlags.Transactions) == FileSystemFlags.Transactions)
					{
						FlagStrings.Add("Transactions");
					}

					if ((Flags & FileSystemFlags.VolumeQuotas) == FileSystemFlags.VolumeQuotas)
					{
						FlagStrings.Add("Quotas");
					}

					if ((Flags & FileSystemFlags.UnicodeFilenameSupport) == FileSystemFlags.UnicodeFilenameSupport)
					{
						FlagStrings.Add("Unicode File Naming");
					}

					if ((Flags & FileSystemFlags.CasePreservedByteAware) == FileSystemFlags.CasePreservedByteAware)
					{
						FlagStrings.Add("Case Preserved Names");
					}

					if ((Flags & FileSystemFlags.CaseSensitiveByteAware) == FileSystemFlags.CaseSensitiveByteAware)
					{
						FlagStrings.Add("Case Sensitive Search");
					}

					if ((Flags & FileSystemFlags.StreamSupport) == FileSystemFlags.StreamSupport)
					{
						FlagStrings.Add("Named Streams");
					}

					if ((Flags & FileSystemFlags.HardLinks) == FileSystemFlags.HardLinks)
					{
						FlagStrings.Add("Hard Links");
					}

					if ((Flags & FileSystemFlags.ObjectIDsSupported) == FileSystemFlags.ObjectIDsSupported)
					{
						FlagStrings.Add("Object IDs");
					}

					if ((Flags & FileSystemFlags.PersistentAcls) == FileSystemFlags.PersistentAcls)
					{
						FlagStrings.Add("Persistent Security");
					}

					if ((Flags & FileSystemFlags.ReparsePoints) == FileSystemFlags.ReparsePoints)
					{
						FlagStrings.Add("Reparse Points");
					}

					if ((Flags & FileSystemFlags.SparseFilesSupported) == FileSystemFlags.SparseFilesSupported)
					{
						FlagStrings.Add("Sparse Files");
					}

					if ((Flags & FileSystemFlags.VolumeIsCompressed) == FileSystemFlags.VolumeIsCompressed)
					{
						FlagStrings.Add("Change Journals");
					}

					if ((Flags & FileSystemFlags.OpenByFileID) == FileSystemFlags.OpenByFileID)
					{
						FlagStrings.Add("Open by File ID");
					}

					// The separator goes before every entry except the first, so there is no
					// trailing comma.
					for (int i = 0; i < FlagStrings.Count; ++i)
					{
						if (i > 0)
						{
							Result.Append(", ");
						}

						Result.Append(FlagStrings[i]);
					}
				}
				catch (Exception ex)
				{
					return string.Format("??? ({0})", ex.Message);
				}

				return Result.ToString();
			}
		}

		/// <summary>
		/// Snapshots the link's geometry and flags into local fields so the simple getters do not
		/// touch the link.
		/// </summary>
		void	LoadLinkInfo()
		{
			m_SerialNumber = m_LinkInfo.SerialNumber;
			m_SectorSize = m_LinkInfo.SectorSize;
			m_ClusterSize = m_LinkInfo.ClusterSize;
			m_FileSystemRecordSize = m_LinkInfo.FileSystemRecordSize;
			m_FileSystemDirEntrySize = m_LinkInfo.FileSystemDirEntrySize;
			m_SectorCount = m_LinkInfo.SectorCount;
			m_ClusterCount = m_LinkInfo.ClusterCount;
			m_VolumeFlags = m_LinkInfo.Flags;
		}

		/// <summary>
		/// Guarded by m_Disposed, so repeated calls do nothing. The same path runs from the
		/// finalizer, as the Disposing argument is not consulted. Handlers are detached before the
		/// link is disposed, matching the seven subscriptions made in SetLinkEvents.
		/// </summary>
		void Dispose(bool Disposing)
		{
			if (m_Disposed)
			{
				return;
			}

			if (!object.ReferenceEquals(null, m_LinkInfo))
			{
				m_LinkInfo.MappingStart -= this.LinkInfo_MappingStart;

				m_LinkInfo.MappingEnd -= this.LinkInfo_MappingEnd;

				m_LinkInfo.MappingUpdate -= this.LinkInfo_MappingUpdate;

			 	m_LinkInfo.ClusterSearchUpdate -= this.LinkInfo_ClusterSearchUpdate;

				m_LinkInfo.ClusterClearUpdate -= this.LinkInfo_ClusterClearUpdate;

				m_LinkInfo.DefragItemUpdate -= this.LinkInfo_DefragItemUpdate;

				m_LinkInfo.EditSecApplyUpdate -= this.LinkInfo_EditSecApplyUpdate;

				m_LinkInfo.Dispose();
			}

			m_Disposed = true;
		}

		/// <summary>
		/// Any callback added here needs a matching removal in Dispose(bool).
		/// </summary>
		void	SetLinkEvents()
		{
			m_LinkInfo.MappingStart += this.LinkInfo_MappingStart;

			m_LinkInfo.MappingEnd += this.LinkInfo_MappingEnd;

			m_LinkInfo.MappingUpdate += this.LinkInfo_MappingUpdate;

		 	m_LinkInfo.ClusterSearchUpdate += this.LinkInfo_ClusterSearchUpdate;

			m_LinkInfo.ClusterClearUpdate += this.LinkInfo_ClusterClearUpdate;

			m_LinkInfo.DefragItemUpdate += this.LinkInfo_DefragItemUpdate;

			m_LinkInfo.EditSecApplyUpdate += this.LinkInfo_EditSecApplyUpdate;
		}


		/// <summary>
		/// The event is copied to a local first, so an unsubscribe between the null check and the
		/// call cannot leave a null delegate to invoke. With no subscribers it returns true,
		/// letting the link continue. This pattern repeats in the other LinkInfo_ relays.
		/// </summary>
		bool LinkInfo_EditSecApplyUpdate(object sender, ApplyEditSecResults ApplyResults)
		{
			EditSecApplyUpdateFund	Temp = this.EditSecApplyUpdate;

			if (object.ReferenceEquals(null, Temp))
			{
				return true;
			}

			ApplySecUpdateUpdateEventArgs	args = new ApplySecUpdateUpdateEventArgs(ApplyResults);

			Temp(this, args);

			return args.Cancelled ? false : true;
		}


		/// <summary>
		/// Args start with NewUpdateTime at uint.MaxValue as an "unchanged" marker. If a subscriber
		/// leaves it there and reports a non-zero DefragCallProcessTime, the next interval becomes
		/// 3000 plus that time; for example, 250 gives 3250. If the time is 0 and the marker is
		/// untouched, uint.MaxValue is passed back to the link as is.
		/// </summary>
		bool LinkInfo_DefragItemUpdate(object sender, DefragResults ProgressResults, uint DefragUpdateProcessingTime, ref uint DefragNewUpdateTime)
		{
			DefragItemUpdateFunc		Temp = this.DefragItemUpdate;

			if (object.ReferenceEquals(null, Temp))
			{
				return true;
			}

			DefragItemUpdateEventArgs	args = new DefragItemUpdateEventArgs(ProgressResults, DefragUpdateProcessingTime, uint.MaxValue);

			Temp(this, args);

			if (args.DefragCallProcessTime > 0 && args.NewUpdateTime == uint.MaxValue)
			{
				args.NewUpdateTime = 3000 + args.DefragCallProcessTime;
			}

			DefragNewUpdateTime = args.NewUpdateTime;

			return args.Cancelled ? false : true;
		}


		bool LinkInfo_ClusterSearchUpdate(object sender, ulong CheckingCluster)
		{
			ClusterSearchUpdateFunc		Temp = this.ClusterSearchUpdate;

			if (object.ReferenceEquals(null, Temp))
			{
				return true;
			}

			ClusterSearchUpdateEventArgs	args = new ClusterSearchUpdateEventArgs(CheckingCluster);

			Temp(this, args);

			return args.Cancelled ? false : true;
		}


		bool LinkInfo_ClusterClearUpdate(object sender, ulong ClearingCluster)
		{
			ClusterClearUpdateFunc		Temp = this.ClusterClearUpdate;

			if (object.ReferenceEquals(null, Temp))
			{
				return true;
			}

			ClusterClearUpdateEventArgs	args = new ClusterClearUpdateEventArgs(ClearingCluster);

			Temp(this, args);

			return args.Cancelled ? false : true;
		}


        /// <summary>
        /// Mapping callbacks return nothing, so subscribers cannot cancel mapping through this
        /// relay.
        /// </summary>
        void LinkInfo_MappingUpdate(object sender, long ActiveTickCount, List<ClusterExtentInfo> UpdateList, ulong LastRecordNumber, ulong MaxRecordNumber)
        {
            ClusterMappingUpdateFunc Temp = this.ClusterMappingUpdate;

            if (object.ReferenceEquals(null, Temp))
            {
                return;
            }

            FileVolumeClusterUpdateEventArgs args = new FileVolumeClusterUpdateEventArgs(UpdateList, ActiveTickCount, LastRecordNumber, MaxRecordNumber);

            Temp(this, args);
        }

		/// <summary>
		/// True only when every bit in CheckFlags is set. An empty CheckFlags value is therefore
		/// always true.
		/// </summary>
		public bool		FileSystemFlagSet(FileSystemFlags CheckFlags)
		{
			return (this.VolumeFlags & CheckFlags) == CheckFlags;
		}

        void LinkInfo_MappingEnd(object sender, long ActiveTickCount)
        {
            ClusterMappingActivateFunc Temp = this.ClusterMappingEnd;

            if (!object.ReferenceEquals(null, Temp))
            {
                Temp(this, new ClusterMapActivateEventArgs(ActiveTickCount));
            }
        }

        void LinkInfo_MappingStart(object sender, long ActiveTickCount)
        {
            ClusterMappingActivateFunc Temp = this.ClusterMappingStart;

            if (!object.ReferenceEquals(null, Temp))
            {
                Temp(this, new ClusterMapActivateEventArgs(ActiveTickCount));
            }
        }

		public	void	CloseGetFolderContentsHandle(uint Handle)
		{
			m_LinkInfo.CloseGetFolderContentsHandle(Handle);
		}

		/// <summary>
		/// In background mode only one worker may exist at a time, so a call while one is running
		/// returns at once without queuing. The worker is created, wired and started inside the
		/// lock so that two callers cannot both see an empty slot.
		/// </summary>
		public	void	ReloadSectorData(bool LoadInBackground)
		{
			if (LoadInBackground)
			{
				lock (ObjLock)
				{
					if (!object.ReferenceEquals(null, m_SectorLoadWorker))
					{
						return;
					}

					m_SectorLoadWorker = new BackgroundWorker();
					m_SectorLoadWorker.DoWork += this.SectorLoadWorker_DoWork;
					m_SectorLoadWorker.RunWorkerCompleted += this.SectorLoadWorker_RunWorkerCompleted;

					m_SectorLoadWorker.RunWorkerAsync();
				}
			}
			else
			{
				m_LinkInfo.RefreshSectorInformation();
			}
		}

		/// <summary>
		/// The slot is cleared only if it still holds this same worker, so a completion event from
		/// a stale worker cannot wipe out a newer one.
		/// </summary>
		void SectorLoadWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			BackgroundWorker	CastWorker = sender as BackgroundWorker;

			if (object.ReferenceEquals(null, CastWorker))
			{
				return;
			}

			lock (ObjLock)
			{
				if (!object.ReferenceEquals(m_SectorLoadWorker, CastWorker))
				{
					return;
				}

				m_SectorLoadWorker = null;
			}
		}

		void SectorLoadWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			m_LinkInfo.RefreshSectorInformation();
		}

		/// <summary>
		/// Null input gives null. The boolean tells the link whether the path is a directory.
		/// </summary>
		public	FileObjDetail			GetFileObjDetail(FileSystemInfo FileObj)
		{
			if (object.ReferenceEquals(null, FileObj))
			{
				return null;
			}

			FileObjDetail	RetInfo = null;

			if (FileObj is DirectoryInfo)
			{
				RetInfo = m_LinkInfo.GetFSDetailObj(FileObj.FullName, true);
			}
			else
			{
				RetInfo = m_LinkInfo.GetFSDetailObj(FileObj.FullName, false);
			}

			return RetInfo;
		}

		/// <summary>
		/// A MinFragIndex of zero or less turns off fragment filtering: index 0, SearchNormal and
		/// cluster use 0 are sent whatever was passed. For example, MinFragIndex -1 with
		/// MinFilterClusterUse 5 sends 0, SearchNormal, 0. A null folder returns null without
		/// calling the link.
		/// </summary>
		public	List<FileObjDetail>		GetFolderContentsDetailObjs(DirectoryInfo FolderObj,
													uint MaxRetSize,
													bool GetDeleted,
													bool IncludeBaseFolder,
													bool IncludeSubDirs,
													bool ComputeFolderDirEntriesSize,
													int MinFragIndex,
													FragmentSearchSubMode FilterSearchMode,
													int MinFilterClusterUse,
													int MaxRunTime,
													ref uint ReadHandle,
													ref string LastRead,
													ref bool ReadingBaseFolder)
		{
			if (object.ReferenceEquals(null, FolderObj))
			{
				return null;
			}

			return m_LinkInfo.GetFolderContentsObjs(FolderObj.FullName, 
													MaxRetSize, 
													GetDeleted, 
													IncludeBaseFolder, 
													ComputeFolderDirEntriesSize,
													IncludeSubDirs,
													(uint)(MinFragIndex > 0 ? MinFragIndex : 0),
													(MinFragIndex > 0 ? FilterSearchMode : FragmentSearchSubMode.SearchNormal),
													(uint)(MinFragIndex > 0 ? MinFilterClusterUse : 0),
													MaxRunTime, 
													ref ReadHandle, 
													ref LastRead, 
													ref ReadingBaseFolder);
		}

		/// <summary>
		/// No link call happens here. The handle only stores the settings, and the first
		/// ReadNextList performs the first read.
		/// </summary>
		public	FolderContentsReadHandle	OpenGetFolderContents(DirectoryInfo FolderObj,
				uint MaxRetSize,
				bool GetDeleted,
				bool IncludeBaseFolder,
				bool ComputeFolderDirEntriesSize,
				int MinFragIndex,
				bool IncludeSubDirs,
				FragmentSearchSubMode FilterSearchMode,
				int MinFilterClusterUse)
		{
			FolderContentsReadHandle	ReadHandle = new FolderContentsReadHandle(this, FolderObj, MaxRetSize, GetDeleted, IncludeBaseFolder, ComputeFolderDirEntriesSize, MinFragIndex, IncludeSubDirs, FilterSearchMode, MinFilterClusterUse);

			return ReadHandle;
		}

		/// <summary>
		/// Removes at most one entry whose name matches ExcludeParent, ignoring case through
		/// ToUpper. The break right after Remove is required, because changing a List during
		/// foreach makes the next iteration step throw. A null or empty ExcludeParent returns the
		/// list unchanged.
		/// </summary>
		public	List<string>		GetFileDetailLinkNames(FileObjDetail FileDetail, string ExcludeParent)
		{
			List<string>	Results = m_LinkInfo.GetFileLinkNames(FileDetail);

			string			SearchParent = (ExcludeParent ?? string.Empty).ToUpper();

			if (!string.IsNullOrEmpty(ExcludeParent))
			{
				foreach (string LinkName in Results)
				{
					if (LinkName.ToUpper() == SearchParent)
					{
						Results.Remove(LinkName);
						break;
					}
				}
			}

			return Results;
		}

		/// <summary>
		/// With no start cluster, the search begins at 0 and the wrap-to-zero option is forced on.
		/// With a start cluster, that option is forced off, so the search does not wrap. On success
		/// the returned value is the cluster found, updated through the ref argument.
		/// </summary>
		public	ulong?	FindFreeCluster(
							   System.Nullable<ulong> StartingClusterNumber,
							   ClusterSearchOptionFlags Options,
							   FreeSpaceSearchMode SearchMode,
							   string SearchText,
							   double SearchFloat,
							   long SearchInt,
							   uint UpdateEveryCount,
							   out byte[] ClusterData,
							   out List<FreeSpaceMatch> MatchData)
		{
			ulong		StartCluster = (ulong)(StartingClusterNumber.HasValue ? (long)StartingClusterNumber.Value : 0);
			byte[]		SearchBytes = null;

			if (StartingClusterNumber.HasValue)
			{
				Options &= ~ClusterSearchOptionFlags.SearchWrapToZero;
			}
			else
			{
				Options |= ClusterSearchOptionFlags.SearchWrapToZero;
			}

			// Search bytes are built only for non-empty text searches and are null otherwise.
			// Encoding.ASCII replaces characters outside ASCII with '?' in these bytes.
			if (SearchMode == FreeSpaceSearchMode.SearchText && !string.IsNullOrEmpty(SearchText))
			{
				SearchBytes = new byte[Encoding.ASCII.GetByteCount(SearchText)];

				Encoding.ASCII.GetBytes(SearchText, 0, SearchText.Length, SearchBytes, 0);
			}

			if (m_LinkInfo.FindFreeSpace(ref StartCluster,
				Options,
				SearchMode,
				SearchText,
				SearchBytes,
				SearchFloat,
				SearchInt,
				UpdateEveryCount,
				out ClusterData,
				out MatchData))
			{
				return StartCluster;
			}

			// When nothing is found, the caller gets a fresh zero-filled buffer of one cluster's
			// size in place of whatever the link returned, and the method returns null.
			ClusterData = new byte[ClusterSize];

			return null;
		}

		/// <summary>
		/// After clearing, it searches for zero-filled clusters starting one cluster before
		/// ClusterNumber. For example, 100 starts at 99, and 0 starts at the last cluster
		/// (ClusterCount - 1). Because a start value is always passed, FindFreeCluster turns
		/// wrapping off.
		/// </summary>
		public	ulong?	ClearFreeSpaceCluster(ulong ClusterNumber,
							   long NumberOfClusters,
							   uint UpdateEveryCount,
							   out byte[] ClusterData)
		{
			List<FreeSpaceMatch>	MatchData = null;

			m_LinkInfo.ClearFreeSpace(ClusterNumber,
							   NumberOfClusters,
							   UpdateEveryCount);

			return this.FindFreeCluster((ulong)(ClusterNumber == 0 ? this.m_LinkInfo.ClusterCount - 1 : ClusterNumber - 1),
										ClusterSearchOptionFlags.SearchFilteredOutput,
										FreeSpaceSearchMode.SearchZero,
										string.Empty,
										0,
										0,
										UpdateEveryCount,
										out ClusterData,
										out MatchData);
		}

		public	Guid		CreateFileObjID(FileSystemInfo FileObj)
		{
			return m_LinkInfo.CreateFileObjID(FileObj.FullName);
		}

		public	bool		CreateFileStream(FileSystemInfo FileObj, string SourceFileName, string StreamName)
		{
			return m_LinkInfo.CreateFileDataStream(FileObj.FullName, StreamName, SourceFileName);
		}

		/// <summary>
		/// The 3000 passed here is the same base used when DefragItemUpdate picks a default next
		/// update time.
		/// </summary>
		public	DefragResults	RunItemDefragment(DefragItemHandle ItemHandle)
		{
			return m_LinkInfo.DefragmentItem(ItemHandle, 3000, DefragOptionFlags.None);
		}

		public	bool		ExtractFileStream(FileSystemInfo FileObj, string DestFileName, string StreamName, bool OpenDestFile)
		{
			return m_LinkInfo.ExtractFileDataStream(FileObj.FullName, StreamName, DestFileName, OpenDestFile);
		}

		public	bool		DeleteFileStream(FileSystemInfo FileObj, string StreamName)
		{
			return m_LinkInfo.DeleteFileDataStream(FileObj.FullName, StreamName);
		}

		/// <summary>
		/// Checks run per link type before the link call, and they throw ApplicationException
		/// instead of returning false. Any type not listed skips validation. Note that the link
		/// receives the source name first and the target second.
		/// </summary>
		public	bool		CreateSoftLink(string TargetName, string SourceName, LinkType SetType)
		{
			switch (SetType)
			{
			case LinkType.FolderJunction:
				{
					// Names are compared after ToUpper, so paths differing only in case count as
					// the same folder.
					DirectoryInfo	Target = new DirectoryInfo(TargetName), SourceLink = new DirectoryInfo(SourceName);

					if (Target.FullName.ToUpper().Equals(SourceLink.FullName.ToUpper()))
					{
						throw new ApplicationException("Folder junctions can not be created to themselves.");
					}

					if (!Target.Exists)
					{
						throw new ApplicationException(string.Format("Target folder '{0}' does not exist", Target.FullName));
					}

					// An existing source folder is allowed only when it has no children; a missing
					// source folder passes this check.
					if (SourceLink.Exists && FileSLink.FolderHasAnyChildObj(SourceLink.FullName))
					{
						throw new ApplicationException(string.Format("Source folder '{0}' exists but must be empty to create a junction", SourceLink.FullName));
					}
				}
				break;

			case LinkType.FolderMount:
				{
					DirectoryInfo	Source = new DirectoryInfo(SourceName);

					if (Source.Exists && FileSLink.FolderHasAnyChildObj(Source.FullName))
					{
						throw new ApplicationException(string.Format("Source folder '{0}' exists but must be empty to mount to a volume", Source.FullName));
					}
				}
				break;

			case LinkType.FileReparseLink:
				{
					FileInfo	Target = new FileInfo(TargetName), SourceLink = new FileInfo(SourceName);

					if (Target.FullName.ToUpper().Equals(SourceLink.FullName.ToUpper()))
					{
						throw new ApplicationException("File links can not be created to themselves.");
					}

					if (!Target.Exists)
					{
						throw new ApplicationException(string.Format("Target file '{0}' does not exist", Target.FullName));
					}
				}
				break;
			}

			return m_LinkInfo.CreateSoftLink(SourceName, TargetName, SetType);
		}

		/// <summary>
		/// Both names are resolved to full paths. Each must sit under this volume's root, compared
		/// without regard to case. For example, with this volume at C:\, "D:\a.txt" is rejected.
		/// </summary>
		public	bool		CreateFileHardLink(string ExistingFileName, string NewFileName)
		{
			FileInfo	ExiLink = new FileInfo(ExistingFileName);
			FileInfo	TarLink = new FileInfo(NewFileName);

			if (ExiLink.FullName.ToUpper().Equals(TarLink.FullName.ToUpper()))
			{
				throw new ApplicationException("File links can not be created to themselves.");
			}

			if (!ExiLink.Directory.Root.FullName.ToUpper().Equals(m_DriveInfo.RootDirectory.FullName.ToUpper()))
			{
				throw new ApplicationException(string.Format("Existing file name '{0}' is invalid.  Files must be from the currently active volume.", ExiLink.FullName));
			}

			if (!TarLink.Directory.Root.FullName.ToUpper().Equals(m_DriveInfo.RootDirectory.FullName.ToUpper()))
			{
				throw new ApplicationException(string.Format("New file link name '{0}' is invalid.  Links must be on the currently active volume.", TarLink.FullName));
			}

			return m_LinkInfo.CreateFileLink(ExistingFileName, NewFileName);
		}

		/// <summary>
		/// The name is expanded to a full path before it is handed to the link.
		/// </summary>
		public	bool		DeleteFileHardLink(string FileLinkName, bool RecyleLink)
		{
			FileInfo	JunkLink = new FileInfo(FileLinkName);

			return m_LinkInfo.DeleteFileLink(JunkLink.FullName, RecyleLink);
		}

		/// <summary>
		/// A null source or an empty target name returns false without calling the link.
		/// </summary>
		public	bool		DeleteSoftLink(FileSystemInfo SrcFileObj, string LinkedToName, ReparseType LinkType)
		{
			if (object.ReferenceEquals(null, SrcFileObj))
			{
				return false;
			}

			if (string.IsNullOrEmpty(LinkedToName))
			{
				return false;
			}

			return m_LinkInfo.DeleteSoftLink(SrcFileObj.FullName, LinkedToName, LinkType);
		}

		public	bool		FileInRecycler(string FileName)
		{
			return m_LinkInfo.FileInRecycler(FileName);
		}

		public override string ToString()
		{
			return m_LinkInfo.DeviceName;
		}

		/// <summary>
		/// Hashing and Equals both use only the link's device name, so two instances for the same
		/// device compare equal and hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return m_LinkInfo.DeviceName.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(null, obj))
			{
				return false;
			}

			FileVolumeData	CastObj = obj as FileVolumeData;

			if (object.ReferenceEquals(null, CastObj))
			{
				return false;
			}

			return m_LinkInfo.DeviceName.Equals(CastObj.m_LinkInfo.DeviceName);
		}

		/// <summary>
		/// The item name is expanded to a full path before it is passed to the link.
		/// </summary>
		public	bool		RecycleItem(string FileItemName)
		{
			FileInfo		JunkItem = new FileInfo(FileItemName);

			return m_LinkInfo.RecycleItem(JunkItem.FullName);
		}

		public void Dispose()
		{
			this.Dispose(true);

			GC.SuppressFinalize(this);
		}
	}
}
