/*
 * Wraps the shell open-file dialog and a process picker window so that callers get back a plain
 * list of strings. Each method returns an empty list, not null, when the platform is unsupported,
 * the user cancels, or a caught exception occurs. For folders and files, a checkbox on the dialog
 * decides whether full paths come back or only their last segment. Shell COM failures are logged
 * as warnings and then swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Dialogs.Controls;
using SollaTia.Dialogs;
using static SollaTia.Logger.CommonLoggers;
using SollaTia.Properties;

namespace SollaTia.Common
{
    /// <summary>
    /// This class encapsulates the Windows API Code Pack dialogs within an easy
    /// to use form.
    /// </summary>
    public static class CommonDialogs
    {
        /// <summary>
        /// Display a folder browser dialog
        /// </summary>
        public static List<string> BrowseFolder()
        {
            // Starts empty so that every early exit and every caught exception still returns a
            // usable list.
            var folderNames = new List<string>();
            try
            {
                // Shell IFileDialog is COM-based; failures are logged
                // instead of returning silently.
                if (CommonFileDialog.IsPlatformSupported)
                {
                    using var dialog = new CommonOpenFileDialog();
                    dialog.EnsureReadOnly = true;
                    dialog.IsFolderPicker = true;
                    // This lets the user pick shell items that are not plain file-system folders,
                    // not just ordinary directories.
                    dialog.AllowNonFileSystemItems = true;
                    dialog.Multiselect = true;
                    dialog.Title = Resources.xstrBrowseFolder;

                    // The checkbox is checked by default, so folder selections come back as full
                    // paths unless the user clears it.
                    var dialogFullPathCheck = new CommonFileDialogCheckBox("fullPathSelector", Resources.xstrSelectFullPathFolder) { IsChecked = true };
                    dialog.Controls.Add(dialogFullPathCheck);
                    var result = dialog.ShowDialog();
                    if (result == CommonFileDialogResult.Ok)
                    {
                        folderNames = dialog.FileNames.ToList();
                        if (!dialogFullPathCheck.IsChecked)
                        {
                            // Trims each path to its last segment, so "C:\Data\Logs" becomes
                            // "Logs".
                            for (var i = 0; i < folderNames.Count; i++)
                                folderNames[i] = Path.GetFileName(folderNames[i]);
                        }
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // user cancels
            }
            catch (COMException ex)
            {
                // Casting to uint prints a negative HRESULT as eight hex digits, so -2147467259
                // shows as 0x80004005 instead of a signed value.
                AppLogger.Warn($"[CommonDialogs.BrowseFolder] Shell COM dialog failed: " +
                    $"HRESULT=0x{(uint)ex.HResult:X8} - {ex.Message}");
            }
            catch (InvalidOperationException ex)
            {
                AppLogger.Warn($"[CommonDialogs.BrowseFolder] Shell dialog invalid state: {ex.Message}");
            }
            return folderNames;
        }

        /// <summary>
        /// Display a file browser dialog for a windows executable file (*.exe)
        /// </summary>
        public static List<string> BrowseFile()
        {
            // This mirrors BrowseFolder, but the dialog picks files instead of folders.
            var fileNames = new List<string>();
            try
            {
                if (CommonFileDialog.IsPlatformSupported)
                {
                    using var dialog = new CommonOpenFileDialog();
                    dialog.EnsureReadOnly = true;
                    dialog.IsFolderPicker = false;
                    dialog.AllowNonFileSystemItems = true;
                    dialog.Multiselect = true;
                    dialog.Title = Resources.xstrSelectApplicationFile;

                    // The .exe filter is added first, so it is the filter shown first in the
                    // dialog's list.
                    dialog.Filters.Add(new CommonFileDialogFilter(Resources.xstrWindowsApplicationFile, "*.exe"));
                    dialog.Filters.Add(new CommonFileDialogFilter(Resources.xstrFilterAllFiles, "*.*"));

                    // IsChecked is not set here, unlike in BrowseFolder, so this box starts at the
                    // control's own default state.
                    var dialogFullPathCheck = new CommonFileDialogCheckBox("fullPathSelector", Resources.xstrSelectFullPathFile);
                    dialog.Controls.Add(dialogFullPathCheck);

                    var result = dialog.ShowDialog();
                    if (result == CommonFileDialogResult.Ok)
                    {
                        fileNames = dialog.FileNames.ToList();
                        if (!dialogFullPathCheck.IsChecked)
                        {
                            // With the box unchecked, "C:\Apps\tool.exe" becomes "tool.exe".
                            for (var i = 0; i < fileNames.Count; i++)
                                fileNames[i] = Path.GetFileName(fileNames[i]);
                        }
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // user cancels
            }
            catch (COMException ex)
            {
                AppLogger.Warn($"[CommonDialogs.BrowseFile] Shell COM dialog failed: " +
                    $"HRESULT=0x{(uint)ex.HResult:X8} - {ex.Message}");
            }
            catch (InvalidOperationException ex)
            {
                AppLogger.Warn($"[CommonDialogs.BrowseFile] Shell dialog invalid state: {ex.Message}");
            }
            return fileNames;
        }

        /// <summary>
        /// Browse for processes that are currently running
        /// </summary>
        public static List<string> BrowseProcess()
        {
            // Stays empty if the window is closed without confirming or if a caught exception
            // occurs.
            var procNames = new List<string>();
            try
            {
                // The owner is null when there is no main window, and the dialog then opens
                // without an owner.
                var processListWnd = new ProcessListWnd
                {
                    Owner = WireSockAppManager.Current.MainWindow?.SettingsWnd
                };

                var result = processListWnd.ShowDialog();
                // ShowDialog returns a nullable bool, and only an explicit true counts as
                // confirmation.
                if (result == true)
                {
                    // Copies the window's names into a new list, so the caller does not hold the
                    // window's own collection.
                    procNames = processListWnd.ProcessNames.ToList();
                }
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return procNames;
        }
    }
}
