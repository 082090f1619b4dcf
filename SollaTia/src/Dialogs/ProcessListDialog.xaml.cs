using System.Diagnostics;
using System.IO;
using System.Windows;
using WireSock.Core.Native;

namespace SollaTia.Dialogs;

/// <summary>
/// One row of the process list, holding the process id, owner and icon for display.
/// </summary>
public class ProcessListItem
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string User { get; set; }
    public string Image { get; set; }
    public System.Windows.Media.ImageSource IconSource { get; set; }
}

/// <summary>
/// Lists the running programs, one row per executable; a process whose executable cannot be read
/// (another user's, without administrator rights) is left out. On OK, ProcessNames holds the
/// selected file names, or their full paths when that box is ticked.
/// </summary>
public partial class ProcessListWnd : Window
{
    public List<string> ProcessNames { get; private set; } = new();

    public ProcessListWnd()
    {
        InitializeComponent();
        WarningText.Visibility = ApplicationEx.IsCurrentProcessElevated() ? Visibility.Collapsed : Visibility.Visible;
        LoadProcesses();
    }

    private void LoadProcesses()
    {
        var items = new List<ProcessListItem>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    var image = process.MainModule?.FileName;
                    if (image != null)
                    {
                        items.Add(new ProcessListItem { Id = process.Id, Name = Path.GetFileName(image), Image = image });
                    }
                }
                catch (Exception)
                {
                    // Access denied, or the process has ended.
                }
            }
        }

        ProcessList.ItemsSource = items.DistinctBy(item => item.Image, StringComparer.OrdinalIgnoreCase)
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private void ButtonReload_Click(object sender, RoutedEventArgs e)
    {
        LoadProcesses();
    }

    private void ButtonOk_Click(object sender, RoutedEventArgs e)
    {
        ProcessNames = ProcessList.SelectedItems.Cast<ProcessListItem>()
            .Select(item => CheckBoxPath.IsChecked == true ? item.Image : item.Name).Distinct().ToList();
        DialogResult = true;
    }
}
