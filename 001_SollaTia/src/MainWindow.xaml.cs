using System.Windows;
using System.Windows.Controls;
using SollaTia.ViewModel;

namespace SollaTia
{
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel _viewModel;

        /// <summary>
        /// The settings window while it is open; dialogs opened from the settings use it as their
        /// owner.
        /// </summary>
        public Window SettingsWnd { get; set; }

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel = new MainWindowViewModel();
            IsVisibleChanged += (_, _) => _viewModel.IsWindowVisible = IsVisible && WindowState != WindowState.Minimized;
            StateChanged += (_, _) => _viewModel.IsWindowVisible = IsVisible && WindowState != WindowState.Minimized;
            Closed += (_, _) => _viewModel.Dispose();
        }

        /// <summary>
        /// A profile picked in the list becomes the active one; when the user declines to move a
        /// running connection, the list goes back to the previous profile.
        /// </summary>
        private void ProfilesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_viewModel.UpdateInProgress || ProfilesComboBox.SelectedItem is not ProfileItem item ||
                item.Name == WireSockAppManager.Current.ActiveProfile)
            {
                return;
            }

            if (!WireSockAppManager.Current.SwitchActiveProfile(item.Name))
            {
                _viewModel.RevertProfileSelection();
            }
        }

        /// <summary>
        /// Opens the settings on the split tunnelling section.
        /// </summary>
        private void SplitTunneling_Click(object sender, RoutedEventArgs e)
        {
            WireSockAppManager.Current.OnShowSettingWindow(this);
            (SettingsWnd as SettingsWindow)?.Show(SettingsWindow.SettingsWindowOpenMode.ModeSplitTunneling);
        }

        private void Update_Click(object sender, RoutedEventArgs e) => WireSockAppManager.AppCheckUpdate(false, false);

        private void UnlockNetwork_Click(object sender, RoutedEventArgs e)
        {
            WireSockAppManager.Current.ResetNetworkLock();
        }
    }
}
