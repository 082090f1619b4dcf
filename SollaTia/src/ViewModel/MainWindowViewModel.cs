/*
 * View model behind a WPF main window for a tunnel client. It exposes connection state, traffic
 * statistics, external IP details, split tunneling status, kill switch status, the profile list
 * and button commands. Events from WireSockAppManager.Current and
 * AppSettings.Default.SettingsUpdated drive private fields and PropertyChanged notifications,
 * while most getters read the manager and settings live each time they are read. Three
 * DispatcherTimers poll on the UI thread: a one-second refresh of statistics, errors and handshake
 * text; a 500 ms network lock check that runs while the window is visible; and a ten-second
 * one-shot that reveals service troubleshooting while the loader stays up. The view must set
 * IsWindowVisible to true before the refresh and lock timers do any work.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Resources;
using System.Windows.Input;
using WireSock.Core;
using WireSock.Core.WgBoosterDll;
using WireSock.Core.Native;
using SollaTia.ZaltaVan;
using SollaTia.Common;
using SollaTia.Controls.SwitcherControl;
using SollaTia.Events;
using SollaTia.Properties;
using SwitcherState = SollaTia.Controls.SwitcherControl.SwitcherState;

namespace SollaTia.ViewModel
{

    /// <summary>
    /// Many getters are computed on each read rather than stored, so a binding only updates when
    /// some handler here raises a notification naming that property, or UpdateView raises one with
    /// a null name.
    /// </summary>
    public class MainWindowViewModel : MyNotifyPropertyChanged
    {
        /// <summary>
        /// Drives ViewUpdateHandler once per second. The ConnectionState setter starts it for
        /// Creating and Connected and stops it for Destroyed and Failed; any other state leaves it
        /// as it was.
        /// </summary>
        private readonly DispatcherTimer _updateTimer = new DispatcherTimer();
        /// <summary>
        /// Runs NetworkLockStatusTimerHandler every 500 ms, but only while IsWindowVisible is true.
        /// </summary>
        private readonly DispatcherTimer _networkLockTimer = new DispatcherTimer();
        /// <summary>
        /// Runs while IsWindowLoaderVisible is true. Its handler stops it on the first tick, so the
        /// troubleshooting grid appears once, ten seconds after the loader was shown.
        /// </summary>
        private readonly DispatcherTimer _serviceConnectionTimer = new DispatcherTimer();

        /// <summary>
        /// Holds the error text for ended states. Its Update result is treated as "text changed" by
        /// NetworkLockStatusTimerHandler, and ConnectionErrorText reads its Text whenever the live
        /// state is an ended one.
        /// </summary>
        private readonly TerminalErrorPresenter _terminalError = new TerminalErrorPresenter();

        /// <summary>
        /// Error code currently shown, with 0 meaning none. The ConnectionErrorValue setter
        /// compares against it, so the same non-zero code is processed only once until
        /// ViewUpdateHandler or a state change resets it.
        /// </summary>
        private int _connectionError;
        /// <summary>
        /// Last state applied through the setter, separate from the ConnectionState getter, which
        /// reads the manager live. Transitions are detected against this cached value, so each one
        /// runs its switch branch once.
        /// </summary>
        private SollaTiaionState _connectionState;
        /// <summary>
        /// Most recent statistics snapshot. It is null before the first tick and after a connection
        /// ends, and then every statistics property reads 0.
        /// </summary>
        private WireSockStatistics _wireSockStatistics;
        /// <summary>
        /// Gate for the external IP panel. ViewUpdateHandler sets it once per connection when the
        /// state is Connected and ConnectionInfo is non-null; Creating, Destroyed and Failed clear
        /// it.
        /// </summary>
        private bool _isConnectionInformationAvailable;
        /// <summary>
        /// True only when Creating directly follows Connected. It makes IsNetworkLockActive report
        /// the lock at once instead of waiting out the grace period.
        /// </summary>
        private bool _reconnecting;
        /// <summary>
        /// Lock state captured on Destroyed or Failed, and tracked by the lock timer while Failed.
        /// When it is true, the next Creating shows the lock immediately rather than after three
        /// seconds.
        /// </summary>
        private bool _netWorkLockWasEnabledWhenDisconnected;
        /// <summary>
        /// Time Creating began, used for the three-second lock grace period. Connected, Destroyed
        /// and Failed clear it, and the lock timer clears it once the grace period has passed.
        /// </summary>
        private DateTime? _connectingDateTime;
        private string _connectionErrorText = string.Empty;
        /// <summary>
        /// Gates ViewUpdateHandler and the lock timer, so a hidden window does no polling work.
        /// </summary>
        private bool _isWindowVisible;
        private bool _isAppUpdateAvailable;
        private bool _isWindowLoaderVisible;
        /// <summary>
        /// Cached flag image for the current connection. ExternalIpLocationImage resets it to null
        /// whenever connection information is unavailable, so the next connection loads its own
        /// flag.
        /// </summary>
        private ImageSource _externalIpLocationImage;
        /// <summary>
        /// Lock state seen on the previous lock timer tick, used to detect a change. It is seeded
        /// in the constructor so the first tick only reports a real change.
        /// </summary>
        private bool _isNetworkLockActive;
        private ICommand _clickSwitcherCommand;
        private ICommand _clickCommandImport;
        private ICommand _clickCommandOpenLogs;
        private ICommand _clickCommandFeedback;
        private ICommand _clickCommandOpenSettings;
        private ProfileItem _selectedItem;
        /// <summary>
        /// Both indices start at -1 for no selection. The previous index remembers only one step
        /// back, for RevertProfileSelection.
        /// </summary>
        private int _comboBoxSelectedIndex = -1;
        private int _comboBoxPrevSelectedIndex = -1;
        private string _activeProfileName = string.Empty;

        public string Title { get; set; } = $"{ApplicationEx.ProductName} {ApplicationEx.AppVersionString}";

        /// <summary>
        /// Setting this raises no notification. Writers raise HandshakeStatusText or
        /// IsHandshakeStatusVisible themselves, or rely on UpdateView.
        /// </summary>
        public string HandshakeStatusText { get; set; } = string.Empty;

        /// <summary>
        /// Rebuilt from the profile manager's names by OnProfileListChangedEvent.
        /// </summary>
        public ObservableCollection<ProfileItem> Profiles { get; set; } = new ObservableCollection<ProfileItem>();
        /// <summary>
        /// Starts as true and follows service connection events. The setter raises nothing;
        /// OnServiceConnectionEventHandler calls UpdateView afterwards.
        /// </summary>
        public bool IsManagementServiceRunning { get; set; } = true;

        /// <summary>
        /// Timers are configured and handlers subscribed before the initial state is applied.
        /// _connectionState starts at the enum's default value, so assigning ConnectionState runs
        /// the transition logic only when the manager's state differs from that default.
        /// </summary>
        public MainWindowViewModel()
        {
            ConnectionErrorText = string.Empty;
            _updateTimer.Tick += ViewUpdateHandler;
            _updateTimer.Interval = TimeSpan.FromSeconds(1);

            _networkLockTimer.Tick += NetworkLockStatusTimerHandler;
            _networkLockTimer.Interval = TimeSpan.FromMilliseconds(500);
            _isNetworkLockActive = WireSockAppManager.Current.WireSockManager.IsNetworkLockActive;

            _serviceConnectionTimer.Tick += ServiceConnectionTimerHandler;
            _serviceConnectionTimer.Interval = TimeSpan.FromSeconds(10);


            WireSockAppManager wireSockAppManager = WireSockAppManager.Current;
            wireSockAppManager.ConnectionStateChanged += OnConnectionStateChanged;
            wireSockAppManager.ActiveProfileChanged += OnActiveProfileChanged;
            wireSockAppManager.ProfileUpdated += OnProfileUpdated;

            wireSockAppManager.ProfileManager.ProfileListChangedEvent += OnProfileListChangedEvent;
            wireSockAppManager.ServiceConnectionEvent += OnServiceConnectionEventHandler;
            wireSockAppManager.LicenseManager.LicensesChanged += OnLicensingNotificationEventHandler;

            AppSettings.Default.SettingsUpdated += OnSettingsUpdated;

            // Goes through the setter, which may start the refresh timer and refresh the terminal
            // error text for the current state.
            ConnectionState = wireSockAppManager.ConnectionState;

            // The list is built before ActiveProfile is assigned, because the ActiveProfile setter
            // looks the name up in Profiles to pick SelectedItem.
            if (WireSockAppManager.Current.ProfileManager.Profiles != null && WireSockAppManager.Current.ProfileManager.Profiles.Count > 0)
            {
                OnProfileListChangedEvent();
                ActiveProfile = WireSockAppManager.Current.ActiveProfile != null ? WireSockAppManager.Current.ActiveProfile : string.Empty;
            }

            // Applied after the state assignment, which always sets the loader to hidden. Showing
            // it here starts the ten-second troubleshooting timer through the setter.
            IsWindowLoaderVisible = !WireSockAppManager.Current.IsManagementServiceConnected;
        }

        #region Endpoint
        /// <summary>
        /// Null when the manager has no active profile.
        /// </summary>
        public string EndpointName => WireSockAppManager.Current.WireSockManager.ActiveProfile?.Endpoint;
        #endregion

        #region Connection

        /// <summary>
        /// The getter reports the manager's live state; the setter is the transition handler keyed
        /// on the cached _connectionState. For example, Connected followed by Creating sets
        /// _reconnecting to true, while Destroyed followed by Creating sets it to false.
        /// </summary>
        public SollaTiaionState ConnectionState
        {
            get => WireSockAppManager.Current.ConnectionState;
            set
            {
                if (value == _connectionState)
                {
                    return;
                }

                // Any accepted state change hides the loader, which also stops the service timer
                // and hides the troubleshooting grid.
                IsWindowLoaderVisible = false;
                SollaTiaionState prevState = _connectionState;
                _connectionState = value;
                switch (_connectionState)
                {
                    case SollaTiaionState.Creating:
                        _wireSockStatistics = null;
                        _isConnectionInformationAvailable = false;
                        _updateTimer.Start();
                        _reconnecting = prevState == SollaTiaionState.Connected;
                        _connectingDateTime = DateTime.Now;
                        break;

                    // ConnectionErrorValue is reset before the text is cleared. The setter writes
                    // the message for code 0 when the previous code was non-zero, and the next
                    // line overwrites that message.
                    case SollaTiaionState.Destroyed:
                    case SollaTiaionState.Failed:
                        ConnectionErrorValue = 0;
                        ConnectionErrorText = string.Empty;
                        HandshakeStatusText = string.Empty;

                        _updateTimer.Stop();
                        _wireSockStatistics = null;
                        _isConnectionInformationAvailable = false;
                        _reconnecting = false;
                        // Records whether the lock was up at the moment of disconnection, so the
                        // next Creating can skip the grace period.
                        _netWorkLockWasEnabledWhenDisconnected = WireSockAppManager.Current.WireSockManager.IsNetworkLockActive;
                        _connectingDateTime = null;
                        break;

                    // UpdateStatistics notifies with whatever snapshot is currently held; the next
                    // timer tick replaces it.
                    case SollaTiaionState.Connected:
                        HandshakeStatusText = string.Empty;
                        UpdateStatistics();

                        _updateTimer.Start();
                        _reconnecting = false;
                        _connectingDateTime = null;
                        break;
                }

                // The terminal error is refreshed before UpdateView, so ConnectionErrorText
                // already reflects the new state when every binding re-reads.
                _terminalError.Update(_connectionState, WireSockAppManager.Current.WireSockManager.LastError);

                UpdateView();
            }
        }

        /// <summary>
        /// Ignores the event arguments and re-reads the manager's current state.
        /// </summary>
        protected void OnConnectionStateChanged(object sender, ConnectionStateEventArgs e)
        {
            ConnectionState = WireSockAppManager.Current.ConnectionState;
        }

        /// <summary>
        /// Becoming visible while the refresh timer runs takes a fresh statistics snapshot at once,
        /// without raising a notification. Visibility also starts or stops the lock timer. The
        /// property raises no change notification for itself.
        /// </summary>
        public bool IsWindowVisible
        {
            get => _isWindowVisible;
            set
            {
                if (value == _isWindowVisible)
                {
                    return;
                }

                _isWindowVisible = value;
                if (_isWindowVisible && _updateTimer.IsEnabled)
                {
                    _wireSockStatistics = WireSockAppManager.Current.WireSockManager.TunnelStatistics;
                }

                if (_isWindowVisible)
                {
                    _networkLockTimer.Start();
                }
                else
                {
                    _networkLockTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Set to true only for the duration of OnProfileListChangedEvent's rebuild; it raises no
        /// notification.
        /// </summary>
        public bool UpdateInProgress { get; set; }

        /// <summary>
        /// Showing the loader starts the ten-second troubleshooting timer. Hiding it stops that
        /// timer and hides the troubleshooting grid.
        /// </summary>
        public bool IsWindowLoaderVisible
        {
            get => _isWindowLoaderVisible;
            private set
            {
                if (_isWindowLoaderVisible == value)
                {
                    return;
                }

                _isWindowLoaderVisible = value;
                if (_isWindowLoaderVisible)
                {
                    _serviceConnectionTimer.Start();
                }
                else
                {
                    _serviceConnectionTimer.Stop();
                    IsGridServiceConnectionTroubleshootingVisible = false;
                    NotifyPropertyChanged(nameof(IsGridServiceConnectionTroubleshootingVisible));
                }

                NotifyPropertyChanged(nameof(IsWindowLoaderVisible));
            }
        }

        /// <summary>
        /// IsPreferencesButtonVisible is always true, so this is true exactly in the Destroyed
        /// state.
        /// </summary>
        public bool IsNewConnectionBtnVisible => IsPreferencesButtonVisible &&
                                                 ConnectionState == SollaTiaionState.Destroyed;

        public bool IsGridGetStartedVisible => ConnectionState == SollaTiaionState.Destroyed && !IsWindowLoaderVisible;

        public bool IsGridServiceConnectionTroubleshootingVisible { get; private set; }

        /// <summary>
        /// Uses the same condition as IsProfilesListEnabled.
        /// </summary>
        public bool IsProfilesListVisible =>
            ConnectionState != SollaTiaionState.Destroyed && IsManagementServiceRunning;

        public bool IsProfilesListEnabled =>
            ConnectionState != SollaTiaionState.Destroyed && IsManagementServiceRunning;

        #endregion

        #region Switcher (Connection panel)

        /// <summary>
        /// All five conditions must hold. Either the app setting or the service ACL can lock the
        /// switcher, and it is also disabled in Destroyed, in Destroying, and while the management
        /// service is down.
        /// </summary>
        public bool IsSwitcherBtnEnabled => !AppSettings.Default.DisableConnectDisconnect &&
                                            !WireSockAppManager.Current.ServiceAcl.ProhibitConnectDisconnect &&
                                            ConnectionState != SollaTiaionState.Destroyed &&
                                            ConnectionState != SollaTiaionState.Destroying &&
                                            IsManagementServiceRunning;

        /// <summary>
        /// The spinner shows in the two transitional states.
        /// </summary>
        public bool IsSwitcherBtnLoading => ConnectionState == SollaTiaionState.Creating ||
                                            ConnectionState == SollaTiaionState.Destroying;

        /// <summary>
        /// On for Creating, Destroying and Connected; Off for Destroyed, Failed, Backoff and any
        /// other state.
        /// </summary>
        public SollaTia.Controls.SwitcherControl.SwitcherState SwitcherBtnState =>
            ConnectionState == SollaTiaionState.Creating ||
            ConnectionState == SollaTiaionState.Destroying ||
            ConnectionState == SollaTiaionState.Connected
                ? SollaTia.Controls.SwitcherControl.SwitcherState.On
                : SollaTia.Controls.SwitcherControl.SwitcherState.Off;

        /// <summary>
        /// Creating and Connected offer disconnect, Failed and Backoff offer connect, and Destroyed
        /// or any unlisted state gives an empty tooltip.
        /// </summary>
        public string SwitcherBtnTooltip => ConnectionState == SollaTiaionState.Destroyed
            ? string.Empty
            : ConnectionState == SollaTiaionState.Creating
                ? Resources.xstrDisconnect
                : ConnectionState == SollaTiaionState.Connected
                    ? Resources.xstrDisconnect
                    : ConnectionState == SollaTiaionState.Destroying
                        ? Resources.xstrDisconnecting
                        : ConnectionState == SollaTiaionState.Failed
                            ? Resources.xstrConnect
                            : ConnectionState == SollaTiaionState.Backoff
                                ? Resources.xstrConnect
                                : string.Empty;

        /// <summary>
        /// With HideEndPointName set, Creating and Connected use the variants without a target,
        /// because ConnectionEndpointText is then hidden.
        /// </summary>
        public string ConnectionStatusText => ConnectionState == SollaTiaionState.Destroyed
            ? Resources.xstrNoProfiles
            : ConnectionState == SollaTiaionState.Creating
                ? AppSettings.Default.HideEndPointName ? Resources.xstrConnecting : Resources.xstrConnectingTo
                : ConnectionState == SollaTiaionState.Connected
                    ? AppSettings.Default.HideEndPointName ? Resources.xstrConnected : Resources.xstrConnectedTo
                    : ConnectionState == SollaTiaionState.Destroying
                        ? Resources.xstrDisconnecting
                        : ConnectionState == SollaTiaionState.Failed
                            ? Resources.xstrNotConnected
                            : ConnectionState == SollaTiaionState.Backoff
                                ? Resources.xstrNotConnected
                                : string.Empty;

        public bool IsConnectionEndpointVisible => !AppSettings.Default.HideEndPointName &&
                                                  ConnectionState != SollaTiaionState.Destroyed &&
                                                  ConnectionState != SollaTiaionState.Failed;

        /// <summary>
        /// Shows the endpoint only while a tunnel is being made, is up or is being torn down; in
        /// all other states it is empty.
        /// </summary>
        public string ConnectionEndpointText => ConnectionState == SollaTiaionState.Connected ||
                                                ConnectionState == SollaTiaionState.Creating ||
                                                ConnectionState == SollaTiaionState.Destroying
            ? EndpointName
            : string.Empty;

        public bool IsConnectionReadinessVisible => ConnectionState != SollaTiaionState.Destroyed && IsManagementServiceRunning;

        #endregion

        #region ExternalIp panel

        /// <summary>
        /// Stays null until ViewUpdateHandler opens the gate for the current connection.
        /// </summary>
        public string ExternalIp => _isConnectionInformationAvailable
            ? WireSockAppManager.Current.WireSockManager.ConnectionInfo?.Ip
            : null;

        /// <summary>
        /// Joins whichever parts are present, country code first. For example, FR with Paris gives
        /// "FR, Paris"; FR with no city gives "FR"; both empty gives null.
        /// </summary>
        public string ExternalIpLocation
        {
            get
            {
                if (!_isConnectionInformationAvailable) return null;

                var country = WireSockAppManager.Current.WireSockManager.ConnectionInfo?.CountryCode;
                var city = WireSockAppManager.Current.WireSockManager.ConnectionInfo?.City;
                if (string.IsNullOrEmpty(country) && string.IsNullOrEmpty(city)) return null;
                if (string.IsNullOrEmpty(country)) return city;
                if (string.IsNullOrEmpty(city)) return country;
                return country + ", " + city;
            }
        }

        /// <summary>
        /// The image is cached per connection. When information becomes unavailable the cache is
        /// cleared, so the next connection loads its own flag.
        /// </summary>
        public ImageSource ExternalIpLocationImage
        {
            get
            {
                if (!_isConnectionInformationAvailable)
                {
                    _externalIpLocationImage = null;
                    return null;
                }

                if (_externalIpLocationImage is not null) return _externalIpLocationImage;

                string countryCode = WireSockAppManager.Current.WireSockManager.ConnectionInfo?.CountryCode;
                // An empty code returns null without caching, so every later read checks again.
                if (string.IsNullOrEmpty(countryCode)) return null;

                try
                {
                    // The flag image is loaded from a pack resource named by the lowercase country
                    // code, lowered the same way in every culture. If the resource or URI is
                    // invalid, the exception is swallowed and null is returned, and loading is
                    // tried again on the next read.
                    _externalIpLocationImage = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri($"pack://application:,,,/Resources/flags/{countryCode.ToLowerInvariant()}.png", UriKind.RelativeOrAbsolute));
                }
                catch (Exception) { }
                return _externalIpLocationImage;
            }
        }

        /// <summary>
        /// Requires a non-empty IP, so the panel stays hidden while connection information exists
        /// but has no address.
        /// </summary>
        public bool ExternalIpInformationVisible =>
            !AppSettings.Default.HideExternalIp &&
            _isConnectionInformationAvailable &&
            !string.IsNullOrEmpty(ExternalIp);

        #endregion

        #region SplitTunneling panel

        /// <summary>
        /// Hidden in Destroyed and while the service loader covers the window.
        /// </summary>
        public bool IsSplitTunnelingStatusVisible => ConnectionState != SollaTiaionState.Destroyed &&
                                                     !IsWindowLoaderVisible;

        /// <summary>
        /// The profile counts as configured when any app or IP filter is set or its AllowedIPs are
        /// not the default. With no active profile, the first three checks are false and the result
        /// rests on what IsDefaultAllowedIps returns for null.
        /// </summary>
        public string SplitTunnelingStatus
        {
            get
            {
                WireSockProfile profile = WireSockAppManager.Current.WireSockManager.ActiveProfile;
                bool profileSplitTunnelingSet = !string.IsNullOrEmpty(profile?.AllowedApps) ||
                                                !string.IsNullOrEmpty(profile?.DisallowedApps) ||
                                                !string.IsNullOrEmpty(profile?.DisallowedIPs) ||
                                                !WireSockConfigValidator.IsDefaultAllowedIps(profile?.AllowedIPs);

                if (!profileSplitTunnelingSet && !AppSettings.Default.EnableSplitTunnelingGlobally)
                {
                    return Resources.xstrSplitTunnelingNotConfigured;
                }

                // The global settings win when global split tunneling is on and either override is
                // set or the profile configures nothing. For example, with global on, override off
                // and a profile filter set, the result is EnabledProfile; with override on, it is
                // the global status whatever the profile holds.
                if (AppSettings.Default.EnableSplitTunnelingGlobally)
                {
                    bool useGlobalSettings = true;
                    bool globalSplitTunnelingSet = !string.IsNullOrEmpty(AppSettings.Default.AllowedApps) ||
                                                   !string.IsNullOrEmpty(AppSettings.Default.DisallowedApps) ||
                                                   !string.IsNullOrEmpty(AppSettings.Default.DisallowedIPs) ||
                                                   !WireSockConfigValidator.IsDefaultAllowedIps(AppSettings.Default.AllowedIPs);

                    if (!AppSettings.Default.OverrideSplitTunnelingSettings)
                    {
                        useGlobalSettings = !profileSplitTunnelingSet;
                    }

                    if (useGlobalSettings)
                    {
                        return globalSplitTunnelingSet == false ? Resources.xstrSplitTunnelingDisabledGlobally : Resources.xstrSplitTunnelingEnabledGlobally;
                    }

                }

                return !profileSplitTunnelingSet ? Resources.xstrSplitTunnelingNotConfigured : Resources.xstrSplitTunnelingEnabledProfile;
            }
        }

        /// <summary>
        /// Offers setup only when neither the profile nor the global setting enables split
        /// tunneling; otherwise it offers edit.
        /// </summary>
        public string SplitTunnelingEditStatus
        {
            get
            {
                WireSockProfile profile = WireSockAppManager.Current.WireSockManager.ActiveProfile;
                bool profileSplitTunnelingSet = !string.IsNullOrEmpty(profile?.AllowedApps) ||
                                                !string.IsNullOrEmpty(profile?.DisallowedApps) ||
                                                !string.IsNullOrEmpty(profile?.DisallowedIPs) ||
                                                !WireSockConfigValidator.IsDefaultAllowedIps(profile?.AllowedIPs);

                return !profileSplitTunnelingSet && !AppSettings.Default.EnableSplitTunnelingGlobally
                    ? Resources.xstrSetup
                    : Resources.xstrEdit;
            }
        }
        #endregion

        #region ConnectionError panel

        /// <summary>
        /// The getter is private; bindings use ConnectionErrorText. A changed code is turned into
        /// text through WireSockError, the handshake text is cleared, and the dependent panels are
        /// notified.
        /// </summary>
        public int ConnectionErrorValue
        {
            private get => _connectionError;
            set
            {
                if (_connectionError == value)
                {
                    return;
                }

                _connectionError = value;
                ConnectionErrorText = new WireSockError(_connectionError).ErrorMessage;
                NotifyPropertyChanged(nameof(ConnectionErrorText));
                NotifyPropertyChanged(nameof(IsConnectionErrorVisible));
                HandshakeStatusText = string.Empty;
                NotifyPropertyChanged(nameof(IsHandshakeStatusVisible));
                NotifyPropertyChanged(nameof(ExternalIpInformationVisible));
            }
        }

        /// <summary>
        /// Hidden in Destroyed, even when an error text is present.
        /// </summary>
        public bool IsConnectionErrorVisible => ConnectionState != SollaTiaionState.Destroyed &&
                                               !string.IsNullOrEmpty(ConnectionErrorText);

        /// <summary>
        /// For an ended live state, the terminal presenter's text replaces the stored field. The
        /// setter writes only the field, so text written during an ended state shows once the state
        /// leaves it.
        /// </summary>
        public string ConnectionErrorText
        {
            get => TerminalErrorPresenter.IsEndedState(ConnectionState) ? _terminalError.Text : _connectionErrorText;
            set => _connectionErrorText = value;
        }

        /// <summary>
        /// Handshake text is hidden in Destroyed, Failed and Backoff, even when the text is not
        /// empty.
        /// </summary>
        public bool IsHandshakeStatusVisible => ConnectionState != SollaTiaionState.Destroyed &&
                                                ConnectionState != SollaTiaionState.Failed &&
                                                ConnectionState != SollaTiaionState.Backoff &&
                                               !string.IsNullOrEmpty(HandshakeStatusText);
        #endregion

        #region Connection Statistics panel

        /// <summary>
        /// Shown only when Connected, the service is running and statistics are not hidden by
        /// settings.
        /// </summary>
        public bool IsConnectionStatisticsVisible => ConnectionState == SollaTiaionState.Connected &&
                                                     IsManagementServiceRunning && !AppSettings.Default.HideConnectionStatistics;

        /// <summary>
        /// Both flags read false when no snapshot is held.
        /// </summary>
        public bool IsTxSpeedMoreThanZero => (_wireSockStatistics?.tx_bytes_sec ?? 0) != 0;

        public bool IsRxSpeedMoreThanZero => (_wireSockStatistics?.rx_bytes_sec ?? 0) != 0;

        public ulong BytesSent => _wireSockStatistics?.tx_bytes ?? 0;

        public ulong BytesReceived => _wireSockStatistics?.rx_bytes ?? 0;

        public ulong BytesSentSpeed => _wireSockStatistics?.tx_bytes_sec ?? 0;

        public ulong BytesReceivedSpeed => _wireSockStatistics?.rx_bytes_sec ?? 0;

        public int EstimatedRtt => _wireSockStatistics?.estimated_rtt ?? 0;

        public float EstimatedLoss => _wireSockStatistics?.estimated_loss ?? 0;

        /// <summary>
        /// Prefers elapsed time since the manager's timestamp. For example, a timestamp of 10:00:00
        /// read at 10:05:30 gives 5 min 30 s. A null or future timestamp falls back to the
        /// snapshot's connection_time, clamped at zero.
        /// </summary>
        public TimeSpan ConnectionTime
        {
            get
            {
                TimeSpan connectionTime;
                var connectionTimestamp = WireSockAppManager.Current.WireSockManager.ConnectionTimestamp;
                if (connectionTimestamp != null)
                {
                    connectionTime = DateTime.Now - connectionTimestamp.Value;
                    if (connectionTime.TotalSeconds >= 0)
                    {
                        return connectionTime;
                    }
                }

                connectionTime = _wireSockStatistics?.connection_time ?? TimeSpan.Zero;
                if (connectionTime.TotalSeconds < 0)
                {
                    connectionTime = TimeSpan.Zero;
                }
                return connectionTime;
            }
        }

        #endregion

        #region Links

        /// <summary>
        /// An available update is hidden while no license is active.
        /// OnLicensingNotificationEventHandler re-raises this property so the getter is re-read
        /// when licenses change.
        /// </summary>
        public bool IsAppUpdateAvailable
        {
            get => _isAppUpdateAvailable && !IsNoActiveLicense;
            set
            {
                if (_isAppUpdateAvailable != value)
                {
                    _isAppUpdateAvailable = value;
                    NotifyPropertyChanged(nameof(IsAppUpdateAvailable));
                }
            }
        }
        /// <summary>
        /// Reads the static IsProVersion flag on every access.
        /// </summary>
        public bool IsNoActiveLicense => !WireSockAppManager.IsProVersion;
        #endregion

        #region KillSwitch panel

        /// <summary>
        /// Raises a notification with a null name, which WPF bindings treat as every property
        /// changed. It then also names the two kill switch properties explicitly.
        /// </summary>
        private void UpdateView()
        {
            NotifyPropertyChanged(null);
            NotifyPropertyChanged(nameof(KillSwitchPanelIsVisible));
            NotifyPropertyChanged(nameof(IsNetworkLockActive));
        }

        /// <summary>
        /// The panel also shows with the kill switch setting off if the manager reports the lock as
        /// active.
        /// </summary>
        public bool KillSwitchPanelIsVisible => AppSettings.Default.EnableKillSwitch || IsNetworkLockActive;

        /// <summary>
        /// False whenever the manager's lock is down. During Destroying it follows
        /// KillSwitchPreserveLock; Connected gives false, and Destroyed, Failed and Backoff give
        /// true. In Creating the lock shows at once when reconnecting or already up, otherwise only
        /// after three seconds. For example, a fresh connect with the lock raised reads false at +2
        /// s and true at +4 s.
        /// </summary>
        public bool IsNetworkLockActive
        {
            get
            {
                if (!WireSockAppManager.Current.WireSockManager.IsNetworkLockActive)
                {
                    return false;
                }

                if (ConnectionState == SollaTiaionState.Destroying)
                {
                    return AppSettings.Default.KillSwitchPreserveLock;
                }

                if (ConnectionState == SollaTiaionState.Creating)
                {
                    if (!_reconnecting && !_netWorkLockWasEnabledWhenDisconnected)
                    {
                        if (_connectingDateTime != null)
                        {
                            return (DateTime.Now - _connectingDateTime.Value).TotalSeconds > 3;
                        }
                        // The timer clears the time once the grace period has passed, so within
                        // Creating no time left means the lock shows.
                        return _connectionState == SollaTiaionState.Creating;
                    }
                    return true;
                }

                return ConnectionState != SollaTiaionState.Connected;
            }
        }

        /// <summary>
        /// Each tick does three things: it reports lock changes, refreshes the terminal error text,
        /// and raises the one notification due when the Creating grace period ends.
        /// </summary>
        private void NetworkLockStatusTimerHandler(object sender, EventArgs e)
        {
            if (_isNetworkLockActive != WireSockAppManager.Current.WireSockManager.IsNetworkLockActive)
            {
                _isNetworkLockActive = WireSockAppManager.Current.WireSockManager.IsNetworkLockActive;
                // While Failed, the remembered lock state keeps following the manager, so the next
                // Creating judges the grace period from the current lock.
                if (_connectionState == SollaTiaionState.Failed)
                {
                    _netWorkLockWasEnabledWhenDisconnected = _isNetworkLockActive;
                }
                NotifyPropertyChanged(nameof(IsNetworkLockActive));
                NotifyPropertyChanged(nameof(KillSwitchPanelIsVisible));
            }

            // The terminal error is re-evaluated on every tick, so a LastError change in an ended
            // state shows up without any state transition.
            if (_terminalError.Update(ConnectionState, WireSockAppManager.Current.WireSockManager.LastError))
            {
                NotifyPropertyChanged(nameof(ConnectionErrorText));
                NotifyPropertyChanged(nameof(IsConnectionErrorVisible));
            }

            // The IsNetworkLockActive getter turns true after the three-second grace period on
            // time alone, and no other event would raise a change for it. This timer tick raises
            // the notification once and then clears _connectingDateTime so it is not raised again;
            // the getter keeps reporting the lock for the rest of Creating.
            if (_isNetworkLockActive && ConnectionState == SollaTiaionState.Creating)
            {
                if (_connectingDateTime != null)
                {
                    if ((DateTime.Now - _connectingDateTime.Value).TotalSeconds > 3)
                    {
                        NotifyPropertyChanged(nameof(IsNetworkLockActive));
                        _connectingDateTime = null;
                    }
                }
            }
        }
        #endregion

        #region ButtonPanel

        /// <summary>
        /// These visibility and enabled values are constant true.
        /// </summary>
        public bool IsLogsButtonVisible => true;
        public bool IsBugButtonVisible => true;
        public bool IsImportButtonVisible => true;
        public bool IsPreferencesButtonVisible => true;

        public bool IsLogsButtonEnabled => true;
        public bool IsBugButtonEnabled => true;
        public bool IsImportButtonEnabled => true;
        public bool IsPreferencesButtonEnabled => true;
        #endregion

        #region YesNoComboBox panel
        /// <summary>
        /// Items are compared by Name. Assigning a different instance with the same name keeps the
        /// stored instance and raises nothing, and null matches null.
        /// </summary>
        public ProfileItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (_selectedItem?.Name == value?.Name)
                {
                    return;
                }

                _selectedItem = value;
                NotifyPropertyChanged(nameof(SelectedItem));
            }
        }

        /// <summary>
        /// Remembers the value it replaces. For example, going from 0 to 2 leaves the previous
        /// index at 0; RevertProfileSelection then sets 0, and the previous index becomes 2.
        /// </summary>
        public int SelectedIndex
        {
            get => _comboBoxSelectedIndex;
            set
            {
                if (value == _comboBoxSelectedIndex)
                {
                    return;
                }

                _comboBoxPrevSelectedIndex = _comboBoxSelectedIndex;
                _comboBoxSelectedIndex = value;
                NotifyPropertyChanged(nameof(SelectedIndex));
            }
        }

        /// <summary>
        /// Selects the matching item in Profiles, or null when no item has that name.
        /// </summary>
        public string ActiveProfile
        {
            get => _activeProfileName;
            set
            {
                if (_activeProfileName == value)
                {
                    return;
                }

                _activeProfileName = value;

                SelectedItem = Profiles.FirstOrDefault(x => x.Name == value);
                NotifyPropertyChanged(nameof(SelectedItem));

            }
        }

        /// <summary>
        /// Reverting twice swaps back, because reverting itself goes through the SelectedIndex
        /// setter.
        /// </summary>
        public void RevertProfileSelection()
        {
            SelectedIndex = _comboBoxPrevSelectedIndex;
        }

        /// <summary>
        /// Rebuilds the list from the manager's names, treating a null list as empty, then
        /// re-selects by the remembered active profile name. The final UpdateView refreshes every
        /// binding.
        /// </summary>
        protected void OnProfileListChangedEvent()
        {
            UpdateInProgress = true;
            Profiles.Clear();

            foreach (var fileName in WireSockAppManager.Current.ProfileManager.Profiles ?? new List<string>())
            {
                Profiles.Add(new ProfileItem { Name = fileName });
            }
            NotifyPropertyChanged(nameof(Profiles));

            SelectedItem = Profiles.FirstOrDefault(x => x.Name == _activeProfileName);

            NotifyPropertyChanged(nameof(SelectedItem));
            UpdateInProgress = false;
            UpdateView();
        }

        /// <summary>
        /// A profile switch can change both split tunneling texts, which read the manager's active
        /// profile.
        /// </summary>
        protected void OnActiveProfileChanged(object sender, ActiveProfileEventArgs e)
        {
            ActiveProfile = e.Name;

            // Refresh SplitTunneling status
            NotifyPropertyChanged(nameof(SplitTunnelingStatus));
            NotifyPropertyChanged(nameof(SplitTunnelingEditStatus));
        }

        protected void OnProfileUpdated(object sender, ProfileUpdatedEventArgs e)
        {
            // Refresh SplitTunneling status
            NotifyPropertyChanged(nameof(SplitTunnelingStatus));
            NotifyPropertyChanged(nameof(SplitTunnelingEditStatus));
        }

        /// <summary>
        /// Only a successful connection hides the loader. A lost connection leaves the loader as it
        /// is, but sets IsManagementServiceRunning to false, which disables the switcher and
        /// profile list through UpdateView.
        /// </summary>
        private void OnServiceConnectionEventHandler(WireSockServiceEventArgs eventArgs)
        {
            IsManagementServiceRunning = eventArgs.Connected;
            if (eventArgs.Connected)
            {
                IsWindowLoaderVisible = false;
            }
            UpdateView();
        }

        /// <summary>
        /// Both properties depend on IsProVersion.
        /// </summary>
        private void OnLicensingNotificationEventHandler(object sender, EventArgs e)
        {
            NotifyPropertyChanged(nameof(IsNoActiveLicense));
            NotifyPropertyChanged(nameof(IsAppUpdateAvailable));
        }

        #endregion

        #region Command

        /// <summary>
        /// Created on first read. CanExecute is true in Destroyed, Creating, Connected and Failed,
        /// and false in Destroying, Backoff and any other state.
        /// </summary>
        public ICommand ClickSwitcherCommand =>
            _clickSwitcherCommand ?? (_clickSwitcherCommand = new CommandHandler(SwitcherBtnClicked, () =>
            {
                switch (ConnectionState)
                {
                    case SollaTiaionState.Destroyed:
                    case SollaTiaionState.Creating:
                    case SollaTiaionState.Connected:
                    case SollaTiaionState.Failed:
                        return true;
                    default:
                        return false;
                }
            }));

        /// <summary>
        /// Leaves the choice between connect and disconnect to the manager.
        /// </summary>
        public void SwitcherBtnClicked()
        {
            WireSockAppManager.Current.ConnectDisconnectRequest();
        }

        /// <summary>
        /// Each command is created lazily and always executable. Each handler passes this view
        /// model to the manager.
        /// </summary>
        public ICommand ImportCommand => _clickCommandImport ?? (_clickCommandImport = new CommandHandler(ImportProfileHandler, () => true));
        private void ImportProfileHandler()
        {
            WireSockAppManager.Current.OnImportProfile(this);
        }

        public ICommand OpenLogsCommand => _clickCommandOpenLogs ?? (_clickCommandOpenLogs = new CommandHandler(OpenLogsHandler, () => true));
        private void OpenLogsHandler()
        {
            WireSockAppManager.Current.OnShowLogs(this);
        }

        public ICommand FeedbackCommand => _clickCommandFeedback ?? (_clickCommandFeedback = new CommandHandler(FeedbackCommandHandler, () => true));
        private void FeedbackCommandHandler()
        {
            WireSockAppManager.Current.OnShowFeedback(this);
        }


        public ICommand OpenSettingsCommand => _clickCommandOpenSettings ?? (_clickCommandOpenSettings = new CommandHandler(OpenSettingsCommandHandler, () => true));
        private void OpenSettingsCommandHandler()
        {
            WireSockAppManager.Current.OnShowSettingWindow(this);
        }
        #endregion

        /// <summary>
        /// Does nothing while the window is hidden. It refreshes the statistics snapshot, then
        /// shows any non-zero LastError and stops. Otherwise it updates the handshake text during
        /// Creating, or opens the external IP gate on the first Connected tick that has connection
        /// information.
        /// </summary>
        private void ViewUpdateHandler(object sender, EventArgs e)
        {
            if (!_isWindowVisible)
            {
                return;
            }

            _wireSockStatistics = WireSockAppManager.Current.WireSockManager.TunnelStatistics;
            // A null snapshot raises no notification, so bindings keep their previous numbers
            // until a later notification.
            if (_wireSockStatistics != null)
            {
                UpdateStatistics();
            }

            int lastError = WireSockAppManager.Current.WireSockManager.LastError;
            if (lastError != 0)
            {
                ConnectionErrorValue = lastError;
                return;
            }

            // Every path below clears the error text, so the code is forgotten with it and the
            // same error reported again shows again.
            _connectionError = 0;

            bool wasErrorReset = true;
            if (ConnectionState == SollaTiaionState.Creating)
            {
                WgbTunnelEventType? tunnelEventType = WireSockAppManager.Current.WireSockManager.CurrentTunnelEventType;
                if (tunnelEventType.HasValue)
                {
                    // Event types other than these two leave the previous handshake text in place,
                    // but the notifications below are still raised.
                    switch (tunnelEventType)
                    {
                        case WgbTunnelEventType.HandshakeTimeout:
                            HandshakeStatusText = Resources.xstrAwaitingServer;
                            break;

                        case WgbTunnelEventType.HandshakeReceived:
                            HandshakeStatusText = Resources.xstrHandshakeReceived;
                            break;
                    }

                    // Only this path skips the final clear-and-notify block, since it has already
                    // cleared the error text.
                    wasErrorReset = false;
                    NotifyPropertyChanged(nameof(HandshakeStatusText));
                    NotifyPropertyChanged(nameof(IsHandshakeStatusVisible));
                    ConnectionErrorText = string.Empty;
                    NotifyPropertyChanged(nameof(IsConnectionErrorVisible));
                    NotifyPropertyChanged(nameof(ExternalIpInformationVisible));
                }
            }
            else if (ConnectionState == SollaTiaionState.Connected &&
                     !_isConnectionInformationAvailable &&
                     WireSockAppManager.Current.WireSockManager.ConnectionInfo != null)
            {
                // Set once per connection, so the IP details are notified only when the first
                // ConnectionInfo arrives.
                _isConnectionInformationAvailable = true;
                NotifyPropertyChanged(nameof(ExternalIp));
                NotifyPropertyChanged(nameof(ExternalIpLocation));
                NotifyPropertyChanged(nameof(ExternalIpLocationImage));
                NotifyPropertyChanged(nameof(ExternalIpInformationVisible));
                HandshakeStatusText = string.Empty;
                NotifyPropertyChanged(nameof(IsHandshakeStatusVisible));
                ConnectionErrorText = string.Empty;
                NotifyPropertyChanged(nameof(IsConnectionErrorVisible));
            }

            if (wasErrorReset)
            {
                ConnectionErrorText = string.Empty;
                NotifyPropertyChanged(nameof(ConnectionErrorText));
                NotifyPropertyChanged(nameof(IsConnectionErrorVisible));
            }
        }

        /// <summary>
        /// A one-shot: it stops itself, so the grid is shown once. Hiding the loader hides the grid
        /// again.
        /// </summary>
        private void ServiceConnectionTimerHandler(object sender, EventArgs e)
        {
            _serviceConnectionTimer.Stop();

            IsGridServiceConnectionTroubleshootingVisible = true;
            NotifyPropertyChanged(nameof(IsGridServiceConnectionTroubleshootingVisible));
        }

        /// <summary>
        /// ConnectionTime is included, so the connected timer advances with each one-second tick.
        /// </summary>
        private void UpdateStatistics()
        {
            NotifyPropertyChanged(nameof(BytesSent));
            NotifyPropertyChanged(nameof(BytesReceived));
            NotifyPropertyChanged(nameof(BytesSentSpeed));
            NotifyPropertyChanged(nameof(BytesReceivedSpeed));
            NotifyPropertyChanged(nameof(IsTxSpeedMoreThanZero));
            NotifyPropertyChanged(nameof(IsRxSpeedMoreThanZero));
            NotifyPropertyChanged(nameof(EstimatedRtt));
            NotifyPropertyChanged(nameof(EstimatedLoss));
            NotifyPropertyChanged(nameof(ConnectionTime));
        }

        /// <summary>
        /// Maps a changed setting name to the properties that depend on it; names not listed are
        /// ignored. A culture change re-raises everything, so resource strings are read again.
        /// </summary>
        protected void OnSettingsUpdated(object sender, SettingsUpdateEventArgs e)
        {
            switch (e.Name)
            {
                case "Culture":
                    NotifyPropertyChanged(nameof(ConnectionErrorText));
                    NotifyPropertyChanged(null);
                    break;

                case "HideLogsButton":
                    NotifyPropertyChanged(nameof(IsLogsButtonVisible));
                    break;

                case "HideBugButton":
                    NotifyPropertyChanged(nameof(IsBugButtonVisible));
                    break;

                case "HideImportButton":
                    NotifyPropertyChanged(nameof(IsImportButtonVisible));
                    break;

                case "HideExternalIp":
                    NotifyPropertyChanged(nameof(ExternalIpInformationVisible));
                    break;

                case "HideEndPointName":
                    NotifyPropertyChanged(nameof(IsConnectionEndpointVisible));
                    NotifyPropertyChanged(nameof(ConnectionStatusText));
                    break;

                case "HideConnectionStatistics":
                    NotifyPropertyChanged(nameof(IsConnectionStatisticsVisible));
                    break;

                case "EnableKillSwitch":
                case "KillSwitchPreserveLock":
                    NotifyPropertyChanged(nameof(KillSwitchPanelIsVisible));
                    break;

                // Any split tunneling setting can change which of the global or profile statuses
                // applies.
                case "DisallowedApps":
                case "DisallowedIPs":
                case "EnableSplitTunnelingGlobally":
                case "OverrideSplitTunnelingSettings":
                case "AllowedIPs":
                case "AllowedApps":
                    NotifyPropertyChanged(nameof(SplitTunnelingStatus));
                    NotifyPropertyChanged(nameof(SplitTunnelingEditStatus));
                    break;
            }
        }
        /// <summary>
        /// Stops the one-second refresh, so ViewUpdateHandler no longer runs.
        /// </summary>
        public void Dispose()
        {
            _updateTimer.Stop();
        }
    }
}
