/*
 * Keeps the application's settings in one object filled from two stores: the per-user
 * `Settings.Default` store and a config fetched over gRPC through `RpcAppClient`. `Load` reads the
 * local store first and the remote config second, so the remote `VirtualAdapterMode` and
 * `AutoUpdate` overwrite the local ones. `Save` writes the local store first and then the remote
 * config. Each save refuses to run until its matching load has finished. `SaveLocal` also adds or
 * removes Windows autorun entries when `AutoStart` or `RunAsAdmin` changed since the last load or
 * save. Many properties raise `SettingsUpdated`, but only when the new value differs from the
 * stored one.
 */
using System;
using Microsoft.Win32;
using System.Windows;
using Google.Protobuf.WellKnownTypes;
using WireSock.Core.Native;
using SollaTia.Autorun;
using SollaTia.Events;
using static SollaTia.Logger.CommonLoggers;
using SollaTia.Properties;
using SollaTia.Update;
using SollaTia.ZaltaVan;
using WireSockGrpcAPI;

namespace SollaTia
{
    public class AppSettings
    {
        /// <summary>
        /// Shared instance, created when the type is first used. The constructor is public, so
        /// other independent instances can still be made.
        /// </summary>
        public static AppSettings Default { get; } = new AppSettings();

        /// <summary>
        /// `SaveLocal` always writes this value, replacing whatever `ConfigVersion` was loaded.
        /// </summary>
        private const int CurrentConfigVersion = 0;
        
        /// <summary>
        /// Resolved on every access, so calls go to whatever client `WireSockAppManager.Current`
        /// holds at that moment.
        /// </summary>
        private WireSockRpcAppClient RpcAppClient => WireSockAppManager.Current.RpcAppClient;

        public AppSettings()
        {
        }

        /// <summary>
        /// Snapshots of `RunAsAdmin` and `AutoStart` taken at load and after each `SaveLocal`.
        /// `SaveLocal` compares against them to decide whether to touch autorun. `EnableAutorun`
        /// reads `_initialRunAsAdmin`, so during a save it sees the previous value, not the new
        /// one.
        /// </summary>
        private bool _initialRunAsAdmin;
        private bool _initialAutoStart;

        /// <summary>
        /// Runs local before remote. If the remote call fails, the local values stay in place and
        /// remote saving stays blocked.
        /// </summary>
        public void Load()
        {
            LoadLocal();
            LoadRemote();
        }

        /// <summary>
        /// Each flag is set only as the last step of a load that got that far without throwing. The
        /// save methods check it so that unloaded defaults never overwrite stored settings.
        /// </summary>
        private bool _isInitializedLocal, _isInitializedRemote;

        /// <summary>
        /// Assigning through change-notifying setters such as `Culture` or `Theme` raises
        /// `SettingsUpdated` for every value that differs from the current one, so the first load
        /// can fire events. Assigning straight to backing fields (`_confirmDisconnect`,
        /// `_useSystemTrayToolTip`, `_confirmUnlockNetwork`) raises none.
        /// </summary>
        public void LoadLocal()
        {
            AutoStart = Settings.Default.AutoStart;
            // Taken right after `AutoStart` is read, so the autorun comparison in `SaveLocal`
            // starts from the stored value.
            _initialAutoStart = AutoStart;

            ConfigVersion = Settings.Default.ConfigVersion;

            MinimizeToTray = Settings.Default.MinimizeToTray;
            ShowTrayNotifications = Settings.Default.ShowTrayNotifications;
            AutoConnect = Settings.Default.AutoConnect;

            // Tunnel mode is stored as an int. Only 2 maps to true; any other value maps to false.
            // `SaveLocal` writes it back as 2 or 1.
            VirtualAdapterMode = Settings.Default.TunnelMode == 2;
            AutoUpdate = Settings.Default.AutoUpdate;
            StartMinimized = Settings.Default.StartMinimized;
            _confirmDisconnect = Settings.Default.ConfirmDisconnect;
            _confirmReconnect = Settings.Default.ConfirmReconnect;

            LogAutoScroll = Settings.Default.LogAutoScroll;
            Culture = Settings.Default.Culture;
            RestartingElevated = Settings.Default.RestaringElevated;
            RunAsAdmin = Settings.Default.RunAsAdmin;

            // Snapshot follows the `RunAsAdmin` assignment above, so it holds the stored value.
            _initialRunAsAdmin = RunAsAdmin;

            FeedbackName = Settings.Default.FeedbackName;
            FeedbackEmail = Settings.Default.FeedbackEmail;

            UpdateSettings = Settings.Default.UpdateSettings;
            FirstStart = Settings.Default.FirstStart;

            WpMinPosition = Settings.Default.WpMinPosition;
            WpMaxPosition = Settings.Default.WpMaxPosition;
            WpLeft = Settings.Default.WpLeft;
            WpRight = Settings.Default.WpRight;
            WpTop = Settings.Default.WpTop;
            WpBottom = Settings.Default.WpBottom;

            UpdateNotification = Settings.Default.UpdateNotification;
            Theme = Settings.Default.Theme;

            PendingAutorunForAdmin = Settings.Default.PendingAutorunForAdmin;

            EnableHwAcceleration = Settings.Default.EnableHwAcceleration;
            BoostPriority = Settings.Default.BoostPriority;
            DisconnectOnShutdown = Settings.Default.DisconnectOnShutdown;
            ConfirmDisconnectOnShutdown = Settings.Default.ConfirmDisconnectOnShutdown;
            ConfirmLicenseRemove = Settings.Default.ConfirmLicenseRemove;
            ConfirmProfileRemoval = Settings.Default.ConfirmProfileRemoval;
            PreferredMaskingDomains = Settings.Default.PreferredMaskingDomains;
            EnableAnalytics = Settings.Default.EnableAnalytics;

            _useSystemTrayToolTip = Settings.Default.UseSystemTrayToolTip;

            _confirmUnlockNetwork = Settings.Default.ConfirmUnlockNetwork;
            
            _isInitializedLocal = true;
        }

        /// <summary>
        /// Any exception is logged and swallowed. Assignments made before the failing line stay
        /// applied, but `_isInitializedRemote` stays false. For example, if `Guid.Parse` throws,
        /// none of the remote values after it are set and `SaveRemote` keeps aborting.
        /// </summary>
        public void LoadRemote()
        {
            try
            {
                var config = RpcAppClient.GetConfig();

                // `Guid.Parse` throws on an empty or malformed string. The general catch below
                // handles that.
                InstanceID = Guid.Parse(config.InstanceID);

                AutoConnectService = config.AutoConnect;
                ActiveConfig = config.ActiveConfig;

                VirtualAdapterMode = config.VirtualAdapterMode;
                ConnectionTimeout = config.ConnectionTimeout;
                AutoUpdate = config.AutoUpdate;

                LogLevel = config.LogLevel;
                // The remote limit is unsigned and is narrowed to int here. `SaveRemote` casts it
                // back to uint.
                LogLimit = (int)config.LogLimit;

                Reconnect = config.Reconnect;
                // Protobuf timestamps are UTC. The value is turned into local time here, and
                // `SaveRemote` turns it back with `ToUniversalTime`. It is assigned to the field,
                // so no update event fires.
                _lastUpdateCheck = config.LastUpdateCheck.ToDateTime().ToLocalTime();
                // The raw number is cast to the enum without a range check. Both save methods cast
                // it back to uint.
                _updateCheckSchedule = (UpdateSchedule)config.UpdateCheckSchedule;

                EnableJunkPackets = config.EnableJunkPackets;
                OverrideJunkPacketsSettings = config.OverrideJunkPacketsSettings;
                Jc = config.Jc;
                Jd = config.Jd;
                Jmin = config.Jmin;
                Jmax = config.Jmax;
                Id = config.Id;
                Ip = config.Ip;
                Ib = config.Ib;
                TCPSocketTermination = config.TCPSocketTermination;
                BypassLanTraffic = config.BypassLanTraffic;
                EnableKillSwitch = config.EnableKillSwitch;
                KillSwitchPreserveLock = config.KillSwitchPreserveLock;

                EnableSplitTunnelingGlobally = config.EnableSplitTunnelingGlobally;
                OverrideSplitTunnelingSettings = config.OverrideSplitTunnelingSettings;

                AllowedIPs = config.AllowedIPs;
                DisallowedIPs = config.DisallowedIPs;
                AllowedApps = config.AllowedApps;
                DisallowedApps = config.DisallowedApps;
                
                EncryptProfiles = config.EncryptProfiles;

                _isInitializedRemote = true;
            }
            catch (Grpc.Core.RpcException rpcException)
            {
                AppLogger.Error($"[LoadRemote] RpcException while loading settings from server. Status: {rpcException.Status} Message: {rpcException.Message}.");
            }
            catch (Exception exception)
            {
                AppLogger.Error($"[LoadRemote] Exception while loading settings from server: Type: {exception.GetType().Name} Message: {exception.Message}.");
            }
        }

        /// <summary>
        /// Aborts with a warning before `LoadLocal` has run. Otherwise it reconciles autorun,
        /// copies every value into `Settings.Default` and persists them with one `Save` call.
        /// </summary>
        public void SaveLocal()
        {
            if (!_isInitializedLocal)
            {
                AppLogger.Warn("[AppSettings][SaveLocal] Attempt to save local settings before initialization. Operation aborted.");
                return;
            }

            // Autorun is touched only when one of the two flags changed. For example, `AutoStart`
            // staying true while `RunAsAdmin` goes from false to true still calls `EnableAutorun`.
            // If nothing changed, the registry entries are left as they are.
            if (AutoStart != _initialAutoStart || RunAsAdmin != _initialRunAsAdmin)
            {
                if (AutoStart)
                    EnableAutorun();
                else
                    DisableAutorun();
            }

            // Must come after the autorun calls, because `EnableAutorun` reads
            // `_initialRunAsAdmin` as the pre-save value. Resetting here stops the next save from
            // reconciling again.
            _initialAutoStart = AutoStart;
            _initialRunAsAdmin = RunAsAdmin;

            Settings.Default.ConfigVersion = CurrentConfigVersion;
            
            Settings.Default.AutoUpdate = AutoUpdate;
            // Values that are loaded only from the remote config, such as `LogLevel`, `LogLimit`,
            // `Reconnect` and `ActiveConfig`, are also mirrored into the local store here.
            Settings.Default.LogLevel = LogLevel;
            Settings.Default.LogLimit = LogLimit;
            Settings.Default.StartMinimized = StartMinimized;
            Settings.Default.ConfirmDisconnect = ConfirmDisconnect;
            Settings.Default.ConfirmReconnect = ConfirmReconnect;
            Settings.Default.Reconnect = Reconnect;
            Settings.Default.AutoStart = AutoStart;
            Settings.Default.MinimizeToTray = MinimizeToTray;
            Settings.Default.ShowTrayNotifications = ShowTrayNotifications;
            Settings.Default.AutoConnect = AutoConnect;
            Settings.Default.ActiveConfig = ActiveConfig;
            // Inverse of the mapping in `LoadLocal`: true is stored as 2, false as 1.
            Settings.Default.TunnelMode = VirtualAdapterMode ? 2 : 1;
            Settings.Default.ConnectionTimeout = ConnectionTimeout;
            // Stored in local time, as converted in `LoadRemote`.
            Settings.Default.LastUpdateCheck = LastUpdateCheck;
            Settings.Default.LogAutoScroll = LogAutoScroll;
            Settings.Default.Culture = Culture;
            Settings.Default.RestaringElevated = RestartingElevated;
            Settings.Default.RunAsAdmin = RunAsAdmin;
            Settings.Default.FeedbackName = FeedbackName;
            Settings.Default.FeedbackEmail = FeedbackEmail;
            Settings.Default.UpdateSettings = UpdateSettings;
            Settings.Default.FirstStart = FirstStart;
            Settings.Default.WpMinPosition = WpMinPosition;
            Settings.Default.WpMaxPosition = WpMaxPosition;
            Settings.Default.WpLeft = WpLeft;
            Settings.Default.WpRight = WpRight;
            Settings.Default.WpTop = WpTop;
            Settings.Default.WpBottom = WpBottom;
            Settings.Default.UpdateCheckSchedule = (uint)UpdateCheckSchedule;
            Settings.Default.UpdateNotification = UpdateNotification;
            Settings.Default.EnableJunkPackets = EnableJunkPackets;
            Settings.Default.Theme = Theme;
            Settings.Default.TCPSocketTermination = TCPSocketTermination;
            Settings.Default.PendingAutorunForAdmin = PendingAutorunForAdmin;
            Settings.Default.BypassLanTraffic = BypassLanTraffic;
            Settings.Default.EnableHwAcceleration = EnableHwAcceleration;
            Settings.Default.BoostPriority = BoostPriority;
            Settings.Default.DisconnectOnShutdown = DisconnectOnShutdown;
            Settings.Default.ConfirmDisconnectOnShutdown = ConfirmDisconnectOnShutdown;
            Settings.Default.ConfirmLicenseRemove = ConfirmLicenseRemove;
            Settings.Default.ConfirmProfileRemoval = ConfirmProfileRemoval;
            Settings.Default.PreferredMaskingDomains = PreferredMaskingDomains;
            Settings.Default.EnableAnalytics = EnableAnalytics;
            // Crash reports are sent only while analytics are on.
            Sentry.SentrySupport.IsEnabled = EnableAnalytics;
            Settings.Default.ConfirmUnlockNetwork = ConfirmUnlockNetwork;
            // Written from the field; the property getter returns the same value.
            Settings.Default.UseSystemTrayToolTip = _useSystemTrayToolTip;

            // Nothing assigned above is persisted until this call.
            Settings.Default.Save();
        }

        /// <summary>
        /// Builds an `RpcProtoServiceConfig` from the current values, sends it, then asks the
        /// manager to reload the VPN service config. The initialization guard sits inside the try,
        /// so every failure ends in a log entry and never escapes.
        /// </summary>
        public void SaveRemote(bool isShutDown = false)
        {
            try
            {
                if (!_isInitializedRemote)
                {
                    AppLogger.Warn("[AppSettings][SaveLocal] Attempt to save remote` settings before initialization. Operation aborted.");
                    return;
                }

                // The save is refused only when all six values are empty or zero together. A
                // non-empty `ActiveConfig`, a non-zero `LogLimit` or any non-empty IP or app list
                // lets it through.
                if (string.IsNullOrEmpty(ActiveConfig) && LogLimit == 0 && string.IsNullOrEmpty(AllowedIPs) && string.IsNullOrEmpty(DisallowedIPs) && string.IsNullOrEmpty(AllowedApps) && string.IsNullOrEmpty(DisallowedApps))
                {
                    AppLogger.Error("[AppSettings][SaveRemote] Zero config is not allowed");
                    return;
                }

                // Protobuf string fields reject null, so every string is replaced with empty
                // before assignment. `InstanceID` is always sent as empty rather than the loaded
                // Guid.
                var config = new RpcProtoServiceConfig
                {
                    InstanceID = string.Empty,

                    AutoConnect = AutoConnectService,
                    ActiveConfig = ActiveConfig ?? string.Empty,

                    VirtualAdapterMode = VirtualAdapterMode,
                    ConnectionTimeout = ConnectionTimeout,
                    AutoUpdate = AutoUpdate,

                    LogLevel = LogLevel,
                    LogLimit = (uint)LogLimit,

                    Reconnect = Reconnect,
                    EncryptProfiles = EncryptProfiles,

                    LastUpdateCheck = Timestamp.FromDateTime(LastUpdateCheck.ToUniversalTime()),
                    UpdateCheckSchedule = (uint)UpdateCheckSchedule,

                    EnableJunkPackets = EnableJunkPackets,
                    OverrideJunkPacketsSettings = OverrideJunkPacketsSettings,
                    Jc = Jc,
                    Jd = Jd,
                    Jmin = Jmin,
                    Jmax = Jmax,
                    Id = Id ?? string.Empty,
                    Ip = Ip ?? string.Empty,
                    Ib = Ib ?? string.Empty,
                    TCPSocketTermination = TCPSocketTermination,
                    BypassLanTraffic = BypassLanTraffic,
                    EnableKillSwitch = EnableKillSwitch,
                    KillSwitchPreserveLock = KillSwitchPreserveLock,

                    EnableSplitTunnelingGlobally = EnableSplitTunnelingGlobally,
                    OverrideSplitTunnelingSettings = OverrideSplitTunnelingSettings,

                    EnableAnalytics = EnableAnalytics,

                    DisableGettingExternalIp = HideExternalIp,

                    AllowedIPs = string.IsNullOrEmpty(AllowedIPs) ? string.Empty : AllowedIPs,
                    DisallowedIPs = string.IsNullOrEmpty(DisallowedIPs) ? string.Empty : DisallowedIPs,
                    AllowedApps = string.IsNullOrEmpty(AllowedApps) ? string.Empty : AllowedApps,
                    DisallowedApps = string.IsNullOrEmpty(DisallowedApps) ? string.Empty : DisallowedApps
                };

                // `isShutDown` is the only input that picks the second argument: 1.0 on shutdown,
                // -1.0 otherwise.
                if (isShutDown)
                    RpcAppClient.SetConfig(config, 1.0);
                else
                    RpcAppClient.SetConfig(config, -1.0);

                // Reached only when `SetConfig` did not throw, so a failed send never triggers a
                // reload.
                WireSockAppManager.Current.WireSockManager.ReloadVpnServiceConfig();
            }
            catch (Grpc.Core.RpcException rpcException)
            {
                AppLogger.Error($"[SaveRemote] RpcException while saving settings to server. Status: {rpcException.Status} Message: {rpcException.Message}.");
            }
            catch (Exception exception)
            {
                AppLogger.Error($"[SaveRemote] Exception while saving settings to server: Type: {exception.GetType().Name} Message: {exception.Message}.");
            }
        }

        /// <summary>
        /// The two halves are guarded separately. The local save can succeed while the remote one
        /// aborts or fails, and the reverse.
        /// </summary>
        public void Save(bool isShutDown = false)
        {
            SaveLocal();
            SaveRemote(isShutDown);
        }

        /// <summary>
        /// Holds the loaded value only; nothing in this class compares it with
        /// `CurrentConfigVersion`.
        /// </summary>
        public int ConfigVersion { get; set; }

        public bool AutoStart { get; set; }
        public bool MinimizeToTray { get; set; }
        /// <summary>
        /// `AutoConnect` lives in the local store only. `AutoConnectService` below comes from and
        /// goes to the remote config only.
        /// </summary>
        public bool AutoConnect { get; set; }
        public bool AutoConnectService { get; set; }


        /// <summary>
        /// Loaded from the remote config only, but saved to both stores. Null is sent as empty.
        /// </summary>
        public string ActiveConfig { get; set; }

        /// <summary>
        /// Loaded from both stores, with the remote value winning in `Load`. Saved to both.
        /// </summary>
        public bool VirtualAdapterMode { get; set; }
        public uint ConnectionTimeout { get; set; }
        public bool AutoUpdate { get; set; }

        /// <summary>
        /// Read from the remote config and written to both stores.
        /// </summary>
        public int LogLevel { get; set; }
        public int LogLimit { get; set; }

        public bool StartMinimized { get; set; }
        public bool ShowTrayNotifications { get; set; }

        /// <summary>
        /// Backing field for `ConfirmDisconnect`. `LoadLocal` writes it directly, so loading raises
        /// no event.
        /// </summary>
        private bool _confirmDisconnect;

        /// <summary>
        /// Setters in this class follow one pattern: return early on an equal value, otherwise
        /// store it and raise `SettingsUpdated` with the property name. Setting the same value
        /// twice therefore fires only once.
        /// </summary>
        public bool ConfirmDisconnect
        {
            get => _confirmDisconnect; 
            set
            {
                if (value == _confirmDisconnect) return;
                
                _confirmDisconnect = value;
                OnSettingsUpdated(new SettingsUpdateEventArgs(nameof(ConfirmDisconnect)));
            }
        }

        private bool _confirmReconnect;

        /// <summary>
        /// Same change-only notification as `ConfirmDisconnect`. The load also bypasses it through
        /// the field.
        /// </summary>
        public bool ConfirmReconnect
        {
            get => _confirmReconnect;
            set
            {
                if (value == _confirmReconnect) return;
                
                _confirmReconnect = value;
                OnSettingsUpdated(new SettingsUpdateEventArgs(nameof(ConfirmReconnect)));
            }
        }

        /// <summary>
        /// Remote-only on load but saved to both stores.
        /// </summary>
        public bool Reconnect { get; set; }

        private DateTime _lastUpdateCheck;

        /// <summary>
        /// DateTime equality compares ticks and ignores `Kind`. A UTC value and a local value with
        /// the same ticks count as unchanged and raise no event.
        /// </summary>
        public DateTime LastUpdateCheck 
        {
            get => _lastUpdateCheck; 
            set 
            { 
                if (value == _lastUpdateCheck) return;
                
                _lastUpdateCheck = value;
                OnSettingsUpdated(new SettingsUpdateEventArgs(nameof(LastUpdateCheck)));
            } 
        }

        public bool LogAutoScroll { get; set; }

        private string _culture;

        /// <summary>
        /// String equality here compares by value. Going from null to empty still counts as a
        /// change and raises the event.
        /// </summary>
        public string Culture
        {
            get => _culture;
            set
            {
                if (value == _culture) return;
                _culture = value;
                OnSettingsUpdated(new SettingsUpdateEventArgs(nameof(Culture)));
            }
        }

        /// <summary>
        /// Kept under the local setting name `RestaringElevated` in `Settings.Default`.
        /// </summary>
        public bool RestartingElevated { get; set; }
        /// <summary>
        /// Compared with `_initialRunAsAdmin` in `SaveLocal` to decide whether autorun needs
        /// reconciling.
        /// </summary>
        public bool RunAsAdmin { get; set; }

        /// <summary>
        /// Filled from the remote config. `SaveRemote` does not send it back.
        /// </summary>
        public Guid InstanceID { get; set; }

        public string FeedbackName { get; set; }
        public string FeedbackEmail { get; set; }
        public bool UpdateSettings { get; set; }

        public bool FirstStart { get; set; }
        /// <summary>
        /// Window placement values; they go to and from the local store only.
        /// </summary>
        public System.Drawing.Point WpMinPosition { get; set; }
        public System.Drawing.Point WpMaxPosition { get; set; }
        public int WpLeft { get; set; }
        public int WpRight { get; set; }
        public int WpTop { get; set; }
        public int WpBottom { get; set; }

        private UpdateSchedule _updateCheckSchedule;

        /// <summary>
        /// `LoadRemote` assigns the field directly, so only later changes raise the event.
        /// </summary>
        public UpdateSchedule UpdateCheckSchedule 
        {
            get => _updateCheckSchedule;
            set
            {
                if (value == _updateCheckSchedule) return;
                
                _updateCheckSchedule = value;
                OnSettingsUpdated(new SettingsUpdateEventArgs(nameof(UpdateCheckSchedule)));
            }
        }
        public bool UpdateNotification { get; set; }

        /// <summary>
        /// Loaded from the remote config but saved to both stores.
        /// </summary>
        public bool EnableJunkPackets { get; set; }

        public bool OverrideJunkPacketsSettings { get; set; }

        /// <summary>
        /// `Jc`, `Jd`, `Jmin`, `Jmax`, `Id`, `Ip` and `Ib` travel only between the remote config
        /// and `SaveRemote`. The local store keeps none of them. The three strings are sent as
        /// empty when null.
        /// </summary>
        public uint Jc { get; set; }

        public uint Jd { get; set; }

        public uint Jmin { get; set; }

        public uint Jmax { get; set; }

        public string Id { get; set; }

        public string Ip { get; set; }

        public string Ib { get; set; }

        private bool _enableKillSwitch;

        /// <summary>
        /// Remote-only setting; `SaveLocal` does not write it.
        /// </summary>
        public bool EnableKillSwitch
        {
            get => _enableKillSwitch;
            set
            {
                if (value == _enableKillSwitch) return;
                _enableKillSwitch = value;
                OnSettingsUpdated(new SettingsUpdateEventArgs(nameof(EnableKillSwitch)));
            }
        }

        private bool _killSwitchPreserveLock;

        /// <summary>
        /// Remote-only setting, notified on change like `EnableKillSwitch`.
        /// </summary>
        public bool KillSwitchPreserveLock
        {
            get => _killSwitchPreserveLock;
            set
            {
                if (value == _killSwitchPreserveLock) return;
                _killSwitchPreserveLock = value;
                OnSettingsUpdated(new SettingsUpdateEventArgs(nameof(KillSwitchPreserveLock)));
            }
        }

        private bool _confirmUnlockNetwork;

        /// <summary>
        /// Loaded through its field, so the load raises no event, but it is saved through this
        /// getter.
        /// </summary>
        public bool ConfirmUnlockNetwork
        {
            get => _confirmUnlockNetwork;
            set
            {
                if (value == _confirmUnlockNetwork) return;
                _confirmUnlockNetwork = value;
                OnSettingsUpdated(new SettingsUpdateEventArgs(nameof(ConfirmUnlockNetwork)));
            }
        }

        private bool _enableSplitTunnelingGlobally;
        private bool _overrideSplitTunnelingSettings;

        /// <summary>
        /// Both split-tunneling flags are read from and sent to the remote config only.
        /// </summary>
        public bool EnableSplitTunnelingGlobally
        {
            get => _enableSplitTunnelingGlobally;
            set
            {
                if (value == _enableSplitTunnelingGlobally) return;
                _enableSplitTunnelingGlobally = value;
                OnSettingsUpdated(new SettingsUpdateEventArgs(nameof(EnableSplitTunnelingGlobally)));
            }
        }

        public bool OverrideSplitTunnelingSettings
        {
            get => _overrideSplitTunnelingSettings;
            set
            {
                if (value == _overrideSplitTunnelingSettings) return;
                _overrideSplitTunnelingSettings = value;
                OnSettingsUpdated(new SettingsUpdateEventArgs(nameof(OverrideSplitTunnelingSettings)));
            }
        }

        private string _theme;
        
        /// <summary>
        /// Raises the event with a literal name equal to the property name, so handlers matching on
        /// the name still see "Theme".
        /// </summary>
        public string Theme
        {
            get => _theme;
            set
            {
                if (value == _theme) return;
                _theme = value;
                OnSettingsUpdated(new SettingsUpdateEventArgs("Theme"));
            }
        }

        /// <summary>
        /// Loaded from the remote config and saved to both stores.
        /// </summary>
        public bool TCPSocketTermination { get; set; }

        /// <summary>
        /// Set by `EnableAutorun` whenever it runs and persisted locally. Nothing in this class
        /// reads it back for a decision.
        /// </summary>
        public bool PendingAutorunForAdmin { get; set; }

        /// <summary>
        /// Loaded from the remote config and saved to both stores.
        /// </summary>
        public bool BypassLanTraffic { get; set; }

        /// <summary>
        /// The four split-tunneling lists are remote-only strings. Together with `ActiveConfig` and
        /// `LogLimit`, they decide whether `SaveRemote` treats the config as blank.
        /// </summary>
        private string _allowedIPs;
        private string _disallowedIPs;
        private string _allowedApps;
        private string _disallowedApps;

        public string AllowedIPs
        {
            get => _allowedIPs;
            set
            {
                if (value == _allowedIPs) return;
                _allowedIPs = value;
                OnSettingsUpdated(new SettingsUpdateEventArgs(nameof(AllowedIPs)));
            }
        }

        public string DisallowedIPs
        {
            get => _disallowedIPs;
            set
            {
                if (value == _disallowedIPs) return;
                _disallowedIPs = value;
                OnSettingsUpdated(new SettingsUpdateEventArgs(nameof(DisallowedIPs)));
            }
        }

        public string AllowedApps
        {
            get => _allowedApps;
            set
            {
                if (value == _allowedApps) return;
                _allowedApps = value;
                OnSettingsUpdated(new SettingsUpdateEventArgs(nameof(AllowedApps)));
            }
        }

        public string DisallowedApps
        {
            get => _disallowedApps;
            set
            {
                if (value == _disallowedApps) return;
                _disallowedApps = value;
                OnSettingsUpdated(new SettingsUpdateEventArgs(nameof(DisallowedApps)));
            }
        }

        /// <summary>
        /// These flags go to and from the local store only.
        /// </summary>
        public bool EnableHwAcceleration { get; set; }
        public bool BoostPriority { get; set; }
        public bool ConfirmDisconnectOnShutdown { get; set; }
        public bool DisconnectOnShutdown { get; set; }
        public bool ConfirmLicenseRemove { get; set; }
        public bool ConfirmProfileRemoval { get; set; }

        /// <summary>
        /// Stored as a single string in the local store only.
        /// </summary>
        public string PreferredMaskingDomains { get; set; }

        /// <summary>
        /// Loaded locally and sent to both stores. `SaveLocal` also switches crash reporting to
        /// match it.
        /// </summary>
        public bool EnableAnalytics { get; set; }

        /// <summary>
        /// Remote-only value, sent back unchanged by `SaveRemote`.
        /// </summary>
        public bool EncryptProfiles { get; set; }

        private bool _useSystemTrayToolTip;

        /// <summary>
        /// Loaded through its field, so the load raises no event. `SaveLocal` also writes it from
        /// the field.
        /// </summary>
        public bool UseSystemTrayToolTip
        {
            get => _useSystemTrayToolTip;
            set
            {
                if (value == _useSystemTrayToolTip) return;
                _useSystemTrayToolTip = value;
                OnSettingsUpdated(new SettingsUpdateEventArgs(nameof(UseSystemTrayToolTip)));
            }
        }

        /// <summary>
        /// Raised from the property setters, carrying the name of the property that changed.
        /// </summary>
        public event SettingsUpdateEventHandler SettingsUpdated;

        /// <summary>
        /// Invokes handlers synchronously on the thread that ran the setter. With no subscribers it
        /// does nothing. It is virtual, so a subclass can intercept notifications.
        /// </summary>
        public virtual void OnSettingsUpdated(SettingsUpdateEventArgs e)
        {
            SettingsUpdated?.Invoke(this, e);
        }

        /// <summary>
        /// Makes the registry entries match the wanted mode and sets `PendingAutorunForAdmin`. Each
        /// entry is checked before it is changed, so an already-correct entry is left alone and
        /// nothing is logged for it. When elevated, the previous `RunAsAdmin`
        /// (`_initialRunAsAdmin`) picks the branch, and the current value is consulted only when
        /// the previous one was true.
        /// </summary>
        public void EnableAutorun()
        {
            var isAdmin = ApplicationEx.IsCurrentProcessElevated();

            if (isAdmin)
            {
                // Example: previous and current `RunAsAdmin` both true gives an admin entry only
                // and pending false. Previous true and current false removes the admin entry and
                // sets pending true.
                if (_initialRunAsAdmin)
                {
                    if (RunAsAdmin)
                    {
                        //Turn on autostart for admin if it is not already enabled
                        if (!AutoRun.IsAutoRunForAdminEnabled())
                        {
                            AutoRun.EnableAutoRunForAdmin();
                            AppLogger.Info("[EnableAutorun:1] Enabling autostart for admin.");
                        }

                        //Turn off autostart for non admin if it is enabled
                        if (AutoRun.IsAutoRunForNonAdminEnabled())
                        {
                            AutoRun.DisableAutoRunForNonAdmin();
                            AppLogger.Info("[EnableAutorun:2] Disabling autostart for non-admin.");
                        }

                        PendingAutorunForAdmin = false;
                    }
                    else
                    {
                        //Turn off autostart for admin if it is enabled
                        if (AutoRun.IsAutoRunForAdminEnabled())
                        {
                            AutoRun.DisableAutoRunForAdmin();
                            AppLogger.Info("[EnableAutorun:3] Disabling autostart for admin.");
                        }

                        PendingAutorunForAdmin = true;
                    }
                }
                else
                {
                    // Reached when elevated and the previous `RunAsAdmin` was false, whatever the
                    // current value. It leaves only the non-admin entry and clears pending.
                    if (AutoRun.IsAutoRunForAdminEnabled())
                    {
                        AutoRun.DisableAutoRunForAdmin();
                        AppLogger.Info("[EnableAutorun:4] Disabling autostart for admin.");
                    }

                    if (!AutoRun.IsAutoRunForNonAdminEnabled())
                    {
                        AutoRun.EnableAutoRunForNonAdmin();
                        AppLogger.Info("[EnableAutorun:5] Enabling autostart for non-admin.");
                    }

                    PendingAutorunForAdmin = false;
                }
            }
            else
            {
                // When not elevated, the admin entry is never added or removed here. Wanting admin
                // mode only removes the non-admin entry and marks pending true.
                if (RunAsAdmin)
                {
                    if (AutoRun.IsAutoRunForNonAdminEnabled())
                    {
                        AutoRun.DisableAutoRunForNonAdmin();
                        AppLogger.Info("[EnableAutorun:6] Disabling autostart for non-admin.");
                    }

                    PendingAutorunForAdmin = true;
                }
                else
                {
                    // Not elevated and not in admin mode: ensures the non-admin entry exists.
                    PendingAutorunForAdmin = false;

                    if (!AutoRun.IsAutoRunForNonAdminEnabled())
                    {
                        AutoRun.EnableAutoRunForNonAdmin();
                        AppLogger.Info("[EnableAutorun:7] Enabling autostart for non-admin.");
                    }
                }
            }
        }

        /// <summary>
        /// Removes entries without looking at `RunAsAdmin`. Elevated, it removes the admin entry
        /// unconditionally and the non-admin entry if present. Not elevated, it removes only the
        /// non-admin entry and leaves any admin entry in place.
        /// </summary>
        public void DisableAutorun()
        {
            var isAdmin = ApplicationEx.IsCurrentProcessElevated();

            if (isAdmin)
            {
                AutoRun.DisableAutoRunForAdmin();
                AppLogger.Info("[DisableAutorun:1] Disabling autostart for admin.");

                if (AutoRun.IsAutoRunForNonAdminEnabled())
                {
                    AutoRun.DisableAutoRunForNonAdmin();
                    AppLogger.Info("[DisableAutorun:2] Disabling autostart for non-admin.");
                }
            }
            else
            {
                AutoRun.DisableAutoRunForNonAdmin();
                AppLogger.Info("[DisableAutorun:3] Disabling autostart for non-admin.");
            }
        }

        /// <summary>
        /// These visibility and permission switches are fixed to false and cannot be changed at run
        /// time. `HideExternalIp` also feeds `DisableGettingExternalIp` in `SaveRemote`.
        /// </summary>
        public bool HideLogsButton => false;
        public bool HideBugButton => false;
        public bool HideImportButton => false;
        public bool HideLogsTab => false;
        public bool HideFeedbackTab => false;
        public bool HideAboutTab => false;
        public bool HideSecurityTab => false;
        public bool HideExternalIp => false;
        public bool HideConnectionStatistics => false;
        public bool HideEndPointName => false;
        public bool HideGeneralSettingsTab => false;
        public bool HideNetworkTab => false;
        public bool HideAdvancedSettingsTab => false;
        public bool DisableProfileEdit => false;
        public bool DisableProfileImport => false;
        public bool DisableProfileExport => false;
        public bool DisableProfileExportAll => false;
        public bool DisableProfileDelete => false;
        public bool DisableProfileRename => false;
        public bool DisableProfileDuplicate => false;
        public bool DisableProfileSelect => false;
        public bool DisableConnectDisconnect => false;
        public bool HidePreferencesWindows => false;
        public bool HideMainWindow => false;
        public bool DisableAppExit => false;
        public bool HideTrayMenu => false;
        public bool HideTrayToolTip => false;

        /// <summary>
        /// Fixed value; no property in this class can change it.
        /// </summary>
        public string DeploymentType => "full";
    }
}
