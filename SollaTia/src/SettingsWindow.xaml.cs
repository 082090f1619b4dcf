using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using SollaTia.Pages;
using SollaTia.ViewModel;

namespace SollaTia
{
    /// <summary>
    /// The settings window: a tab per settings page and an About tab. The network and security
    /// pages save each change; the general settings are saved when the window closes.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public enum SettingsWindowOpenMode
        {
            ModeGeneral,
            ModeSplitTunneling,
            ModeAbout
        }

        private readonly NetworkSettingsPage _networkSettingsPage = new();

        public SettingsWindow()
        {
            InitializeComponent();

            TabGeneral.Content = Host(new GeneralSettingsPage());
            TabNetwork.Content = Host(_networkSettingsPage);
            TabSecurity.Content = Host(new SecuritySettingsPage());
            TabProfiles.Content = Host(new ProfilesPage());
            TabLicense.Content = Host(new LicensePage(this));

            Closed += (_, _) =>
            {
                AppSettings.Default.Save();
                (_networkSettingsPage.DataContext as NetworkSettingsViewModel)?.Dispose();
            };
        }

        private void Button_ClickCheckForUpdates(object sender, RoutedEventArgs e) => WireSockAppManager.AppCheckUpdate(false, false);

        /// <summary>
        /// A page can only be shown inside a frame or a window.
        /// </summary>
        private static Frame Host(Page page) => new() { Content = page, NavigationUIVisibility = NavigationUIVisibility.Hidden };

        /// <summary>
        /// Shows the window with the tab the mode names selected.
        /// </summary>
        public void Show(SettingsWindowOpenMode mode)
        {
            SettingsTabs.SelectedItem = mode switch
            {
                SettingsWindowOpenMode.ModeAbout => TabAbout,
                SettingsWindowOpenMode.ModeSplitTunneling => TabNetwork,
                _ => TabGeneral
            };
            if (mode == SettingsWindowOpenMode.ModeSplitTunneling)
            {
                _networkSettingsPage.ExpandSection(NetworkSettingsSection.SectionSplitTunneling);
            }
            Show();
            Activate();
        }
    }
}
