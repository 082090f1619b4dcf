using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using FluentScheduler;
using Microsoft.Win32;
using WireSock.Core;
using WireSock.Core.Native;
using SollaTia.ACL;
using SollaTia.Controls.MsgBoxEx;
using SollaTia.Events;
using SollaTia.Licensing;
using SollaTia.Pages;
using static SollaTia.Logger.CommonLoggers;
using SollaTia.Properties;
using SollaTia.Update;
using SollaTia.ViewModel;
using SollaTia.ZaltaVan;

namespace SollaTia
{
    /// <summary>
    /// The client's hub: it holds the RPC clients, the profile list, the RPC connection manager
    /// and the active profile, and turns the service's wire state into the state the views show.
    /// Created on first use of Current, on the UI thread.
    /// </summary>
    public class WireSockAppManager
    {
        private static WireSockAppManager _current;

        public static WireSockAppManager Current
        {
            get
            {
                if (_current == null)
                {
                    // The RPC manager reads Current.RpcVpnClient in its constructor, so it is
                    // built only after Current is set.
                    _current = new WireSockAppManager();
                    _current.Start();
                }
                return _current;
            }
        }

        /// <summary>
        /// True only while the service holds an active licence that is valid and allows running
        /// today (see LicenseManager.IsActiveLicenseValid).
        /// </summary>
        public static bool IsProVersion => _current?.LicenseManager.IsActiveLicenseValid(DateOnly.FromDateTime(DateTime.UtcNow)) == true;

        public WireSockAppManagerStartupArgs StartupArgs { get; set; }

        public WireSockRpcClient RpcVpnClient { get; } = new WireSockRpcClient();
        public WireSockRpcAppClient RpcAppClient { get; } = new WireSockRpcAppClient();
        public WireSockProfileManagerRpc ProfileManager { get; }
        public LicenseManager LicenseManager { get; }
        public SollaTiaionManagerRpc WireSockManager { get; private set; }
        public WireSockServiceAcl ServiceAcl { get; private set; } = new WireSockServiceAcl();
        public MainWindow MainWindow { get; set; }
        public bool IsManagementServiceConnected { get; private set; }

        public event EventHandler<ConnectionStateEventArgs> ConnectionStateChanged;
        public event EventHandler<ActiveProfileEventArgs> ActiveProfileChanged;
        public event ProfileUpdatedEventHandler ProfileUpdated;
        public event WireSockServiceEventHandler ServiceConnectionEvent;

        private string _activeProfile;
        private Window _logsWindow;
        private static UpdateManager _updateManager;

        private WireSockAppManager()
        {
            ProfileManager = new WireSockProfileManagerRpc(RpcAppClient);
            LicenseManager = new LicenseManager(RpcAppClient);
        }

        private void Start()
        {
            WireSockManager = new SollaTiaionManagerRpc();
            WireSockManager.OnConnectionEvent += _ => NotifyConnectionState();
            WireSockManager.OnServiceConnectionEvent += OnServiceConnection;
            ProfileManager.ProfileListChangedEvent += OnProfileListChanged;
            AppSettings.Default.SettingsUpdated += (_, e) =>
            {
                if (e.Name == nameof(AppSettings.UpdateCheckSchedule))
                {
                    ScheduleUpdateChecks();
                }
            };
        }

        /// <summary>
        /// The wire state as the views name it: with no profile at all the state is Destroyed;
        /// a tunnel that is down, stopped or failed reads as Failed (also named Disconnected).
        /// </summary>
        public static SollaTiaionState MapState(WSTunnelConnectionState state, bool hasProfiles)
        {
            if (!hasProfiles)
            {
                return SollaTiaionState.Destroyed;
            }

            return state switch
            {
                WSTunnelConnectionState.Connecting => SollaTiaionState.Creating,
                WSTunnelConnectionState.Connected => SollaTiaionState.Connected,
                WSTunnelConnectionState.Disconnecting => SollaTiaionState.Destroying,
                WSTunnelConnectionState.Waiting => SollaTiaionState.Backoff,
                _ => SollaTiaionState.Failed
            };
        }

        public SollaTiaionState ConnectionState =>
            MapState(WireSockManager.ConnectionState, ProfileManager.Profiles is { Count: > 0 });

        /// <summary>
        /// Setting it stores the choice in AppSettings.ActiveConfig, loads the profile for the
        /// views and raises ActiveProfileChanged.
        /// </summary>
        public string ActiveProfile
        {
            get => _activeProfile;
            set
            {
                if (value == _activeProfile)
                {
                    return;
                }

                _activeProfile = value;
                AppSettings.Default.ActiveConfig = value;
                AppSettings.Default.SaveLocal();
                LoadActiveProfile();
                ActiveProfileChanged?.Invoke(this, new ActiveProfileEventArgs(value));
            }
        }

        private void LoadActiveProfile()
        {
            try
            {
                WireSockManager.ActiveProfile = string.IsNullOrEmpty(_activeProfile) ? null : ProfileManager.LoadProfile(_activeProfile);
            }
            catch (Exception ex)
            {
                WireSockManager.ActiveProfile = null;
                AppLogger.Warn($"[LoadActiveProfile] {_activeProfile}: {ex.Message}");
            }
        }

        /// <summary>
        /// Called after a profile was saved, so the views that show it read it again.
        /// </summary>
        public void OnProfileUpdated(string profileName)
        {
            if (profileName == _activeProfile)
            {
                LoadActiveProfile();
            }
            ProfileUpdated?.Invoke(this, new ProfileUpdatedEventArgs(profileName));
        }

        private void NotifyConnectionState()
        {
            ConnectionStateChanged?.Invoke(this, new ConnectionStateEventArgs(ConnectionState, WireSockManager.ActiveProfile?.Endpoint));
        }

        private void OnServiceConnection(WireSockServiceEventArgs e)
        {
            IsManagementServiceConnected = e.Connected;
            ServiceAcl = new WireSockServiceAcl
            {
                ProhibitProfileReading = e.ProhibitProfileReading,
                ProhibitProfileSaving = e.ProhibitProfileSaving,
                ProhibitProfileListing = e.ProhibitProfileListing,
                ProhibitProfileImport = e.ProhibitProfileImport,
                ProhibitProfileExport = e.ProhibitProfileExport,
                ProhibitConnectDisconnect = e.ProhibitConnectDisconnect,
                ProhibitProfileDeletion = e.ProhibitProfileDeletion,
                ProhibitProfileDuplication = e.ProhibitProfileDuplication,
                ProhibitProfileRenaming = e.ProhibitProfileRenaming
            };

            if (e.Connected)
            {
                AppSettings.Default.LoadRemote();
                ScheduleUpdateChecks();
                ReloadProfiles();
                LicenseManager.ReloadLicenses();
                if ((StartupArgs?.AutoConnect == true || AppSettings.Default.AutoConnect) && !WireSockManager.Connected && !string.IsNullOrEmpty(_activeProfile))
                {
                    ConnectDisconnectRequest();
                }
            }

            ServiceConnectionEvent?.Invoke(e);
            NotifyConnectionState();
        }

        public void ReloadProfiles()
        {
            try
            {
                ProfileManager.Load();
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[ReloadProfiles] {ex.Message}");
            }
        }

        /// <summary>
        /// Keeps the active profile among the listed ones: the stored choice if it still exists,
        /// else the first profile, else none.
        /// </summary>
        private void OnProfileListChanged()
        {
            var wanted = _activeProfile ?? AppSettings.Default.ActiveConfig;
            var profiles = ProfileManager.Profiles;
            var active = ProfileManager.ProfileExists(wanted)
                ? profiles.Find(p => p.Equals(wanted, StringComparison.InvariantCultureIgnoreCase))
                : profiles.Count > 0 ? profiles[0] : string.Empty;

            if (active == _activeProfile)
            {
                LoadActiveProfile();
            }
            ActiveProfile = active;
            NotifyConnectionState();
        }

        /// <summary>
        /// The switcher: disconnects a tunnel that is up or being set up (asking first when
        /// AppSettings.ConfirmDisconnect is on), otherwise connects the active profile.
        /// </summary>
        public void ConnectDisconnectRequest()
        {
            switch (ConnectionState)
            {
                case SollaTiaionState.Creating:
                case SollaTiaionState.Connected:
                    if (AppSettings.Default.ConfirmDisconnect &&
                        MessageBoxEx.Show(Resources.xstrQuestionDisconnect, ApplicationEx.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    WireSockManager.DisconnectTunnel();
                    break;

                case SollaTiaionState.Failed:
                case SollaTiaionState.Backoff:
                    if (string.IsNullOrEmpty(_activeProfile))
                    {
                        return;
                    }
                    WireSockManager.ConnectTunnel(_activeProfile);
                    break;

                default:
                    return;
            }

            NotifyConnectionState();
        }

        /// <summary>
        /// Makes another profile active. A tunnel that is up is moved to it, asking first when
        /// AppSettings.ConfirmReconnect is on; false when the user keeps the current one.
        /// </summary>
        public bool SwitchActiveProfile(string profileName)
        {
            bool connected = ConnectionState is SollaTiaionState.Creating or SollaTiaionState.Connected;
            if (connected && AppSettings.Default.ConfirmReconnect &&
                MessageBoxEx.Show(Resources.xstrReconnectQuestion, ApplicationEx.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }

            ActiveProfile = profileName;
            if (connected)
            {
                WireSockManager.DisconnectTunnel(profileName);
                NotifyConnectionState();
            }
            return true;
        }

        /// <summary>
        /// Unlocks the network from the kill-switch panel, asking first when
        /// AppSettings.ConfirmUnlockNetwork is on.
        /// </summary>
        public void ResetNetworkLock()
        {
            if (AppSettings.Default.ConfirmUnlockNetwork &&
                MessageBoxEx.Show(Resources.xstrUnlockNetworkQuestion, ApplicationEx.ProductName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            WireSockManager.ResetNetworkLock();
        }

        public void OnImportProfile(object sender)
        {
            OpenFileDialog dialog = new()
            {
                Filter = Resources.xstrWireguardConfigFilter,
                Title = Resources.xstrSelectConfigFile,
                Multiselect = true,
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            for (int i = 0; i < dialog.FileNames.Length; ++i)
            {
                OnImportProfile(sender, dialog.FileNames[i], dialog.SafeFileNames[i]);
            }
        }

        /// <summary>
        /// Imports one file under its name without extension; a failure is shown and does not
        /// stop the next file. The imported profile becomes active when none is.
        /// </summary>
        public void OnImportProfile(object sender, string path, string fileName)
        {
            try
            {
                ProfileManager.ImportProfileFromFile(path);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[OnImportProfile] {path}: {ex.Message}");
                MessageBoxEx.Show(fileName + "\n" + ex.Message, ApplicationEx.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            ReloadProfiles();
            if (string.IsNullOrEmpty(_activeProfile))
            {
                ActiveProfile = Path.GetFileNameWithoutExtension(path);
            }
        }

        /// <summary>
        /// Shows the connection log page in a window of its own; while it is open a second request
        /// brings it to the front.
        /// </summary>
        public void OnShowLogs(object sender)
        {
            if (_logsWindow == null)
            {
                _logsWindow = Themed(new Window
                {
                    Owner = MainWindow,
                    Title = Resources.xstrLogs,
                    Content = new ConnectionLogsPage(),
                    Width = 800,
                    Height = 500,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                });
                _logsWindow.Closed += (_, _) => _logsWindow = null;
                _logsWindow.Show();
            }
            _logsWindow.Activate();
        }

        public void OnShowFeedback(object sender)
        {
            Themed(new Window
            {
                Owner = MainWindow,
                Title = Resources.xstrFeedback,
                Width = 480,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new FeedbackPage()
            }).ShowDialog();
        }

        /// <summary>
        /// Windows made here take the theme's brushes, as the windows in XAML do.
        /// </summary>
        private static Window Themed(Window window)
        {
            window.SetResourceReference(Control.BackgroundProperty, "WindowBackgroundBrush");
            window.SetResourceReference(Control.ForegroundProperty, "WindowForegroundBrush");
            return window;
        }

        /// <summary>
        /// Opens the settings window on its General tab, owned by the main window, or brings the
        /// open one to the front. While open it is MainWindow.SettingsWnd.
        /// </summary>
        public void OnShowSettingWindow(object sender)
        {
            if (MainWindow.SettingsWnd is { } settingsWnd)
            {
                if (settingsWnd.WindowState == WindowState.Minimized)
                {
                    settingsWnd.WindowState = WindowState.Normal;
                }
                settingsWnd.Activate();
                return;
            }

            var settingsWindow = new SettingsWindow { Owner = MainWindow };
            settingsWindow.Closed += (_, _) => MainWindow.SettingsWnd = null;
            MainWindow.SettingsWnd = settingsWindow;
            settingsWindow.Show(SettingsWindow.SettingsWindowOpenMode.ModeGeneral);
        }

        /// <summary>
        /// Schedules the update checks as AppSettings.UpdateCheckSchedule says: one at once when
        /// the last check is a period or more ago, then one every period. Never (and Auto, which
        /// names no period) schedules none.
        /// </summary>
        private static void ScheduleUpdateChecks()
        {
            JobManager.RemoveAllJobs();
            var period = AppSettings.Default.UpdateCheckSchedule switch
            {
                UpdateSchedule.Daily => TimeSpan.FromDays(1),
                UpdateSchedule.Weekly => TimeSpan.FromDays(7),
                UpdateSchedule.Monthly => TimeSpan.FromDays(30),
                UpdateSchedule.Minutely => TimeSpan.FromMinutes(1),
                _ => TimeSpan.Zero
            };
            if (period == TimeSpan.Zero)
            {
                return;
            }

            if (AppSettings.Default.LastUpdateCheck + period <= DateTime.Now)
            {
                JobManager.AddJob(new UpdateCheckJob(), s => s.ToRunNow());
            }
            JobManager.AddJob(new RegularUpdateCheckJob(), s => s.ToRunEvery(period));
        }

        /// <summary>
        /// Checks the update feed, on the UI thread. Silent (the scheduled jobs): no window shows
        /// the result, and with AppSettings.AutoUpdate a newer installer is downloaded ahead;
        /// otherwise (the user's check) the progress, summary and download windows lead to the
        /// install. A check still running is left to finish.
        /// </summary>
        public static void AppCheckUpdate(bool silentMode, bool showBalloon)
        {
            if (_updateManager == null)
            {
                _updateManager = new UpdateManager();
                _updateManager.OnUpdateCheckComplete += OnUpdateCheckComplete;
            }
            if (_updateManager.IsBusy)
            {
                return;
            }

            _updateManager.SilentMode = silentMode;
            _updateManager.ShowBalloon = showBalloon;
            _updateManager.AutoUpdate = AppSettings.Default.AutoUpdate;
            _updateManager.OwnerWindow = Current.MainWindow;
            _updateManager.CheckUpdateAvailable();
        }

        /// <summary>
        /// A check that did not fail is the last check; a newer version shows in the main window
        /// and, for a check that asked for a balloon, in the tray; an installer that passed
        /// validation is started (bRestart).
        /// </summary>
        private static void OnUpdateCheckComplete(object sender, bool bRestart)
        {
            if (!_updateManager.IsFailure)
            {
                AppSettings.Default.LastUpdateCheck = DateTime.Now;
                AppSettings.Default.SaveRemote();
            }
            if (Current.MainWindow?.DataContext is MainWindowViewModel viewModel)
            {
                viewModel.IsAppUpdateAvailable = _updateManager.UpdateAvailable;
            }
            if (_updateManager.ShowBalloon && _updateManager.UpdateAvailable && AppSettings.Default.UpdateNotification)
            {
                Current.MainWindow?.ShowTrayNotification(Resources.xstrNewVersionAvailable);
            }
            if (bRestart)
            {
                new PostProcessingCommand(PostProcessingCommandType.Update).Execute();
            }
        }

        /// <summary>
        /// Starts the downloaded installer and, when it started, shuts the app down so that the
        /// installer can replace it.
        /// </summary>
        public void StartUpdateAndShutdown()
        {
            if (_updateManager?.InstallUpdate() == true)
            {
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Called when the app exits: saves the settings and stops the RPC worker.
        /// </summary>
        public void Shutdown()
        {
            AppSettings.Default.Save(true);
            WireSockManager.Dispose();
            RpcAppClient.Dispose();
        }
    }
}
