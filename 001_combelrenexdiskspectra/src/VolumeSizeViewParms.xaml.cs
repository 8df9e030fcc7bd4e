/*
 * Dialog that gathers the options for ranking a volume's folders by size. The caller passes in the
 * volume data and the base folder and reads SortActiveFolders, MaxSubfolderCount, ProcessCalcType
 * and SelectedUser after an OK. When quotas are enabled, Window_Loaded starts a BackgroundWorker
 * that sorts the volume's quota users and fills the account list when it finishes. Each control
 * change runs CheckOKButton, which decides whether the current choices allow OK. The
 * MaxSubfolderCount getter also updates the error text and focus, so reading it refreshes that
 * validation display.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using com.belrenex.diskspectra.Properties;
using com.belrenex.diskspectra.link;
using com.belrenex.web.comm.svc.common;


namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Interaction logic for VolumeSizeViewParms.xaml
    /// </summary>
    public partial class VolumeSizeViewParms : Window
    {
        private FileVolumeData m_VolumeData;
        private DirectoryInfo m_BaseFolder;
        /// <summary>
        /// Holds the running user-list worker; it is cleared on completion or close so that a stale
        /// completion can be recognised and ignored.
        /// </summary>
        private BackgroundWorker m_GetUsersWorker;
        private bool m_ShowQuotas;
        private bool m_VolumeSupportsQuotas;

        /// <summary>
        /// Comparison for sorting quota users: identical references are equal, null sorts first,
        /// names starting with "S-1-" sort after all other names, and the rest compare with
        /// String.CompareTo. E.g. "alice" comes before "S-1-5-18".
        /// </summary>
        private static Int32 CompareAttrByQuotaUserName(QuotaUserInfo Left,
            QuotaUserInfo Right)
        {
            if (Object.ReferenceEquals(Left, Right)) { return (0); }

            if (Object.ReferenceEquals(null, Left)) { return (-1); }

            if (Object.ReferenceEquals(null, Right)) { return (1); }

            Boolean FirstIsID = false;
            if ((Left.UserName.Length >= 4) && (Left.UserName.Substring(0, 4) == ("S-1-")))
            {
                FirstIsID = true;
            }
            Boolean SecondIsID = false;
            if ((Right.UserName.Length >= 4) && (Right.UserName.Substring(0, 4) == ("S-1-")))
            {
                SecondIsID = true;
            }
            if (FirstIsID && (!SecondIsID)) { return (1); }
            if (SecondIsID && (!FirstIsID)) { return (-1); }
            return (Left.UserName.CompareTo(Right.UserName));
        }

        void F1HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowHelpContextTopic("DiskSpectraHelp.chm", "Volume_Use_Highlighting");
        }

        public VolumeSizeViewParms(FileVolumeData VolumeData, DirectoryInfo BaseFolder)
        {
            m_VolumeData = VolumeData;
            m_BaseFolder = BaseFolder;
            // Enabled quotas imply support; otherwise support is read from the FILE_VOLUME_QUOTAS
            // volume flag, which only decides the "Not Enabled" or "Not Available" note.
            m_ShowQuotas = VolumeData.QuotasEnabled;
            if (m_ShowQuotas)
            {
                m_VolumeSupportsQuotas = true;
            }
            else
            {
                m_VolumeSupportsQuotas = ((VolumeData.VolumeFlags & FileSystemFlags.FILE_VOLUME_QUOTAS) != 0);
            }
            InitializeComponent();
        }

        public bool SortActiveFolders
        {
            get
            {
                Boolean? ReturnVal = ActiveSortCheckBox.IsChecked;
                if (!ReturnVal.HasValue) { return (false); }
                return (ReturnVal.GetValueOrDefault());
            }
        }
        /// <summary>
        /// Returns Int32.MaxValue when there is no limit, a positive count when the entry is valid,
        /// and 0 when it is invalid. The getter also updates the error text and moves focus to the
        /// entry on error. E.g. "45" returns 45 with a warning, while "abc" or "-3" returns 0 with
        /// an error.
        /// </summary>
        public Int32 MaxSubfolderCount
        {
            get
            {

                // The message is hidden first, so a value corrected since the last check clears
                // the earlier warning.
                SubfolderCountErrorDisplay.Visibility = Visibility.Collapsed;
                if (!(SortActiveFolders)) { return (Int32.MaxValue); }
                Boolean? UseSubfolderMax = LimitSubfolderCountCheckBox.IsChecked;
                if (UseSubfolderMax.HasValue && UseSubfolderMax.GetValueOrDefault())
                {
                    Int32 SubfolderCount = 0;
                    Boolean CountValid = false;
                    try
                    {
                        SubfolderCount = Int32.Parse(LimitSubfolderCountEntry.Text);
                        CountValid = (SubfolderCount > 0);
                        if (SubfolderCount > 30)
                        {
                            SubfolderCountErrorDisplay.Visibility = Visibility.Visible;
                            SubfolderCountErrorDisplay.Foreground = (Brush)FindResource("WarningBrush");
                            SubfolderCountErrorDisplay.Text =
                                "This option is most effective with a small number of subfolders (e.g. less than 30)";
                        }
                    }
                    catch
                    {
                        // An unparsable entry leaves CountValid false, so the error branch below
                        // reports it.
                        SubfolderCount = 0;
                    }
                    if (!(CountValid))
                    {
                        SubfolderCount = 0;
                        SubfolderCountErrorDisplay.Visibility = Visibility.Visible;
                        SubfolderCountErrorDisplay.Foreground = (Brush)FindResource("ErrorBrush");
                        SubfolderCountErrorDisplay.Text = "Please enter a valid numeric value greater than 0";
                        LimitSubfolderCountEntry.Focus();
                        Keyboard.Focus(LimitSubfolderCountEntry);
                    }
                    return (SubfolderCount);
                }
                return (Int32.MaxValue);
            }
        }

        /// <summary>
        /// Maps the radio buttons and their sub-options to a process type, checking the volume,
        /// quota and file-size radios in that order. E.g. file size with the base-size option on
        /// and include-volume off gives FileUseWithoutSharedLink. With no radio checked, the result
        /// is None.
        /// </summary>
        public SizeUseProcessType ProcessCalcType
        {
            get
            {
                Boolean? ReturnVal = UseVolumeUsedRadio.IsChecked;
                if (ReturnVal.HasValue && ReturnVal.GetValueOrDefault()) { return (SizeUseProcessType.VolumeUse); }
                ReturnVal = UseQuotaChargeRadio.IsChecked;
                if (ReturnVal.HasValue && ReturnVal.GetValueOrDefault())
                {
                    if (QuotaIncludeVolumeUseCheckBox.IsChecked == true)
                    {
                        return (SizeUseProcessType.QuotaUseWithVolumeUse);
                    }
                    return (SizeUseProcessType.QuotaUse);
                }

                ReturnVal = UseFileSizeUseRadio.IsChecked;
                if (ReturnVal.HasValue && ReturnVal.GetValueOrDefault())
                {
                    if (FileSizeVolumeUseBaseSizeCheckBox.IsChecked == true)
                    {
                        if (FileSizeIncludeVolumeUseCheckBox.IsChecked == true)
                        {
                            return (SizeUseProcessType.SizeUseWithVolumeWithoutSharedLink);
                        }
                        else
                        {
                            return (SizeUseProcessType.FileUseWithoutSharedLink);
                        }
                    }
                    else
                    {
                        if (FileSizeIncludeVolumeUseCheckBox.IsChecked == true)
                        {
                            return (SizeUseProcessType.SizeUseWithVolume);
                        }
                        else
                        {
                            return (SizeUseProcessType.FileUse);
                        }
                    }
                }

                return (SizeUseProcessType.None);
            }
        }

        /// <summary>
        /// Only meaningful when quota charge is chosen. A typed numeric ID takes precedence over
        /// the list selection, and a typed value that fails to parse gives null.
        /// </summary>
        public QuotaUserInfo SelectedUser
        {
            get
            {
                Boolean? ReturnVal = UseQuotaChargeRadio.IsChecked;
                if (!ReturnVal.HasValue || (!ReturnVal.GetValueOrDefault()))
                {
                    return (null);
                }
                if (String.IsNullOrEmpty(QuotaIDEntryText.Text.Trim()))
                {
                    ListBoxItem SelectedItem = QuotaAccountSelectList.SelectedItem as ListBoxItem;
                    if (!(Object.ReferenceEquals(null, SelectedItem)))
                    {
                        return (SelectedItem.Tag as QuotaUserInfo);
                    }
                    return (null);
                }
                // user must have entered a user ID
                QuotaUserInfo ReturnInfo = null;
                try
                {
                    ReturnInfo = new QuotaUserInfo(UInt32.Parse(QuotaIDEntryText.Text));
                }
                catch
                {
                    return (null);
                }
                return (ReturnInfo);
            }
        }

        /// <summary>
        /// OK is allowed unless quota charge is chosen with neither a selected account nor a typed
        /// ID free of parse errors. It is then still refused when MaxSubfolderCount reports an
        /// invalid entry (0).
        /// </summary>
        private void CheckOKButton()
        {
            // Checks raised while the XAML is still loading are ignored, since the controls used
            // here may not all exist yet.
            if (!(IsLoaded)) { return; }
            Boolean OKEnabled = true;
            Boolean? ReturnVal = UseQuotaChargeRadio.IsChecked;
            OKEnabled = (ReturnVal.HasValue) ? !ReturnVal.GetValueOrDefault() : true;
            if (!(OKEnabled))
            {
                if (!(Object.ReferenceEquals(QuotaAccountSelectList.SelectedItem, null)))
                {
                    OKEnabled = true;
                }
                else
                {
                    if (!(String.IsNullOrEmpty(QuotaIDEntryText.Text.Trim()))
                        && (IDEntryErrorText.Visibility != Visibility.Visible))
                    {
                        OKEnabled = true;
                    }
                }
            }
            if (OKEnabled)
            {
                if (MaxSubfolderCount == 0) { OKEnabled = false; }
            }

            OKButton.IsEnabled = OKEnabled;
        } // CheckOKButton

        /// <summary>
        /// A non-empty ID entry disables the account list and shows the entry note. A parse failure
        /// shows IDEntryErrorText, which CheckOKButton then treats as blocking.
        /// </summary>
        private void CheckQuotaIDText()
        {
            Boolean? ReturnVal = UseQuotaChargeRadio.IsChecked;
            if (!ReturnVal.HasValue) { return; }
            if (UseQuotaChargeRadio.IsChecked.Value == false) { return; }
            if (String.IsNullOrEmpty(QuotaIDEntryText.Text.Trim()))
            {
                QuotaAccountSelectList.IsEnabled = true;
                IDEntryErrorText.Visibility = QuotaIDEntryNote.Visibility = Visibility.Collapsed;
                return;
            }
            QuotaAccountSelectList.IsEnabled = false;
            QuotaIDEntryNote.Visibility = Visibility.Visible;
            UInt32 EnteredID = 0;
            try
            {
                EnteredID = UInt32.Parse(QuotaIDEntryText.Text);
                IDEntryErrorText.Visibility = Visibility.Collapsed;
            }
            catch
            {
                IDEntryErrorText.Visibility = Visibility.Visible;
            }
        } // CheckQuotaIDText

        private void QuotaAccountSelectList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CheckOKButton();
        }

        private void QuotaIDEntryText_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckQuotaIDText();
            CheckOKButton();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void UseQuotaChargeRadio_Checked(object sender, RoutedEventArgs e)
        {
            QuotaChargeOptionsPanel.IsEnabled = true;
            QuotaChargeOptionsPanel.Opacity = 1.0;
            QuotaUsageInstructText.Visibility = Visibility.Visible;

            CheckQuotaIDText();
            CheckOKButton();
        }

        private void UseVolumeUsedRadio_Checked(object sender, RoutedEventArgs e)
        {
            CheckOKButton();
        }

        /// <summary>
        /// Hides the quota error and instructions and dims the quota options, then re-runs the OK
        /// check, which no longer needs an account.
        /// </summary>
        private void UseQuotaChargeRadio_Unchecked(object sender, RoutedEventArgs e)
        {
            IDEntryErrorText.Visibility = QuotaUsageInstructText.Visibility = Visibility.Collapsed;
            QuotaChargeOptionsPanel.IsEnabled = false;
            QuotaChargeOptionsPanel.Opacity = 0.5;
            CheckOKButton();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            HighlightStartDir.Text = m_BaseFolder.FullName;
            this.CommandBindings.Add(new CommandBinding(
                    ApplicationCommands.Help, F1HelpExecuted));
            // Hooked here so closing the window drops the worker reference, and a later completion
            // is then discarded.
            Closed+= new EventHandler(VolumeSizeViewParms_Closed);
            Int32 LastCount = Settings.Default.LastUseSubfolderCount;
            // Restores the last used limit; Int32.MaxValue is excluded because it is the "no
            // limit" value.
            if (LastCount > 0 && (LastCount < Int32.MaxValue))
            {
                LimitSubfolderCountEntry.Text = LastCount.ToString();
            }
            // The user list is loaded only when quotas are enabled; otherwise the quota options
            // are dimmed and the description mentions only volume and file sizes.
            if (m_ShowQuotas)
            {
                m_GetUsersWorker = new BackgroundWorker();
                m_GetUsersWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(GetUsersWorker_RunWorkerCompleted);
                m_GetUsersWorker.DoWork += new DoWorkEventHandler(GetUsersWorker_DoWork);
                m_GetUsersWorker.RunWorkerAsync();
            }
            else
            {
                QuotaUseOptionsPanel.IsEnabled = false;
                QuotaUseOptionsPanel.Opacity = 0.5;
                GettingUsersNoteText.Text = m_VolumeSupportsQuotas ? "Quotas Not Enabled" : "Quotas Not Available";
                OptionsDescriptionText.Text =
                    "The volume folders tree will display folders color ranked and ordered"
                    +" based on either the actual volume space used or the recorded file sizes."
                     + "  Please select the display type and options below.";
                QuotaChargeOptionsPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void VolumeSizeViewParms_Closed(object sender, EventArgs e)
        {
            m_GetUsersWorker = null;
        }

        /// <summary>
        /// Runs on the worker thread, sorts the volume's quota users with
        /// CompareAttrByQuotaUserName and hands the list to the completion handler through
        /// e.Result.
        /// </summary>
        private void GetUsersWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            List<QuotaUserInfo> QuotaUsers = m_VolumeData.QuotaUsers;
            QuotaUsers.Sort(CompareAttrByQuotaUserName);
            e.Result = QuotaUsers;
        }

        private void GetUsersWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Results are used only from the current worker, and only while the window is still
            // loaded.
            BackgroundWorker SendWorker = sender as BackgroundWorker;
            if (Object.ReferenceEquals(null, SendWorker)) { return; }
            if (!(Object.ReferenceEquals(SendWorker, m_GetUsersWorker))) { return; }
            m_GetUsersWorker = null;
            if (this.IsLoaded)
            {
                if (!Object.ReferenceEquals(null, e.Error))
                {
                    // A failed load is reported and the dialog closes, since quota users cannot be
                    // chosen without the list.
                    MessageBox.Show(e.Error.Message, "Error Loading Quota Users",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    Close();
                    return;
                }
                List<QuotaUserInfo> Users = e.Result as List<QuotaUserInfo>;
                if (Object.ReferenceEquals(null, Users)) { return; }
                QuotaAccountSelectList.Visibility = Visibility.Visible;
                GettingUsersNoteText.Visibility = Visibility.Collapsed;
                foreach (QuotaUserInfo Info in Users)
                {
                    // Each item shows the user name and keeps its QuotaUserInfo in Tag, which is
                    // where SelectedUser reads it back.
                    ListBoxItem Item = new ListBoxItem();
                    Item.Content = Info.UserName;
                    Item.Tag = Info;
                    QuotaAccountSelectList.Items.Add(Item);
                } // foreach (QuotaUserInfo Info in Users)
            } // if (this.IsLoaded)
        }

        /// <summary>
        /// The subfolder entry is enabled or dimmed with the checkbox, and the OK check runs again
        /// because MaxSubfolderCount depends on it.
        /// </summary>
        private void LimitSubfolderCountCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (!(IsLoaded)) { return; }
            LimitSubfolderCountEntry.IsEnabled = true;
            LimitSubfolderCountEntry.Opacity = 1.0;
            CheckOKButton();
        }

        private void LimitSubfolderCountCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!(IsLoaded)) { return; }
            LimitSubfolderCountEntry.IsEnabled = false;
            LimitSubfolderCountEntry.Opacity = 0.5;
            CheckOKButton();
        }

        private void LimitSubfolderCountEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!(IsLoaded)) { return; }
            CheckOKButton();
        }

        /// <summary>
        /// Turning active sorting off dims the whole limit panel, and MaxSubfolderCount then
        /// returns Int32.MaxValue.
        /// </summary>
        private void ActiveSortCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!(IsLoaded)) { return; }
            LimitSubfolderPanel.IsEnabled = false;
            LimitSubfolderPanel.Opacity = 0.5;
            CheckOKButton();
        }

        private void ActiveSortCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (!(IsLoaded)) { return; }
            LimitSubfolderPanel.IsEnabled = true;
            LimitSubfolderPanel.Opacity = 1.0;
            CheckOKButton();
        }

        /// <summary>
        /// Only the panel state changes here, because CheckOKButton does not depend on the
        /// file-size options.
        /// </summary>
        private void UseFileSizeUseRadio_Checked(object sender, RoutedEventArgs e)
        {
            FileSizeOptionsPanel.IsEnabled = true;
            FileSizeOptionsPanel.Opacity = 1.0;
        }

        private void UseFileSizeUseRadio_Unchecked(object sender, RoutedEventArgs e)
        {
            FileSizeOptionsPanel.IsEnabled = false;
            FileSizeOptionsPanel.Opacity = 0.5;
        }
    } // public partial class VolumeSizeViewParms : Window
}
