/*
 * Static helpers for Windows Forms dialogs and primary-screen metrics. The folder prompt starts
 * from the caller's path, or from the first fixed drive when none is given. Prompts hand back a
 * chosen path through ref parameters and return whether the user confirmed.
 */
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.Drawing;
using System.Windows.Forms;

namespace com.belrenex.diskspectra.forms
{
    internal class FormsHelper
    {
        // Get the directory name to use as the default location if the update folder is not set
        private static string DefaultSelectFolder
        {
            get
            {
                // Fallback when no fixed drive is found; otherwise the root of the first fixed
                // drive that GetDrives returns is used, for example D:\ if that drive comes first.
                string DefaultFolder = @"C:\";
                DriveInfo[] SystemDrives = DriveInfo.GetDrives();
                foreach (DriveInfo CheckDrive in SystemDrives)
                {
                    if (CheckDrive.DriveType == DriveType.Fixed)
                    {
                        DefaultFolder = CheckDrive.RootDirectory.FullName;
                        break;
                    }
                }
                return DefaultFolder;
            }
        }

        // Prompt to select the folder update location
        // Returns updated folder path if user selects new location
        public static bool PromptFolderLocation(string PromptTitle, bool AllowNewFolder, ref string SetPath)
        {
            System.Windows.Forms.FolderBrowserDialog FolderPath = new System.Windows.Forms.FolderBrowserDialog();

            // Set configured options
            FolderPath.Description = PromptTitle;
            FolderPath.ShowNewFolderButton = AllowNewFolder;
            // Set folder path to the current path setting if it exists; otherwise, start with the system root path
            if (string.IsNullOrEmpty(SetPath))
                FolderPath.SelectedPath = DefaultSelectFolder;
            else
                FolderPath.SelectedPath = SetPath;

            // Show dialog
            if (FolderPath.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Only a confirmed dialog changes SetPath; on cancel the caller's value stays as
                // it was.
                SetPath = FolderPath.SelectedPath;
                return true;
            }

            return false;
        }

        // Prompt for item < File >
        public static bool PromptLinkToItem(string PromptTitle, ref string ItemName)
        {
            // Single-file open dialog that accepts only existing paths and files, with one
            // all-files filter.
            System.Windows.Forms.OpenFileDialog ItemDialog = new System.Windows.Forms.OpenFileDialog();
            ItemDialog.CheckPathExists = true;
            ItemDialog.CheckFileExists = true;
            ItemDialog.Multiselect = false;
            ItemDialog.ValidateNames = true;
            ItemDialog.Title = PromptTitle;
            ItemDialog.Filter = "All files (*.*)|*.*";
            ItemDialog.FilterIndex = 1;

            if (ItemDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ItemName = ItemDialog.FileName;

                return true;
            }
            else
            {
                // Unlike PromptFolderLocation, cancelling clears the caller's value.
                ItemName = String.Empty;

                return false;
            }
        }

        public static bool PromptAddDataStream(System.IO.FileSystemInfo BaseFileObj, out string StreamName, out string SourceFile)
        {
            if (object.ReferenceEquals(null, BaseFileObj))
            {
                StreamName = String.Empty;
                SourceFile = String.Empty;
                return false;
            }

            StreamName = String.Empty;
            SourceFile = String.Empty;
            return false;
        }

        public static bool PromptExtractDataStream(System.IO.FileSystemInfo BaseFileObj, string StreamName, ref string DestFile, ref bool OpenDestFile, ref bool DeleteSrcStream)
        {
            // Set defaults
            OpenDestFile = false;
            DeleteSrcStream = false;

            if (object.ReferenceEquals(null, BaseFileObj))
            {
                DestFile = String.Empty;
                return false;
            }

            DestFile = String.Empty;
            return false;
        }

        public static int ScreenColorResolution
        {
            get
            {
                // Colour depth of the primary screen only, in bits per pixel.
                return System.Windows.Forms.Screen.PrimaryScreen.BitsPerPixel;
            }
        }

        public static System.Drawing.Rectangle ScreenResolution
        {
            get
            {
                return System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            }
        }

        public static System.Drawing.Rectangle ScreenArea
        {
            get
            {
                // Primary screen area without taskbars and docked windows, unlike
                // ScreenResolution, which gives the full bounds.
                return System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            }
        }
    }
}
