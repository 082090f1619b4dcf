using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using H.NotifyIcon;
using WireSock.Core;
using WireSock.Core.Native;
using SollaTia.Controls.MsgBoxEx;
using SollaTia.ViewModel;

namespace SollaTia
{
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel _viewModel;
        private readonly TaskbarIcon _trayIcon = new TaskbarIcon();
        private NotifyIconType? _trayIconType;
        private WSTunnelConnectionState _trayState = WSTunnelConnectionState.Disconnected;
        private string _trayProfile;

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
            // Minimized to the tray, the window has no taskbar button until it is opened from there.
            StateChanged += (_, _) =>
            {
                if (WindowState == WindowState.Minimized && AppSettings.Default.MinimizeToTray)
                {
                    Hide();
                }
            };
            Closing += OnClosing;
            Closed += (_, _) =>
            {
                _viewModel.Dispose();
                _trayIcon.Dispose();
            };
            RestorePosition();
            CreateTrayIcon();
        }

        /// <summary>
        /// Puts the window where it was left, unless no position was stored or the stored one lies
        /// off every screen; its width is fixed and its height comes from its content.
        /// </summary>
        private void RestorePosition()
        {
            var settings = AppSettings.Default;
            var screens = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (settings.WpRight > settings.WpLeft && settings.WpBottom > settings.WpTop &&
                screens.IntersectsWith(new Rect(settings.WpLeft, settings.WpTop, settings.WpRight - settings.WpLeft, settings.WpBottom - settings.WpTop)))
            {
                Left = settings.WpLeft;
                Top = settings.WpTop;
            }
        }

        /// <summary>
        /// Closing the window exits the app. While connected with DisconnectOnShutdown on, the
        /// tunnel is disconnected first, after a yes when ConfirmDisconnectOnShutdown is on (a no
        /// keeps the app running). The window's bounds are stored for the next start.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            var manager = WireSockAppManager.Current;
            if (AppSettings.Default.DisconnectOnShutdown && manager.ConnectionState is SollaTiaionState.Creating or SollaTiaionState.Connected)
            {
                if (AppSettings.Default.ConfirmDisconnectOnShutdown &&
                    MessageBoxEx.Show(Properties.Resources.xstrQuestionDisconnectOnExit, ApplicationEx.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                manager.WireSockManager.DisconnectTunnel(wait: true);
            }

            // Empty when the window was never shown (started in the tray).
            if (!RestoreBounds.IsEmpty)
            {
                AppSettings.Default.WpLeft = (int)RestoreBounds.Left;
                AppSettings.Default.WpTop = (int)RestoreBounds.Top;
                AppSettings.Default.WpRight = (int)RestoreBounds.Right;
                AppSettings.Default.WpBottom = (int)RestoreBounds.Bottom;
            }
        }

        /// <summary>
        /// The tray icon follows the connection state; a double click or its Open item shows the
        /// window, its Exit item closes it. The settings can hide its tooltip and its menu.
        /// </summary>
        private void CreateTrayIcon()
        {
            _trayIcon.DataContext = _viewModel;
            if (!AppSettings.Default.HideTrayToolTip)
            {
                var toolTip = new MultiBinding { StringFormat = "{0}\n{1}" };
                toolTip.Bindings.Add(new Binding(nameof(MainWindowViewModel.Title)));
                toolTip.Bindings.Add(new Binding(nameof(MainWindowViewModel.ConnectionStatusText)));
                _trayIcon.SetBinding(TaskbarIcon.ToolTipTextProperty, toolTip);
            }
            if (!AppSettings.Default.HideTrayMenu)
            {
                var open = new MenuItem { Header = Properties.Resources.xstrOpenApp };
                open.Click += (_, _) => ShowFromTray();
                var exit = new MenuItem { Header = Properties.Resources.xstrExit };
                exit.Click += (_, _) => Close();
                _trayIcon.ContextMenu = new ContextMenu { Items = { open, exit } };
            }
            _trayIcon.TrayMouseDoubleClick += (_, _) => ShowFromTray();
            WireSockAppManager.Current.ConnectionStateChanged += (_, _) => OnTrayConnectionStateChanged();
            _viewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MainWindowViewModel.IsNetworkLockActive))
                {
                    UpdateTrayIcon();
                }
            };
            UpdateTrayIcon();
            _trayIcon.ForceCreate(false);
        }

        private void ShowFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }

        /// <summary>
        /// Connected, a failure or the network lock (warning), else disconnected.
        /// </summary>
        private void UpdateTrayIcon()
        {
            var manager = WireSockAppManager.Current.WireSockManager;
            var icon = manager.ConnectionState == WSTunnelConnectionState.Connected ? NotifyIconType.NotifyIconConnected
                : manager.ConnectionState == WSTunnelConnectionState.Failed || manager.IsNetworkLockActive ? NotifyIconType.NotifyIconWarning
                : NotifyIconType.NotifyIconDisconnected;
            if (icon != _trayIconType)
            {
                _trayIconType = icon;
                _trayIcon.IconSource = new BitmapImage(new Uri($"pack://application:,,,/Resources/{icon}.ico"));
            }
        }

        /// <summary>
        /// With ShowTrayNotifications on, tells of the tunnel's moves with the profile's name: the
        /// one being connected, or the one connected before while it goes down.
        /// </summary>
        private void OnTrayConnectionStateChanged()
        {
            UpdateTrayIcon();
            var state = WireSockAppManager.Current.WireSockManager.ConnectionState;
            if (state == _trayState)
            {
                return;
            }

            _trayState = state;
            if (state is WSTunnelConnectionState.Connecting or WSTunnelConnectionState.Connected)
            {
                _trayProfile = WireSockAppManager.Current.ActiveProfile;
            }
            var message = state switch
            {
                WSTunnelConnectionState.Connecting => string.Format(Properties.Resources.xstrConnectingToFormat, _trayProfile),
                WSTunnelConnectionState.Connected => string.Format(Properties.Resources.xstrConnectedToFormat, _trayProfile),
                WSTunnelConnectionState.Disconnecting => string.Format(Properties.Resources.xstrDisconnectingFromFormat, _trayProfile),
                WSTunnelConnectionState.Disconnected => $"{Properties.Resources.xstrDisconnectedFrom} {_trayProfile}",
                _ => null
            };
            if (message != null && AppSettings.Default.ShowTrayNotifications)
            {
                ShowTrayNotification(message);
            }
        }

        public void ShowTrayNotification(string message) => _trayIcon.ShowNotification(ApplicationEx.ProductName, message);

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
