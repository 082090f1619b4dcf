/*
 * Code-behind for a profile editing page bound to a WireSockProfileView, which it keeps in a field
 * so the binding survives the page being unloaded and loaded again. On construction and on later
 * culture changes it switches the page between right-to-left and left-to-right layout and font. On
 * load it reloads the view model and may jump straight to a specific tab; on unload it clears the
 * DataContext. Key-entry handlers filter typed characters into decimal or hexadecimal integers,
 * generate a private key, or copy the public key. Each list button forwards to the view model,
 * with remove and move actions applied to the selected row of the matching ListBox.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WireSock.Core.Native;
using SollaTia.Events;
using SollaTia.Extensions;
using SollaTia.ViewModel;

namespace SollaTia.Pages
{
    /// <summary>
    /// Interaction logic for EditProfileWizardPage.xaml
    /// </summary>
    public partial class EditProfileWizardPage : Page
    {
        /// <summary>
        /// Holds the view model across unload/load cycles, because OnUnloaded clears DataContext
        /// and OnLoaded has to put it back.
        /// </summary>
        private WireSockProfileView? _wireSockProfileView;

        public EditProfileWizardPage()
        {
            InitializeComponent();

            // The thread culture decides the initial layout; later changes come from
            // AppSettings.Culture through OnSettingsUpdated.
            string currentCulture = Thread.CurrentThread.CurrentCulture.Name;

            switch (currentCulture)
            {
                // Persian, Arabic, Urdu
                case "fa-IR" or "ar-SA" or "ur-PK":
                    // OnCultureChanged runs only when the current direction differs from the one
                    // the culture needs, so the font is replaced only in that case.
                    if (this.FlowDirection != System.Windows.FlowDirection.RightToLeft)
                        this.OnCultureChanged(currentCulture);
                    break;

                default:
                    if (this.FlowDirection != System.Windows.FlowDirection.LeftToRight)
                        this.OnCultureChanged(currentCulture);
                    break;
            }

            // Image flipping is tied to the direction the page has after the switch, so it also
            // applies when the XAML already set right-to-left.
            if (this.FlowDirection == System.Windows.FlowDirection.RightToLeft)
            {
                WindowExtensions.FlipPageImages(this);
            }

            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
            // Weakly, so that the static settings event does not keep the page alive.
            WeakEventManager<AppSettings, SettingsUpdateEventArgs>.AddHandler(AppSettings.Default, nameof(AppSettings.SettingsUpdated), this.OnSettingsUpdated);
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // On first load the field is empty and is taken from the inherited DataContext; on a
            // later load the field is already set and is reassigned only if DataContext was
            // cleared.
            if (_wireSockProfileView == null && _wireSockProfileView == null)
            {
                _wireSockProfileView = this.DataContext as WireSockProfileView;
            }
            else if (this.DataContext == null)
            {
                this.DataContext = _wireSockProfileView;
            }

            // Reloading on every load shows the profile's current stored values, not edits left
            // from an earlier visit.
            _wireSockProfileView?.Reload();

            // A caller can request the split-tunneling view through WizardExpansion; the flag is
            // reset to None so the page opens on the third tab only once, not on every later load.
            if (_wireSockProfileView?.WizardExpansion == WireSockProfileEditWizardExpansion.SplitTunneling)
            {
                _wireSockProfileView.WizardExpansion = WireSockProfileEditWizardExpansion.None;
                EditWizardTabControl.SelectedIndex = 2;
            }
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Pairs with OnLoaded: clearing detaches bindings while the page is off screen, and
            // the field keeps the view model for reattachment.
            this.DataContext = null;
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new("[^0-9]+"); //regex that matches disallowed text
            // Setting Handled to true cancels the typed input, so any character outside 0-9 is
            // dropped; pasted text does not raise this event.
            e.Handled = regex.IsMatch(e.Text);
        }

        private void HexNumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            TextBox? textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }

            // An x is allowed only as the second character of a 0x prefix, and only when the whole
            // box currently holds exactly "0", whatever the caret position.
            if (e.Text == "x" || e.Text == "X")
            {
                if (textBox.Text != "0")
                {
                    e.Handled = true;
                    return;
                }

                e.Handled = false;
                return;
            }

            Regex regex = new("[a-fA-F0-9]+"); //regex that matches allowed text
            if (!regex.IsMatch(e.Text))
            {
                e.Handled = true;
                return;
            }

            // Builds the text the box would hold after this keystroke, replacing the selection if
            // there is one, so the resulting value is checked rather than the single character.
            var caret = textBox.CaretIndex;
            string text;
            if (textBox.SelectionLength > 0)
            {
                text = textBox.Text;
                var preSelectionText = text[..textBox.SelectionStart];
                var postSelectionText = text[(textBox.SelectionStart + textBox.SelectionLength)..];
                text = preSelectionText + e.Text + postSelectionText;
            }
            else
            {
                text = textBox.Text.Insert(caret, e.Text);
            }

            char[] prefix = { '0', 'x' };
            // Input is kept if the result parses as a decimal int or, after leading 0 and x
            // characters are trimmed, as a hex int. Example: "0x1F" trims to "1F" and passes;
            // "123456789012" fails both, as too large for decimal and more than eight hex digits,
            // so the key is rejected.
            e.Handled = !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) && !int.TryParse(text.TrimStart(prefix), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _);
        }

        private void Button_ClickGeneratePrivateKey(object sender, RoutedEventArgs e)
        {
            // The raw key bytes are stored as Base64 in the view model, which is the form bound to
            // the private key field.
            var key = Curve25519.CreateRandomPrivateKey();
            if (_wireSockProfileView != null)
            {
                _wireSockProfileView.PrivateKey = Convert.ToBase64String(key);
            }
        }

        private void Button_ClickPublicKeyCopy(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_wireSockProfileView?.LocalPublicKey))
            {
                // Clipboard access throws COMException when another process holds the clipboard;
                // the copy is then skipped without an error.
                try
                {
                    Clipboard.SetText(_wireSockProfileView.LocalPublicKey);
                }
                catch(System.Runtime.InteropServices.COMException)
                {
                }
            }
        }

        /// <summary>
        /// Add handlers pass the view model's own entry text back to it, so the text box and the
        /// add method share one property.
        /// </summary>
        private void Button_ClickAllowedAppAdd(object sender, RoutedEventArgs e) => _wireSockProfileView?.AllowedAppAdd(_wireSockProfileView.AllowedApp);

        /// <summary>
        /// OnSelectedIndex supplies the ListBox row index, which is assumed to match the index in
        /// the view model's collection.
        /// </summary>
        private void Button_ClickAllowedAppDelete(object sender, RoutedEventArgs e) => OnSelectedIndex(LbAllowedApps, index => _wireSockProfileView?.AllowedAppDelete(index));

        private void Button_ClickAllowedAppMoveUp(object sender, RoutedEventArgs e) => OnSelectedIndex(LbAllowedApps, index => _wireSockProfileView?.AllowedAppMoveUp(index));

        private void Button_ClickAllowedAppMoveDown(object sender, RoutedEventArgs e) => OnSelectedIndex(LbAllowedApps, index => _wireSockProfileView?.AllowedAppMoveDown(index));

        private void Button_ClickDisallowedAppAdd(object sender, RoutedEventArgs e) => _wireSockProfileView?.DisallowedAppAdd(_wireSockProfileView.DisallowedApp);

        private void Button_ClickDisallowedAppDelete(object sender, RoutedEventArgs e) => OnSelectedIndex(LbDisallowedApps, index => _wireSockProfileView?.DisallowedAppDelete(index));

        private void Button_ClickDisallowedAppMoveUp(object sender, RoutedEventArgs e) => OnSelectedIndex(LbDisallowedApps, index => _wireSockProfileView?.DisallowedAppMoveUp(index));

        private void Button_ClickDisallowedAppMoveDown(object sender, RoutedEventArgs e) => OnSelectedIndex(LbDisallowedApps, index => _wireSockProfileView?.DisallowedAppMoveDown(index));

        private void Button_ClickAllowedAddressAdd(object sender, RoutedEventArgs e) => _wireSockProfileView?.AllowedAddressAdd(_wireSockProfileView.AllowedIP);

        private void Button_ClickAllowedAddressDelete(object sender, RoutedEventArgs e) => OnSelectedIndex(LbAllowedIPs, index => _wireSockProfileView?.AllowedAddressDelete(index));

        private void Button_ClickAllowedAddressMoveUp(object sender, RoutedEventArgs e) => OnSelectedIndex(LbAllowedIPs, index => _wireSockProfileView?.AllowedAddressMoveUp(index));

        private void Button_ClickAllowedAddressMoveDown(object sender, RoutedEventArgs e) => OnSelectedIndex(LbAllowedIPs, index => _wireSockProfileView?.AllowedAddressMoveDown(index));

        private void Button_ClickDisallowedAddressAdd(object sender, RoutedEventArgs e) => _wireSockProfileView?.DisallowedAddressAdd(_wireSockProfileView.DisallowedIP);

        private void Button_ClickDisallowedAddressDelete(object sender, RoutedEventArgs e) => OnSelectedIndex(LbDisallowedIPs, index => _wireSockProfileView?.DisallowedAddressDelete(index));

        private void Button_ClickDisallowedAddressMoveUp(object sender, RoutedEventArgs e) => OnSelectedIndex(LbDisallowedIPs, index => _wireSockProfileView?.DisallowedAddressMoveUp(index));

        private void Button_ClickDisallowedAddressMoveDown(object sender, RoutedEventArgs e) => OnSelectedIndex(LbDisallowedIPs, index => _wireSockProfileView?.DisallowedAddressMoveDown(index));

        /// <summary>
        /// Remove, Up and Down act on the list's selected entry; with none selected they do nothing.
        /// </summary>
        private static void OnSelectedIndex(ListBox listBox, Action<int> action)
        {
            if (listBox.SelectedIndex >= 0)
            {
                action(listBox.SelectedIndex);
            }
        }

        protected void OnSettingsUpdated(object sender, SettingsUpdateEventArgs e)
        {
            // Only the Culture setting matters here; every other settings change is ignored.
            if (e.Name == "Culture")
            {
                this.OnCultureChanged(AppSettings.Default.Culture);
            }
        }

        private void OnCultureChanged(string culture)
        {
            switch (culture)
            {
                // Persian, Arabic, Urdu
                case "fa-IR" or "ar-SA" or "ur-PK":
                    this.FlowDirection = System.Windows.FlowDirection.RightToLeft;
                    // Right-to-left cultures use the Vazirmatn font embedded in the application,
                    // resolved through a pack URI relative to the application root.
                    this.FontFamily = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "/Themes/Fonts/#Vazirmatn");
                    break;

                default:
                    // Every other culture name, including an unknown or empty one, falls back to
                    // left-to-right with Segoe UI.
                    this.FlowDirection = System.Windows.FlowDirection.LeftToRight;
                    this.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
                    break;
            }
        }
    }
}
