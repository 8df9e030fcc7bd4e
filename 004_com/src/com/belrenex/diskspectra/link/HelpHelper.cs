using System;

namespace com.belrenex.diskspectra.link
{
    /// <summary>Opens the program's help file at its contents, index, search or a topic.</summary>
    public static class HelpHelper
    {
        public static void ShowHelpContextTopic(string HelpFile, string Topic)
        {
            throw new NotImplementedException();
        }

        public static void ShowHelpContents(string HelpFile)
        {
            throw new NotImplementedException();
        }

        public static void ShowHelpIndex(string HelpFile)
        {
            throw new NotImplementedException();
        }

        public static void ShowHelpSearch(string HelpFile)
        {
            throw new NotImplementedException();
        }
    }
}
