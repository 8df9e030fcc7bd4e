/*
 * Runs a WPF dialog where the user picks how to create a soft link, junction-style folder link or
 * volume mount point for one selected file or folder. The constructor asks FSUtil which link types
 * the item supports and drops FileHard; Window_Loaded shows one option group per remaining type
 * and picks a starting mode in m_LinkType. Every radio change, text edit, browse, focus or volume
 * selection calls ConfirmSelections, which checks the active mode's inputs against the file
 * system, shows errors, warnings and required/optional tags, and enables OK and a preview. The
 * caller reads SetLinkType, LinkSource and LinkTarget, which turn m_LinkType and the current input
 * text into the link to make; OK only sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;


using com.belrenex.diskspectra.link;
using com.belrenex.diskspectra.forms;

namespace com.belrenex.diskspectra
{
	/// <summary>
	/// Interaction logic for AddSoftLinkWindow.xaml
	/// </summary>

	public partial class AddSoftLinkWindow : Window
	{
		/// <summary>
		/// Shared by every instance of the dialog for the life of the process and never cleared, so
		/// a volume's flags are read once per key string, for example "D:\".
		/// </summary>
		private static Dictionary<string, FileVolumeLinkInfo> s_VolumeInfoCache = new Dictionary<string, FileVolumeLinkInfo>();

		/// <summary>
		/// Selects which input group is active; None means no mode is chosen yet, and the other
		/// members count up from 1 to 5.
		/// </summary>
		private enum LinkTypeSelected: int
			{
				None = 0,
				MountTo = 1,
				LinkTo,
				LinkFrom,
				CreateNew,
				Mount
			}

		/// <summary>
		/// Returns cached volume information, or calls FileSLink.GetVolumeLink once and caches the
		/// result; empty names and lookups that throw give null.
		/// </summary>
		private static FileVolumeLinkInfo GetVolumeInfo(string VolumeName)
		{
			if (string.IsNullOrEmpty(VolumeName))
			{
				return null;
			}

			if (s_VolumeInfoCache.ContainsKey(VolumeName))
			{
				return s_VolumeInfoCache[VolumeName];
			}

			FileVolumeLinkInfo Return = null;

			try
			{
				Return = FileSLink.GetVolumeLink(VolumeName);
				// Reached only when GetVolumeLink did not throw, so a failed lookup is tried again
				// on the next call, while a null return is cached and served as null afterwards.
				// ContainsKey was checked first, so Add does not meet a duplicate key here.
				s_VolumeInfoCache.Add(VolumeName, Return);
			}
			catch
			{
				Return = null;
			}

			return Return;

		}

		/// <summary>
		/// Link types that the selected item supports, with FileHard removed; Window_Loaded uses it
		/// to choose which groups to show, and the CreateNew file check reads it for FileSoft.
		/// </summary>
		private List<LinkType> m_AddTypesAvailable = null;

		// Input selections
		private FileSystemInfo			m_FileObj = null;
		private FileVolumeData			m_Volume = null;
		private LinkTypeSelected		m_LinkType = LinkTypeSelected.None;
		private FileObjDetail			m_ObjDetail = null;
		/// <summary>
		/// Set to true in Window_Loaded when the selected item is not a directory; it chooses the
		/// help topic, the file or folder link type in SetLinkType and the file-only rules in
		/// ConfirmSelections.
		/// </summary>
		private bool					m_LinkItemIsFile = false;
		/// <summary>
		/// True when the selected folder is a drive root, for example "D:\" whose Root.FullName
		/// equals its FullName; the "link to this" option then uses MountTo instead of LinkTo.
		/// </summary>
		private bool					m_LinkToIsMountPoint = false;

		// Multiple possible link types
		private bool MultipleOptions
		{
			// Counts link types, not visible groups; with more than one, radio buttons are shown,
			// otherwise static text is shown and the mode is preset.
			get { return (m_AddTypesAvailable.Count > 1); }
		}


		// F1 Handler
		private void F1HelpExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{
			// Help topic follows m_LinkItemIsFile, which is only settled once Window_Loaded has
			// run.
			HelpHelper.ShowHelpContextTopic("DiskSpectraHelp.chm", (m_LinkItemIsFile ? "Create_File_Soft_Link" : "Create_Folder_Soft_Link"));
		}

		public AddSoftLinkWindow(FileVolumeData BaseVolume, FileSystemInfo FileObj, FileObjDetail ObjDetail)
		{
			this.m_Volume = BaseVolume;
			this.m_FileObj = FileObj;
			this.m_ObjDetail = ObjDetail;

			// The list is mutated below, so FileHard is removed before any UI logic reads it.
			this.m_AddTypesAvailable = FSUtil.GetItemSupportedLinks(BaseVolume, FileObj, true);

			if (this.m_AddTypesAvailable.Contains(LinkType.FileHard))
			{
				this.m_AddTypesAvailable.Remove(LinkType.FileHard);
			}

			// Fields are assigned before InitializeComponent, so handlers raised while the XAML
			// loads already see the volume, item and link-type list.
			InitializeComponent();
		}

		/// <summary>
		/// Maps the chosen mode to the LinkType the caller should create; in CreateNew it checks
		/// the disk when read, so the answer follows whether the target text names an existing file
		/// at that moment. Gives None when no mode is chosen.
		/// </summary>
		internal LinkType SetLinkType
		{
			get
			{
				switch (m_LinkType)
				{
				case LinkTypeSelected.MountTo:
					return LinkType.FolderMount;

				case LinkTypeSelected.LinkTo:
					return (m_LinkItemIsFile ? LinkType.FileSoft : LinkType.FolderSoft);

				case LinkTypeSelected.LinkFrom:
					return LinkType.FolderSoft;

				case LinkTypeSelected.CreateNew:
					if (File.Exists(LinkNewItemInput.Text.Trim()))
					{
						return LinkType.FileSoft;
					}

					return LinkType.FolderSoft;

				case LinkTypeSelected.Mount:
					return LinkType.FolderMount;
				}

				return LinkType.None;
			}
		}

		///
		/// Path of the new soft link item.
		///
		internal string LinkSource
		{
			get
			{
				switch (this.m_LinkType)
				{
				case LinkTypeSelected.MountTo:
					return Path.Combine(LinkToItemInput.Text.Trim(), LinkToItemNameInput.Text.Trim());

				case LinkTypeSelected.LinkTo:
					return Path.Combine(LinkToItemInput.Text.Trim(), LinkToItemNameInput.Text.Trim());

				case LinkTypeSelected.LinkFrom:
					return m_FileObj.FullName;

				case LinkTypeSelected.CreateNew:
					return Path.Combine(m_FileObj.FullName, LinkNewItemNameInput.Text.Trim());

				case LinkTypeSelected.Mount:
					return Path.Combine(m_FileObj.FullName, LinkToVolumeItemNameInput.Text.Trim());
				}

				return string.Empty;
			}
		}

		/// 
		/// Item (file, folder or volume) the soft link points to.
		///
		internal string LinkTarget
		{
			get
			{
				switch (m_LinkType)
				{
				case LinkTypeSelected.MountTo:
					return m_FileObj.FullName;

				case LinkTypeSelected.LinkTo:
					return m_FileObj.FullName;

				case LinkTypeSelected.LinkFrom:
					return LinkFromItemInput.Text.Trim();

				case LinkTypeSelected.CreateNew:
					return LinkNewItemInput.Text.Trim();

				case LinkTypeSelected.Mount:
					// The combo box items carry their VolumeInfo in Tag, set when Window_Loaded
					// fills the list; no selection or a missing Tag gives an empty target.
					ComboBoxItem SelectedItem = ((LinkToVolumeItemSelect.SelectedIndex >= 0) ? (LinkToVolumeItemSelect.SelectedItem as ComboBoxItem) : null);
					VolumeInfo SelectedVolume = (object.ReferenceEquals(null, SelectedItem) ? null : (SelectedItem.Tag as VolumeInfo));
					// Reading this property hides the volume error label as a side effect.
					LinkToVolumeItemSelectionError.Visibility = Visibility.Hidden;
					if (object.ReferenceEquals(null, SelectedVolume))
					{
						return string.Empty;
					}
					return SelectedVolume.Name;
				}

				return string.Empty;
			}
		}

		/// <summary>
		/// Validates the active mode and updates the UI. Each case only fills AllowOK, LinkError,
		/// LinkWarn, OptTag and the two target fields; the shared tail then shows the error, or
		/// else the warning, in the mode's error field, sets the tag, and enables OK only when
		/// there is no error and AllowOK is true. With no mode chosen ErrorField stays null, so OK
		/// is disabled.
		/// </summary>
		private void ConfirmSelections()
		{
			bool AllowOK = false;
			string SelectText = string.Empty;
			string LinkError = null;
			string LinkWarn = null;
			string OptTag = null;
			bool ConnectNameRequired = false;
			TextBlock ErrorField = null;
			TextBlock OptTagField = null;

			switch (m_LinkType)
			{
			// Link to a drive root: the base folder must exist on a fixed NTFS drive whose volume
			// supports reparse points. A link folder name becomes required when the base folder is
			// a drive root or already holds items.
			case LinkTypeSelected.MountTo:
				string ConnectBasePath = LinkToItemInput.Text.Trim();
				string ConnectName = LinkToItemNameInput.Text.Trim();

				ErrorField = LinkToItemSelectionError;
				OptTagField = LinkToItemNameInputOptionalTag;

				if (!string.IsNullOrEmpty(ConnectBasePath))
				{
					DirectoryInfo ConnectDirInfo = null;

					try
					{
						ConnectDirInfo = new DirectoryInfo(ConnectBasePath);
					}
					catch
					{
						ConnectDirInfo = null;
					}

					// If the base path does not resolve to an existing folder, the error appears
					// only once the name box has focus or text, so partly typed paths do not show
					// errors straight away.
					if (!object.ReferenceEquals(null, ConnectDirInfo) && (ConnectDirInfo.Exists))
					{
						DriveInfo ConnectDriveInfo = null;

						try
						{
							ConnectDriveInfo = new DriveInfo(ConnectDirInfo.Root.FullName);
						}
						catch (Exception ex)
						{
							ConnectDriveInfo = null;
							LinkError = string.Format("Unable to get drive information.{0}{1}", Environment.NewLine, ex.Message);
						}

						if (!object.ReferenceEquals(null, ConnectDriveInfo))
						{
							DriveType BaseDriveType = ConnectDriveInfo.DriveType;
							if (BaseDriveType == DriveType.Fixed)
							{
								// The comparison is case-insensitive through ToUpper, so "ntfs"
								// and "NTFS" both pass.
								if (ConnectDriveInfo.DriveFormat.ToUpper() != "NTFS")
								{
									LinkError = "Please select a folder on an NTFS formatted drive";
								}
								else
								{
									DirectoryInfo ConnectParentDirInfo = null;

									try
									{
										// Compares the selected item's root with the base folder's
										// drive; selected "D:\" and base "D:\Mounts" share "D:\"
										// and raise the circular-reference warning, which is shown
										// only if no error is set.
										ConnectParentDirInfo = new DirectoryInfo(m_ObjDetail.FullName);
									}
									catch
									{
										ConnectParentDirInfo = null;
									}

									if (!object.ReferenceEquals(null, ConnectParentDirInfo))
									{
										// The base drive name, for example "D:\", is the cache key
										// for GetVolumeInfo.
										FileVolumeLinkInfo ConnectParentVolume = GetVolumeInfo(ConnectDriveInfo.Name);
										if (ConnectParentDirInfo.Root.FullName.ToUpper() == ConnectDriveInfo.Name.ToUpper())
										{
											LinkWarn = "Folders linking to their own volume can cause problem circular references!!";
										}

										if (object.ReferenceEquals(null, ConnectParentVolume))
										{
											LinkError = "Unable to get volume information for Base Folder";
										}
										else if ((ConnectParentVolume.Flags & FileSystemFlags.FILE_SUPPORTS_REPARSE_POINTS) != FileSystemFlags.FILE_SUPPORTS_REPARSE_POINTS)
										{
											LinkError = "The selected Base Folder file system does not support linking to volume mount points";
										}
										else if (FileSLink.FolderHasAnyChildObj(ConnectDirInfo.FullName) || ConnectDirInfo.FullName == ConnectDirInfo.Root.FullName)
										{
											// Starts true so that a name for a folder that does
											// not exist yet is accepted; when the folder exists
											// but is not empty or is already a reparse point, the
											// error text is what disables OK.
											bool ConnectNameIsOK = true;
											ConnectNameRequired = true;

											// A new link folder name is required
											if (string.IsNullOrEmpty(ConnectName))
											{
												ConnectNameIsOK = false;
											}
											else
											{
												DirectoryInfo ConnectMountChildDirInfo = null;

												try
												{
													// Path.Combine or the DirectoryInfo constructor can
													// throw on a malformed name, which then counts as
													// not OK with no message.
													ConnectMountChildDirInfo = new DirectoryInfo(Path.Combine(ConnectDirInfo.FullName, ConnectName));
												}
												catch
												{
													ConnectMountChildDirInfo = null;
												}

												if (object.ReferenceEquals(null, ConnectMountChildDirInfo))
												{
													ConnectNameIsOK = false;
												}
												else if (ConnectMountChildDirInfo.Exists)
												{
													if (FileSLink.FolderHasAnyChildObj(ConnectMountChildDirInfo.FullName))
													{
														LinkError = "Link Folder exists and contains files or subfolders";
													}
													else if ((ConnectMountChildDirInfo.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
													{
														LinkError = "Link Folder exists and is already assigned reparse data";
													}
													else
													{
														ConnectNameIsOK = true;
													}
												}//else if not object.ReferenceEquals(null, ConnectMountChildDirInfo) && (ConnectMountChildDirInfo.Exists) 
											}//else if not string.IsNullOrEmpty(ConnectName)

											AllowOK = ConnectNameIsOK;
											OptTag = "(required)";
										}
										else
										{
											AllowOK = true;
											OptTag = "(optional)";
										}
									}//if not object.ReferenceEquals(null, ConnectParentDirInfo)
								}//else !== NTFS
							}
							else
							{
								LinkError = "Please select a folder on a fixed disk drive (hard drive) for the base folder";
							}
						}
						else if (LinkToItemNameInput.IsFocused || !string.IsNullOrEmpty(ConnectName))
						{
							LinkError = "Base Folder does not exist or unable to get drive information";
						}//else
					}
					else if (LinkToItemNameInput.IsFocused || !string.IsNullOrEmpty(ConnectName))
					{
						LinkError = string.Format("Base Folder does not exist.{0}Please select an existing folder.{0}New folders can be created using the 'Select...' button", Environment.NewLine);
					}//if not object.ReferenceEquals(null, ConnectDirInfo) && (ConnectDirInfo.Exists)
				}//if not string.IsNullOrEmpty(ConnectBasePath)

				break;

			// Link to this folder or file: the base folder must exist on a fixed NTFS drive with
			// reparse-point support, and the combined link path must not clash with existing
			// items.
			case LinkTypeSelected.LinkTo:
				string LinkPath = LinkToItemInput.Text;
				string LinkName = LinkToItemNameInput.Text;

				ErrorField = LinkToItemSelectionError;
				OptTagField = LinkToItemNameInputOptionalTag;

				if (!string.IsNullOrEmpty(LinkPath))
				{
					DirectoryInfo LinkDirInfo = null;

					try
					{
						LinkDirInfo = new DirectoryInfo(LinkPath);
					}
					catch
					{
						LinkDirInfo = null;
					}

					if (!object.ReferenceEquals(null, LinkDirInfo) && (LinkDirInfo.Exists))
					{
						DriveInfo LinkDriveInfo = null;

						try
						{
							LinkDriveInfo = new DriveInfo(LinkDirInfo.Root.FullName);
						}
						catch (Exception ex)
						{
							LinkDriveInfo = null;
							LinkError = string.Format("Unable to get drive information.{0}{1}", Environment.NewLine, ex.Message);
						}

						if (!object.ReferenceEquals(null, LinkDriveInfo))
						{
							DriveType BaseDriveType = LinkDriveInfo.DriveType;
							if (BaseDriveType != DriveType.Fixed)
							{
								LinkError = "Please select a base folder on a local fixed disk (hard drive)";
							}
							else if (LinkDriveInfo.DriveFormat.ToUpper() != "NTFS")
							{
								LinkError = "Please select a folder on an NTFS formatted drive";
							}
							else
							{
								FileVolumeLinkInfo LinkParentVolume = GetVolumeInfo(LinkDriveInfo.Name);
								if (object.ReferenceEquals(null, LinkParentVolume))
								{
									LinkError = "Unable to get volume information for Base Folder";
								}
								else if ((LinkParentVolume.Flags & FileSystemFlags.FILE_SUPPORTS_REPARSE_POINTS) != FileSystemFlags.FILE_SUPPORTS_REPARSE_POINTS)
								{
									LinkError = "The selected Base Folder file system does not support linking to volume mount points";
								}
								else
								{
									// With no link name the base folder itself is the candidate
									// link path.
									string TestLinkName = LinkPath;

									if (!string.IsNullOrEmpty(LinkName))
									{
										TestLinkName = Path.Combine(LinkPath, LinkName);
									}

									// This exact, case-sensitive match catches the simple
									// self-link; the ancestor check below compares
									// case-insensitively.
									if (TestLinkName == m_FileObj.FullName)
									{
										if (m_LinkItemIsFile)
										{
											LinkError = "Can not link a file to itself";
										}
										else
										{
											LinkError = "Can not link a folder to itself";
										}
									}
									else
									{
										// Must always rename files
										if (FileSLink.FolderHasAnyChildObj(LinkPath) || m_LinkItemIsFile)
										{
											ConnectNameRequired = true;
											OptTag = "(required)";
										}
										else
										{
											OptTag = "(optional)";
										}

										// When a required name is still missing, no further checks
										// run and AllowOK stays false, so OK is disabled without
										// an error.
										if (!ConnectNameRequired || !string.IsNullOrEmpty(LinkName))
										{
											// While entering the link name, check for links back to an ancestor folder
											if (!m_LinkItemIsFile && LinkToItemNameInput.IsFocused && (m_FileObj.FullName.Length <= TestLinkName.Length))
											{
												if (TestLinkName.ToUpper() == m_FileObj.FullName.ToUpper())
												{
													LinkError = "Can not link a folder to itself";
												}
												else if (
														(TestLinkName.Substring(0, m_FileObj.FullName.Length).ToUpper() == m_FileObj.FullName.ToUpper())
														&& (TestLinkName[m_FileObj.FullName.Length] == '\\')
														)
												{
													LinkWarn = "Folders linking back to an ancestor folder can cause circular reference problems!!";
												}
											}

											// An existing empty folder that is not already a
											// reparse point may become the link; existing files,
											// non-empty folders and, for file links, any folder
											// are rejected.
											if (string.IsNullOrEmpty(LinkError))
											{
												if (File.Exists(TestLinkName))
												{
													LinkError = "Link source already exists as a file";
												}
												else if (Directory.Exists(TestLinkName))
												{
													if (m_LinkItemIsFile)
													{
														LinkError = "Link source exists as a folder";
													}
													else if (FileSLink.FolderHasAnyChildObj(TestLinkName))
													{
														LinkError = "Link source exists as a folder and is not empty";
													}
													else
													{
														DirectoryInfo TestLinkNewDirInfo = null;

														try
														{
															TestLinkNewDirInfo = new DirectoryInfo(TestLinkName);
														}
														catch
														{
															TestLinkNewDirInfo = null;
														}

														if (object.ReferenceEquals(null, TestLinkNewDirInfo))
														{
															LinkError = "Unable to get new folder information";
														}
														else if ((TestLinkNewDirInfo.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
														{
															LinkError = "New folder exists and is already assigned reparse data";
														}
													}
												}
												else if (m_LinkItemIsFile && (LinkDriveInfo.RootDirectory.FullName.ToUpper() == Directory.GetDirectoryRoot(m_FileObj.FullName).ToUpper()))
												{
													LinkError = "Please use Hard Links to create links between files on the same volume";
												}
											}

											// AllowOK is set even when an error was found above;
											// the shared tail still keeps OK disabled while
											// LinkError is set.
											AllowOK = true;
										} // If not folder is empty or Name supplied
									} // If not Link to self
								}
							} // if LinkDriveInfo.DriveType == DriveType.Fixed
						}
						else
						{
							// With no drive information the name is marked required, and the error
							// waits for focus or text as in the MountTo case.
							ConnectNameRequired = true;
							OptTag = "(required)";

							if (LinkToItemNameInput.IsFocused || !string.IsNullOrEmpty(LinkName))
							{
								LinkError = "Base Folder does not exist or unable to get drive information";
							}
						}//if not object.ReferenceEquals(null, LinkDriveInfo)
					}
					else
					{
						ConnectNameRequired = true;
						OptTag = "(required)";

						if (LinkToItemNameInput.IsFocused || !string.IsNullOrEmpty(LinkName))
						{
							LinkError = string.Format("Base Folder does not exist.{0}Please select an existing folder.{0}New folders can be created using the 'Select...' button", Environment.NewLine);
						}
					}
				}//if not string.IsNullOrEmpty(LinkPath)

				break;

			// The selected folder becomes the link and the user picks an existing target folder,
			// which only has to be on a fixed drive; no file-system or reparse-point check is made
			// here.
			case LinkTypeSelected.LinkFrom:
				string ExistingPath = LinkFromItemInput.Text;

				ErrorField = LinkFromItemSelectionError;
				OptTagField = LinkFromItemNameInputOptionalTag;

				if (!string.IsNullOrEmpty(ExistingPath))
				{
					DirectoryInfo ExistingTarget = null;

					try
					{
						ExistingTarget = new DirectoryInfo(ExistingPath);
					}
					catch
					{
						ExistingTarget = null;
					}

					if (!object.ReferenceEquals(null, ExistingTarget) && (ExistingTarget.Exists))
					{
						DriveInfo ExistingDriveInfo = null;

						try
						{
							ExistingDriveInfo = new DriveInfo(ExistingTarget.Root.FullName);
						}
						catch
						{
							ExistingDriveInfo = null;
						}

						if (!object.ReferenceEquals(null, ExistingDriveInfo))
						{
							if (ExistingDriveInfo.DriveType != DriveType.Fixed)
							{
								LinkError = "Please select a link target on a local fixed disk (hard drive)";
							}
							else
							{
								// Selecting the target folder only,  not new link name - warn if the entry will create
								// a possible circular reference
								if (LinkToItemNameInput.IsFocused || !string.IsNullOrEmpty(ExistingPath))
								{
									// Flags a target that is the selected folder or one of its
									// ancestors: target "C:\Data" with selected "C:\Data\Projects"
									// warns, since the prefix matches and the next character is
									// '\'. The length test keeps Substring and the index in range.
									if (ExistingTarget.FullName.Length <= m_FileObj.FullName.Length)
									{
										if (m_FileObj.FullName.ToUpper() == ExistingTarget.FullName.ToUpper())
										{
											LinkError = "Can not link a folder to itself";
										}
										else if ((m_FileObj.FullName.Substring(0, ExistingTarget.FullName.Length).ToUpper() == ExistingTarget.FullName.ToUpper())
											&& m_FileObj.FullName[ExistingTarget.FullName.Length] == '\\')
										{
											LinkWarn = "Folders linking back to an ancestor folder can cause circular reference problems!!";
										}
									}
								}

								AllowOK = true;
							}
						} // if not object.ReferenceEquals(null, ExistingDriveInfo)
					}
					else
					{
						if (!string.IsNullOrEmpty(ExistingPath))
						{
							LinkError = string.Format("Link Target does not exist.{0}Please select an existing folder.{0}New folders can be created using the 'Select...' button", Environment.NewLine);
						}
					}//if not object.ReferenceEquals(null, ExistingTarget) && (ExistingTarget.Exists)
				}//if not string.IsNullOrEmpty(ExistingPath)

				break;

			// Creates a new link under the selected folder pointing at a typed target, which may
			// be a folder or, when FileSoft is supported, a file; the prompt label follows what
			// the path turns out to be. OK stays disabled until a link name is given, although no
			// tag says so.
			case LinkTypeSelected.CreateNew:
				string NewTargetPath = LinkNewItemInput.Text.Trim();
				string LinkNewName = LinkNewItemNameInput.Text.Trim();

				ErrorField = LinkNewItemSelectionError;
				OptTagField = LinkNewItemNameInputOptionalTag;

				// What are we linking to - a folder, the root of a drive - or (if allowed) a file?
				if (!string.IsNullOrEmpty(NewTargetPath))
				{
					string TestLinkName;

					if (Directory.Exists(NewTargetPath))
					{
						DirectoryInfo NewTargetDir = null;

						LinkNewItemPrompt.Text = "Target Folder:";
						try
						{
							NewTargetDir = new DirectoryInfo(NewTargetPath);
						}
						catch
						{
							NewTargetDir = null;
						}
						if (!object.ReferenceEquals(null, NewTargetDir))
						{
							DriveInfo NewTargetDrive = null;

							try
							{
								NewTargetDrive = new DriveInfo(NewTargetDir.Root.FullName);
							}
							catch
							{
								NewTargetDrive = null;
							}

							// When drive information cannot be read the fixed-drive rule is
							// skipped rather than failing.
							if (!object.ReferenceEquals(null, NewTargetDrive) && NewTargetDrive.DriveType != DriveType.Fixed)
							{
								LinkError = "Please select a link target on a fixed disk (hard drive)";
							}

							if (string.IsNullOrEmpty(LinkError) && (!string.IsNullOrEmpty(LinkNewName)))
							{
								// The link name is placed under the selected folder, for example
								// "C:\Work" plus "Docs" gives "C:\Work\Docs".
								TestLinkName = Path.Combine(m_FileObj.FullName, LinkNewName);

								if (File.Exists(TestLinkName))
								{
									LinkError = "Link name already exists as a file";
								}
								else if (Directory.Exists(TestLinkName))
								{
									if (FileSLink.FolderHasAnyChildObj(TestLinkName))
									{
										LinkError = "Link name already exists as a subfolder that contains files or subfolders";
									}
									else
									{
										DirectoryInfo TestLinkNewDirInfo = null;

										try
										{
											TestLinkNewDirInfo = new DirectoryInfo(TestLinkName);
										}
										catch
										{
											TestLinkNewDirInfo = null;
										}

										if (!object.ReferenceEquals(null, TestLinkNewDirInfo))
										{
											if ((TestLinkNewDirInfo.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
											{
												LinkError = "Link name already exists as a redirected folder";
											}
											else
											{
												AllowOK = true;
											}
										}
									}
								}
								else
								{
									AllowOK = true;
								}
							}
						}
					}
					else if (File.Exists(NewTargetPath))
					{
						FileInfo NewTargetFile = null;

						LinkNewItemPrompt.Text = "Target File:";
						// File targets are refused when FileSoft is not in the supported list.
						if (!m_AddTypesAvailable.Contains(LinkType.FileSoft))
						{
							LinkError = string.Format("This system only supports folder soft links, file soft links are not available.{0}To create a file link on this system, please use a hard link instead.", Environment.NewLine);
						}
						else
						{
							try
							{
								NewTargetFile = new FileInfo(NewTargetPath);
							}
							catch
							{
								NewTargetFile = null;
							}

							if (!object.ReferenceEquals(null, NewTargetFile))
							{
								DriveInfo NewTargetFileDrive = null;

								try
								{
									NewTargetFileDrive = new DriveInfo(NewTargetFile.Directory.Root.FullName);
								}
								catch
								{
									NewTargetFileDrive = null;
								}

								if (!object.ReferenceEquals(null, NewTargetFileDrive) && NewTargetFileDrive.DriveType != DriveType.Fixed)
								{
									LinkError = "Please select a link target on a fixed disk (hard drive)";
								}

								if (string.IsNullOrEmpty(LinkError) && (!string.IsNullOrEmpty(LinkNewName)))
								{
									TestLinkName = Path.Combine(m_FileObj.FullName, LinkNewName);

									if (File.Exists(TestLinkName))
									{
										LinkError = "Link name already exists as a file";
									}
									else if (Directory.Exists(TestLinkName))
									{
										LinkError = "Link name already exists as a subfolder";
									}
									else if (m_LinkItemIsFile && (NewTargetFile.Directory.Root.FullName.ToUpper() == Directory.GetDirectoryRoot(m_FileObj.FullName).ToUpper()))
									{
										LinkError = "Please use Hard Links to create links between files on the same volume";
									}
									else
									{
										AllowOK = true;
									}
								}
							}
						}
					}
					else
					{
						// A path that is neither an existing folder nor file gets a neutral label
						// and no error; AllowOK stays false so OK is disabled.
						LinkNewItemPrompt.Text = "Target Item:";
					}
				}

				break;

			// Mount a volume on the selected folder: the name box is enabled only once a volume is
			// chosen. A non-empty selected folder needs a new child folder name whose folder, if
			// it already exists, must be empty.
			case LinkTypeSelected.Mount:
				string VolMountName = LinkToVolumeItemNameInput.Text.Trim();

				ErrorField = LinkToVolumeItemSelectionError;
				OptTagField = LinkToVolumeItemNameInputOptionalTag;

				ComboBoxItem SelectedItem = ((LinkToVolumeItemSelect.SelectedIndex >= 0) ? (LinkToVolumeItemSelect.SelectedItem as ComboBoxItem) : null);
				VolumeInfo SelectedVolume = (object.ReferenceEquals(null, SelectedItem) ? null : (SelectedItem.Tag as VolumeInfo));
				LinkToVolumeItemSelectionError.Visibility = Visibility.Hidden;
				if (object.ReferenceEquals(null, SelectedVolume))
				{
					LinkToVolumeItemNameInput.IsEnabled = false;
					// With no volume chosen AllowOK stays false and OptTag stays empty, so the tag
					// is hidden again by the shared tail.
					LinkToVolumeItemNameInputOptionalTag.Visibility = Visibility.Hidden;
				}
				else
				{
					LinkToVolumeItemNameInput.IsEnabled = true;
					LinkToVolumeItemNameInputOptionalTag.Visibility = Visibility.Visible;

					// A folder that is not empty needs a new child folder name
					if (FileSLink.FolderHasAnyChildObj(m_FileObj.FullName))
					{
						ConnectNameRequired = true;
						OptTag = "(required)";
						if (string.IsNullOrEmpty(VolMountName))
						{
							AllowOK = false;
						}
						else
						{
							string TestLinkName = Path.Combine(m_FileObj.FullName, VolMountName);

							if (Directory.Exists(TestLinkName))
							{
								if (FileSLink.FolderHasAnyChildObj(TestLinkName))
								{
									LinkError = "New Folder must not contain any files or subfolders";
								}
								else
								{
									AllowOK = true;
								}
							}
							else
							{
								AllowOK = true;
							}
						}
					}
					else
					{
						OptTag = "(optional)";
						AllowOK = true;
					}
				}
				break;
			}

			// An error without an error field, which only happens with no mode chosen, is dropped;
			// OK then stays disabled because AllowOK is still false.
			if (!string.IsNullOrEmpty(LinkError))
			{
				if (object.ReferenceEquals(null, ErrorField))
				{
					LinkError = null;
				}
				else
				{
					ErrorField.Visibility = Visibility.Visible;
					ErrorField.Text = LinkError;
				}
			}
			// The field shows one text: an error replaces any warning, and a warning is shown only
			// when there is no error.
			if (!object.ReferenceEquals(null, ErrorField) && string.IsNullOrEmpty(LinkError))
			{
				if (string.IsNullOrEmpty(LinkWarn))
				{
					ErrorField.Visibility = Visibility.Hidden;
					ErrorField.Text = string.Empty;
				}
				else
				{
					ErrorField.Visibility = Visibility.Visible;
					ErrorField.Text = LinkWarn;
				}
			}

			if (string.IsNullOrEmpty(OptTag))
			{
				if (!object.ReferenceEquals(null, OptTagField))
				{
					OptTagField.Text = string.Empty;
					OptTagField.Visibility = Visibility.Hidden;
				}
			}//if string.IsNullOrEmpty(OptTag)
			else if (!object.ReferenceEquals(null, OptTagField))
			{
				OptTagField.Text = OptTag;
				OptTagField.Visibility = Visibility.Visible;
			}//if else

			// Both conditions must hold; setting AllowOK alone does not enable OK when a case also
			// set LinkError.
			if (string.IsNullOrEmpty(LinkError) && (AllowOK != false))
			{
				string LinkSrcPath = this.LinkSource;
				string LinkDestPath = this.LinkTarget;

				OKButton.IsEnabled = true;

				bool DisplayLinkExample = false;
				// Draws the preview: each end gets a plain icon if it already exists, or a "new"
				// icon if the link step would create it.
				switch (this.SetLinkType)
				{
				case LinkType.FileSoft:
					FileInfo SrcFileInfo = new FileInfo(this.LinkTarget);
					FileInfo SubFileInfo = new FileInfo(this.LinkSource);

					if (SubFileInfo.Exists)
					{
						SoftLinkSourceImage.Source = FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.File);
					}
					else
					{
						SoftLinkSourceImage.Source = FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.NewFile);
					}

					if (SrcFileInfo.Exists)
					{
						SoftLinkDestinationImage.Source = FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.File);
					}
					else
					{
						SoftLinkDestinationImage.Source = FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.NewFile);
					}

					DisplayLinkExample = true;

					break;

				case LinkType.FolderSoft:
					DirectoryInfo SrcDirInfo = new DirectoryInfo(this.LinkTarget);
					DirectoryInfo SubDirInfo = new DirectoryInfo(this.LinkSource);

					if (SubDirInfo.Exists)
					{
						SoftLinkSourceImage.Source = FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.Folder);
					}
					else
					{
						SoftLinkSourceImage.Source = FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.NewFolder);
					}

					if (SrcDirInfo.Exists)
					{
						SoftLinkDestinationImage.Source = FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.Folder);
					}
					else
					{
						SoftLinkDestinationImage.Source = FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.NewFolder);
					}

					DisplayLinkExample = true;
					break;

				case LinkType.FolderMount:
					// A target that is empty or starts with a backslash is shown as a volume with
					// the disk icon and formatted by FSUtil.FormatVolumeDisplay; a drive-root
					// target such as "D:\" from MountTo is an existing folder and gets the folder
					// icon.
					DirectoryInfo DestDirInfo = ((string.IsNullOrEmpty(LinkDestPath) || LinkDestPath[0] == '\\') ? null : new DirectoryInfo(LinkDestPath));
					DirectoryInfo SrcMountDirInfo = new DirectoryInfo(this.LinkSource);

					if (SrcMountDirInfo.Exists)
					{
						SoftLinkSourceImage.Source = FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.Folder);
					}
					else
					{
						SoftLinkSourceImage.Source = FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.NewFolder);
					}

					if (object.ReferenceEquals(null, DestDirInfo))
					{
						SoftLinkDestinationImage.Source = FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.DiskDrive);
						LinkDestPath = FSUtil.FormatVolumeDisplay(LinkDestPath);
					}
					else
					{
						if (DestDirInfo.Exists)
						{
							SoftLinkDestinationImage.Source = FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.Folder);
						}
						else
						{
							SoftLinkDestinationImage.Source = FSUtil.GetItemTypeImageInstance(ItemImageInstanceType.DiskDrive);
						}
					}

					DisplayLinkExample = true;
					break;
				}

				// Only a SetLinkType of None leaves this false, which hides the preview.
				if (DisplayLinkExample)
				{
					SoftLinkSourceName.Text = LinkSrcPath;
					SoftLinkDestinationName.Text = LinkDestPath;
					LinkNoticeLabel.Visibility = Visibility.Visible;
					LinkNoticeView.Visibility = Visibility.Visible;
				}
				else
				{
					LinkNoticeLabel.Visibility = Visibility.Hidden;
					LinkNoticeView.Visibility = Visibility.Hidden;
				}//if else
			}//if no errors
			else
			{
				OKButton.IsEnabled = false;
				LinkNoticeLabel.Visibility = Visibility.Hidden;
				LinkNoticeView.Visibility = Visibility.Hidden;
			}//if else

			// Configure Operation Description:
			if (string.IsNullOrEmpty(SelectText))
			{
				OperationText.Text = string.Empty;
				OperationText.Visibility = Visibility.Hidden;
			}
			else
			{
				OperationText.Text = SelectText;
				OperationText.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// Sets both logical focus and keyboard focus so the caret lands in the input and the
		/// IsFocused checks in ConfirmSelections see the element.
		/// </summary>
		private void FocusItem(UIElement ToFocus)
		{
			ToFocus.Focus();
			System.Windows.Input.Keyboard.Focus(ToFocus);
		}

		// Enable/Disable form input elements
		private void SetElementEnabled(UIElement Element, bool SetEnabled)
		{
			if (object.ReferenceEquals(null, Element))
			{
				return;
			}

			if (SetEnabled)
			{
				Element.IsEnabled = true;
				Element.Opacity = 1;
			}
			else
			{
				Element.IsEnabled = false;
				Element.Opacity = 0.5;
			}
		}

		/// <summary>
		/// Starts with every group hidden and every grid disabled, then shows the groups for the
		/// supported types in a fixed order: link to this, link from, create new, mount. With
		/// several options, checking the first available radio button raises its Checked handler,
		/// which sets m_LinkType, so later groups see a mode already chosen and leave their buttons
		/// unchecked.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			LinkToThisGroup.Visibility = Visibility.Hidden;
			LinkToOtherGroup.Visibility = Visibility.Hidden;
			LinkToVolumeGroup.Visibility = Visibility.Hidden;
			LinkNewGroup.Visibility = Visibility.Hidden;

			SetElementEnabled(LinkToGrid, false);
			SetElementEnabled(LinkToOtherGrid, false);
			SetElementEnabled(LinkNewGrid, false);
			SetElementEnabled(LinkToVolumeGrid, false);

			// Handle F1 help
			this.CommandBindings.Add(new System.Windows.Input.CommandBinding(System.Windows.Input.ApplicationCommands.Help, F1HelpExecuted));

			// Setup Detected File Object Characteristics
			if (m_ObjDetail.IsDirectory)
			{
				DirectoryInfo CurrentFileObject = (DirectoryInfo)this.m_FileObj;

				this.Title = string.Format("Create Folder Soft Link ({0})", m_FileObj.FullName);

				// A drive root switches the "link to this" option into MountTo mode and changes
				// its wording.
				m_LinkToIsMountPoint = (CurrentFileObject.Root.FullName == CurrentFileObject.FullName);

				// Configure UI for Options
				if (m_AddTypesAvailable.Contains(LinkType.FolderSoftTo))
				{
					LinkToThisGroup.Visibility = Visibility.Visible;

					if (MultipleOptions)
					{
						CreateLinkToButton.Visibility = Visibility.Visible;
						CreateLinkToText.Visibility = Visibility.Hidden;

						if (m_LinkType == LinkTypeSelected.None)
						{
							CreateLinkToButton.IsChecked = true;
						}
					}
					else
					{
						CreateLinkToButton.Visibility = Visibility.Hidden;
						CreateLinkToText.Visibility = Visibility.Visible;

						if (m_LinkType == LinkTypeSelected.None)
						{
							m_LinkType = (m_LinkToIsMountPoint ? LinkTypeSelected.MountTo : LinkTypeSelected.LinkTo);
						}

						SetElementEnabled(LinkToGrid, true);
						FocusItem(LinkToItemInput);
					}

					// The value read from the XAML text is replaced in both branches below.
					string CreateToTextBase = CreateLinkToText.Text;
					if (m_LinkToIsMountPoint)
					{
						CreateToTextBase = string.Format("Create Link to this volume ({0})", CurrentFileObject.FullName);
					}
					else
					{
						CreateToTextBase = string.Format("Create Link to this folder", CurrentFileObject.FullName);
					}

					LinkToItemNamePrompt.Text = "Link Folder:";
					if (MultipleOptions)
					{
						CreateLinkToButton.Content = CreateToTextBase;
					}
					else
					{
						CreateLinkToText.Text = CreateToTextBase;
					}
				}

				if (m_AddTypesAvailable.Contains(LinkType.FolderSoftFrom))
				{
					LinkToOtherGroup.Visibility = Visibility.Visible;

					if (MultipleOptions)
					{
						CreateLinkFromButton.Visibility = Visibility.Visible;
						CreateLinkFromText.Visibility = Visibility.Hidden;

						if (m_LinkType == LinkTypeSelected.None)
						{
							CreateLinkFromButton.IsChecked = true;
						}
					}
					else
					{
						CreateLinkFromButton.Visibility = Visibility.Hidden;
						CreateLinkFromText.Visibility = Visibility.Visible;

						if (m_LinkType == LinkTypeSelected.None)
						{
							m_LinkType = LinkTypeSelected.LinkFrom;
						}

						SetElementEnabled(LinkToOtherGrid, true);
						FocusItem(LinkFromItemInput);
					}
				}

				if (m_AddTypesAvailable.Contains(LinkType.FolderSoft) || m_AddTypesAvailable.Contains(LinkType.FileSoft))
				{
					LinkNewGroup.Visibility = Visibility.Visible;

					if (MultipleOptions)
					{
						CreateNewLinkButton.Visibility = Visibility.Visible;
						CreateNewLinkText.Visibility = Visibility.Hidden;

						if (m_LinkType == LinkTypeSelected.None)
						{
							CreateNewLinkButton.IsChecked = true;
						}
					}
					else
					{
						CreateNewLinkButton.Visibility = Visibility.Hidden;
						CreateNewLinkText.Visibility = Visibility.Visible;

						if (m_LinkType == LinkTypeSelected.None)
						{
							m_LinkType = LinkTypeSelected.CreateNew;
						}

						SetElementEnabled(LinkNewGrid, true);
						FocusItem(LinkNewItemInput);
					}

					// File selection only when file soft links are supported
					if (m_AddTypesAvailable.Contains(LinkType.FileSoft))
					{
						LinkNewBrowseFileButton.Visibility = Visibility.Visible;
					}
					else
					{
						LinkNewBrowseFileButton.Visibility = Visibility.Hidden;
					}
				}

				if (m_AddTypesAvailable.Contains(LinkType.FolderMount))
				{
					LinkToVolumeGroup.Visibility = Visibility.Visible;

					if (MultipleOptions)
					{
						CreateLinkVolumeButton.Visibility = Visibility.Visible;
						CreateLinkVolumeText.Visibility = Visibility.Hidden;

						if (m_LinkType == LinkTypeSelected.None)
						{
							CreateLinkVolumeButton.IsChecked = true;
						}

						// The wording follows ConfirmSelections, which asks for a new child folder
						// name when the selected folder is not empty.
						if (FileSLink.FolderHasAnyChildObj(m_ObjDetail.FullName))
						{
							CreateLinkVolumeButton.Content = ("Link new child folder to a _volume mount point");
						}
					}
					else
					{
						CreateLinkVolumeButton.Visibility = Visibility.Hidden;
						CreateLinkVolumeText.Visibility = Visibility.Visible;

						if (m_LinkType == LinkTypeSelected.None)
						{
							m_LinkType = LinkTypeSelected.Mount;
						}

						if (FileSLink.FolderHasAnyChildObj(m_ObjDetail.FullName))
						{
							CreateLinkVolumeText.Text = ("Link new child folder to a _volume mount point");
						}
						SetElementEnabled(LinkToVolumeGrid, true);
						FocusItem(LinkToVolumeItemSelect);
					}

					// Fill the volume list
					List<VolumeInfo> Volumes = FileSLink.Volumes;
					Volumes.Sort(delegate(VolumeInfo Chk1, VolumeInfo Chk2)
						{
							if (!string.IsNullOrEmpty(Chk1.Path))
							{
								if (!string.IsNullOrEmpty(Chk2.Path))
								{
									return Chk1.Path.CompareTo(Chk2.Path);
								}
								else
								{
									return -1;
								}
							}
							else if (!string.IsNullOrEmpty(Chk2.Path))
							{
								return 1;
							}

							if (!string.IsNullOrEmpty(Chk1.Label))
							{
								if (!string.IsNullOrEmpty(Chk2.Label))
								{
									return Chk1.Label.CompareTo(Chk2.Label);
								}
								else
								{
									return 1;
								}
							}
							else if (!string.IsNullOrEmpty(Chk2.Label))
							{
								return -1;
							}

							return Chk1.Name.CompareTo(Chk2.Name);
						}
					);

					ComboBoxItem VolumeSelect;

					foreach (VolumeInfo Vol in Volumes)
					{
						VolumeSelect = new ComboBoxItem();

						// Shows the Path when there is one, else the quoted Label, else the Name,
						// adding the file system in brackets when known; label "Backup" on NTFS
						// shows as "'Backup'  [NTFS]".
						string DisplayName = Vol.Path;
						if (string.IsNullOrEmpty(DisplayName))
						{
							if (string.IsNullOrEmpty(Vol.Label))
							{
								if (string.IsNullOrEmpty(Vol.FileSystem))
								{
									DisplayName = string.Format("{0}", Vol.Name);
								}
								else
								{
									DisplayName = string.Format("{0}  [{1}]", Vol.Name, Vol.FileSystem);
								}
							}
							else if (string.IsNullOrEmpty(Vol.FileSystem))
							{
								DisplayName = string.Format("'{0}'", Vol.Label);
							}
							else
							{
								DisplayName = string.Format("'{0}'  [{1}]", Vol.Label, Vol.FileSystem);
							}
						}
						// LinkTarget and ConfirmSelections read the VolumeInfo back from Tag.
						VolumeSelect.Tag = Vol;
						VolumeSelect.Content = DisplayName;

						LinkToVolumeItemSelect.Items.Add(VolumeSelect);
					}
				}
			}
			else
			{
				// A file offers only the "link to this file" option, set up without radio buttons.
				FileInfo CurrentFileObject = (FileInfo)this.m_FileObj;
				this.m_LinkItemIsFile = true;

				this.Title = string.Format("Create File Soft Link ({0})", m_FileObj.FullName);

				// Configure UI for Options
				if (m_AddTypesAvailable.Contains(LinkType.FileSoftTo))
				{
					LinkToThisGroup.Visibility = Visibility.Visible;

					CreateLinkToButton.Visibility = Visibility.Hidden;
					CreateLinkToText.Visibility = Visibility.Visible;

					SetElementEnabled(LinkToGrid, true);
					CreateLinkToText.Text = "Create Link to this file";

					if (m_LinkType == LinkTypeSelected.None)
					{
						m_LinkType = LinkTypeSelected.LinkTo;
					}

					FocusItem(LinkToItemInput);
				}
				else
				{
					// No way to create this link - set the dialog result to false
					// so the owner knows to abort the process.
					DialogResult = false;
				}
				LinkToItemNamePrompt.Text = "Link File:";
			}

			// Handle display
			ConfirmSelections();
		}

		/// <summary>
		/// Exclusivity is done by hand: unchecking the other buttons first runs their Unchecked
		/// handlers, which validate under the old mode and hide its messages; then the new mode is
		/// set and validated.
		/// </summary>
		private void CreateLinkToButton_Checked(object sender, RoutedEventArgs e)
		{
			CreateLinkFromButton.IsChecked = false;
			CreateNewLinkButton.IsChecked = false;
			CreateLinkVolumeButton.IsChecked = false;

			m_LinkType = (m_LinkToIsMountPoint ? LinkTypeSelected.MountTo : LinkTypeSelected.LinkTo);

			SetElementEnabled(LinkToGrid, true);
			FocusItem(LinkToItemInput);

			ConfirmSelections();
		}

		/// <summary>
		/// ConfirmSelections runs before the hiding lines, so the hidden error and tag win over
		/// whatever it just showed for this group.
		/// </summary>
		private void CreateLinkToButton_Unchecked(object sender, RoutedEventArgs e)
		{
			SetElementEnabled(LinkToGrid, false);

			ConfirmSelections();

			LinkToItemSelectionError.Visibility = Visibility.Hidden;
			LinkToItemNameInputOptionalTag.Visibility = Visibility.Hidden;
		}

		private void CreateLinkFromButton_Checked(object sender, RoutedEventArgs e)
		{
			CreateLinkToButton.IsChecked = false;
			CreateNewLinkButton.IsChecked = false;
			CreateLinkVolumeButton.IsChecked = false;

			m_LinkType = LinkTypeSelected.LinkFrom;

			SetElementEnabled(LinkToOtherGrid, true);
			FocusItem(LinkFromItemInput);

			ConfirmSelections();
		}

		private void CreateLinkFromButton_Unchecked(object sender, RoutedEventArgs e)
		{
			SetElementEnabled(LinkToOtherGrid, false);

			ConfirmSelections();

			LinkFromItemSelectionError.Visibility = Visibility.Hidden;
			LinkFromItemNameInputOptionalTag.Visibility = Visibility.Hidden;
		}

		private void CreateNewLinkButton_Checked(object sender, RoutedEventArgs e)
		{
			CreateLinkFromButton.IsChecked = false;
			CreateLinkToButton.IsChecked = false;
			CreateLinkVolumeButton.IsChecked = false;

			m_LinkType = LinkTypeSelected.CreateNew;

			SetElementEnabled(LinkNewGrid, true);
			FocusItem(LinkNewItemInput);

			ConfirmSelections();
		}

		private void CreateNewLinkButton_Unchecked(object sender, RoutedEventArgs e)
		{
			SetElementEnabled(LinkNewGrid, false);

			ConfirmSelections();

			LinkNewItemSelectionError.Visibility = Visibility.Hidden;
			LinkNewItemNameInputOptionalTag.Visibility = Visibility.Hidden;
		}

		private void CreateLinkVolumeButton_Checked(object sender, RoutedEventArgs e)
		{
			CreateLinkFromButton.IsChecked = false;
			CreateLinkToButton.IsChecked = false;
			CreateNewLinkButton.IsChecked = false;

			m_LinkType = LinkTypeSelected.Mount;

			SetElementEnabled(LinkToVolumeGrid, true);
			FocusItem(LinkToVolumeItemSelect);

			ConfirmSelections();
		}

		private void CreateLinkVolumeButton_Unchecked(object sender, RoutedEventArgs e)
		{
			SetElementEnabled(LinkToVolumeGrid, false);

			ConfirmSelections();

			LinkToVolumeItemSelectionError.Visibility = Visibility.Hidden;
			LinkToVolumeItemNameInputOptionalTag.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// The prompt starts from the current text and replaces it only when confirmed; setting
		/// Text also raises TextChanged, so validation can run twice.
		/// </summary>
		private void LinkToBrowseButton_Click(object sender, RoutedEventArgs e)
		{
			string CurrentSelection = LinkToItemInput.Text;
			string OpDesc = string.Empty;

			if (m_ObjDetail.IsDirectory)
			{
				if (this.m_LinkToIsMountPoint)
				{
					OpDesc = string.Format("Select the base folder of the new volume link to '{0}'", m_FileObj.FullName);
				}
				else
				{
					OpDesc = string.Format("Select the base folder of the new folder link to '{0}'", m_FileObj.FullName);
				}
			}
			else
			{
				OpDesc = string.Format("Select the base folder of the new file link to '{0}'", m_FileObj.FullName);
			}

			// The second argument differs between the browse buttons: it is true here and false
			// for the link-from and new-target folder prompts.
			if (FormsHelper.PromptFolderLocation(OpDesc, true, ref CurrentSelection))
			{
				LinkToItemInput.Text = CurrentSelection;
			}

			ConfirmSelections();
		}

		private void LinkFromBrowseButton_Click(object sender, RoutedEventArgs e)
		{
			string CurrentSelection = LinkFromItemInput.Text;

			if (FormsHelper.PromptFolderLocation(string.Format("Select the folder to link '{0}' to", m_FileObj.FullName), false, ref CurrentSelection))
			{
				LinkFromItemInput.Text = CurrentSelection;
			}

			ConfirmSelections();
		}

		private void LinkNewBrowseButton_Click(object sender, RoutedEventArgs e)
		{
			string CurrentSelection = LinkNewItemInput.Text;

			if (FormsHelper.PromptFolderLocation("Select the folder to link to", false, ref CurrentSelection))
			{
				LinkNewItemInput.Text = CurrentSelection;
			}

			ConfirmSelections();
		}

		private void LinkNewBrowseFileButton_Click(object sender, RoutedEventArgs e)
		{
			string CurrentSelection = LinkNewItemInput.Text;

			if (FormsHelper.PromptLinkToItem("Select the file to link to", ref CurrentSelection))
			{
				LinkNewItemInput.Text = CurrentSelection;
			}

			ConfirmSelections();
		}

		private void LinkToVolumeItemSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ConfirmSelections();
		}

		/// <summary>
		/// Every keystroke revalidates, and most modes touch the disk while doing so.
		/// </summary>
		private void LinkToItemInput_TextChanged(object sender, TextChangedEventArgs e)
		{
			ConfirmSelections();
		}

		private void LinkToItemNameInput_TextChanged(object sender, TextChangedEventArgs e)
		{
			ConfirmSelections();
		}

		private void LinkFromItemInput_TextChanged(object sender, TextChangedEventArgs e)
		{
			ConfirmSelections();
		}

		private void LinkNewItemInput_TextChanged(object sender, TextChangedEventArgs e)
		{
			ConfirmSelections();
		}

		private void LinkNewItemNameInput_TextChanged(object sender, TextChangedEventArgs e)
		{
			ConfirmSelections();
		}

		private void LinkToVolumeItemNameInput_TextChanged(object sender, TextChangedEventArgs e)
		{
			ConfirmSelections();
		}

		/// <summary>
		/// No check is repeated here; OK can only be clicked while ConfirmSelections has it
		/// enabled.
		/// </summary>
		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		/// <summary>
		/// Revalidates on focus because several messages in ConfirmSelections depend on whether
		/// LinkToItemNameInput has focus.
		/// </summary>
		private void LinkToItemNameInput_GotFocus(object sender, RoutedEventArgs e)
		{
			ConfirmSelections();
		}

		private void LinkNewItemNameInput_GotFocus(object sender, RoutedEventArgs e)
		{
			ConfirmSelections();
		}

		private void LinkToVolumeItemNameInput_GotFocus(object sender, RoutedEventArgs e)
		{
			ConfirmSelections();
		}

	}
}
