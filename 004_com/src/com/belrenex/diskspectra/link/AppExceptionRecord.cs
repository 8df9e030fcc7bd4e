using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace com.belrenex.diskspectra.link
{
    /// <summary>
    /// The crash record: each recorded error is a set of files in the error folder, listed (by
    /// full name, '|' between them) in a value "AppErr_{id}" under the error-files registry key,
    /// from where the next start offers to send them.
    /// </summary>
    internal static class AppExceptionRecord
    {
        internal const string ErrFilesKey = @"SOFTWARE\Belrenex\DiskSpectra\ErrFiles";
        private const string c_ValuePrefix = "AppErr_";

        internal static string ErrFilesFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belrenex", "DiskSpectra", "ErrFiles");
            }
        }

        /// <summary>Writes the exception to an error file and lists it; gives the error's id.</summary>
        internal static string Record(Exception AppException)
        {
            string ErrorID = Guid.NewGuid().ToString("D");
            string FileName = WriteErrFile(ErrorID, "excerr", string.Format("{0:u}{1}Version: {2}{1}{1}{3}",
                DateTime.UtcNow, Environment.NewLine, Assembly.GetExecutingAssembly().GetName().Version, AppException));
            AddFiles(ErrorID, FileName);
            return ErrorID;
        }

        /// <summary>
        /// Adds what the user was doing, as a manifest of the error's files; an error that was
        /// not recorded gets a new id.
        /// </summary>
        internal static void RecordOperation(string OperationText, ref string ErrorID)
        {
            if (string.IsNullOrEmpty(ErrorID))
                ErrorID = Guid.NewGuid().ToString("D");
            List<string> Files = ListedFiles(ErrorID);
            string FileName = WriteErrFile(ErrorID, "manifest", string.Format("Operation: {0}{1}Files:{1}{2}",
                OperationText, Environment.NewLine, string.Join(Environment.NewLine, Files)));
            AddFiles(ErrorID, FileName);
        }

        /// <summary>Deletes the error's files and its listing.</summary>
        internal static void Clear(string ErrorID)
        {
            if (string.IsNullOrEmpty(ErrorID))
                return;
            foreach (string FileName in ListedFiles(ErrorID))
            {
                try
                {
                    File.Delete(FileName);
                }
                catch (Exception)
                {
                }
            }
            using (RegistryKey Key = Registry.LocalMachine.OpenSubKey(ErrFilesKey, true))
            {
                if (Key != null)
                    Key.DeleteValue(c_ValuePrefix + ErrorID, false);
            }
        }

        private static string WriteErrFile(string ErrorID, string Extension, string Text)
        {
            Directory.CreateDirectory(ErrFilesFolder);
            string FileName = Path.Combine(ErrFilesFolder, ErrorID + "." + Extension);
            File.WriteAllText(FileName, Text);
            return FileName;
        }

        private static List<string> ListedFiles(string ErrorID)
        {
            using (RegistryKey Key = Registry.LocalMachine.OpenSubKey(ErrFilesKey))
            {
                string Files = (Key == null) ? null : Key.GetValue(c_ValuePrefix + ErrorID) as string;
                return new List<string>(string.IsNullOrEmpty(Files) ? new string[0] : Files.Split('|'));
            }
        }

        private static void AddFiles(string ErrorID, string FileName)
        {
            List<string> Files = ListedFiles(ErrorID);
            Files.Add(FileName);
            using (RegistryKey Key = Registry.LocalMachine.CreateSubKey(ErrFilesKey))
            {
                Key.SetValue(c_ValuePrefix + ErrorID, string.Join("|", Files));
            }
        }
    }
}
