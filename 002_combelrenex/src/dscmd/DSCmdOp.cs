/*
 * Turns command-line arguments into runnable operations. LoadNextOp reads the next argument and
 * returns a defragment, clear-free-space, find or item-detail operation, or DSCmdOpNull when
 * nothing applies. Each operation's GetNewOp consumes its own operands from the shared
 * DSCmdArgProc, so arguments are read in order. ProcCmd then runs the operation against a
 * FileVolumeData. When not quiet, progress events redraw a single console line.
 */
using System;
using System.IO;

using com.belrenex.diskspectra;
using com.belrenex.diskspectra.data;
using com.belrenex.diskspectra.link;

namespace com.belrenex.dscmd
{
	internal abstract class DSCmdOp
	{
		/// <summary>
		/// A bare argument becomes an item-detail operation. A switch is consumed by NextArg before
		/// the match, so an unknown or disallowed switch is dropped and DSCmdOpNull is returned.
		/// </summary>
		public static DSCmdOp LoadNextOp(DSCmdArgProc ArgProc)
		{
			if (!ArgProc.ArgsLeft)
			{
				return new DSCmdOpNull();
			}

			if(!ArgProc.NextArgIsSwitch)
			{
				return new DSCmdOpItemDetail(ArgProc);
			}

			// NextArg has already turned a '-' prefix into '/', and ToUpper makes the match
			// case-blind; for example, "-find" matches "/FIND".
			switch(ArgProc.NextArg.ToUpper())
			{
				case "/D":
				case "/DEFRAG":
					if (DSCmdProc.ValidCmds.Contains(ProcCmdType.DefragFile))
					{
						return DSCmdOpDefragItem.GetNewOp(ArgProc);
					}

					break;
				case "/C":
				case "/CLEAR":
					if (DSCmdProc.ClearOpsValid)
					{
						return DSCmdOpClearFree.GetNewOp(ArgProc);
					}

					break;
				case "/F":
				case "/FIND":
					if (DSCmdProc.FindOpsValid)
					{
						return DSCmdOpFindItem.GetNewOp(ArgProc);
					}

					break;
			}

			return new DSCmdOpNull();
		}

		protected DSCmdOp(ProcCmdType CmdType)
		{
			m_CmdType = CmdType;
		}

		public ProcCmdType CmdType { get { return m_CmdType; } }
		public abstract string OpDispName { get; }

		public abstract void ProcCmd(bool RunQuiet, TextWriter WriteOutput);
		public abstract void DisplayOpSummary(string PrefixIndentString, TextWriter WriteOutput);
		private ProcCmdType m_CmdType;
	}

	internal class DSCmdOpNull : DSCmdOp
	{
		public DSCmdOpNull() : base(ProcCmdType.None)
		{}

		public override string OpDispName { get { return "<null>"; } }


		public override void ProcCmd(bool RunQuiet, TextWriter WriteOutput)
		{
		}


		public override void DisplayOpSummary(string PrefixIndentString, TextWriter WriteOutput)
		{
		}
	}

	internal class DSCmdOpDefragItem : DSCmdOp
	{
		/// <summary>
		/// Consumes exactly one operand, the item path, and throws DSCmdException when it is
		/// missing or is a switch.
		/// </summary>
		public static DSCmdOpDefragItem GetNewOp(DSCmdArgProc ArgProc)
		{
			if (!ArgProc.ArgsLeft)
			{
				throw new DSCmdException("Defragment item name not provided");
			}

			if (ArgProc.NextArgIsSwitch)
			{
				throw new DSCmdException("Defragment item name not provided");
			}

			return new DSCmdOpDefragItem(ArgProc.NextArg);
		}

		/// <summary>
		/// Checks for a file before a directory. A path that names neither throws at parse time,
		/// before any operation runs.
		/// </summary>
		public DSCmdOpDefragItem(string ItemName) : base(ProcCmdType.DefragFile)
		{
			if (File.Exists(ItemName))
			{
				m_FileObject = new FileInfo(ItemName);
			}
			else if (Directory.Exists(ItemName))
			{
				m_FileObject = new DirectoryInfo(ItemName);
			}
			else
			{
				throw new DSCmdException(string.Format("File system item '{0}' could not be found.", ItemName));
			}
		}

		public override string OpDispName { get { return "Defragment"; } }


		/// <summary>
		/// Returns silently when defragmenting is not enabled, then resolves the item's volume root
		/// and builds FileAttrContents to decide whether there is anything to do.
		/// </summary>
		public override void ProcCmd(bool RunQuiet, TextWriter WriteOutput)
		{
			if(!FileSLink.AppFeatureSupported(AppFeature.DefragFile))
			{
				return;
			}

			Console.Title = string.Format("DSCmd:Defragment-{0}", m_FileObject.FullName);
			if (!RunQuiet)
			{
				Console.Write("Collecting information...");
			}
			bool IsFile = m_FileObject is FileInfo;
			// A file's root is reached through its containing directory; a directory gives its
			// root directly.
			DirectoryInfo ItemRoot = (IsFile ? ((FileInfo)m_FileObject).Directory.Root : ((DirectoryInfo)m_FileObject).Root);

			FileVolumeData WorkVolume = new FileVolumeData(ItemRoot.Name);
			FileObjDetail ItemDetail = WorkVolume.GetFileObjDetail(m_FileObject);
			FileAttrContents Contents = new FileAttrContents(ItemDetail);
			DefragResults Results = null;

			if (!RunQuiet)
			{
				// Blanks the "Collecting information..." text with a carriage return, spaces and
				// another carriage return.
				Console.Write("\r{0}\r", new string(' ', (DSCmdProc.ConsoleWidth - 2)));
			}

			WriteOutput.WriteLine();

			if (Contents.Defragable)
			{
				WriteOutput.WriteLine("Defragmenting {0}...", m_FileObject.FullName);
				WriteOutput.Flush();

				if(!RunQuiet)
				{
					// The progress handler is attached only for non-quiet runs.
					WorkVolume.DefragItemUpdate += new FileVolumeData.DefragItemUpdateFunc(WorkVolume_DefragItemUpdate);
				}

				try
				{
					Results = WorkVolume.RunItemDefragment(new DefragItemHandle(m_FileObject));

					if (!RunQuiet)
					{
						Console.Write("\r{0}\r", new string(' ', (DSCmdProc.ConsoleWidth - 2)));
					}

					// When the result carries SchedDefrag, no completion text is written.
					// Otherwise error flags are checked first, then stopped, not moved, some moved
					// and not required, in that order.
					if((Results.Results & DefragResults.ResultType.SchedDefrag) != DefragResults.ResultType.SchedDefrag)
					{
						WriteOutput.WriteLine("'{0}' defragment complete", Results.FileName);
					
						if(Results.HasError)
						{
							WriteOutput.WriteLine("ERROR while defragmenting...");
							if((Results.Results & DefragResults.ResultType.ErrorRead) == DefragResults.ResultType.ErrorRead)
							{
								WriteOutput.WriteLine("Defragmenting encountered an error while reading file system item information");
							}
							else if ((Results.Results & DefragResults.ResultType.LockAlreadyExists) == DefragResults.ResultType.LockAlreadyExists)
							{
								WriteOutput.WriteLine("Defragmenting operation could not run because another defragment operation is already running on this computer");
							}
							else
							{
								WriteOutput.WriteLine("Defragmenting could not complete due to an unspecified error");
							}
						}
						else if(Results.WasStopped)
						{
							WriteOutput.WriteLine("Defragmenting operation was stopped before completing");
						}
						else if ((Results.Results & DefragResults.ResultType.NotMoved) == DefragResults.ResultType.NotMoved)
						{
							WriteOutput.WriteLine("Defragmenting operation completed but was unable to eliminate any fragments");
						}
						else if ((Results.Results & DefragResults.ResultType.SomeMoved) == DefragResults.ResultType.SomeMoved)
						{
							WriteOutput.WriteLine("Defragmenting operation completed but was only able to eliminate some of the fragments");
						}
						else if ((Results.Results & DefragResults.ResultType.LockAlreadyExists) == DefragResults.ResultType.LockAlreadyExists)
						{
							WriteOutput.WriteLine("Defragmenting operation could not run because another defragment operation is already running on this computer");
						}
						else if ((Results.Results & DefragResults.ResultType.NotRequired) == DefragResults.ResultType.NotRequired)
						{
							WriteOutput.WriteLine("Defragmenting operation did not find any fragments that could be eliminated");
						}
						else
						{
							WriteOutput.WriteLine("Defragmenting operation completed with no results");
						}
					}

					WriteOutput.Flush();
				}
				catch(Exception Exp)
				{
					if (!RunQuiet)
					{
						Console.Write("\r{0}\r", new string(' ', (DSCmdProc.ConsoleWidth - 2)));
					}

					WriteOutput.WriteLine("ERROR Defragmenting Item {0}", m_FileObject.FullName);
					WriteOutput.WriteLine(Exp.Message);
					WriteOutput.Flush();
				}
				finally
				{
					// Results stays null if RunItemDefragment throws, so it is disposed only when
					// it was assigned.
					if (!object.ReferenceEquals(null, Results))
					{
						Results.Dispose();
					}
				}
			}
			else
			{
				WriteOutput.WriteLine("{0} is not fragmented or can not be defragmented", m_FileObject.FullName);
			}
		}

		public override void DisplayOpSummary(string PrefixIndentString, TextWriter WriteOutput)
		{
			WriteOutput.Write(PrefixIndentString);
			WriteOutput.WriteLine("Defragment {0} {1}", (m_FileObject is FileInfo ? "File" : "Directory"), m_FileObject.FullName);
			WriteOutput.Flush();
		}


		/// <summary>
		/// Redraws the progress line only when the fragment count changes. While the count is at or
		/// above the original it shows the remaining count; otherwise it shows the reduction.
		/// </summary>
		private void WorkVolume_DefragItemUpdate(object sender, DefragItemUpdateEventArgs args)
		{
			FileVolumeData WorkVolume = sender as FileVolumeData;

			if(object.ReferenceEquals(null, WorkVolume))
			{
				return;
			}

			// The field starts at uint.MaxValue, so the first event nearly always prints.
			if(m_LastUpdatedFragmentCount == args.ProgressResults.NewFragmentCount)
			{
				return;
			}

			m_LastUpdatedFragmentCount = args.ProgressResults.NewFragmentCount;

			// The fragment index is shown divided by ten; for example, 257 shows as 25.7.
			float CurrentIndex = (float)args.ProgressResults.FileObj.FragmentIndex;
			CurrentIndex /= (float)10.0;

			Console.Write("\r{0}\r", new string(' ', (DSCmdProc.ConsoleWidth - 2)));
			Console.Write("  Index:{0:N1} - ", CurrentIndex);
			if (args.ProgressResults.NewFragmentCount >= args.ProgressResults.OriginalFragmentCount)
			{
				Console.Write("{0:N0} fragment{1} remaining...", args.ProgressResults.NewFragmentCount, (args.ProgressResults.NewFragmentCount == 1 ? string.Empty : "s"));
			}
			else
			{
				Console.Write("Fragments reduced from {0:N0} to {1:N0}", args.ProgressResults.OriginalFragmentCount, args.ProgressResults.NewFragmentCount);
			}
		}


		private uint m_LastUpdatedFragmentCount = uint.MaxValue;
		private FileSystemInfo m_FileObject;
	}

	internal class DSCmdOpClearFree : DSCmdOp
	{
		/// <summary>
		/// Reads the volume name, uppercased, then either "ALL" or a cluster number. "ALL" becomes
		/// -1, which selects the clear-all mode.
		/// </summary>
		public static DSCmdOpClearFree GetNewOp(DSCmdArgProc ArgProc)
		{
			string VolumeName = string.Empty;

			if (!ArgProc.ArgsLeft)
			{
				throw new DSCmdException("Clear free space cluster volume name not provided");
			}

			if (ArgProc.NextArgIsSwitch)
			{
				throw new DSCmdException("Clear free space cluster volume name not provided");
			}

			VolumeName = ArgProc.NextArg.ToUpper();

			if (!ArgProc.ArgsLeft)
			{
				throw new DSCmdException("Clear free space cluster number not provided");
			}

			if (ArgProc.NextArgIsSwitch)
			{
				throw new DSCmdException("Clear free space cluster number not provided");
			}

			// Peeks first and advances only on a match, so a numeric operand is still there for
			// the numeric parse.
			if (ArgProc.PeekNextArg.ToUpper() == "ALL")
			{
				ArgProc.AdvanceIndex();
				return new DSCmdOpClearFree(VolumeName, -1);
			}

			if (!FSUtil.IsTextValidULong(ArgProc.PeekNextArg, true))
			{
				throw new DSCmdException("Clear free space cluster number not valid");
			}

			ulong ClusterULong = FSUtil.TextULongNumber(ArgProc.NextArg);

			// Values that do not fit in a long are clamped; for example, 2^63 becomes
			// long.MaxValue. This keeps the cluster number non-negative, so it is never read as
			// the clear-all marker.
			if (ClusterULong >= long.MaxValue)
			{
				return new DSCmdOpClearFree(VolumeName, long.MaxValue);
			}

			return new DSCmdOpClearFree(VolumeName, (long)ClusterULong);
		}

		/// <summary>
		/// The base command type comes from the sign of the cluster number: negative means clear
		/// all, otherwise clear one cluster.
		/// </summary>
		public DSCmdOpClearFree(string VolumeName, long ClusterNumber) : base((ClusterNumber < 0 ? ProcCmdType.ClearAllSectors : ProcCmdType.ClearSector))
		{
			m_VolumeName = VolumeName;
			m_ClusterNumber = ClusterNumber;
		}

		public override string OpDispName { get { return "Clear Free Space"; } }

		/// <summary>
		/// Returns silently unless the feature for the selected mode is enabled. Clear-all starts
		/// at cluster 0 with mode -1, and a single clear uses the given cluster with mode 1.
		/// </summary>
		public override void ProcCmd(bool RunQuiet, TextWriter WriteOutput)
		{
			bool ClearAllFunc = m_ClusterNumber < 0;

			if (!FileSLink.AppFeatureSupported(ClearAllFunc ? AppFeature.ClearFreeAll : AppFeature.ClearFreeCluster))
			{
				return;
			}

			// The volume name is tried as a directory first and otherwise as a drive; either way
			// only its root is passed to FileVolumeData.
			DirectoryInfo ClusterRootDI = (Directory.Exists(m_VolumeName) ? new DirectoryInfo(m_VolumeName) : null);
			DriveInfo ClusterDriveDI = (object.ReferenceEquals(null, ClusterRootDI) ? new DriveInfo(m_VolumeName) : null);
			ulong TargetCluster = (ulong)(ClearAllFunc ? 0 : m_ClusterNumber);
			long TargetMode = (ClearAllFunc ? -1 : 1);

			m_WorkVolume = new FileVolumeData(object.ReferenceEquals(null, ClusterRootDI) ? ClusterDriveDI.RootDirectory.Root.ToString() : ClusterRootDI.Root.ToString());

			if (ClearAllFunc)
			{
				Console.Title = string.Format("DSCmd:Clear All Free Space-{0}", m_WorkVolume.DisplayVolumeName);
			}
			else
			{
				Console.Title = string.Format("DSCmd:Clear Free Space Cluster {0}-{1}", (AppOptions.DisplayHexClusters ? "0x" + TargetCluster.ToString("X") : TargetCluster.ToString("N0")), m_WorkVolume.DisplayVolumeName);
			}

			if (ClearAllFunc)
			{
				Console.WriteLine("Clearing all free space on {0}", m_WorkVolume.DisplayVolumeName);
			}
			else
			{
				Console.WriteLine("Clearing free space cluster {0} on {1}...", (AppOptions.DisplayHexClusters ? "0x" + TargetCluster.ToString("X") : TargetCluster.ToString("N0")), m_WorkVolume.DisplayVolumeName);
			}

			if (ClearAllFunc && !RunQuiet)
			{
				m_WorkVolume.ClusterClearUpdate += new FileVolumeData.ClusterClearUpdateFunc(WorkVolume_ClusterClearUpdate);
			}

			try
			{
				ulong? ClearCluster = null;
				byte[] AllocMapBytes;

				// The third argument is the larger of 256 and the cluster count shifted right by
				// 8. For example, 1,000,000 clusters give 3906, while 10,000 clusters give 39,
				// which is raised to 256.
				ClearCluster = m_WorkVolume.ClearFreeSpaceCluster(TargetCluster, TargetMode, (uint)Math.Max(256ul, (m_WorkVolume.ClusterCount >> 8)), out AllocMapBytes);

				// For a single-cluster clear, a returned cluster other than the target counts as
				// failure, and this leads to the "not a free cluster" message.
				if (ClearCluster.HasValue && ((ClearCluster.Value != TargetCluster) && !ClearAllFunc))
				{
					ClearCluster = null;
				}

				if (!RunQuiet)
				{
					Console.Write("\r{0}\r", new string(' ', (DSCmdProc.ConsoleWidth - 2)));
				}

				Console.WriteLine();

				if (ClearCluster.HasValue)
				{
					if (ClearAllFunc)
					{
						WriteOutput.WriteLine("Done clearing all free space on {0}", m_WorkVolume.DisplayVolumeName);
					}
					else
					{
						WriteOutput.WriteLine("Done clearing free space cluster {0} on {1}", (AppOptions.DisplayHexClusters ? "0x" + TargetCluster.ToString("X") : TargetCluster.ToString("N0")), m_WorkVolume.DisplayVolumeName);
					}

					WriteOutput.WriteLine();
				}
				else
				{
					// A null result means clear-all did not finish, or the single target cluster
					// was not free. The method returns without a flush in that case.
					if (ClearAllFunc)
					{
						WriteOutput.WriteLine("Clear all free clusters did not complete - some clusters changed from free to used during the operation." + Environment.NewLine + "Run the clear operation again if sensitive data remains in the free clusters.");
					}
					else
					{
						WriteOutput.WriteLine("Specified cluster number ({0}) is not a free cluster", (AppOptions.DisplayHexClusters ? "0x" + TargetCluster.ToString("X") : TargetCluster.ToString("N0")));
					}

					return;
				}

				WriteOutput.Flush();
			}
			catch (Exception Exp)
			{
				if (!RunQuiet)
				{
					Console.Write("\r{0}\r", new string(' ', (DSCmdProc.ConsoleWidth - 2)));
				}

				Console.WriteLine();
				WriteOutput.WriteLine("ERROR clearing free {0}{1}  {2}", (ClearAllFunc ? "clusters" : "cluster"), Environment.NewLine, Exp.Message);
				WriteOutput.Flush();
			}
		}

		public override void DisplayOpSummary(string PrefixIndentString, TextWriter WriteOutput)
		{
			WriteOutput.Write(PrefixIndentString);

			if (m_ClusterNumber < 0)
			{
				WriteOutput.WriteLine("Clear All Free Space Clusters on {0}", m_VolumeName);
			}
			else
			{
				WriteOutput.WriteLine("Clear Free Space Cluster {0:N0} on {1}", m_ClusterNumber, m_VolumeName);
			}

			WriteOutput.Flush();
		}


		/// <summary>
		/// Progress is the update cluster divided by the volume's cluster count; for example,
		/// 500,000 of 1,000,000 shows 50.00%. The value is capped at 99.99 so it never reads as
		/// complete before the final message.
		/// </summary>
		private void WorkVolume_ClusterClearUpdate(object sender, ClusterClearUpdateEventArgs args)
		{
			Console.Write("\r{0}\r", new string(' ', (DSCmdProc.ConsoleWidth - 2)));

			double PctComplete = args.UpdateClusterNumber;

			PctComplete /= m_WorkVolume.ClusterCount;
			PctComplete *= (double)100.0;

			if (PctComplete >= (double)99.99)
				PctComplete = (double)99.99;

			Console.Write("{0:N2}% complete, clearing cluster #{1}", PctComplete, (AppOptions.DisplayHexClusters ? "0x" + args.UpdateClusterNumber.ToString("X") : args.UpdateClusterNumber.ToString("N0")));
		}

		private string m_VolumeName;
		private long m_ClusterNumber = -1;
		private FileVolumeData m_WorkVolume;
	}
}
