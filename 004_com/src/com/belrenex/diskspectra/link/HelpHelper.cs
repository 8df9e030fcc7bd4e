/*
 * Each public method resolves the help file name against the application's base directory through
 * HelpPath, then passes it to Windows Forms Help.ShowHelp with a navigator and no parent control.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// Opens the program's help file, which lies beside the program, at its contents, index,
    /// search or a topic.
    /// </summary>
    public static class HelpHelper
    {
        private static string HelpPath(string HelpFile)
        {
            // Using the base directory rather than the current directory finds the file wherever
            // the process was started from; a rooted HelpFile replaces the base directory
            // entirely.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, HelpFile);
        }

        public static void ShowHelpContextTopic(string HelpFile, string Topic)
        {
            Help.ShowHelp(null, HelpPath(HelpFile), HelpNavigator.Topic, Topic);
        }

        public static void ShowHelpContents(string HelpFile)
        {
            Help.ShowHelp(null, HelpPath(HelpFile), HelpNavigator.TableOfContents);
        }

        public static void ShowHelpIndex(string HelpFile)
        {
            Help.ShowHelp(null, HelpPath(HelpFile), HelpNavigator.Index);
        }

        public static void ShowHelpSearch(string HelpFile)
        {
            Help.ShowHelp(null, HelpPath(HelpFile), HelpNavigator.Find, string.Empty);
        }
    }
}
