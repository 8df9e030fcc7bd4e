/*
 * Prints a detailed report on one file or directory for the command line. The constructor takes
 * the next argument as the item path, resolving it to a FileInfo or DirectoryInfo, and treats
 * every remaining argument as a field name checked case-insensitively against ValidDetailFields.
 * DisplayOpSummary echoes the target and the chosen fields. ProcCmd opens volume data from the
 * item's root, fetches the item's detail and attribute contents, then writes grouped sections.
 * Each section is gated by the chosen field names, and some also by file system flags or app
 * features.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using com.belrenex.diskspectra;
using com.belrenex.diskspectra.data;
using com.belrenex.diskspectra.link;

namespace com.belrenex.dscmd
{
	/// <summary>
	/// Provides a specific file detail instance.
	/// </summary>
	class DSCmdOpItemDetail : DSCmdOp
	{
		/// <summary>
		/// Lazily filled list of lowercase field names. ProcCmd selects each section by its index
		/// in this list, so reordering or inserting names shifts which section every name controls.
		/// </summary>
		static StringCollection s_ValidFieldNames = null;

		/// <summary>
		/// Either a FileInfo or a DirectoryInfo, set by the constructor. Later code branches on
		/// which one it is.
		/// </summary>
		FileSystemInfo m_FileObject = null;
		/// <summary>
		/// Field names as the user typed them, kept in their original case for the summary. Null
		/// means no names were given, in which case ProcCmd shows every field.
		/// </summary>
		StringCollection m_DisplayFields = null;

		/// <summary>
		/// Gets the valid file detail field names.
		/// </summary>
		static StringCollection ValidDetailFields
		{
			get
			{
				// The list is built on first access and reused afterwards.
				if (object.ReferenceEquals(null, s_ValidFieldNames))
				{
					// Note: Add fields in lowercase for more efficient test operations
					s_ValidFieldNames = new StringCollection();
					s_ValidFieldNames.Add("attrs");
					s_ValidFieldNames.Add("file size");
					s_ValidFieldNames.Add("volume used");
					s_ValidFieldNames.Add("size ratio");
					s_ValidFieldNames.Add("create time");
					s_ValidFieldNames.Add("change time");
					s_ValidFieldNames.Add("access time");
					s_ValidFieldNames.Add("owner");
					s_ValidFieldNames.Add("security id");
					s_ValidFieldNames.Add("integrity");
					s_ValidFieldNames.Add("fragment count");
					s_ValidFieldNames.Add("fragment index");
					s_ValidFieldNames.Add("quota id");
					s_ValidFieldNames.Add("quota charge");
					s_ValidFieldNames.Add("quota ratio");
					s_ValidFieldNames.Add("object id");
					s_ValidFieldNames.Add("hard links");
					s_ValidFieldNames.Add("soft links");
					s_ValidFieldNames.Add("data streams");
				}
				return s_ValidFieldNames;
			}
		}

		/// <summary>
		/// Class constructor.
		/// </summary>
		public DSCmdOpItemDetail(DSCmdArgProc ArgProc)
			: base(ProcCmdType.FileDetail)
		{
			// Get the file name
			string sfn = ((ArgProc.ArgsLeft) ? ((ArgProc.NextArgIsSwitch) ? null : ArgProc.NextArg) : null);
			// A missing argument, or one that is a switch, leaves sfn null and ends here.
			if (string.IsNullOrEmpty(sfn) == true)
				throw new DSCmdException("Item detail - item name not provided.");
			// Files are tested before directories, so a path that names an existing file always
			// becomes a FileInfo.
			if (File.Exists(sfn) == true)
				m_FileObject = new FileInfo(sfn);
			else if (Directory.Exists(sfn) == true)
				m_FileObject = new DirectoryInfo(sfn);
			else
				throw new DSCmdException(string.Format("File system item '{0}' could not be found.", sfn));

			// Check for file display fields
			if (ArgProc.ArgsLeft == true)
			{
				// Every remaining argument is consumed as a field name. A multi-word name such as
				// "file size" must therefore arrive as one argument. Duplicates are accepted and
				// only cause a section to be checked twice.
				StringCollection validNames = DSCmdOpItemDetail.ValidDetailFields;
				m_DisplayFields = new StringCollection();
				while (ArgProc.ArgsLeft == true)
				{
					// Check if the display field name is valid
					string dfName = ArgProc.NextArg;
					// Lowercasing the input lets "File Size" match the stored "file size".
					string testName = dfName.ToLower();
					if (validNames.Contains(testName) == false)
						throw new DSCmdException(string.Format("Item detail field name '{0}' is invalid.", dfName));

					// Add the name to the collection
					m_DisplayFields.Add(dfName);
				}
			}
		}

		/// <summary>
		/// Displays summary information about the item detail operation.
		/// </summary>
		/// <param name="PrefixIndentString">A string to write out to indent each newline of output.</param>
		/// <param name="WriteOutput">A TextWriter instance that will receive the output.</param>
		public override void DisplayOpSummary(string PrefixIndentString, TextWriter WriteOutput)
		{
			// Write summary information
			WriteOutput.Write(PrefixIndentString);
			// This header line is written whether or not specific fields were requested.
			WriteOutput.WriteLine("Detail for {0} {1}", ((m_FileObject is FileInfo) ? "File" : "Directory"), m_FileObject.FullName);

			if (object.ReferenceEquals(null, m_DisplayFields) == false)
			{
				// Suppresses the separator before the first name, giving output such as "  owner,
				// attrs".
				bool bFirstEntry = true;
				WriteOutput.WriteLine();
				WriteOutput.Write(PrefixIndentString);
				WriteOutput.WriteLine("Display Specific Data Fields");

				WriteOutput.Write(PrefixIndentString);
				WriteOutput.Write("  ");
				foreach (string fldName in m_DisplayFields)
				{
					if (bFirstEntry == false)
						WriteOutput.Write(", ");
					else
						bFirstEntry = false;

					WriteOutput.Write(fldName);
				}
				WriteOutput.WriteLine();
			}
			WriteOutput.Flush();
		}

		/// <summary>
		/// Gets the operation display name.
		/// </summary>
		public override string OpDispName
		{
			get
			{
				return "File Detail";
			}
		}

		/// <summary>
		/// Starts the command.
		/// </summary>
		/// <param name="RunQuiet">True if the command is to run quietly (minimal output).</param>
		/// <param name="WriteOutput">The TextWriter object that receives the output.</param>
		public override void ProcCmd(bool RunQuiet, TextWriter WriteOutput)
		{
			// Update the window title
			Console.Title = string.Format("DSCmd:File Detail-{0}", m_FileObject.FullName);
			if (RunQuiet == false)
				Console.Write("Collecting information...");

			FileInfo fi = m_FileObject as FileInfo;
			bool isFile = m_FileObject is FileInfo;
			// For a file, the root comes from its parent directory. For a directory, it comes
			// straight from the directory. Its name, for example "C:\", identifies the volume to
			// open.
			DirectoryInfo diRoot = ((isFile == true) ? ((FileInfo)m_FileObject).Directory.Root : ((DirectoryInfo)m_FileObject).Root);

			// Get the volume object
			FileVolumeData fvd = new FileVolumeData(diRoot.Name);
			// The detail and the attribute contents built from it supply most of the values
			// printed below.
			FileObjDetail fod = fvd.GetFileObjDetail(m_FileObject);
			FileAttrContents fac = new FileAttrContents(fod);
			StringCollection displayItems = null;
			// With no field list, the shared list of valid names is used directly, so every
			// section qualifies.
			if (object.ReferenceEquals(null, m_DisplayFields) == true)
				displayItems = DSCmdOpItemDetail.ValidDetailFields;
			else
			{
				// The names are lowercased here because m_DisplayFields keeps the user's casing
				// while ValidDetailFields holds lowercase names.
				displayItems = new StringCollection();
				foreach (string dfItem in m_DisplayFields)
					displayItems.Add(dfItem.ToLower());
			}
			if (RunQuiet == false)
				Console.Write("\r{0}\r", new string(' ', DSCmdProc.ConsoleWidth - 2));
			WriteOutput.WriteLine("{0} Detail - {1}", ((isFile == true) ? "File" : "Folder"), m_FileObject.FullName);

			// Attributes
			if (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[0]) == true)
			{
				// Index 0 is "attrs".
				WriteOutput.WriteLine("Attrs: {0}", FSUtil.GetFSAttrs(m_FileObject, false));
				WriteOutput.WriteLine();
			}
			WriteOutput.Flush();

			ulong volUsed = fac.VolumeUsedSpace;
			double numSizeRatio = fac.ObjDetail.SizeRatio;
			double numQuotaRatio = fac.ObjDetail.VolumeUsed;
			DateTime now = DateTime.Now;
			const string s_Ago = "ago";
			const string s_FromNow = "from now";
			{
				TimeSpan avtAge, cvtAge, mvtAge;

				float numFragIndex = (float)fac.FragmentIndex;
				ushort numHardLinkCount = fod.LinkCount;
				// Each group below resets this flag and writes a trailing blank line only if at
				// least one of its entries printed.
				bool wasDisplayed = false;
				string reparseName = string.Empty;

				// When no volume usage is reported, it is estimated as record count times record
				// size plus clusters times cluster size. For example, 1 record of 1024 bytes plus
				// 3 clusters of 4096 bytes gives 13312.
				if (volUsed == 0)
					volUsed = ((uint)(fac.UsedFileIDs.Count * fvd.FileSystemRecordSize)) + (fac.ClustersUsed * fvd.ClusterSize);
				// The stored fragment index is scaled down by ten for display, so a value of 25
				// prints as 2.5.
				numFragIndex /= 10.0f;

				if ((object.ReferenceEquals(null, fod.ReparseNames) == false) && (fod.ReparseNames.Length > 0))
				{
					switch (fod.ParseType)
					{
						case ReparseType.MountPoint:
							reparseName = "Mount Point";
							break;

						case ReparseType.ReparsePoint:
							reparseName = "Reparse Point";
							break;

						case ReparseType.NoReparse:
							reparseName = string.Empty;
							break;

						// The same reparse type is labelled differently for files and for
						// directories.
						case ReparseType.SymbolicLink:
							if (isFile == true)
								reparseName = "Symbolic Link To";
							else
								reparseName = "Junction To";
							break;

						default:
							reparseName = "Reparse Data";
							break;
					}
				}

				// File size/volume redundancy
				wasDisplayed = false;
				if (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[1]) == true)
				{
					// File Size applies only to files, so a directory prints nothing for this
					// name.
					if (isFile == true)
					{
						WriteOutput.WriteLine("     File Size: {0}", FSUtil.GetLargeByteString((ulong)fi.Length, AppOptions.GetDisplaySizesFormatString("{0} bytes", new int[1], null), true));
						wasDisplayed = true;
					}
				}
				if (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[2]) == true)
				{
					WriteOutput.WriteLine("   Volume Used: {0}", FSUtil.GetLargeByteString(volUsed, AppOptions.GetDisplaySizesFormatString("{0} bytes", new int[1], null), true));
					wasDisplayed = true;
				}
				if (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[3]) == true)
				{
					// A ratio of zero is shown as 1.000.
					WriteOutput.WriteLine("    Size Ratio: {0}", string.Format("{0:N3}", ((numSizeRatio == 0) ? 1 : numSizeRatio)));
					wasDisplayed = true;
				}
				if (wasDisplayed == true)
					WriteOutput.WriteLine();

				// Time attributes
				wasDisplayed = false;
				if (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[4]) == true)
				{
					// Each time line shows the timestamp followed by a bracketed relative age,
					// measured against the single "now" captured above so all three ages share one
					// reference point.
					WriteOutput.WriteLine("   Create Time: {0}  {1}", m_FileObject.CreationTime.ToString(), string.Format("[{0}]", FSUtil.TimeAgoString(m_FileObject.CreationTime, now, s_Ago, s_FromNow, out avtAge)));
					wasDisplayed = true;
				}
				if (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[5]) == true)
				{
					WriteOutput.WriteLine("   Change Time: {0}  {1}", m_FileObject.LastWriteTime.ToString(), string.Format("[{0}]", FSUtil.TimeAgoString(m_FileObject.LastWriteTime, now, s_Ago, s_FromNow, out cvtAge)));
					wasDisplayed = true;
				}
				if (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[6]) == true)
				{
					WriteOutput.WriteLine("   Access Time: {0}  {1}", m_FileObject.LastAccessTime.ToString(), string.Format("[{0}]", FSUtil.TimeAgoString(m_FileObject.LastAccessTime, now, s_Ago, s_FromNow, out mvtAge)));
					wasDisplayed = true;
				}
				if (wasDisplayed == true)
					WriteOutput.WriteLine();

				// Security attributes
				wasDisplayed = false;
				// The owner line is skipped when no owner name was resolved, even if the field was
				// requested.
				if ((string.IsNullOrEmpty(fod.OwnerName) == false) && (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[7]) == true))
				{
					WriteOutput.WriteLine("         Owner: {0}", fod.OwnerName);
					wasDisplayed = true;
				}
				// Security ID is shown only on volumes with persistent ACLs and only when the ID
				// is positive.
				if ((fvd.FileSystemFlagSet(FileSystemFlags.FILE_PERSISTENT_ACLS) == true) && (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[8]) == true) && (fod.SecurityID > 0))
				{
					WriteOutput.WriteLine("   Security ID: {0:N0}", fod.SecurityID);
					wasDisplayed = true;
				}
				if ((FileSLink.AppFeatureSupported(AppFeature.FileIntegrity) == true) && (fvd.FileSystemFlagSet(FileSystemFlags.FILE_PERSISTENT_ACLS) == true) && (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[9]) == true))
				{
					// A missing integrity value prints "<default>". A missing policy is passed as
					// zero.
					WriteOutput.WriteLine("     Integrity: {0}", ((fod.SecurityIntegrity.HasValue == false) ? "<default>" : FSUtil.GetIntegrityString(fod.SecurityIntegrity.Value, fod.SecurityIntegrityPolicy ?? 0x0)));
					wasDisplayed = true;
				}
				// Both fragment lines are skipped entirely when the fragment count is zero.
				if (fac.FragmentCount > 0)
				{
					if (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[10]) == true)
					{
						WriteOutput.WriteLine("Fragment Count: {0:N0}", fac.FragmentCount);
						wasDisplayed = true;
					}
					if (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[11]) == true)
					{
						WriteOutput.WriteLine("Fragment Index: {0:N1}", numFragIndex);
						wasDisplayed = true;
					}
				}
				if (wasDisplayed == true)
					WriteOutput.WriteLine();
				WriteOutput.Flush();

				// Quota information
				if ((FileSLink.AppFeatureSupported(AppFeature.QuotaUsageInfo) == true) && (fvd.FileSystemFlagSet(FileSystemFlags.FILE_VOLUME_QUOTAS) == true))
				{
					// Quota lines appear only when the item has a quota ID or a quota charge.
					if ((fac.ObjDetail.QuotaID > 0) || (fac.ObjDetail.QuotaCharge > 0))
					{
						wasDisplayed = false;
						// The quota ratio is the value taken from VolumeUsed divided by the quota
						// charge.
						numQuotaRatio /= fac.ObjDetail.QuotaCharge;
						if (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[12]) == true)
						{
							// The quota owner's name is preferred when that feature is available
							// and a name exists. Otherwise the numeric ID is printed with a "#"
							// prefix.
							if ((FileSLink.AppFeatureSupported(AppFeature.QuotaOwnerNotes) == true) && (string.IsNullOrEmpty(fac.ObjDetail.QuotaName) == false))
								WriteOutput.WriteLine("      Quota ID: {0}", fac.ObjDetail.QuotaName);
							else
								WriteOutput.WriteLine("      Quota ID: #{0:N0}", fac.ObjDetail.QuotaID);
							wasDisplayed = true;
						}
						if (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[13]) == true)
						{
							WriteOutput.WriteLine("  Quota Charge: {0}", FSUtil.GetLargeByteString(fac.ObjDetail.QuotaCharge, AppOptions.GetDisplaySizesFormatString("{0}", new int[1], null), true));
							wasDisplayed = true;
						}
						if (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[14]) == true)
						{
							WriteOutput.WriteLine("   Quota Ratio: {0:N3}", numQuotaRatio);
							wasDisplayed = true;
						}
						if (wasDisplayed == true)
							WriteOutput.WriteLine();
					}
				}

				// Display object ID
				if ((fvd.FileSystemFlagSet(FileSystemFlags.FILE_SUPPORTS_OBJECT_IDS) == true) && (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[15]) == true))
				{
					// An unset object ID (Guid.Empty) prints "<not set>".
					WriteOutput.WriteLine("     Object ID: {0}", ((fod.FileObjID == Guid.Empty) ? ("<not set>") : (fod.FileObjID.ToString())));
					WriteOutput.WriteLine();
				}

				// Display hard and soft links
				if ((fod.SupportsHardLinks == true) && (FileSLink.AppFeatureSupported(AppFeature.GetAllFileHardLinks) == true) && (fvd.FileSystemFlagSet(FileSystemFlags.FILE_SUPPORTS_HARD_LINKS) == true) && (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[16]) == true))
				{
					if (numHardLinkCount > 1)
					{
						List<string> hardLinks = fvd.GetFileDetailLinkNames(fod, m_FileObject.FullName);
						// The header counts the names actually returned, for example "1 Link" or
						// "3 Links".
						string linksHeader = string.Format("{0:N0} Link{1}", hardLinks.Count, ((hardLinks.Count == 1) ? (string.Empty) : ("s")));
						if (hardLinks.Count > 0)
						{
							WriteOutput.WriteLine("    Hard Links: {0}", linksHeader);
							foreach (string linkName in hardLinks)
								WriteOutput.WriteLine("{0}{1}", new string(' ', 16), linkName);
						}
						else
							WriteOutput.WriteLine("    Hard Links: {0}", "<none>");
					}
					else
						WriteOutput.WriteLine("    Hard Links: {0}", "<none>");
					WriteOutput.WriteLine();
				}
				if (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[17]) == true)
				{
					if (string.IsNullOrEmpty(reparseName) == true)
						WriteOutput.WriteLine("    Soft Links: {0}", "<none>");
					else
						WriteOutput.WriteLine("{1}{0}: {2}", reparseName, new string(' ', Math.Max(0, 14 - reparseName.Length)), FSUtil.FormatVolumeDisplay(fod.ReparseNames[0]));
					WriteOutput.WriteLine();
				}

				// Display data streams
				if ((fvd.FileSystemFlagSet(FileSystemFlags.FILE_NAMED_STREAMS) == true) && (displayItems.Contains(DSCmdOpItemDetail.ValidDetailFields[18]) == true))
				{
					List<FileAttributeInfo> dataAttrs = fac.GetAttrs(NTFSAttrType.ATTR_TYPE_DATA);
					if ((object.ReferenceEquals(null, dataAttrs) == true) || (dataAttrs.Count == 0))
						WriteOutput.WriteLine("  Data Streams: {0}", "<none>");
					else if ((dataAttrs.Count == 1) && (string.IsNullOrEmpty(dataAttrs[0].Name) == true) && (isFile != false))
						WriteOutput.WriteLine("  Data Streams: {0}", "<standard data>");
					else
					{
						WriteOutput.WriteLine("  Data Streams: {0:N0} Streams", dataAttrs.Count);
						foreach (FileAttributeInfo dataAttr in dataAttrs)
						{
							string dataDesc = dataAttr.Name;
							// Within the list, an unnamed stream is labelled "<standard data>" for
							// files and "<no name>" for directories.
							if (string.IsNullOrEmpty(dataDesc) == true)
							{
								if (isFile == true)
									dataDesc = "<standard data>";
								else
									dataDesc = "<no name>";
							}
							WriteOutput.WriteLine("{0}{1}  [{2}]", new string(' ', 16), dataDesc, FSUtil.GetLargeByteNonDecimalString(dataAttr.DataSize, AppOptions.GetDisplaySizesFormatString("{0} B", new int[1], null), false));
						}
					}
				}

				// A final blank line closes the report, and the flush pushes it all to the writer.
				WriteOutput.WriteLine();
				WriteOutput.Flush();
			}
		}
	}
}
