/*
 * Static helpers that show file and folder dialogs and report the primary screen's size and colour
 * depth. Each Prompt method returns true only when the user confirms, and passes its results back
 * through ref or out parameters. On cancel, PromptFolderLocation leaves SetPath unchanged, while
 * the other three clear the path they return. The two data-stream prompts set up a Windows Forms
 * file dialog and pass it to FilePrompt along with their labels; FilePrompt returns a nullable
 * bool and exposes the chosen file, name and option boxes.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace com.belrenex.diskspectra.forms
{
    class FormsHelper
    {
        /// <summary>
        /// Root of the first fixed drive in DriveInfo.GetDrives order, or C:\ when no drive reports
        /// itself as fixed, e.g. a machine with only network or removable drives.
        /// </summary>
        private static string DefaultSelectFolder
        {
            get
            {
                string set_path = @"C:\";
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                foreach (DriveInfo currDrive in allDrives)
                {
                    if (currDrive.DriveType == DriveType.Fixed)
                    {
                        set_path = currDrive.RootDirectory.FullName;
                        break;
                    }
                }
                return set_path;
            }
        }

        public static bool PromptFolderLocation(string PromptTitle, bool AllowNewFolder, ref string SetPath)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            dialog.Description = PromptTitle;
            dialog.ShowNewFolderButton = AllowNewFolder;
            // A null or empty SetPath opens the dialog at DefaultSelectFolder; SetPath is only
            // written on OK, so cancelling leaves the caller's value as it was.
            if (string.IsNullOrEmpty(SetPath))
            {
                dialog.SelectedPath = DefaultSelectFolder;
            }
            else
            {
                dialog.SelectedPath = SetPath;
            }
            if (DialogResult.OK == dialog.ShowDialog())
            {
                SetPath = dialog.SelectedPath;
                return true;
            }
            return false;
        }

        public static bool PromptLinkToItem(string PromptTitle, ref string ItemName)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.CheckPathExists = true;
            // With CheckFileExists and CheckPathExists set, the dialog only accepts a file that
            // exists when it is chosen.
            dialog.CheckFileExists = true;
            dialog.Multiselect = false;
            dialog.ValidateNames = true;
            dialog.Title = PromptTitle;
            dialog.Filter = "All files (*.*)|*.*";
            dialog.FilterIndex = 1;
            if (DialogResult.OK == dialog.ShowDialog())
            {
                ItemName = dialog.FileName;
                return true;
            }
            // Unlike PromptFolderLocation, a cancel here clears ItemName.
            ItemName = string.Empty;
            return false;
        }

        public static bool PromptAddDataStream(FileSystemInfo BaseFileObj, out string StreamName, out string SourceFile)
        {
            // Without a base object the dialog has no folder to open in and no name to show, so
            // both outputs are emptied and false is returned without prompting.
            if (ReferenceEquals(null, BaseFileObj))
            {
                StreamName = string.Empty;
                SourceFile = string.Empty;
                return false;
            }
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.CheckPathExists = true;
            fileDialog.CheckFileExists = true;
            // A FileInfo opens the dialog in its containing folder; any other object is cast to
            // DirectoryInfo and the dialog opens inside it.
            fileDialog.InitialDirectory = BaseFileObj is FileInfo ? ((FileInfo)BaseFileObj).DirectoryName : ((DirectoryInfo)BaseFileObj).FullName;
            fileDialog.Multiselect = false;
            fileDialog.ValidateNames = true;
            fileDialog.Title = "Please Select New Data Stream Source File";
            fileDialog.Filter = "All files (*.*)|*.*";
            fileDialog.FilterIndex = 1;
            FilePrompt dialog = new FilePrompt("New Data Stream", string.Format("Select the Source File and Stream Name for the new data stream in {0} '{1}'", (BaseFileObj is FileInfo) ? "file" : "folder", BaseFileObj.Name), "Source File:",
                "Stream Name:", string.Empty, string.Empty, true, true, fileDialog, "New_Data_Stream", null, null);
            bool? result = dialog.ShowDialog();
            // A null result counts as a cancel; only an explicit true fills the outputs.
            if (result.HasValue && result.Value)
            {
                StreamName = dialog.SelectedName;
                SourceFile = dialog.SelectedFile;
                return true;
            }
            StreamName = string.Empty;
            SourceFile = string.Empty;
            return false;
        }

        public static bool PromptExtractDataStream(FileSystemInfo BaseFileObj, string StreamName, ref string DestFile, ref bool OpenDestFile, ref bool DeleteSrcStream)
        {
            // The flags are cleared first, so every false return, including the null-base one,
            // leaves both false.
            OpenDestFile = false;
            DeleteSrcStream = false;
            if (ReferenceEquals(null, BaseFileObj))
            {
                DestFile = string.Empty;
                return false;
            }
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.CheckPathExists = true;
            // The incoming DestFile becomes the dialog's suggested name.
            saveDialog.FileName = DestFile;
            saveDialog.OverwritePrompt = true;
            saveDialog.InitialDirectory = BaseFileObj is FileInfo ? ((FileInfo)BaseFileObj).DirectoryName : ((DirectoryInfo)BaseFileObj).FullName;
            saveDialog.ValidateNames = true;
            saveDialog.Title = "Please Select Extracted Data Stream Destination File";
            saveDialog.Filter = "All files (*.*)|*.*";
            saveDialog.FilterIndex = 1;
            // The order of the two option strings must match the OptionChecked(0) and
            // OptionChecked(1) reads below, which fill OpenDestFile and DeleteSrcStream.
            FilePrompt dialog = new FilePrompt("Extract Data Stream", String.Format("Select the Destinition File for the extracted data stream ({0}) in {1} '{2}'", StreamName, (BaseFileObj is FileInfo) ? "file" : "folder", BaseFileObj.Name), "Destination File:",
                null, string.Empty, string.Empty, true, false, saveDialog, "Extract_Data_Stream", new string[] { 
                    "Open extracted data file after extraction",
                    "Delete data stream after extraction" },
                null);
            bool? result = dialog.ShowDialog();
            if (result.HasValue && result.Value)
            {
                DestFile = dialog.SelectedFile;
                OpenDestFile = dialog.OptionChecked(0);
                DeleteSrcStream = dialog.OptionChecked(1);
                return true;
            }
            DestFile = string.Empty;
            return false;
        }

        /// <summary>
        /// This and the next two properties read only the primary screen: its colour depth in bits
        /// per pixel here, then its full bounds, then its working area, which leaves out taskbars
        /// and docked toolbars.
        /// </summary>
        public static int ScreenColorResolution
        {
            get
            {
                return Screen.PrimaryScreen.BitsPerPixel;
            }
        }

        public static Rectangle ScreenResolution
        {
            get
            {
                return Screen.PrimaryScreen.Bounds;
            }
        }

        public static Rectangle ScreenArea
        {
            get
            {
                return Screen.PrimaryScreen.WorkingArea;
            }
        }
    }
}
