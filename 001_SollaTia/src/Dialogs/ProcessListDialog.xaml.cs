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
