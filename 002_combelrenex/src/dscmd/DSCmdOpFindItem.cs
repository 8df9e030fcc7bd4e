/*
 * Turns command-line arguments into a find operation and runs it. The operation has one search
 * criterion, a numeric value, a starting folder and an optional subfolder flag. Matching files and
 * folders are printed one line each. GetNewOp reads arguments from the argument processor and
 * checks that the criterion, the value and the folder are present. FindOpParmValue parses and
 * range-checks the stored value for the chosen criterion, and both DisplayOpSummary and ProcCmd
 * read it, so a bad value throws DSCmdException from either one. ProcCmd turns the value into an
 * integer threshold, reads batches of matches from a folder-contents handle until the handle goes
 * inactive, and disposes the handle in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using com.belrenex.diskspectra;
using com.belrenex.diskspectra.data;
using com.belrenex.diskspectra.link;

namespace com.belrenex.dscmd
{
	/// <summary>
	/// Operation to find items by criteria
	/// </summary>
	internal class DSCmdOpFindItem : DSCmdOp
	{
		/// <summary>
		/// Construct an operation object from the definitions in the args, if any are defined.
		/// </summary>
		/// <param name="ArgProc">Arguments defining the operation</param>
		/// <returns>New operation object</returns>
		/// <exception cref="DSCmdException">There are issues with the args</exception>
		public static DSCmdOpFindItem GetNewOp(DSCmdArgProc ArgProc)
		{
			string Dir = string.Empty;
			string Parm = string.Empty;
			ProcCmdType TypeOp   = ProcCmdType.None;
			DirectoryInfo BaseDir   = null;
			bool MaxFind = false;
			bool Subfolders = false;
			// NextArg keeps the loop going. Each pass clears it, and only a recognized switch or
			// the first folder name sets it again, so the first token that cannot be used ends
			// parsing.
			bool NextArg = true;

			while (ArgProc.ArgsLeft && (NextArg))
			{
				// IncSec marks a criterion switch that must be followed by its value argument.
				bool IncSec = false;
				NextArg = false;

				if (ArgProc.NextArgIsSwitch)
				{
					// Reading NextArg moves past the token, which is why the default branch steps
					// the index back to leave an unrecognized switch for later processing.
					switch (ArgProc.NextArg.ToUpper())
					{
						case "/FRAGMENTS":
							// A criterion switch is accepted only when no criterion has been
							// chosen yet. A second criterion switch leaves NextArg false and ends
							// parsing.
							if (TypeOp == ProcCmdType.None)
							{
								TypeOp = ProcCmdType.FindFragments;
								NextArg = IncSec = true;
							}
							break;

						case "/LINKS":
							if (TypeOp == ProcCmdType.None)
							{
								TypeOp = ProcCmdType.FindHardLinks;
								NextArg = IncSec = true;
							}
							break;

						case "/STREAMS":
							if (TypeOp == ProcCmdType.None)
							{
								TypeOp = ProcCmdType.FindStreams;
								NextArg = IncSec = true;
							}
							break;

						case "/MINSIZE":
							if (TypeOp == ProcCmdType.None)
							{
								TypeOp = ProcCmdType.FindSizeRatio;
								NextArg = IncSec = true;
							}
							break;

						// /MAXSIZE uses the same search type as /MINSIZE, and MaxFind alone tells
						// them apart. /MAXQUOTA and /MINQUOTA work the same way.
						case "/MAXSIZE":
							if (TypeOp == ProcCmdType.None)
							{
								TypeOp = ProcCmdType.FindSizeRatio;
								MaxFind = true;
								NextArg = IncSec = true;
							}
							break;

						case "/MINQUOTA":
							if (TypeOp == ProcCmdType.None)
							{
								TypeOp = ProcCmdType.FindQuotaRatio;
								NextArg = IncSec = true;
							}
							break;

						case "/MAXQUOTA":
							if (TypeOp == ProcCmdType.None)
							{
								TypeOp = ProcCmdType.FindQuotaRatio;
								MaxFind = true;
								NextArg = IncSec = true;
							}
							break;

						// /SUBDIRS takes no value, can appear anywhere among the switches, and may
						// be repeated.
						case "/SUBDIRS":
							Subfolders = true;
							NextArg = true;
							break;

						default:
							//  Should be folder name
							ArgProc.DecrementIndex();
							break;
					}
				}
				else
				{
					// Only the first token that is not a switch becomes the starting folder. A
					// second one stops parsing.
					if (string.IsNullOrEmpty(Dir))
					{
						Dir = ArgProc.NextArg;
						NextArg = true;
					}
					else
					{
						//  If it's not the first, someone must have entered an unknown switch, which got interpreted as a folder name
						break;
					}
				}

				// The token after a criterion switch is taken as its value. If no arguments are
				// left or the next one is a switch, parsing stops with Parm empty, so "/LINKS
				// /SUBDIRS" ends in the "TypeParm not provided" exception below.
				if (IncSec)
				{
					if (!ArgProc.ArgsLeft || (ArgProc.NextArgIsSwitch))
					{
						break;
					}
					Parm = ArgProc.NextArg;
				}

				if (!NextArg)
				{
					break;
				}
			}

			// With no folder given, the search starts in the process's current directory.
			if (string.IsNullOrEmpty(Dir))
			{
				Dir = Environment.CurrentDirectory;
			}

			if (TypeOp == ProcCmdType.None)
			{
				throw (new DSCmdException("Find Type not recognized or not provided"));
			}

			// Here Parm is only checked for presence. Its number format and range are checked
			// later in FindOpParmValue, so "/LINKS abc" still builds an operation and fails only
			// when its summary or processing runs.
			if (string.IsNullOrEmpty(Parm))
			{
				throw (new DSCmdException("Find operation TypeParm not provided"));
			}

			// A folder that does not exist yields null, and the check below turns that into an
			// exception naming the folder.
			BaseDir = Directory.Exists(Dir) ? new DirectoryInfo(Dir) : null;

			if (object.ReferenceEquals(null, BaseDir))
			{
				throw (new DSCmdException(string.Format("Find operation Starting Folder '{0}' does not exist or could not be found", Dir)));
			}

			return (new DSCmdOpFindItem(BaseDir, TypeOp, Parm, Subfolders, MaxFind));
		}

		/// <summary>
		/// Construct an operation object
		/// </summary>
		/// <param name="BaseDir">Starting Folder</param>
		/// <param name="FindType">Find operation to perform</param>
		/// <param name="TypeParm">Type Parameter</param>
		/// <param name="Subfolders">Include Subfolders?</param>
		public DSCmdOpFindItem(DirectoryInfo BaseDir, ProcCmdType FindType, string TypeParm, bool Subfolders, bool MaxFind)
			: base(FindType)
		{
			m_BaseFolder = BaseDir;
			m_TypeParm = TypeParm;
			m_Subfolders = Subfolders;
			m_MaxFind = MaxFind;
		}

		/// <summary>
		/// The starting folder. Its volume root is also used to open the volume data in ProcCmd.
		/// </summary>
		DirectoryInfo m_BaseFolder;
		string m_TypeParm = string.Empty;
		bool m_Subfolders;
		/// <summary>
		/// Selects the "below" variant of the size and quota ratio searches. The other search types
		/// ignore it.
		/// </summary>
		bool m_MaxFind;

		/// <summary>
		/// Float value of the parm provided
		/// </summary>
		/// <exception cref="DSCmdException">Parm data is not valid</exception>
		private float FindOpParmValue
		{
			get
			{
				try
				{
					// float.Parse uses the current culture. A parse failure is not a
					// DSCmdException, so the last catch turns it into the generic format message.
					float Result = float.Parse(m_TypeParm);

					if (Result < 0)
					{
						throw (new DSCmdException("Find operation TypeParm value must be non-negative"));
					}

					switch (CmdType)
					{
						case ProcCmdType.FindFragments:
							// Fragment values must lie from 0.1 to 10.0. ProcCmd later scales them
							// by 10, so 2.5 becomes a threshold of 25.
							if ((Result < 0.1) || (Result > 10.0))
							{
								throw (new DSCmdException("Find Fragments operation TypeParm value must be between 0.1 and 10.0"));
							}
							break;

						case ProcCmdType.FindHardLinks:
							// The value is rounded to a whole number before the check. Math.Round
							// rounds halves to even, so 0.5 becomes 0 and is rejected, while 1.5
							// becomes 2.
							Result = (float)Math.Round((double)Result);

							if (Result < 1)
							{
								throw (new DSCmdException("Find Hard Links operation TypeParm value must be greater than 0"));
							}
							break;

						case ProcCmdType.FindStreams:
							Result = (float)Math.Round((double)Result);

							if (Result < 1)
							{
								throw (new DSCmdException("Find Streams operation TypeParm value must be greater than 0"));
							}
							break;

						case ProcCmdType.FindSizeRatio:
							// The value is rounded to one decimal. Zero is rejected only for the
							// max variant, so 0.04 becomes 0.0 and fails for /MAXSIZE but passes
							// for /MINSIZE.
							Result = (float)Math.Round((double)Result, 1);

							if (m_MaxFind && (Result == 0))
							{
								throw (new DSCmdException("Find Max Size Ratio operation TypeParm value must be greater than 0"));
							}
							break;

						case ProcCmdType.FindQuotaRatio:
							Result = (float)Math.Round((double)Result, 1);

							if (m_MaxFind && (Result == 0))
							{
								throw (new DSCmdException("Find Max Quota Ratio operation TypeParm value must be greater than 0"));
							}
							break;
					}

					return (Result);
				}
				catch (DSCmdException)
				{
					throw;
				}
				catch
				{
					//  Format for system handled types
					throw (new DSCmdException("Find operation TypeParm format is not recognized or is invalid"));
				}
			}
		}


		/// <summary>
		/// Display a summary of the operation
		/// </summary>
		/// <param name="PrefixIndentString">String to precede this ops summary for indent purposes</param>
		public override void DisplayOpSummary(string PrefixIndentString, TextWriter WriteOutput)
		{
			// Reading the property checks the value first, so an invalid value throws before
			// anything is written.
			float FindOpVal = FindOpParmValue;
			WriteOutput.Write(PrefixIndentString);

			switch (CmdType)
			{
				case ProcCmdType.FindFragments:
					// {1} adds " and SubFolders" only when subfolders are searched.
					WriteOutput.WriteLine("Finding items in {0}{1} with a Fragment Index of {2:N1} and above", m_BaseFolder.FullName, m_Subfolders ? " and SubFolders" : string.Empty, FindOpVal);
					break;

				case ProcCmdType.FindSizeRatio:
					if (m_MaxFind)
					{
						WriteOutput.WriteLine("Finding items in {0}{1} with a Size Ratio below {2:N1}", m_BaseFolder.FullName, m_Subfolders ? " and SubFolders" : string.Empty, FindOpVal);
					}
					else
					{
						WriteOutput.WriteLine("Finding items in {0}{1} with a Size Ratio above {2:N1}", m_BaseFolder.FullName, m_Subfolders ? " and SubFolders" : string.Empty, FindOpVal);
					}
					break;

				case ProcCmdType.FindQuotaRatio:
					if (m_MaxFind)
					{
						WriteOutput.WriteLine("Finding items in {0}{1} with a Quota Ratio below {2:N1}", m_BaseFolder.FullName, m_Subfolders ? " and SubFolders" : string.Empty, FindOpVal);
					}
					else
					{
						WriteOutput.WriteLine("Finding items in {0}{1} with a Quota Ratio above {2:N1}", m_BaseFolder.FullName, m_Subfolders ? " and SubFolders" : string.Empty, FindOpVal);
					}
					break;

				case ProcCmdType.FindHardLinks:
					// {2:N0} prints the already-rounded count. The plural "s" is left off only
					// when the value is exactly 1.
					WriteOutput.WriteLine("Finding items in {0}{1} with at least {2:N0} Hard Link{3}", m_BaseFolder.FullName, m_Subfolders ? " and SubFolders" : string.Empty, FindOpVal, FindOpVal == 1 ? string.Empty : "s");
					break;

				case ProcCmdType.FindStreams:
					WriteOutput.WriteLine("Finding items in {0}{1} with at least {2:N0} Alternate Data Stream{3}", m_BaseFolder.FullName, m_Subfolders ? " and SubFolders" : string.Empty, FindOpVal, FindOpVal == 1 ? string.Empty : "s");
					break;

				default:
					WriteOutput.WriteLine("Find operation type not recognized");
					break;
			}

			// Flushing makes the summary appear before any later output on the same writer.
			WriteOutput.Flush();
		}


		/// <summary>
		/// UI display name for operation
		/// </summary>
		public override string OpDispName
		{
			get
			{
				// Any CmdType other than the five find types falls through and gets an empty name.
				switch (CmdType)
				{
					case ProcCmdType.FindFragments:
						return ("Find Fragments");

					case ProcCmdType.FindHardLinks:
						return ("Find Hard Links");

					case ProcCmdType.FindQuotaRatio:
						if (m_MaxFind)
						{
							return ("Find Max Quota Ratio");
						}
						else
						{
							return ("Find Min Quota Ratio");
						}

					case ProcCmdType.FindSizeRatio:
						if (m_MaxFind)
						{
							return ("Find Max Size Ratio");
						}
						else
						{
							return ("Find Min Size Ratio");
						}

					case ProcCmdType.FindStreams:
						return ("Find Data Streams");
				}

				return (string.Empty);
			}
		}


		/// <summary>
		/// Process a command using the arguments defined
		/// </summary>
		/// <param name="RunQuiet">If true, do not display any progress or operation output</param>
		/// <param name="WriteOutput">Output TextWriter</param>
		/// <exception cref="DSCmdException">There are issues with the file or file arguments</exception>
		public override void ProcCmd(bool RunQuiet, TextWriter WriteOutput)
		{
			// If the platform link does not report the feature as supported, the method returns
			// silently, with no output and no error.
			if (!FileSLink.AppFeatureSupported(AppFeature.FragmentSearch))
			{
				return;
			}

			// Volume data is opened for the root of the starting folder, so the quota checks below
			// apply to that volume.
			FileVolumeData VolData = new FileVolumeData(m_BaseFolder.Root.FullName);
			FileVolumeData.FolderContentsReadHandle ReadFolderContentsHandle = null;
			float FindOpVal = FindOpParmValue;
			// The cast keeps only the whole part of the value. Hard link and stream searches use
			// it as is, since their values are already whole. Fragment and ratio searches replace
			// it with the value times 10, rounded, so 1.5 becomes 15.
			int FragThreshold = (int)FindOpVal;
			FragmentSearchSubMode SearchMode = 0;
			int FragSubMode = 0;

			switch (CmdType)
			{
				case ProcCmdType.FindFragments:
					Console.Title = string.Format("DSCmd:Find Fragments({0:N1})-{1}{2}", FindOpVal, m_BaseFolder.FullName, m_Subfolders ? " + Subdirs" : string.Empty);
					Console.WriteLine("Finding fragment index items {0:N1} and above from {1}{2}", FindOpVal, m_BaseFolder.FullName, m_Subfolders ? " and SubFolders" : string.Empty);
					SearchMode = FragmentSearchSubMode.FragmentIndex;
					FragThreshold = (int)Math.Round((double)(FindOpVal * 10));
					break;

				case ProcCmdType.FindHardLinks:
					Console.Title = string.Format("DSCmd:Find Links({0:N0})-{1}{2}", FindOpVal, m_BaseFolder.FullName, m_Subfolders ? " + Subdirs" : string.Empty);
					Console.WriteLine("Finding items with at least {0:N0} link{3} from {1}{2}", FragThreshold, m_BaseFolder.FullName, m_Subfolders ? " and SubFolders" : string.Empty, (FragThreshold == 1 ? string.Empty : "s"));
					SearchMode = FragmentSearchSubMode.HasHardLinks;
					break;

				case ProcCmdType.FindStreams:
					Console.Title = string.Format("DSCmd:Find Streams({0:N0})-{1}{2}", FindOpVal, m_BaseFolder.FullName, m_Subfolders ? " + Subdirs" : string.Empty);
					Console.WriteLine("Finding items with at least {0:N0} alt data stream{3} from {1}{2}", FragThreshold, m_BaseFolder.FullName, m_Subfolders ? " and SubFolders" : string.Empty, (FragThreshold == 1 ? string.Empty : "s"));
					SearchMode = FragmentSearchSubMode.HasDataStreams;
					break;

				case ProcCmdType.FindSizeRatio:
					if (m_MaxFind)
					{
						Console.Title = string.Format("DSCmd:Find Max Size Ratio({0:N1})-{1}{2}", FindOpVal, m_BaseFolder.FullName, m_Subfolders ? " + Subdirs" : string.Empty);
						Console.WriteLine("Finding items with size ratio below {0:N1} from {1}{2}", FindOpVal, m_BaseFolder.FullName, m_Subfolders ? " and SubFolders" : string.Empty);
						SearchMode = FragmentSearchSubMode.MaxSizeRatio;
					}
					else
					{
						Console.Title = string.Format("DSCmd:Find Min Size Ratio({0:N1})-{1}{2}", FindOpVal, m_BaseFolder.FullName, m_Subfolders ? " + Subdirs" : string.Empty);
						Console.WriteLine("Finding items with size ratio above {0:N1} from {1}{2}", FindOpVal, m_BaseFolder.FullName, m_Subfolders ? " and SubFolders" : string.Empty);
						SearchMode = FragmentSearchSubMode.MinSizeRatio;
						FragSubMode = 4;		//  Min ratio
					}
					FragThreshold = (int)Math.Round((double)(FindOpVal * 10));
					break;

				case ProcCmdType.FindQuotaRatio:
					// A quota ratio search fails before any folder is read unless the volume
					// supports quotas and has them enabled.
					if (!VolData.FileSystemFlagSet(FileSystemFlags.FILE_VOLUME_QUOTAS) || !VolData.QuotasEnabled)
					{
						throw (new DSCmdException("Find Quota Ratio searchs can only be done on volumes with quotas enabled"));
					}

					if (m_MaxFind)
					{
						Console.Title = string.Format("DSCmd:Find Max Quota Ratio({0:N1})-{1}{2}", FindOpVal, m_BaseFolder.FullName, m_Subfolders ? " + Subdirs" : string.Empty);
						Console.WriteLine("Finding items with quota ratio below {0:N1} from {1}{2}", FindOpVal, m_BaseFolder.FullName, m_Subfolders ? " and SubFolders" : string.Empty);
						SearchMode = FragmentSearchSubMode.MaxQuotaRatio;
					}
					else
					{
						Console.Title = string.Format("DSCmd:Find Min Quota Ratio({0:N1})-{1}{2}", FindOpVal, m_BaseFolder.FullName, m_Subfolders ? " + Subdirs" : string.Empty);
						Console.WriteLine("Finding items with quota ratio above {0:N1} from {1}{2}", FindOpVal, m_BaseFolder.FullName, m_Subfolders ? " and SubFolders" : string.Empty);
						SearchMode = FragmentSearchSubMode.MinQuotaRatio;
					}
					FragThreshold = (int)Math.Round((double)(FindOpVal * 10));
					break;
			}

			try
			{
				// NextFolder starts as true, so a failure on the very first read is rethrown
				// instead of skipped.
				DirectoryInfo CurrInfo = m_BaseFolder;
				List<FileObjDetail> FilesFound = null;
				string CurrFullPath = string.Empty;
				string LastGoodFullPath = string.Empty;
				bool done = false;
				bool NextFolder = true;

				//  Loop for each folder to enumerate, including subfolders
				do
				{
					try
					{
						// The path is cleared before each read, so an empty value afterwards means
						// the read reported no path. LastGoodFullPath keeps the last path that was
						// reported.
						CurrFullPath = string.Empty;

						if (object.ReferenceEquals(null, ReadFolderContentsHandle))
						{
							// The handle is opened once, on the starting folder, with the
							// threshold, the subfolder flag and the search mode. Later passes
							// reuse it until it is disposed.
							ReadFolderContentsHandle = VolData.OpenGetFolderContents(CurrInfo, 100u, false, true, true, FragThreshold, m_Subfolders, SearchMode, FragSubMode);
						}

						// Each call returns one batch of matches and reports, through the ref
						// parameters, the path being read and the NextFolder flag that the catch
						// below checks.
						FilesFound = ReadFolderContentsHandle.ReadNextList(3000, ref CurrFullPath, ref NextFolder);

						if (!string.IsNullOrEmpty(CurrFullPath))
						{
							LastGoodFullPath = CurrFullPath;
						}
					}
					catch
					{
						// A failed read is swallowed only when subfolders are searched and the
						// link last reported reading past the requested starting folder; a failure
						// on the starting folder itself always propagates to the caller.
						if (m_Subfolders && !NextFolder)
						{
							//  Often a subfolder read will fail due to security rights
							//  Make sure this isn't the top folder explicity requested before skipping
							FilesFound = null;
						}
						else
						{
							throw;
						}
					}

					if (!RunQuiet)
					{
						// Overwriting the status line with spaces and returning to column start
						// keeps result lines from mixing with old status text.
						Console.Write("\r{0}\r", new string(' ', DSCmdProc.ConsoleWidth - 2));
					}

					if (!object.ReferenceEquals(null, ReadFolderContentsHandle))
					{
						// An inactive handle is disposed and set to null. This is the only way the
						// loop below reaches done.
						if (!ReadFolderContentsHandle.IsHandleActive)
						{
							ReadFolderContentsHandle.Dispose();
							ReadFolderContentsHandle = null;
						}
					}

					if (object.ReferenceEquals(null, ReadFolderContentsHandle))
					{
						done = true;
					}

					if (!object.ReferenceEquals(null, FilesFound))
					{
						foreach (FileObjDetail DataFound in FilesFound)
						{
							FSInfoObject FoundFolderPart = null;

							// Each match is wrapped as a folder or a file object. The starting
							// folder is passed as the third argument only when subfolders are
							// searched.
							if (DataFound.IsDirectory)
							{
								FoundFolderPart = new FolderInfoObject(new DirectoryInfo(DataFound.FullName), new FSUpdateObject(DataFound, VolData), m_Subfolders ? m_BaseFolder : null);
							}
							else
							{
								FoundFolderPart = new FileInfoObject(new FileInfo(DataFound.FullName), new FSUpdateObject(DataFound, VolData), m_Subfolders ? m_BaseFolder : null);
							}

							switch (CmdType)
							{
								case ProcCmdType.FindFragments:
									// The stored fragment index is divided by 10, matching the
									// times-10 scale of the threshold, so a stored 25 prints as
									// 2.5.
									WriteOutput.WriteLine("{0,4:N1} {1,7:N0} {2}", ((float)FoundFolderPart.FragmentIndexValue.Value / 10f), FoundFolderPart.FragmentCountValue, FoundFolderPart.DispName);
									break;

								case ProcCmdType.FindHardLinks:
									// One is subtracted from the link count before printing, so an
									// item with LinkCount 3 prints 2.
									WriteOutput.WriteLine("{0,2} {1}", FoundFolderPart.UpdateInfo.LinkCount - 1, FoundFolderPart.DispName);
									break;

								case ProcCmdType.FindQuotaRatio:
									WriteOutput.WriteLine("{0,7:N3} {1}", FoundFolderPart.QuotaRatioValue, FoundFolderPart.DispName);
									break;

								case ProcCmdType.FindSizeRatio:
									WriteOutput.WriteLine("{0,8:N3} {1}", FoundFolderPart.RatioValue, FoundFolderPart.DispName);
									break;

								case ProcCmdType.FindStreams:
									WriteOutput.WriteLine("{0,2} {1}", FoundFolderPart.UpdateInfo.AltStreamsCount, FoundFolderPart.DispName);
									break;
							}
						}

						// Output is flushed after each batch, so results show up while the search
						// is still running.
						WriteOutput.Flush();
						FilesFound = null;
					}

					// The status line is drawn only while more reads remain and quiet mode is off.
					if (!done && !RunQuiet)
					{
						try
						{
							string CurrStatusMsg = string.Empty;

							if (string.IsNullOrEmpty(LastGoodFullPath))
							{
								CurrStatusMsg = string.Format("searching {0}", CurrInfo.FullName);
							}
							else
							{
								CurrStatusMsg = string.Format("searching {0}", new DirectoryInfo(LastGoodFullPath).FullName);
							}

							// A message longer than ConsoleWidth - 2 is cut to ConsoleWidth - 5
							// characters and given "...". With a width of 80, anything over 78
							// characters becomes 75 characters plus "...", which is 78.
							if (CurrStatusMsg.Length > (DSCmdProc.ConsoleWidth - 2))
							{
								CurrStatusMsg = CurrStatusMsg.Substring(0, DSCmdProc.ConsoleWidth - 5) + "...";
							}

							Console.Write(CurrStatusMsg);
						}
						catch
						{
						}
					}
				}
				while (!done);
			}
			finally
			{
				// This also runs when a read failure on the starting folder propagates, so the
				// handle is disposed on every exit path.
				if (!object.ReferenceEquals(null, ReadFolderContentsHandle))
				{
					ReadFolderContentsHandle.Dispose();
					ReadFolderContentsHandle = null;
				}
			}
		}
	}
}
