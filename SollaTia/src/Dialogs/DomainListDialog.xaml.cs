using System.Windows;

namespace SollaTia.Dialogs;

/// <summary>
/// Edits the masking domain list, one domain per line.
/// </summary>
public partial class DomainListDialog : Window
{
    public DomainListDialog(List<string> domains)
    {
        InitializeComponent();
        DomainsText.Text = string.Join(Environment.NewLine, domains);
    }

    /// <summary>
    /// The lines as typed, without blanks, surrounding spaces or repeats.
    /// </summary>
    public List<string> GetDomainsList() =>
        DomainsText.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private void ButtonOk_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
