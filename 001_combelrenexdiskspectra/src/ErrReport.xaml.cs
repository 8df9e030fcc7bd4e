/*
 * Offers to send, keep or erase error files that are listed in a registry key. Each value name in
 * the list holds a '|'-separated set of file paths. Run keeps the existing files whose extension
 * is in FSUtil.KnownErrFileTypes, grouped by value name, and deletes registry values that have
 * none. It shows the dialog only when at least one file remains, and the three buttons then decide
 * the result. The constructor must be given the open key and the value names before Run is called.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

using Microsoft.Win32;

using com.belrenex.diskspectra.Properties;
using com.belrenex.diskspectra.link;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Interaction logic for ErrReport.xaml.cs
    /// </summary>
    public partial class ErrReport : Window
    {
        private RegistryKey m_ErrListKey;
        private List<String> m_ValueNameList;

        /// <summary>
        /// Value name mapped to the existing, recognised files found under it; filled by Run and
        /// read by the Yes and No handlers.
        /// </summary>
        private Dictionary<String, List<System.IO.FileInfo>> m_ValidFiles=
            new Dictionary<string, List<System.IO.FileInfo>>();

        public ErrReport(RegistryKey ErrListKey, List<String> ValueNameList)
        {
            m_ErrListKey = ErrListKey;
            m_ValueNameList = ValueNameList;
            InitializeComponent();
        }


        /// <summary>
        /// Returns the window's DialogResult, so it stays null when no valid file was found and the
        /// dialog never opened.
        /// </summary>
        public Nullable<Boolean> Run()
        {
            Dictionary<String, com.belrenex.web.comm.svc.common.FileSvcXferType> KnownErrFileTypes =
                FSUtil.KnownErrFileTypes;
            try
            {
                foreach (String Key in m_ValueNameList)
                {
                    String Files = m_ErrListKey.GetValue(Key, null, RegistryValueOptions.None) as String;
                    if (!(String.IsNullOrEmpty(Files)))
                    {
                        String[] FileSpecs = Files.Split(new Char[] { '|' });
                        foreach (String FileSpec in FileSpecs)
                        {
                            try
                            {
                                System.IO.FileInfo Info = new System.IO.FileInfo(FileSpec);
                                if (Info.Exists)
                                {
                                    // The extension is lowercased and its dots trimmed before the
                                    // lookup, e.g. ".LOG" becomes "log".
                                    if (KnownErrFileTypes.ContainsKey(Info.Extension.ToLower().Trim(new Char[] { '.' })))
                                    {
                                        // A list is created only when the first valid file for the
                                        // key is found, so keys with no valid files never appear
                                        // in m_ValidFiles.
                                        if (!(m_ValidFiles.ContainsKey(Key)))
                                        {
                                            m_ValidFiles.Add(Key, new List<System.IO.FileInfo>());
                                        }
                                        m_ValidFiles[Key].Add(Info);
                                    }
                                    
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Clears entries whose files are all gone or unrecognised, so they are not
                    // offered again.
                    if (!(m_ValidFiles.ContainsKey(Key)))
                    {
                        try
                        {
                            m_ErrListKey.DeleteValue(Key);
                        }
                        catch
                        {
                        }
                    }
                }
                if (m_ValidFiles.Count > 0)
                {
                    this.ShowDialog();
                }
            }
            catch (Exception)
            {
            }
            return (DialogResult);
        }

        void F1HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            HelpHelper.ShowHelpContextTopic("DiskSpectraHelp.chm", "Report_App_Errors");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.CommandBindings.Add(new CommandBinding(
                    ApplicationCommands.Help, F1HelpExecuted));
            ErrorNoteText.Text=String.Format(
                "Please Click{0}    'Yes' to send these files now{0}    'Later' to leave the files to be sent another time{0}    'No' to erase the files without sending them{0}{0}If you choose to send the files, they will be sent in the background and you can continue to use Disk Spectra during the operation.",
                Environment.NewLine);
        }

        /// <summary>
        /// The result of FSUtil.SendErrFiles becomes the dialog result, and setting it closes the
        /// window.
        /// </summary>
        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = FSUtil.SendErrFiles(m_ErrListKey, m_ValidFiles);
        }

        /// <summary>
        /// Leaves both the files and the registry values in place.
        /// </summary>
        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Deletes every listed file and then its registry value. Failures on either step are
        /// ignored, so the loop carries on with the rest.
        /// </summary>
        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (String Key in m_ValidFiles.Keys)
            {
                List<System.IO.FileInfo> Files = m_ValidFiles[Key];
                foreach (System.IO.FileInfo Info in Files)
                {
                    try
                    {
                        System.IO.File.Delete(Info.FullName);
                    }
                    catch
                    {
                    }
                }
                try
                {
                    m_ErrListKey.DeleteValue(Key);
                }
                catch
                {
                }
            }
            DialogResult = false;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }
    } // public partial class ErrReport : Window
}
