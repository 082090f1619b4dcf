/*
 * Imports profile configuration files by two routes, a multi-select open dialog and files dropped
 * on the import button. Either way, each file is passed separately to
 * WireSockAppManager.Current.OnImportProfile as its full path plus its file name, with this page
 * as the first argument.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace SollaTia.Pages
{
    /// <summary>
    /// Interaction logic for ImportProfilePage.xaml
    /// </summary>
    public partial class ImportProfilePage : Page
    {
        public ImportProfilePage(ProfilesPage parent)
        {
            InitializeComponent();

            ImportProfileBtn.Drop += ImportProfileBtn_Drop;
            ImportProfileBtn.PreviewDragOver += ImportProfileBtn_PreviewDragOver;
        }

        private void ImportProfileBtn_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new()
            {
                Filter = Properties.Resources.xstrWireguardConfigFilter,
                Title = Properties.Resources.xstrSelectConfigFile,
                Multiselect = true,
            };

            // ShowDialog gives null or false when the dialog is cancelled or closed, and nothing
            // is imported then.
            if (dialog.ShowDialog() != true)
                return;

            var files = dialog.FileNames;
            var filenames = dialog.SafeFileNames;

            // FileNames holds full paths and SafeFileNames the bare names in the same order, so
            // index i pairs them; picking C:\p\a.conf gives path C:\p\a.conf and filename a.conf.
            for (int i = 0; i < files.Length; ++i)
            {
                var path = files[i];
                var filename = filenames[i];

                WireSockAppManager.Current.OnImportProfile(this, path, filename);
            }
        }

        private static void ImportProfileBtn_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Marking the preview drag-over handled stops the event from routing further, so
            // ordinary handlers of the bubbling DragOver do not run for it.
            e.Handled = true;
        }

        private void ImportProfileBtn_Drop(object sender, DragEventArgs e)
        {
            // Only file drops are taken; other dropped data is left unhandled.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {

                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

                foreach (var path in files)
                {
                    // The name is derived from the path here because a drop has no SafeFileNames
                    // list to pair with.
                    var filename = Path.GetFileName(path);
                    WireSockAppManager.Current.OnImportProfile(this, path, filename);
                }
                e.Handled = true;
            }
        }
    }
}
