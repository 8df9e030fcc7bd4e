/*
 * Parses the command-line arguments into run options and operations, then runs the first
 * operation, and prints the banner, quick help and syntax text for the console tool. A static
 * constructor builds the list of allowed commands from the application's feature support, and the
 * syntax display and the clear/find checks read that list. An instance must call ProcessCmds,
 * which first runs LoadCmdOps to set the option flags and collect operations, and only then reads
 * those flags to drive the header, summary, priority and output writer. Operation output goes to
 * the /Out file when one was given, and otherwise to standard output.
 */
using com.belrenex.diskspectra;
using com.belrenex.diskspectra.link;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace com.belrenex.dscmd
{
    /// <summary>
    /// Class that carries out operations requested
    /// </summary>
    class DSCmdProc
    {
        //Collection of user placed ops
        private List<DSCmdOp> m_CmdOps = new List<DSCmdOp>();
        //Constructed argument processor instance
        private DSCmdArgProc m_ArgProc;
        //File name for optional output file
        private FileInfo m_OutputFile = null;

        /// <summary>
        /// Constructor for the SC Cmd Processor
        /// </summary>
        /// <param name="ArgProc">Arg listing with cmds</param>
        public DSCmdProc(DSCmdArgProc ArgProc)
        {
            // The argument processor is shared with DSCmdOp.LoadNextOp, so both advance the same
            // argument position while the operations are loaded.
            m_ArgProc = ArgProc;
        }

        /// <summary>
        /// Static constructor for DSCmd Proc.
        /// </summary>
        static DSCmdProc()
        {
            // Runs once before any static member is used, so every instance and static display
            // method sees the same license status and command list.
            s_LicStatus = FileSLink.AppLicenseStatus;
            s_ValidCmds = new List<ProcCmdType>();
            s_ValidCmds.Add(ProcCmdType.FileDetail);
            // Each command is added only when its feature is supported; file detail is always
            // allowed.
            if (FileSLink.AppFeatureSupported(AppFeature.ClearFreeAll))
            {
                s_ValidCmds.Add(ProcCmdType.ClearAllSectors);
            }
            if (FileSLink.AppFeatureSupported(AppFeature.ClearFreeCluster))
            {
                s_ValidCmds.Add(ProcCmdType.ClearSector);
            }
            if (FileSLink.AppFeatureSupported(AppFeature.DefragFile))
            {
                s_ValidCmds.Add(ProcCmdType.DefragFile);
            }
            if (FileSLink.AppFeatureSupported(AppFeature.FragmentSearch))
            {
                s_ValidCmds.Add(ProcCmdType.FindFragments);
                // Hard link, size ratio and stream searches need both fragment search and
                // link/stream support, so with link/stream support but no fragment search none of
                // these are offered.
                if (FileSLink.AppFeatureSupported(AppFeature.LinkAndStreams))
                {
                    s_ValidCmds.Add(ProcCmdType.FindHardLinks);
                    s_ValidCmds.Add(ProcCmdType.FindSizeRatio);
                    s_ValidCmds.Add(ProcCmdType.FindStreams);
                    // Quota ratio search needs all three nested features: fragment search,
                    // link/stream support and quota support.
                    if (FileSLink.AppFeatureSupported(AppFeature.QuotaSupport))
                    {
                        s_ValidCmds.Add(ProcCmdType.FindQuotaRatio);
                    }
                }
            }
        }

        /// <summary>
        /// Gets my current processing license status
        /// </summary>
        static public LicenseStatus LicStatus
        {
            get { return s_LicStatus; }
        }

        /// <summary>
        /// Gets status that the Clear ops are enabled
        /// </summary>
        static public bool ClearOpsValid
        {
            // True when either clear variant was enabled by the static constructor; the syntax
            // text shows one /Clear entry for both.
            get { return ValidCmds.Contains(ProcCmdType.ClearAllSectors) ||
                         ValidCmds.Contains(ProcCmdType.ClearSector); }
        }

        /// <summary>
        /// Gets status that the Find ops are enabled
        /// </summary>
        static public bool FindOpsValid
        {
            get
            {
                // True when at least one find type is allowed, so /Find appears in the syntax text
                // even if only fragment search is supported.
                return ValidCmds.Contains(ProcCmdType.FindFragments) ||
                       ValidCmds.Contains(ProcCmdType.FindHardLinks) ||
                       ValidCmds.Contains(ProcCmdType.FindQuotaRatio) ||
                       ValidCmds.Contains(ProcCmdType.FindSizeRatio) ||
                       ValidCmds.Contains(ProcCmdType.FindStreams);
            }
        }

        /// <summary>
        /// Gets the console window width; Mono gives 0 when the output is redirected, which counts
        /// as 80 columns
        /// </summary>
        static internal int ConsoleWidth
        {
            // Any width of 5 or less is replaced with 80; for example, a reported width of 0 gives
            // 80.
            get { return (Console.WindowWidth > 5) ? Console.WindowWidth : 80; }
        }

        /// <summary>
        /// Provides for display of the header line if valid support
        /// </summary>
        static internal void DisplayHeaderLine()
        {
            DateTime SysNow = DateTime.Now;
            Console.WriteLine();
            // The version shown is the product version of the assembly that contains FileSLink,
            // not the version of this executable.
            Console.WriteLine("DSCmd - Command Line Utility for Disk Spectra(tm){0}        {1} ver {2}",
                              Environment.NewLine,
                              FSUtil.GetLicenseDisplayString(),
                              FileVersionInfo.GetVersionInfo(Assembly.GetAssembly(typeof(FileSLink)).Location).ProductVersion.ToString());
            if (SysNow.Year > 2011)
            {
                Console.WriteLine("Copyright(C) {0}-{1} Example Labs Inc.  All Rights Reserved.",
                    2011, SysNow.Year);
            }
            else
            {
                Console.WriteLine("Copyright(C) {0} Example Labs Inc.  All Rights Reserved.", 2011);
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Display small quick help info on how to get command line syntax
        /// </summary>
        static internal void DisplayQuickHelp()
        {
            DisplayHeaderLine();
            // An unlicensed machine gets the license message instead of the hint, and the method
            // returns early.
            if (FileSLink.LicenseLevel == AppLicenseLevel.NoLicense)
            {
                Console.WriteLine("Disk Spectra is not licensed on this computer.");
                Console.WriteLine("  Please acquire a trial license or register a license key.");
                Console.WriteLine();
                return;
            }
            else
            {
                Console.WriteLine("{0}Use DSCmd /? to get help/syntax information{0}", Environment.NewLine);
            }
        }

        /// <summary>
        /// Display syntax info. to the console
        /// </summary>
        static internal void DisplaySyntax()
        {
            DisplayHeaderLine();
            DisplaySyntaxInfo();
        }

        //Writes the option summary info to the specified output
        private void WriteSummaryInfo(TextWriter OutWriter, string BorderString, DSCmdOp WorkOp)
        {
            OutWriter.WriteLine(BorderString);
            OutWriter.WriteLine("Summary");
            OutWriter.WriteLine("         Operation = {0}", WorkOp.OpDispName);
            // m_RunQuiet, m_RunLow and m_RunIdle are set by LoadCmdOps, so the summary shows the
            // parsed options only when it is written after loading.
            OutWriter.WriteLine("        Quiet Mode = {0}", m_RunQuiet ? "Yes" : "No");
            // Idle is reported instead of low because /Idle sets both flags; the low flag alone
            // gives "Low Priority = Yes".
            if (m_RunLow)
            {
                if (m_RunIdle)
                    OutWriter.WriteLine(" Run Idle Priority = Yes");
                else
                    OutWriter.WriteLine("  Run Low Priority = Yes");
            }
            else
                OutWriter.WriteLine("  Run Low Priority = No");
            OutWriter.WriteLine();
            OutWriter.WriteLine("  Operation Details");
            // The operation writes its own detail lines with a four-space indent under the
            // heading.
            WorkOp.DisplayOpSummary("    ", OutWriter);
            OutWriter.WriteLine(BorderString);
        }


        /// <summary>
        /// Display syntax info. to the console
        /// </summary>
        static internal void DisplaySyntaxInfo()
        {
            List<ProcCmdType> Cmds = ValidCmds;
            // Operation syntax appears only when at least one of defrag, clear or find is allowed;
            // otherwise only item detail and help are listed.
            bool OpEnabled = Cmds.Contains(ProcCmdType.DefragFile) ||
                             ClearOpsValid ||
                             FindOpsValid;
            Console.WriteLine();
            // The license check returns before any syntax is printed, so an unlicensed user sees
            // only the header and the license message.
            if (FileSLink.LicenseLevel == AppLicenseLevel.NoLicense)
            {
                Console.WriteLine("Disk Spectra is not licensed on this computer.");
                Console.WriteLine("  Please acquire a trial license or register a license key.");
                Console.WriteLine();
                return;
            }
            Console.WriteLine(" Syntax:");
            Console.WriteLine("      DSCmd {File | Folder Name}         (Displays item detail)");
            // The operation form of the command line is listed only when some operation is
            // allowed.
            if (OpEnabled)
                Console.WriteLine("   or DSCmd operation op-parms [options] (Performs the requested operation)");
            Console.WriteLine("   or DSCmd /?                           {Shows this syntax help)");
            Console.WriteLine();
            // The operations, options and per-operation parameters are all skipped when no
            // operation is allowed, since none of the options apply to item detail alone.
            if (OpEnabled)
            {
                Console.WriteLine("  Operations:");
                if (Cmds.Contains(ProcCmdType.DefragFile))
                    Console.WriteLine("      /Defrag - Defragments the specified item");
                if (ClearOpsValid)
                    Console.WriteLine("      /Clear  - Clears a specified free space cluster or all free space");
                if (FindOpsValid)
                    Console.WriteLine("      /Find   - Finds and displays items meeting specified criteria");
                Console.WriteLine();
                Console.WriteLine("  Options:");
                Console.WriteLine("      /Quiet      - Show operation start/stop information only; no progress");
                Console.WriteLine("      /Low        - Run in low priority");
                Console.WriteLine("      /Idle       - Run in extra-low (idle) priority");
                Console.WriteLine("      /Summary    - Display option summary before running the operation");
                Console.WriteLine("      /Nohead     - Suppress the header/banner information before running ops");
                Console.WriteLine("      /Out {File} - Writes operation output to the specified file");
                Console.WriteLine();
                Console.WriteLine("  Operation Parameters (op-parms):");
                if (Cmds.Contains(ProcCmdType.DefragFile))
                {
                    Console.WriteLine("      /Defrag {ItemName}");
                    Console.WriteLine("          {ItemName} specifies the file or folder to defragment");
                    Console.WriteLine();
                }

                if (ClearOpsValid)
                {
                    Console.WriteLine("      /Clear {VolumeName} {ALL | ClusterNumber}");
                    Console.WriteLine("          {VolumeName}    specifies the volume (drive) to clear clusters on");
                    Console.WriteLine("          {ClusterNumber} specifies the free space cluster number to clear");
                    Console.WriteLine("          {ALL}           Clear all free space clusters");
                    Console.WriteLine();
                }
                if (FindOpsValid)
                {
                    Console.WriteLine("      /Find [StartingFolder] {/Type typeparm} [/Subdirs]");
                    Console.WriteLine("          [StartingFolder] Base folder for the search (optional)");
                    Console.WriteLine("          [/Subdirs]       Search sub-folders also (optional)");
                    Console.WriteLine("          {/Type}          Type of find to perform");
                    Console.WriteLine("          typeparm         Type specific parameter");
                    Console.WriteLine("              Find Types:");
                    Console.WriteLine("                /Fragments Items with a minimum fragment index");
                    Console.WriteLine("                           typeparm = Min fragment index");
                    Console.WriteLine("                /Links     Items with a minimum number of hard links");
                    Console.WriteLine("                           typeparm = Min hard link count");
                    Console.WriteLine("                /Streams   Items with a minimum number of altername streams");
                    Console.WriteLine("                           typeparm = Min alt data stream count");
                    Console.WriteLine("                /MinSize   Items with a minimum size ratio");
                    Console.WriteLine("                           typeparm = Min size ratio");
                    Console.WriteLine("                /MaxSize   Items with a maximum size ratio");
                    Console.WriteLine("                           typeparm = Max size ratio");
                    Console.WriteLine("                /MinQuota  Items with a minimum quota ratio");
                    Console.WriteLine("                           typeparm = Min quota ratio");
                    Console.WriteLine("                /MaxQuota  Items with a maximum quota ratio");
                    Console.WriteLine("                           typeparm = Max quota ratio");
                    Console.WriteLine("                (NOTE: Quota searchs only valid on volumes with quotas enabled)");
                    Console.WriteLine();
                }
            }
        }

        //Private log processing vars
        private bool m_RunQuiet = false;
        /// <summary>
        /// These flags start at their defaults and are changed only by LoadCmdOps.
        /// </summary>
        private bool m_ShowSummary = false;
        private bool m_ShowHeader = true;
        private bool m_RunLow = false;
        private bool m_RunIdle = false;
        //License status 
        private static LicenseStatus s_LicStatus;
        //Valid cmds list
        private static List<ProcCmdType> s_ValidCmds;

        /// <summary>
        /// Gets list of valid cmd ops for this run
        /// </summary>
        static public List<ProcCmdType> ValidCmds
        {
            get { return s_ValidCmds; }
        }

        /// <summary>
        /// True if asking for version info
        /// </summary>
        public bool ShowVersion
        {
            // The version request applies only when the "ver" switch is the only argument; with
            // any other argument it is false.
            get { return m_ArgProc.ContainsSwitch("ver", false) && (m_ArgProc.ArgCount == 1); }
        }

        /// <summary>
        /// True if asking for help (no cmds)
        /// </summary>
        public bool ShowHelp
        {
            // Help is shown only when no arguments were given at all.
            get { return (m_ArgProc.ArgCount == 0); }
        }

        /// <summary>
        /// True if asking for syntax
        /// </summary>
        public bool ShowSyntax
        {
            // The "?" switch counts wherever it appears among the arguments, with no limit on the
            // argument count.
            get { return m_ArgProc.ContainsSwitch("?", false); }
        }

        /// <summary>
        /// Carry out the User's request
        /// </summary>
        /// <returns>TRUE on success, FALSE on failure</returns>
        public bool ProcessCmds()
        {
            // Must run before the flags below are read, because it sets the header, summary, quiet
            // and priority options and fills m_CmdOps.
            LoadCmdOps();
            //At least one op required
            if (m_CmdOps.Count < 1)
            {
                // Returns false before the header is shown or any writer is opened, so nothing
                // else is printed.
                Console.WriteLine("{0}!!No operations provided.{0}", Environment.NewLine);
                return false;
            }
            //Header and banner?
            if (m_ShowHeader)
            {
                // Console.Clear throws IOException when the console is not available for clearing,
                // for example when output is redirected; the error is ignored so that the header
                // still prints.
                try
                {
                    Console.Clear();
                }
                catch (IOException)
                {
                }
                DisplayHeaderLine();
            }

            //Only one op
            if (m_CmdOps.Count > 1)
                Console.WriteLine("{0}NOTE: Multiple operations are not supported, only the '{1}' will be executed.{0}",
                                  Environment.NewLine, m_CmdOps[0].OpDispName);
            // Only the first loaded operation runs; any later ones were parsed only to raise the
            // note above.
            DSCmdOp WorkOp = m_CmdOps[0];
            //Save off console title string 
            string OldConTitle = Console.Title;
            //File the basic stdout stream writer
            TextWriter StdOutWriter = new StreamWriter(Console.OpenStandardOutput());
            //Open the output file (if any)
            TextWriter OutWriter = (m_OutputFile == null) ? null : new StreamWriter(m_OutputFile.FullName);
            // The title and writers are handled in the finally block, so the title is restored and
            // buffered output flushed even if the operation throws; the exception still
            // propagates, and true is returned only on normal completion.
            try
            {
                //If user wants the summary info
                if (m_ShowSummary)
                {
                    // The console border fits the window: a width of 120 gives 118 dashes, and a
                    // reported width of 0 counts as 80 and gives 78.
                    WriteSummaryInfo(StdOutWriter, new string('-', ConsoleWidth - 2), WorkOp);
                    StdOutWriter.Flush();                  
                    if (OutWriter != null)
                    {
                        // The output file gets its own copy of the summary with a fixed 79-dash
                        // border, because the file has no window width.
                        WriteSummaryInfo(OutWriter, new string('-', 79), WorkOp);
                        OutWriter.Flush();
                    }
                }
                
                //Run low/idle if requested
                if (m_RunLow)
                {
                    //Get the current process
                    Process ThisProc = Process.GetCurrentProcess();
                    //Change the priority class to the indicated level
                    ThisProc.PriorityClass = m_RunIdle ? ProcessPriorityClass.Idle : ProcessPriorityClass.BelowNormal;
                }
                //Run the operation
                WorkOp.ProcCmd(m_RunQuiet, OutWriter == null ? StdOutWriter : OutWriter);
            }
            finally
            {
                //Restore the console title
                Console.Title = OldConTitle;
                // The output file is flushed and disposed so its contents are written out;
                // otherwise the stdout writer only needs flushing.
                if (OutWriter != null)
                {
                    OutWriter.Flush();
                    OutWriter.Dispose();
                }
                else
                    StdOutWriter.Flush();
            }
            // Reached only when the operation returned without throwing.
            return true;
        }

        //Load cmd ops
        private void LoadCmdOps()
        {
            // Reads arguments left to right until none remain; option switches set flags, and
            // anything else, including operation switches such as /Defrag, is passed to
            // DSCmdOp.LoadNextOp, which is expected to read its own parameters.
            while (m_ArgProc.ArgsLeft)
            {
                // Only switch arguments can be options; a plain argument goes straight to
                // LoadNextOp.
                if (m_ArgProc.NextArgIsSwitch)
                {
                    string OutputName = null;
                    // Matching ignores case, and each option has a short and a long form, such as
                    // /Q and /QUIET.
                    switch (m_ArgProc.PeekNextArg.ToUpper())
                    {
                        case "/L":
                        case "/LOW":
                            m_RunLow = true;
                            m_ArgProc.AdvanceIndex();
                            continue;
                        case "/I":
                        case "/IDLE":
                            // Idle also sets the low flag, because ProcessCmds changes priority
                            // only when the low flag is set and then chooses idle over below
                            // normal.
                            m_RunLow = m_RunIdle = true;
                            m_ArgProc.AdvanceIndex();
                            continue;
                        case "/Q":
                        case "/QUIET":
                            m_RunQuiet = true;
                            m_ArgProc.AdvanceIndex();
                            continue;
                        case "/N":
                        case "/NOHEAD":
                            m_ShowHeader = false;
                            m_ArgProc.AdvanceIndex();
                            continue;
                        case "/O":
                        case "/OUT":
                            // The /Out switch is consumed first so that the file name, if any, is
                            // the next argument.
                            m_ArgProc.AdvanceIndex();
                            // A missing name, or a switch right after /Out, leaves OutputName
                            // null; the code then skips the file setup and passes the following
                            // argument to LoadNextOp.
                            if (m_ArgProc.ArgsLeft && !m_ArgProc.NextArgIsSwitch)
                                OutputName = m_ArgProc.NextArg;
                            // Unlike the other options, /Out leaves the switch statement so that
                            // the file name can be checked below.
                            break;
                        case "/S":
                        case "/SUMMARY":
                            m_ShowSummary = true;
                            m_ArgProc.AdvanceIndex();
                            continue;
                    }
                    //Output file setup
                    if (!String.IsNullOrEmpty(OutputName))
                    {
                        //Already have an output file
                        if (m_OutputFile != null)
                            Console.WriteLine("NOTE: Second output file name is ignored!");
                        //Invalid file name?
                        else if (Directory.Exists(OutputName))
                            Console.WriteLine("ERROR: Output file name ({0}) already exists as a folder!",
                                              OutputName);
                        //Save off our output file name...
                        else
                            m_OutputFile = new FileInfo(OutputName);
                        // Each branch above has handled the given name, so the loop moves on
                        // without loading an operation; only the first valid name is kept, and a
                        // name that is an existing folder is rejected with an error.
                        continue;
                    }
                }
                //Not a switch...
                m_CmdOps.Add(DSCmdOp.LoadNextOp(m_ArgProc));
            }
        }
    }
}
