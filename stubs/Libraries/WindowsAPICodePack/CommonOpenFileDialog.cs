// Stand-in for the WindowsAPICodePack package (Microsoft.WindowsAPICodePack.Dialogs), which is not served here.
// Own code written from its caller (Common/CommonDialogs.cs): the open-file/folder dialog hands on to
// WPF's own Microsoft.Win32.OpenFolderDialog and Microsoft.Win32.OpenFileDialog.

using System.Collections.ObjectModel;
using Microsoft.WindowsAPICodePack.Dialogs.Controls;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public abstract class CommonFileDialog : IDisposable
    {
        /// <summary>
        /// The WPF dialogs this hands on to run on Windows only.
        /// </summary>
        public static bool IsPlatformSupported => OperatingSystem.IsWindows();

        /// <summary>
        /// The WPF dialogs hold no native resources between calls, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Picks files or folders. EnsureReadOnly and AllowNonFileSystemItems have no counterpart in the
    /// WPF dialogs and keep their set value; the WPF dialogs return file-system paths only.
    /// </summary>
    public class CommonOpenFileDialog : CommonFileDialog
    {
        public bool EnsureReadOnly { get; set; }

        public bool IsFolderPicker { get; set; }

        public bool AllowNonFileSystemItems { get; set; }

        public bool Multiselect { get; set; }

        public string Title { get; set; } = string.Empty;

        public Collection<CommonFileDialogCheckBox> Controls { get; } = new();

        public Collection<CommonFileDialogFilter> Filters { get; } = new();

        public IEnumerable<string> FileNames { get; private set; } = Array.Empty<string>();

        public CommonFileDialogResult ShowDialog()
        {
            bool? ok;
            if (IsFolderPicker)
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog { Multiselect = Multiselect, Title = Title };
                ok = dialog.ShowDialog();
                FileNames = ok == true ? dialog.FolderNames : Array.Empty<string>();
            }
            else
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Multiselect = Multiselect,
                    Title = Title,
                    Filter = string.Join("|", Filters.Select(f => f.ToFilterString()))
                };
                ok = dialog.ShowDialog();
                FileNames = ok == true ? dialog.FileNames : Array.Empty<string>();
            }
            return ok == true ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
        }
    }

    /// <summary>
    /// A file type filter: a display name and extensions such as "*.exe", "exe" or ".exe", separated
    /// by ',' or ';'.
    /// </summary>
    public class CommonFileDialogFilter
    {
        private readonly string _displayName;
        private readonly string _extensionList;

        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            _displayName = displayName;
            _extensionList = extensionList;
        }

        // The WPF form: "Name|*.ext;*.ext".
        internal string ToFilterString()
        {
            var patterns = _extensionList
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(ext => ext.StartsWith('*') ? ext : "*." + ext.TrimStart('.'));
            return _displayName + "|" + string.Join(";", patterns);
        }
    }
}

namespace Microsoft.WindowsAPICodePack.Dialogs.Controls
{
    /// <summary>
    /// A checkbox for a CommonOpenFileDialog. The WPF dialogs have no place for a checkbox, so it is
    /// not shown (name and text go unused) and IsChecked keeps the value it was set to.
    /// </summary>
    public class CommonFileDialogCheckBox
    {
        public CommonFileDialogCheckBox(string name, string text)
        {
        }

        public bool IsChecked { get; set; }
    }
}
