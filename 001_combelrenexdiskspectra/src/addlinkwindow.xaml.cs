/*
 * Collects a target folder and/or a file name for creating a link, then hands them back to the
 * caller through SelectedFolder and SelectedName. The constructor only stores the texts and
 * initial values. Window_Loaded hides each input group whose prompt text is empty and fills the
 * rest. CheckOKButton runs again after every edit, browse or focus change and enables OK only
 * while the visible inputs are valid. For hard links it also requires an existing folder on the
 * same volume as the initial folder. OKButton_Click stores the trimmed results and closes the
 * dialog with DialogResult true.
 */
using System;
using System.Windows.Input;
using System.IO;
using com.belrenex.diskspectra.forms;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Interaction logic for AddLinkWindow.xaml
    /// </summary>
    public partial class AddLinkWindow : System.Windows.Window
    {
        /// <summary>
        /// An empty or null prompt text hides its controls in Window_Loaded and also skips its
        /// validation in CheckOKButton.
        /// </summary>
        private string m_PromptText;
        private string m_TitleText;
        private string m_FolderSelectText;
        private string m_NameSelectText;
        private string m_FolderName;
        private string m_NameText;
        private string m_FolderLocationPrompt;

        /// <summary>
        /// Bound to ApplicationCommands.Help in Window_Loaded, so pressing F1 opens this fixed help
        /// topic.
        /// </summary>
        private void F1HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowHelpContextTopic("DiskSpectraHelp.chm", "Add_File_Hard_Link");
        }

        /// <summary>
        /// When true, CheckOKButton adds the drive-letter, folder-existence and same-volume checks.
        /// </summary>
        private bool m_HardLink;
        /// <summary>
        /// Only OKButton_Click sets these, so they stay empty when the dialog is cancelled.
        /// </summary>
        private string m_SelectedFolder = string.Empty;
        private string m_SelectedName = string.Empty;

        /// <summary>
        /// Values are only stored here; the controls are filled later in Window_Loaded.
        /// </summary>
        public AddLinkWindow(string TitleName,
                                bool HardLink,
                                string PromptText,
                                string FolderSelectText,
                                string NameSelectText,
                                string InitialFolder,
                                string InitialName,
                                string ShowFolderLocationPrompt)
        {
            m_TitleText = TitleName;
            m_HardLink = HardLink;
            m_PromptText = PromptText;
            m_FolderSelectText = FolderSelectText;
            m_NameSelectText = NameSelectText;
            m_FolderName = InitialFolder;
            m_NameText = InitialName;
            m_FolderLocationPrompt = ShowFolderLocationPrompt;
            InitializeComponent();
        }

        /// <summary>
        /// The name input is handled after the folder input, so when both are shown the name input
        /// receives the initial focus.
        /// </summary>
        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Title = m_TitleText;
            System.Windows.UIElement UIToFocus = null;

            // Prompt field
            if (string.IsNullOrEmpty(m_PromptText))
            {
                OperationText.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                OperationText.Text = m_PromptText;
            }

            // Add F1 access
            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, F1HelpExecuted));

            // Folder name input
            if (string.IsNullOrEmpty(m_FolderSelectText))
            {
                FolderPrompt.Visibility = System.Windows.Visibility.Collapsed;
                FolderInput.Visibility = System.Windows.Visibility.Collapsed;
                FolderBrowseButton.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                FolderPrompt.Text = m_FolderSelectText;
                FolderInput.Text = m_FolderName;
                UIToFocus = FolderInput;
            }

            // File name input
            if (string.IsNullOrEmpty(m_NameSelectText))
            {
                NamePrompt.Visibility = System.Windows.Visibility.Collapsed;
                NameInput.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                NamePrompt.Text = m_NameSelectText;
                NameInput.Text = m_NameText;
                UIToFocus = NameInput;
            }

            // Validates the initial values once, so the OK button and the error line match them
            // before the user types anything.
            CheckOKButton();

            // Stays null when both input groups are hidden; otherwise the control gets both
            // logical and keyboard focus.
            if(!object.ReferenceEquals(null, UIToFocus))
            {
                UIToFocus.Focus();
                Keyboard.Focus(UIToFocus);
            }
        }

        /// <summary>
        /// Once OK is clicked, this ends with a backslash whenever it is not empty.
        /// </summary>
        internal string SelectedFolder
        {
            get
            {
                return m_SelectedFolder;
            }
        }

        internal string SelectedName
        {
            get
            {
                return m_SelectedName;
            }
        }


        /// <summary>
        /// Recomputes the OK button state and the error line from the current text of the inputs.
        /// </summary>
        private void CheckOKButton()
        {
            // Text and focus handlers can fire before the window has loaded; Window_Loaded calls
            // this again after it fills the controls.
            if (!IsLoaded)
            {
                // Defer this until window is loaded
                return;
            }

            // An incomplete input clears bSelected and disables OK without a message, while a
            // non-empty Error also shows text to the user.
            bool bSelected = true;
            string Error = string.Empty;
            
            if (!string.IsNullOrEmpty(m_FolderSelectText))
            {
                string SelectedFolder = FolderInput.Text.Trim();

                if (string.IsNullOrEmpty(SelectedFolder))
                {
                    bSelected = false;
                }
                else if (SelectedFolder.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                {
                    bSelected = false;
                }
                else if (m_HardLink)
                {
                    // A bare drive such as "D:" becomes "D:\". An input of "D", "ab" or "1:"
                    // fails. Inputs of three or more characters skip this check.
                    if (SelectedFolder.Length < 3)
                    {
                        if (SelectedFolder.Length < 2)
                        {
                            bSelected = false;
                        }
                        else if (SelectedFolder[1] != ':')
                        {
                            bSelected = false;
                        }
                        else if (!char.IsLetter(SelectedFolder[0]))
                        {
                            bSelected = false;
                        }
                        if (bSelected)
                        {
                            SelectedFolder += '\\';
                        }
                    }

                    if (bSelected)
                    {
                        // The existence and volume checks wait until the name input has focus or
                        // text, so no error appears while the folder is still being typed.
                        if(NameInput.IsFocused || !string.IsNullOrEmpty(NameInput.Text))
                        {
                            if(!Directory.Exists(SelectedFolder))
                            {
                                Error = string.Format("Folder '{0}' does not exist.{1}Please select an existing folder.{1}New folders can be created using the 'Select...' button", SelectedFolder, Environment.NewLine);
                            }
                            else if (!string.Equals(SelectedFolder.Substring(0, 3), m_FolderName.Substring(0, 3), StringComparison.OrdinalIgnoreCase))
                            {
                                Error = string.Format("Hard file links require linking to a location on the same volume.{1}Please select a folder location on {0}", m_FolderName.Substring(0, 3), Environment.NewLine);
                            } 
                        }
                    }
                }
            }

            // Emptiness is tested on the trimmed name, but invalid characters are tested on the
            // untrimmed text.
            if (!string.IsNullOrEmpty(m_NameSelectText))
            {
                if (string.IsNullOrEmpty(NameInput.Text.Trim()))
                {
                    bSelected = false;
                }
                else if (NameInput.Text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    bSelected = false;
                }
            }

            // OK is enabled only when the inputs are complete and no error message is pending.
            OKButton.IsEnabled = bSelected && string.IsNullOrEmpty(Error);
            SelectionError.Text = Error;

            if (string.IsNullOrEmpty(Error))
            {
                SelectionError.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                SelectionError.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void OKButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // This reads the folder text even when the folder group is hidden; in that case it
            // holds whatever the control contains.
            m_SelectedFolder = FolderInput.Text.Trim();
            m_SelectedName = NameInput.Text.Trim();

            // "C:\Temp" becomes "C:\Temp\", so the stored folder always ends with a separator. An
            // empty folder is left as it is.
            if (m_SelectedFolder.Length > 0 && m_SelectedFolder[m_SelectedFolder.Length - 1] != '\\')
            {
                m_SelectedFolder += '\\';
            }
            // In WPF, setting DialogResult closes the window, and ShowDialog then returns true.
            DialogResult = true;
        }

        /// <summary>
        /// Revalidates on every keystroke.
        /// </summary>
        private void FolderInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            CheckOKButton();
        }

        private void NameInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            CheckOKButton();
        }

        /// <summary>
        /// The picker starts from the current text. The text is replaced only when the picker
        /// returns true, and that change fires TextChanged and revalidation.
        /// </summary>
        private void FolderBrowseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string SelFolder = FolderInput.Text;
            if (FormsHelper.PromptFolderLocation(m_FolderLocationPrompt, true, ref SelFolder))
            {
                FolderInput.Text = SelFolder;
            }
        }

        /// <summary>
        /// Focusing the name input is the condition that turns on the hard-link folder checks, so
        /// they run at that moment.
        /// </summary>
        private void NameInput_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            CheckOKButton();
        }
    }
}
