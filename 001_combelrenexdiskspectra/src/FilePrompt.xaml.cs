/*
 * Shows a modal prompt for a file path and, when a name label is passed, a name, plus one check
 * box for each option text. The OK button is enabled only while each required text is non-empty
 * after trimming, and CheckOKButton re-evaluates this when the texts change. The browse button
 * opens the caller's file dialog, starting from the current path. After OK sets the dialog result,
 * the caller reads SelectedFile, SelectedName and OptionChecked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Asks for a file, chosen with the given file dialog, and, when a name label is given, a
    /// name; the option texts become check boxes read by OptionChecked.
    /// </summary>
    public partial class FilePrompt : Window
    {
        private bool m_FileRequired;
        private bool m_NameRequired;
        private System.Windows.Forms.FileDialog m_FileDialog;
        private string m_HelpTopic;

        public FilePrompt(string TitleText, string PromptStr, string FileLabelText, string NameLabelText,
                            string InitialFile, string InitialName, bool FileRequired, bool NameRequired,
                            System.Windows.Forms.FileDialog FileDialog, string HelpTopic, string[] OptionTexts, bool[] OptionsChecked)
        {
            InitializeComponent();
            Title = TitleText;
            PromptText.Text = PromptStr;
            FileLabel.Text = FileLabelText;
            FileInput.Text = InitialFile;
            // Without a name label there is no name field.
            if (ReferenceEquals(null, NameLabelText))
            {
                NameLabel.Visibility = NameInput.Visibility = Visibility.Collapsed;
            }
            else
            {
                NameLabel.Text = NameLabelText;
                NameInput.Text = InitialName;
            }
            // A null OptionTexts adds no boxes. Option states pair with texts by index, so a null
            // or shorter OptionsChecked leaves the remaining boxes unchecked.
            for (int Index = 0; !ReferenceEquals(null, OptionTexts) && Index < OptionTexts.Length; Index++)
            {
                OptionsPanel.Children.Add(new CheckBox() { Content = OptionTexts[Index], Margin = new Thickness(0, 0, 0, 4),
                    IsChecked = !ReferenceEquals(null, OptionsChecked) && Index < OptionsChecked.Length && OptionsChecked[Index] });
            }
            m_FileRequired = FileRequired;
            m_NameRequired = NameRequired;
            m_FileDialog = FileDialog;
            m_HelpTopic = HelpTopic;
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, F1HelpExecuted));
            // This runs after the required flags are stored because it reads them, so the first OK
            // state reflects the initial texts.
            CheckOKButton();
        }

        internal string SelectedFile { get { return FileInput.Text.Trim(); } }

        internal string SelectedName { get { return NameInput.Text.Trim(); } }

        /// <summary>
        /// Index follows the order of OptionTexts, since the boxes were added in that order.
        /// </summary>
        internal bool OptionChecked(int Index)
        {
            return ((CheckBox)OptionsPanel.Children[Index]).IsChecked == true;
        }

        private void F1HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowHelpContextTopic("DiskSpectraHelp.chm", m_HelpTopic);
        }

        private void CheckOKButton()
        {
            // Example: the file is required, the name is not, and the file text is three spaces.
            // SelectedFile is then empty, so OK stays disabled whatever the name holds.
            OKButton.IsEnabled = (!m_FileRequired || (SelectedFile.Length > 0)) && (!m_NameRequired || (SelectedName.Length > 0));
        }

        private void Input_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckOKButton();
        }

        private void FileBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a non-empty path seeds the dialog; otherwise it keeps whatever FileName it
            // already had.
            if (SelectedFile.Length > 0)
            {
                m_FileDialog.FileName = SelectedFile;
            }
            if (m_FileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                FileInput.Text = m_FileDialog.FileName;
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
