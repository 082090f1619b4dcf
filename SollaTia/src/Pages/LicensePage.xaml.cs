/*
 * Code-behind for a licensing page: it mirrors images for right-to-left layouts, opens the
 * add-license panel through a LicensingViewModel flag, returns close to the settings about mode,
 * and blocks typing that would leave a textbox unparsable as an int.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SollaTia.Extensions;
using SollaTia.ViewModel;

namespace SollaTia.Pages;

/// <summary>
/// Interaction logic for LicensePage.xaml
/// </summary>
public partial class LicensePage : Page
{
    private readonly Window _parent;

    public LicensePage(Window parent)
    {
        _parent = parent;

        this.InitializeComponent();
        if (FlowDirection == FlowDirection.RightToLeft)
        {
            this.FlipPageImages();
        }
    }

    public void ShowAddLicenseDialog()
    {
        if (DataContext is LicensingViewModel viewModel)
        {
            viewModel.AddLicenceVisible = true;
        }
    }

    private void Button_ClickClose(object sender, RoutedEventArgs e)
    {
        (_parent as SettingsWindow)?.Show(SettingsWindow.SettingsWindowOpenMode.ModeAbout);
    }

    private void HexNumberValidationTextBox(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox t)
        {
            return;
        }

        var hexValidation = new Regex("[a-fA-F0-9]+");
        if (!hexValidation.IsMatch(e.Text))
        {
            e.Handled = true;
            return;
        }

        string str;
        var caret = t.CaretIndex;
        // Builds the text the box would hold after this input, replacing any selection, so
        // validation checks the result rather than the keystroke.
        if (t.SelectionLength > 0)
        {
            str = t.Text;
            var change = str.Substring(0, t.SelectionStart);
            var after = str.Substring(t.SelectionStart + t.SelectionLength);
            str = change + e.Text + after;
        }
        else
        {
            str = t.Text.Insert(caret, e.Text);
        }

        var hexPrefixes = new[] { '0', 'x' };
        // Accepts decimal, or hex after trimming all leading '0' and 'x' characters; "0x1F" trims
        // to "1F", which parses as 31, while more than eight hex digits overflows and is rejected.
        var isIntOrHex = int.TryParse(str, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _) || int.TryParse(str.TrimStart(hexPrefixes), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out _);

        // Setting Handled to true cancels the input.
        e.Handled = !isIntOrHex;
    }
}
