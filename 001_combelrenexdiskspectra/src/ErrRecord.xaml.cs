using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    public partial class ErrRecord : Window
    {
        public ErrRecord()
        {
            InitializeComponent();
        }

        public string OperationText
        {
            // Trimmed, so input of only spaces or line breaks reads as an empty string.
            get { return OperationInputText.Text.Trim(); }
        }


        #region EventHandlers

        private void OperationInputText_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!this.IsLoaded) return;
          
        }


        private void OKButton_Click(object sender, RoutedEventArgs e)
        {

            // Return from Dialog box.

            this.DialogResult = true;

        }


        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {

            // Ask if really cancelling, since the error details will then not be reported...

            if (MessageBox.Show(
                "If you cancel this operation, the error details will not be reported.  To proceed and not report the error information, click OK.  To go back and allow reporting the application error information, click Cancel here."
                , "Confirm Cancel", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) == MessageBoxResult.OK)
            {

                // Closing only on an explicit OK in the confirmation box; its default button is
                // Cancel, so Enter or Escape there returns to this dialog instead of skipping the
                // report.
                this.DialogResult = false;

            }

        }



        private void F1HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {

            // Just show the F1 help for the ErrRecord, if requested by pressing F1...

            HelpHelper.ShowHelpContextTopic("DiskSpectraHelp.chm", "Record_App_Error");

        }



        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            // The Help binding is added on load, so F1 reaches F1HelpExecuted only after the
            // window has loaded; adding it again on a second Loaded event would register a second
            // binding.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, F1HelpExecuted));

            // Set focus on text box, so ready to enter...

            OperationInputText.Focus();

            // Keyboard.Focus sets keyboard focus as well as logical focus, so typing goes straight
            // into the text box.
            Keyboard.Focus(OperationInputText);

        }


        #endregion



    }
}
