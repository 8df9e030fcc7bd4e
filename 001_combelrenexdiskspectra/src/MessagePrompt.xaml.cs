/*
 * Holds the one help callback shared by every prompt. TriggerHelp passes it the topic name, and
 * while it is null, Help and F1 do nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace com.belrenex.diskspectra
{
    public partial class MessagePrompt : Window
    {
        public delegate void F1MessagePromptHit(string TopicName);
        private static F1MessagePromptHit s_HelpCallback = null;
        public static F1MessagePromptHit F1HelpCallback
        {
            get
            {
                return s_HelpCallback;
            }
            set
            {
                s_HelpCallback = value;
            }
        }
    }
}
