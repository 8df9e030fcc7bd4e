/*
 * Console entry point that checks administrator status and the license, parses the arguments, then
 * does exactly one of four things: shows the version header, shows the syntax, shows quick help or
 * runs the commands. The exit code is 0 on success and 1 when there is no administrator, no
 * license or any exception.
 */
using System;
using com.belrenex.diskspectra.link;

namespace com.belrenex.dscmd
{
    class Program
    {
        /// <summary>
        /// Returns false after printing the header and a message only when the license status level
        /// equals AdminVerifyNoAdmin; the two values are compared as integers.
        /// </summary>
        private static bool CheckAdmin()
        {
            // Verify this tool is started by an admin user; if not, show error message and exit
            if ((int)ProcessLicense.AdminLevelStatus.AdminVerifyNoAdmin == (int)DSCmdProc.LicStatus.StatusLevel)
            {
                DSCmdProc.DisplayHeaderLine();
                Console.WriteLine("{0}DSCmd must be run by an administrator account.", Environment.NewLine);
                Console.WriteLine("  Please log on as a user in the Administrators account and try again.{0}", Environment.NewLine);
                return false;
            }
            return true;
        }

        static int Main(string[] args)
        {
            try
            {
                if (!CheckAdmin())
                {
                    return 1;
                }

                // Without a license only the quick help is printed, and the run counts as failed.
                if(AppLicenseLevel.NoLicense == FileSLink.LicenseLevel)
                {
                    // No license, just display syntax and exit
                    DSCmdProc.DisplayQuickHelp();
                    return 1;
                }

                DSCmdProc TheProcessor = new DSCmdProc(new DSCmdArgProc(args));

                // The flags are checked in a fixed order, so a version request wins over syntax,
                // help and command processing.
                if(TheProcessor.ShowVersion)
                {
                    DSCmdProc.DisplayHeaderLine();
                }
                else if(TheProcessor.ShowSyntax)
                {
                    DSCmdProc.DisplaySyntax();
                }
                else if (TheProcessor.ShowHelp)
                {
                    DSCmdProc.DisplayQuickHelp();
                }
                else
                {
                    TheProcessor.ProcessCmds();
                }
            }
            catch (DSCmdException ErrDesc)
            {
                // Display error to console
                Console.WriteLine();
                // A DSCmdException gets the quick help printed before its message, while other
                // exceptions print only their message.
                DSCmdProc.DisplayQuickHelp();
                Console.WriteLine();
                Console.WriteLine("{0}{0}ERROR: {1}{0}{0}", Environment.NewLine, ErrDesc.Message);
                Console.WriteLine();
                return 1;
            }
            catch (Exception ErrDesc)
            {
                // Display error to console
                Console.WriteLine("{0}{0}!! ERROR: An error occurred while processing your request.{0}{1}{0}{0}", Environment.NewLine, ErrDesc.Message);
                return 1;
            }

            // No errors
            return 0;
        }
    }
}
