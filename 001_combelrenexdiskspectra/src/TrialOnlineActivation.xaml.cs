using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Interaction logic for TrialOnlineActivation.xaml
    /// </summary>
    public partial class TrialOnlineActivation : Window
    {
        private string m_EnteredCode = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        public TrialOnlineActivation()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Get the activation code.
        /// </summary>
        public string ActivationCode
        {
            get
            {
                return m_EnteredCode;
            } // get
        }

        /// <summary>
        /// Event handler for handling changes to the entered activation code.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ActivationCodeEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            string UserEntryString = ActivationCodeEntry.Text.Trim();

            // A code needs at least 10 characters after trimming before Activate is enabled.
            ActivateButton.IsEnabled = (UserEntryString.Length >= 10);
        } // private void ActivationCodeEntry_TextChanged(object sender, TextChangedEventArgs e)

        /// <summary>
        /// Handle clicks from the Activate Button.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            m_EnteredCode = ActivationCodeEntry.Text.Trim();
            // Setting DialogResult on a modal window closes it; Hide also covers a window that was
            // not shown modally.
            DialogResult = true;
            Hide();
        } // private void ActivateButton_Click(object sender, RoutedEventArgs e)

        /// <summary>
        /// Handle an executed event for showing our help file.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void F1HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
           HelpHelper.ShowHelpContextTopic("DiskSpectraHelp.chm", "Manual_Trial_Activation_Window");
        } // end F1HelpExecuted

        /// <summary>
        /// Handle clicks from the Close Button.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            string UserEntryString = ActivationCodeEntry.Text.Trim();

            // Uses the same 10-character threshold as the Activate button, so the prompt appears
            // only when a code could have been activated.
            if (UserEntryString.Length >= 10)
            {
                // The default button is No, so pressing Enter keeps the dialog open.
                if (MessageBox.Show("Closing this window without activating the trial license with the entered code will cancel this operation.  Are you sure you want to close this window?", "Confirm Cancel", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                {
                    // Focus moves out of the text box to the Activate button.
                    ActivateButton.Focus(); // just move it somewhere for set focus, we just want to get out of the text box
                    Keyboard.Focus(ActivateButton);
                    return;
                } // if (MessageBoxResult.No == MessageBox.Show("Closing this window without activating the trial license with the entered code will cancel this operation.  Are you sure you want to close this window?", "Confirm Cancel", MessageBoxButton.YesNo, MessageBoxImage.Question))
            } // if (UserEntryString.Length >= 10)

            DialogResult = false;
        } // private void CloseButton_Click(object sender, RoutedEventArgs e)

        private void HyperLink_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink TargetLink = sender as Hyperlink;

            if (object.ReferenceEquals(null, TargetLink))
                return;

            // NavigateUri is set in Window_Loaded; the link opens through FileSLink, not by
            // hyperlink navigation.
            FileSLink.OpenDoc(TargetLink.NavigateUri.AbsoluteUri);

            ActivationCodeEntry.Focus();
            Keyboard.Focus(ActivationCodeEntry);
        } // private void HyperLink_Click(object sender, RoutedEventArgs e)

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            int Year = DateTime.Now.Year;
            
            // Handle F1 context help
            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, F1HelpExecuted));

            // Shows a year range only after the first year; in that year alone it shows a single
            // year.
            if (Year > 2011)
            {
                CopyrightStatementText.Text = string.Format("Copyright(C) {0}-{1} Example Software Corporation.  All Rights Reserved.", 2011, Year);
            } // if (Year > 2011)
            else
            {
                CopyrightStatementText.Text = string.Format("Copyright(C) {0} Example Software Corporation.  All Rights Reserved.", 2011);
            } // else if (Year > 2011) else

            // The product version of this assembly is placed inside the doubly escaped query
            // string, so the activation page receives it.
            TrialActivateWebLink.NavigateUri = new Uri(string.Format("http://www.software-vendor.example/products/prods.aspx?id=00000000-0000-0000-0000-000000000000&rteq=cont%3dactivate%26qry%3dprodver%253d{0}%2526prodid%253d00000000-0000-0000-0000-000000000000", FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion.ToString()));
        } // private void Window_Loaded(object sender, RoutedEventArgs e)
    } // public partial class TrialOnlineActivation : Window
} // namespace com.belrenex.diskspectra
