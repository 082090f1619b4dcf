/*
 * Backs the network settings page. Most properties read and write `AppSettings.Default` directly
 * and call `SaveRemote` after a change. Five reconnect-sensitive settings are snapshotted at
 * construction and again on every Connecting/Connected state, so the `*ShowReconnectNotification`
 * properties can flag edits made during a live connection. The four split-tunneling lists are
 * `ObservableCollection`s that hold a "-" placeholder when empty. List-editing commands take an
 * `object[]` holding a `ListBox` and property names, mutate the list, and persist it by name
 * through reflection in `UpdateProperties`. The `IDataErrorInfo` indexer validates the entry boxes
 * and sets the `IsValid*` flags that gate the Add command. `Dispose` must run to detach the
 * connection and settings event handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SollaTia.Common;
using SollaTia.Dialogs;
using SollaTia.Events;
using SollaTia.Properties;
using WireSock.Core;
using WireSock.Core.Native;

namespace SollaTia.ViewModel
{
    /// <summary>
    /// Each member is a distinct single bit, so several failures combine in
    /// `_splitTunnelingConfigValidity` with `|=` and are cleared one at a time with `&amp;= ~flag`.
    /// The indexer sets and clears only the `AllowedIPsNotValid` and `DomainNameNotValid` bits.
    /// </summary>
    [Flags]
    enum NetConfigValidity
    {
        AllowedIPsNotValid = 0b_0000_0100_0000_0000,
        DisallowedIPsNotValid = 0b_0000_1000_0000_0000,
        AllowedAppsNotValid = 0b_0001_0000_0000_0000,
        DisallowedAppsNotValid = 0b_0010_0000_0000_0000,
        DomainNameNotValid = 0b_0100_0000_0000_0000,
    };

    /// <summary>
    /// Implements "NetworkSettingsViewModel"
    /// </summary>
    public class NetworkSettingsViewModel : 
        MyNotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Debounce timer for Id. It fires one second after the last valid edit and runs once per
        /// burst, because SaveIdTimerHandler stops it.
        /// </summary>
        private readonly DispatcherTimer _updateTimer = new DispatcherTimer();
        /// <summary>
        /// Local copy of the `VirtualAdapterMode` setting.
        /// `VirtualAdapterShowReconnectNotification` compares this field, not the setting, against
        /// `_initialVirtualAdapter`.
        /// </summary>
        private bool _virtualAdapterMode;
        /// <summary>
        /// Static pass-through, so bindings read the flag from `WireSockAppManager` each time it is
        /// queried.
        /// </summary>
        public static bool IsProVersion
        {
            get
            {
                return WireSockAppManager.IsProVersion;
            }
        }

        /// <summary>
        /// Snapshot of the setting as it was when the view model was built or when the connection
        /// last entered Connecting/Connected. The matching `*ShowReconnectNotification` getter
        /// reports true when the current setting differs from this value.
        /// </summary>
        private bool _initialVirtualAdapter;
        private bool _initialDpiProtection;
        private bool _initialSplitTunneling;
        private bool _initialBypassLanTraffic;
        private bool _initialTcpSocketTermination;

        /// <summary>
        /// Raw semicolon-separated masking domain string. It is null when the stored setting is the
        /// literal "Empty", which marks a list the user deliberately cleared through the import
        /// dialog.
        /// </summary>
        private string _maskingDomains;
        /// <summary>
        /// Bound through `ListMaskingDomains`. Code elsewhere replaces this collection with a new
        /// instance rather than editing it, so every replacement must be followed by a
        /// property-changed notification for the UI to see it.
        /// </summary>
        private ObservableCollection<String> _listMaskingDomains = new ObservableCollection<String>();

        /// <summary>
        /// Default masking domains, used only when no domains are stored, the stored value is not
        /// the "Empty" sentinel, and either the app culture setting or the thread culture is ru-RU.
        /// </summary>
        private static readonly List<string> RuDomains = new List<string>(7)
        {
            "yandex.ru",
            "rutube.ru",
            "psbank.ru",
            "sberbank.ru",
            "ozon.ru",
            "mail.ru",
            "ya.ru"
        };

        /// <summary>
        /// Text of the Id box. It reaches `AppSettings.Default.Id` only when `SaveIdTimerHandler`
        /// runs.
        /// </summary>
        private string _id;
        private ICommand _clickCommandImportDomains;
        //Split Tunnel
        private NetConfigValidity _splitTunnelingConfigValidity;
        //AllowedIPs DisallowedIPs AllowedApps DisallowedApps
        private string _allowedIP;
        /// <summary>
        /// The four entry-box texts hold one value typed before it is added to its list. The IP
        /// setters lowercase and trim; the app setters trim only.
        /// </summary>
        private string _disallowedIP;
        private string _allowedApp;
        private string _disallowedApp;

        /// <summary>
        /// Set only by the indexer. `ListItemAddCanExecute` finds them by reflection as "IsValid" +
        /// entry property name, so renaming a flag or an entry property disables the matching Add
        /// button.
        /// </summary>
        private bool _isValidAllowedIP;
        private bool _isValidDisallowedIP;
        private bool _isValidAllowedApp;
        private bool _isValidDisallowedApp;
        
        /// <summary>
        /// Each list is bound via its `*List` property and serialized via its comma-joined string
        /// property. A list holding only `NoFiltersString` means no filters.
        /// </summary>
        private ObservableCollection<string> _listAllowedIPs = new ObservableCollection<string>();
        private ObservableCollection<string> _listDisallowedIPs = new ObservableCollection<string>();
        private ObservableCollection<string> _listAllowedApps = new ObservableCollection<string>();
        private ObservableCollection<string> _listDisallowedApps = new ObservableCollection<string>();

        /// <summary>
        /// Placeholder item shown in an otherwise empty list; `IsListPlaceholder` matches it
        /// case-insensitively.
        /// </summary>
        private string NoFiltersString { get; } = "-";

        public NetworkSettingsViewModel()
        {
            // Load the current settings, then take the first reconnect snapshot from the same
            // values, so no reconnect notification shows right after construction.
            _virtualAdapterMode = AppSettings.Default.VirtualAdapterMode;

            _initialVirtualAdapter = AppSettings.Default.VirtualAdapterMode;
            _initialDpiProtection = AppSettings.Default.EnableJunkPackets;
            _initialSplitTunneling = AppSettings.Default.EnableSplitTunnelingGlobally;
            _initialBypassLanTraffic = AppSettings.Default.BypassLanTraffic;
            _initialTcpSocketTermination = AppSettings.Default.TCPSocketTermination;

            // Assigning through the string properties splits each stored comma list into its
            // collection. A null or empty setting becomes a list with just the placeholder.
            AllowedIPs = AppSettings.Default.AllowedIPs;
            DisallowedIPs = AppSettings.Default.DisallowedIPs;
            AllowedApps = AppSettings.Default.AllowedApps;
            DisallowedApps = AppSettings.Default.DisallowedApps;

            // Raising `AllowedIP` lets a binding that validates through `IDataErrorInfo` query the
            // indexer, which can report that the allowed-IP list is required.
            NotifyPropertyChanged("AllowedIP");

            // Reset after the indexer may have run, so every Add button starts disabled until the
            // user types a value that passes validation.
            IsValidAllowedIP = false;
            IsValidDisallowedIP = false;
            IsValidAllowedApp = false;
            IsValidDisallowedApp = false;

            _maskingDomains = AppSettings.Default.PreferredMaskingDomains;

            // "Empty" is the sentinel written by `ImportDomainsHandler` when the user clears the
            // list. It is turned to null here so that the culture default below is skipped and the
            // list stays empty.
            bool isNoDefaultDomainSet = _maskingDomains == "Empty";
            if (isNoDefaultDomainSet)
            {
                _maskingDomains = null;
            }

            // Splits on ';', trimming and dropping empty parts. For example, "a.com; b.com;"
            // becomes ["a.com", "b.com"].
            if (!string.IsNullOrEmpty(_maskingDomains))
            {
                _listMaskingDomains = new ObservableCollection<string>(_maskingDomains.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList());
            }
            else
            {
                // Only a setting that was never written gets the culture default. In every other
                // empty case the list keeps the empty collection from the field initializer.
                if (!isNoDefaultDomainSet)
                {
                    if ((AppSettings.Default.Culture == "ru-RU") || (Thread.CurrentThread.CurrentCulture.Name == "ru-RU"))
                    {
                        _listMaskingDomains = new ObservableCollection<string>(RuDomains);
                    }
                }
            }

            // This goes through the `Id` setter, which may start `_updateTimer`. The `Tick`
            // handler is attached below in the same synchronous constructor, before the dispatcher
            // can raise a tick.
            Id = AppSettings.Default.Id;

            // When no Id is stored, the first masking domain becomes the Id, and the timer later
            // saves it.
            if (string.IsNullOrEmpty(AppSettings.Default.Id) && _listMaskingDomains.Count > 0)
            {
                Id = _listMaskingDomains[0];
            }

            // With a one-second interval, each restart of the timer by the `Id` setter pushes the
            // save back by a full second.
            _updateTimer.Tick += SaveIdTimerHandler;
            _updateTimer.Interval = new TimeSpan(0, 0, 0, 1); 

            // Both subscriptions are removed in `Dispose`; until then these singletons hold a
            // reference to this instance.
            WireSockAppManager.Current.ConnectionStateChanged += OnConnectionStateChanged;
            AppSettings.Default.SettingsUpdated += OnSettingsUpdated;
        }

        /// <summary>
        /// The finalizer reuses `Dispose`, but it can only run once the singletons' event lists no
        /// longer reference this object.
        /// </summary>
        ~NetworkSettingsViewModel()
        {
            Dispose();
        }

        /// <summary>
        /// Stops any pending Id save and detaches both handlers. A pending `Id` edit is dropped
        /// without being saved.
        /// </summary>
        public void Dispose()
        {
            _updateTimer.Stop();
            WireSockAppManager.Current.ConnectionStateChanged -= OnConnectionStateChanged;
            AppSettings.Default.SettingsUpdated -= OnSettingsUpdated;
        }

        /// <summary>
        /// Entering Connecting or Connected re-snapshots the five settings, so edits made before
        /// connecting raise no reconnect notice. For every state, all five notification properties
        /// are raised, because their getters also depend on the connection state.
        /// </summary>
        protected void OnConnectionStateChanged(object sender, ConnectionStateEventArgs e)
        {
            switch (e.State)
            {
                case SollaTiaionState.Connecting:
                case SollaTiaionState.Connected:
                    _initialVirtualAdapter = AppSettings.Default.VirtualAdapterMode;
                    
                    _initialDpiProtection = AppSettings.Default.EnableJunkPackets;
                    _initialSplitTunneling = AppSettings.Default.EnableSplitTunnelingGlobally;
                    _initialBypassLanTraffic = AppSettings.Default.BypassLanTraffic;
                    _initialTcpSocketTermination = AppSettings.Default.TCPSocketTermination;
                    break;
            }

            NotifyPropertyChanged("VirtualAdapterShowReconnectNotification");
            NotifyPropertyChanged("DpiShowReconnectNotification");
            NotifyPropertyChanged("SplitTunnelingShowReconnectNotification");
            NotifyPropertyChanged("TcpSocketTerminationShowReconnectNotification");
            NotifyPropertyChanged("BypassLanTrafficShowReconnectNotification");
        }

        /// <summary>
        /// Only a culture change matters here: the default masking list depends on culture.
        /// `ReloadMaskingDomains` does not notify, so null is passed, which under
        /// `INotifyPropertyChanged` marks every property as changed.
        /// </summary>
        protected void OnSettingsUpdated(object sender, SettingsUpdateEventArgs e)
        {
            if (e.Name == "Culture")
            {
                ReloadMaskingDomains();
                NotifyPropertyChanged(null);
            }
        }

        /// <summary>
        /// Stopping first makes each burst of edits produce one save. Example: the stored Id is
        /// "y.com" and `_id` is "x.com", so the value is written and `SaveRemote` runs. If the
        /// stored value already equals `_id`, nothing is saved unless `Ip` was empty.
        /// </summary>
        private void SaveIdTimerHandler(object sender, EventArgs e)
        {
            bool isDomainChanged = false;
            _updateTimer.Stop();

            //value changed
            isDomainChanged = AppSettings.Default.Id != _id;

            AppSettings.Default.Id = _id;

            // A non-empty Id with no `Ip` value forces `Ip` to a fixed value and forces a save,
            // even when the Id itself did not change.
            if (!string.IsNullOrEmpty(AppSettings.Default.Id))
            {
                if (string.IsNullOrEmpty(AppSettings.Default.Ip))
                {
                    isDomainChanged = true;
                    AppSettings.Default.Ip = "sip";
                }
            }

            if (isDomainChanged)
            {
                AppSettings.Default.SaveRemote();
            }
        }

        /// <summary>
        /// Writes both the local copy and the setting, so the notification getter sees the new
        /// value. Saves only on a real change.
        /// </summary>
        public bool VirtualAdapterMode
        {
            get
            {
                return _virtualAdapterMode;
            }
            set
            {
                if (_virtualAdapterMode != value)
                {
                    _virtualAdapterMode = value;
                    AppSettings.Default.VirtualAdapterMode = _virtualAdapterMode;

                    NotifyPropertyChanged("VirtualAdapterShowReconnectNotification");
                    AppSettings.Default.SaveRemote();
                }
            }
        }

        /// <summary>
        /// Like most setters here, this compares before writing, so re-assigning the current value
        /// from a binding triggers no `SaveRemote`.
        /// </summary>
        public bool EnableKillSwitch
        {
            get
            {
                return AppSettings.Default.EnableKillSwitch;
            }
            set
            {
                if (AppSettings.Default.EnableKillSwitch != value)
                {
                    AppSettings.Default.EnableKillSwitch = value;
                    AppSettings.Default.SaveRemote();
                }
            }
        }
        
        public bool KillSwitchPreserveLock
        {
            get
            {
                return AppSettings.Default.KillSwitchPreserveLock;
            }
            set
            {
                if (AppSettings.Default.KillSwitchPreserveLock != value)
                {
                    AppSettings.Default.KillSwitchPreserveLock = value;
                    AppSettings.Default.SaveRemote();
                }
            }
        }

        public bool Reconnect
        {
            get
            {
                return AppSettings.Default.Reconnect;
            }
            set
            {
                if (AppSettings.Default.Reconnect != value)
                {
                    AppSettings.Default.Reconnect = value;
                    AppSettings.Default.SaveRemote();
                }
            }
        }

        /// <summary>
        /// Unlike most setters here, this writes, notifies and saves even when the value is
        /// unchanged.
        /// </summary>
        public bool TcpSocketTermination
        {
            get
            {
                return AppSettings.Default.TCPSocketTermination;
            }
            set
            {
                AppSettings.Default.TCPSocketTermination = value;

                NotifyPropertyChanged("TcpSocketTerminationShowReconnectNotification");
                AppSettings.Default.SaveRemote();
            }
        }

        /// <summary>
        /// Raises its own name because no field backs it; the binding must re-read the setting to
        /// reflect the stored value.
        /// </summary>
        public uint ConnectionTimeout
        {
            get
            {
                return AppSettings.Default.ConnectionTimeout;
            }
            set
            {
                if (AppSettings.Default.ConnectionTimeout != value)
                {
                    AppSettings.Default.ConnectionTimeout = value;
                    NotifyPropertyChanged("ConnectionTimeout");
                    AppSettings.Default.SaveRemote();
                }
            }
        }

        /// <summary>
        /// Changing this can switch `DpiShowReconnectNotification`, so that property is raised
        /// before saving.
        /// </summary>
        public bool EnableJunkPackets
        {
            get
            {
                return AppSettings.Default.EnableJunkPackets;
            }
            set
            {
                if (AppSettings.Default.EnableJunkPackets != value)
                {
                    AppSettings.Default.EnableJunkPackets = value;
                    NotifyPropertyChanged("DpiShowReconnectNotification");
                    AppSettings.Default.SaveRemote();
                }
            }
        }

        public bool OverrideJunkPacketsSettings
        {
            get
            {
                return AppSettings.Default.OverrideJunkPacketsSettings;
            }
            set
            {
                if (AppSettings.Default.OverrideJunkPacketsSettings != value)
                {
                    AppSettings.Default.OverrideJunkPacketsSettings = value;
                    AppSettings.Default.SaveRemote();
                }
            }
        }

        /// <summary>
        /// `Jc` and `Jd` are plain pass-throughs to the settings of the same name, saved only when
        /// the value changes.
        /// </summary>
        public uint Jc
        {
            get
            {
                return AppSettings.Default.Jc;
            }
            set
            {
                if (AppSettings.Default.Jc != value)
                {
                    AppSettings.Default.Jc = value;
                    AppSettings.Default.SaveRemote();
                }
            }
        }

        public uint Jd
        {
            get
            {
                return AppSettings.Default.Jd;
            }
            set
            {
                if (AppSettings.Default.Jd != value)
                {
                    AppSettings.Default.Jd = value;
                    AppSettings.Default.SaveRemote();
                }
            }
        }

        /// <summary>
        /// Raises its own name because the `Jmax` setter can lower it from code, and the UI must
        /// then pick up the new value.
        /// </summary>
        public uint Jmin
        {
            get
            {
                return AppSettings.Default.Jmin;
            }
            set
            {
                if (AppSettings.Default.Jmin != value)
                {
                    AppSettings.Default.Jmin = value;
                    NotifyPropertyChanged("Jmin");
                    AppSettings.Default.SaveRemote();
                }
            }
        }

        /// <summary>
        /// Keeps `Jmin` from exceeding `Jmax` when `Jmax` drops. Example: `Jmin` is 50 and `Jmax`
        /// is set to 40, so `Jmin` becomes 40 through its own setter, which notifies and saves, and
        /// then `Jmax` saves too. Raising `Jmin` above `Jmax` is not clamped here.
        /// </summary>
        public uint Jmax
        {
            get
            {
                return AppSettings.Default.Jmax;
            }
            set
            {
                if (AppSettings.Default.Jmax != value)
                {
                    AppSettings.Default.Jmax = value;

                    if (Jmin > Jmax)
                    {
                        Jmin = Jmax;
                    }

                    NotifyPropertyChanged("Jmax");
                    AppSettings.Default.SaveRemote();
                }
            }
        }

        //List
        public ObservableCollection<String> ListMaskingDomains
        {
            get { return _listMaskingDomains; }
            // Replaces the whole collection and notifies, so the bound list rebinds to the new
            // instance.
            set
            {
                _listMaskingDomains = value;
                NotifyPropertyChanged("ListMaskingDomains");
            }
        }

        /// <summary>
        /// Each accepted edit restarts the timer: typing "a", "ab", "abc" quickly leads to one save
        /// of "abc" a second after the last key. Empty text is treated like a valid domain, so
        /// clearing the box is saved too. Invalid text stops the timer, so an earlier pending valid
        /// value is not written either.
        /// </summary>
        public string Id
        {
            get
            {
                return _id;
            }
            set
            {
                if (_id != value)
                {
                    _id = value;

                    NotifyPropertyChanged("Id");

                    // The domain check runs on the trimmed text, but the untrimmed `_id` is what
                    // the timer handler later stores.
                    if (String.IsNullOrEmpty(_id) || WireSockConfigValidator.ValidateDomain(_id?.Trim()))
                    {
                        //Invoke timer for auto-save
                        _updateTimer.Stop();
                        _updateTimer.Start();
                    }
                    else
                    {
                        _updateTimer.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// `Ip` and `Ib` below are pass-throughs to the same-named settings. Each notifies and
        /// saves only on a real change.
        /// </summary>
        public string Ip
        {
            get
            {
                return AppSettings.Default.Ip;
            }
            set
            {
                if (AppSettings.Default.Ip != value)
                {
                    AppSettings.Default.Ip = value;
                    NotifyPropertyChanged("Ip");
                    AppSettings.Default.SaveRemote();
                }
            }
        }

        public string Ib
        {
            get
            {
                return AppSettings.Default.Ib;
            }
            set
            {
                if (AppSettings.Default.Ib != value)
                {
                    AppSettings.Default.Ib = value;
                    NotifyPropertyChanged("Ib");
                    AppSettings.Default.SaveRemote();
                }
            }
        }

        /// <summary>
        /// Raises the matching reconnect notification before saving, because that getter compares
        /// this setting with its snapshot.
        /// </summary>
        public bool BypassLanTraffic
        {
            get
            {
                return AppSettings.Default.BypassLanTraffic;
            }
            set
            {
                if(AppSettings.Default.BypassLanTraffic != value)
                {
                    AppSettings.Default.BypassLanTraffic = value;
                    NotifyPropertyChanged("BypassLanTrafficShowReconnectNotification");
                    AppSettings.Default.SaveRemote();
                }
            }
        }

        /// <summary>
        /// No notice is shown while disconnected or disconnecting. Otherwise the notice shows when
        /// the setting now differs from the snapshot. Example: connected with junk packets off, the
        /// user turns them on, so this is true; the next Connected event refreshes the snapshot, so
        /// it becomes false.
        /// </summary>
        public bool DpiShowReconnectNotification
        {
            get
            {
                if (
                    (WireSockAppManager.Current.ConnectionState == SollaTiaionState.Disconnected) ||
                    (WireSockAppManager.Current.ConnectionState == SollaTiaionState.Disconnecting) ||
                    (WireSockAppManager.Current.ConnectionState == SollaTiaionState.Disconnected)
                    )
                {
                    return false;
                }

                return _initialDpiProtection != EnableJunkPackets;
            }
        }

        /// <summary>
        /// Same rule as `DpiShowReconnectNotification`, applied to `EnableSplitTunnelingGlobally`
        /// and `_initialSplitTunneling`.
        /// </summary>
        public bool SplitTunnelingShowReconnectNotification
        {
            get
            {
                if (
                    (WireSockAppManager.Current.ConnectionState == SollaTiaionState.Disconnected) ||
                    (WireSockAppManager.Current.ConnectionState == SollaTiaionState.Disconnecting) ||
                    (WireSockAppManager.Current.ConnectionState == SollaTiaionState.Disconnected)
                    )
                {
                    return false;
                }

                return _initialSplitTunneling != EnableSplitTunnelingGlobally;
            }
        }

        /// <summary>
        /// Reads `_virtualAdapterMode` rather than the setting; both are updated together in the
        /// `VirtualAdapterMode` setter.
        /// </summary>
        public bool VirtualAdapterShowReconnectNotification
        {
            get
            {
                if (
                    (WireSockAppManager.Current.ConnectionState == SollaTiaionState.Disconnected) ||
                    (WireSockAppManager.Current.ConnectionState == SollaTiaionState.Disconnecting) ||
                    (WireSockAppManager.Current.ConnectionState == SollaTiaionState.Disconnected)
                    )
                {
                    return false;
                }

                return _virtualAdapterMode != _initialVirtualAdapter;
            }
        }

        /// <summary>
        /// Same connection-state gate, comparing `TcpSocketTermination` with its snapshot.
        /// </summary>
        public bool TcpSocketTerminationShowReconnectNotification
        {
            get
            {
                if (
                    (WireSockAppManager.Current.ConnectionState == SollaTiaionState.Disconnected) ||
                    (WireSockAppManager.Current.ConnectionState == SollaTiaionState.Disconnecting) ||
                    (WireSockAppManager.Current.ConnectionState == SollaTiaionState.Disconnected)
                    )
                {
                    return false;
                }

                return _initialTcpSocketTermination != TcpSocketTermination;
            }
        }

        /// <summary>
        /// Same connection-state gate, comparing `BypassLanTraffic` with its snapshot.
        /// </summary>
        public bool BypassLanTrafficShowReconnectNotification
        {
            get
            {
                if (
                    (WireSockAppManager.Current.ConnectionState == SollaTiaionState.Disconnected) ||
                    (WireSockAppManager.Current.ConnectionState == SollaTiaionState.Disconnecting) ||
                    (WireSockAppManager.Current.ConnectionState == SollaTiaionState.Disconnected)
                    )
                {
                    return false;
                }

                return _initialBypassLanTraffic != BypassLanTraffic;
            }
        }

        /// <summary>
        /// Acts only when no user domain string is loaded. A list the user imported stays as it is
        /// across culture changes. The sentinel is read from the setting, because the constructor
        /// nulled `_maskingDomains` for "Empty". Only when the setting is not "Empty" can a ru-RU
        /// culture restore the default list. The caller raises the notification.
        /// </summary>
        private void ReloadMaskingDomains()
        {
            bool isNoDefaultDomainSet = AppSettings.Default.PreferredMaskingDomains == "Empty";
            if (String.IsNullOrEmpty(_maskingDomains))
            {
                if (!isNoDefaultDomainSet)
                {
                    if ((AppSettings.Default.Culture == "ru-RU") || (Thread.CurrentThread.CurrentCulture.Name == "ru-RU"))
                    {
                        _listMaskingDomains = new ObservableCollection<string>(RuDomains);
                        return;
                    }
                }

                _listMaskingDomains = new ObservableCollection<string>();
            }
        }

        /// <summary>
        /// Created once on first access; it can always run.
        /// </summary>
        public ICommand ImportDomainsCommand
        {
            get
            {
                return _clickCommandImportDomains ?? (_clickCommandImportDomains = new CommandHandler(ImportDomainsHandler, () => true));
            }
        }

        /// <summary>
        /// The dialog gets a copy of the current list and is owned by the settings window when the
        /// main window exists. On OK, the returned list replaces both the bound collection and the
        /// raw string. An empty result is stored as "Empty", so later loads do not fall back to the
        /// culture default. The save here is `SaveLocal`, not `SaveRemote`.
        /// </summary>
        private void ImportDomainsHandler()
        {
            DomainListDialog domainListDialog = new DomainListDialog(_listMaskingDomains.ToList())
            {
                Owner = WireSockAppManager.Current.MainWindow?.SettingsWnd
            };

            if (domainListDialog.ShowDialog().GetValueOrDefault())
            {
                List<string> domainsStringList = domainListDialog.GetDomainsList();

                _listMaskingDomains = new ObservableCollection<string>(domainsStringList);
                _maskingDomains = string.Join(";", domainsStringList);
                
                NotifyPropertyChanged("ListMaskingDomains");

                if (String.IsNullOrEmpty(_maskingDomains))
                {
                    AppSettings.Default.PreferredMaskingDomains = "Empty";
                }
                else
                {
                    AppSettings.Default.PreferredMaskingDomains = _maskingDomains;
                }

                AppSettings.Default.SaveLocal();
            }
        }

        /// <summary>
        /// Case-insensitive comparison against "-", used everywhere a list is tested for the
        /// no-filters state.
        /// </summary>
        private bool IsListPlaceholder(string stringToTest)
        {
            return String.Equals(stringToTest, NoFiltersString, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Writes, notifies and saves on every assignment, with no equality check.
        /// </summary>
        public bool EnableSplitTunnelingGlobally
        {
            get
            {
                return AppSettings.Default.EnableSplitTunnelingGlobally;
            }
            set
            {
                AppSettings.Default.EnableSplitTunnelingGlobally = value;
                NotifyPropertyChanged("SplitTunnelingShowReconnectNotification");
                AppSettings.Default.SaveRemote();
            }
        }

        /// <summary>
        /// Writes and saves on every assignment, with no equality check.
        /// </summary>
        public bool OverrideSplitTunnelingSettings
        {
            get
            {
                return AppSettings.Default.OverrideSplitTunnelingSettings;
            }
            set
            {
                AppSettings.Default.OverrideSplitTunnelingSettings = value;
                AppSettings.Default.SaveRemote();
            }
        }

        public string AllowedIP
        {
            get
            {
                return _allowedIP;
            }
            set
            {
                string valTmp = value?.ToLower().Trim();

                if (_allowedIP != valTmp)
                {
                    _allowedIP = valTmp;
                    NotifyPropertyChanged("AllowedIP");
                }
            }
        }

        /// <summary>
        /// Same normalization as `AllowedIP`: lowercased, trimmed, and raised only on a change.
        /// </summary>
        public string DisallowedIP
        {
            get
            {
                return _disallowedIP;
            }
            set
            {
                string valTmp = value?.ToLower().Trim();

                if (_disallowedIP != valTmp)
                {
                    _disallowedIP = valTmp;
                    NotifyPropertyChanged("DisallowedIP");
                }
            }
        }

        /// <summary>
        /// The incoming value, untrimmed and not lowercased, is compared case-insensitively with
        /// the stored one. A change in letter case only, such as "App.exe" to "app.exe", is
        /// ignored. " App.exe" counts as a change and is stored trimmed as "App.exe", with its case
        /// kept.
        /// </summary>
        public string AllowedApp
        {
            get
            {
                return _allowedApp;
            }
            set
            {
                if (!string.Equals(_allowedApp, value, StringComparison.CurrentCultureIgnoreCase))
                {
                    _allowedApp = value?.Trim();
                    NotifyPropertyChanged("AllowedApp");
                }
            }
        }

        /// <summary>
        /// Same comparison and trimming as `AllowedApp`.
        /// </summary>
        public string DisallowedApp
        {
            get
            {
                return _disallowedApp;
            }
            set
            {
                if (!string.Equals(_disallowedApp, value, StringComparison.CurrentCultureIgnoreCase))
                {
                    _disallowedApp = value?.Trim();
                    NotifyPropertyChanged("DisallowedApp");
                }
            }
        }

        /// <summary>
        /// The four `IsValid*` properties raise a change only when the flag actually flips, because
        /// the indexer re-assigns them on every validation query.
        /// </summary>
        public bool IsValidAllowedIP
        {
            get
            {
                return _isValidAllowedIP;
            }

            set
            {
                if (_isValidAllowedIP != value)
                {
                    _isValidAllowedIP = value;
                    NotifyPropertyChanged("IsValidAllowedIP");
                }
            }
        }

        public bool IsValidDisallowedIP
        {
            get
            {
                return _isValidDisallowedIP;
            }

            set
            {
                if (_isValidDisallowedIP != value)
                {
                    _isValidDisallowedIP = value;
                    NotifyPropertyChanged("IsValidDisallowedIP");
                }
            }
        }

        public bool IsValidAllowedApp
        {
            get
            {
                return _isValidAllowedApp;
            }

            set
            {
                if (_isValidAllowedApp != value)
                {
                    _isValidAllowedApp = value;
                    NotifyPropertyChanged("IsValidAllowedApp");
                }
            }
        }

        public bool IsValidDisallowedApp
        {
            get
            {
                return _isValidDisallowedApp;
            }

            set
            {
                if (_isValidDisallowedApp != value)
                {
                    _isValidDisallowedApp = value;
                    NotifyPropertyChanged("IsValidDisallowedApp");
                }
            }
        }


        public string AllowedIPs
        {
            get
            {
                if (_listAllowedIPs.Count == 1)
                {
                    if (IsListPlaceholder(_listAllowedIPs[0]))
                    {
                        return null;
                    }
                }

                return string.Join(",", _listAllowedIPs.ToArray()).Trim();
            }
            set
            {
                if (value == null || String.IsNullOrEmpty(value))
                {
                    _listAllowedIPs.Clear();
                    _listAllowedIPs.Add(NoFiltersString);
                }
                else
                {
                    var result = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

                    _listAllowedIPs = new ObservableCollection<string>(result);
                    NotifyPropertyChanged("AllowedIPsList");
                }
            }
        }

        /// <summary>
        /// This instance is what a `ListBox` binds to, and the list commands reach it via
        /// `ItemsSource`, so the commands and the string property share one collection.
        /// </summary>
        public ObservableCollection<string> AllowedIPsList
        {
            get { return _listAllowedIPs; }
            set
            {
                _listAllowedIPs = value;
                NotifyPropertyChanged("AllowedIPsList");
            }
        }

        /// <summary>
        /// Same serialization and placeholder rules as `AllowedIPs`, for `_listDisallowedIPs`.
        /// </summary>
        public string DisallowedIPs
        {
            get
            {
                if (_listDisallowedIPs.Count == 1)
                {
                    if (IsListPlaceholder(_listDisallowedIPs[0]))
                    {
                        return null;
                    }
                }

                return string.Join(",", _listDisallowedIPs.ToArray()).Trim();
            }
            set
            {
                if (value == null || String.IsNullOrEmpty(value))
                {
                    _listDisallowedIPs.Clear();
                    _listDisallowedIPs.Add(NoFiltersString);
                }
                else
                {
                    var result = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

                    _listDisallowedIPs = new ObservableCollection<string>(result);
                    NotifyPropertyChanged("DisallowedIPsList");
                }
            }
        }

        /// <summary>
        /// Bound collection for `DisallowedIPs`; the list commands edit it in place via
        /// `ItemsSource`.
        /// </summary>
        public ObservableCollection<string> DisallowedIPsList
        {
            get { return _listDisallowedIPs; }
            set
            {
                _listDisallowedIPs = value;
                NotifyPropertyChanged("DisallowedIPsList");
            }
        }

        /// <summary>
        /// Same serialization and placeholder rules as `AllowedIPs`, for `_listAllowedApps`.
        /// </summary>
        public string AllowedApps
        {
            get
            {
                if (_listAllowedApps.Count == 1)
                {
                    if (IsListPlaceholder(_listAllowedApps[0]))
                    {
                        return null;
                    }
                }

                return string.Join(",", _listAllowedApps.ToArray()).Trim();
            }
            set
            {
                if (value == null || String.IsNullOrEmpty(value))
                {
                    _listAllowedApps.Clear();
                    _listAllowedApps.Add(NoFiltersString);
                }
                else
                {
                    var result = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

                    _listAllowedApps = new ObservableCollection<string>(result);
                    NotifyPropertyChanged("AllowedAppsList");
                }
            }
        }

        /// <summary>
        /// Bound collection for `AllowedApps`; the list commands edit it in place via
        /// `ItemsSource`.
        /// </summary>
        public ObservableCollection<string> AllowedAppsList
        {
            get { return _listAllowedApps; }
            set
            {
                _listAllowedApps = value;
                NotifyPropertyChanged("AllowedAppsList");
            }
        }

        /// <summary>
        /// Same serialization and placeholder rules as `AllowedIPs`, for `_listDisallowedApps`.
        /// </summary>
        public string DisallowedApps
        {
            get
            {
                if (_listDisallowedApps.Count == 1)
                {
                    if (IsListPlaceholder(_listDisallowedApps[0]))
                    {
                        return null;
                    }
                }

                return string.Join(",", _listDisallowedApps.ToArray()).Trim();
            }
            set
            {
                if (value == null || String.IsNullOrEmpty(value))
                {
                    _listDisallowedApps.Clear();
                    _listDisallowedApps.Add(NoFiltersString);
                }
                else
                {
                    var result = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

                    _listDisallowedApps = new ObservableCollection<string>(result);
                    NotifyPropertyChanged("DisallowedAppsList");
                }
            }
        }

        /// <summary>
        /// Bound collection for `DisallowedApps`; the list commands edit it in place via
        /// `ItemsSource`.
        /// </summary>
        public ObservableCollection<string> DisallowedAppsList
        {
            get { return _listDisallowedApps; }
            set
            {
                _listDisallowedApps = value;
                NotifyPropertyChanged("DisallowedAppsList");
            }
        }

        #region IDataErrorInfo Members

        /// <summary>
        /// Object-level errors are never reported; every error comes from the per-property indexer.
        /// </summary>
        public string Error
        {
            get
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Returns an error message, or an empty string when valid. As side effects it updates the
        /// `IsValid*` flags and the bits in `_splitTunnelingConfigValidity`, so it must be queried
        /// for a flag to be current. Any column name without a branch throws.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = String.Empty;

                if (columnName == "AllowedIP")
                {
                    // An empty box is an error only when the allowed-IP list has no real entry.
                    // This returns before the `IsValid` flag is touched, so the flag keeps its
                    // previous value.
                    if (String.IsNullOrWhiteSpace(_allowedIP))
                    {
                        int numberOfListMembers = _listAllowedIPs.Count;
                        if ((numberOfListMembers == 0) ||
                            ((numberOfListMembers == 1) && (_listAllowedIPs[0] == NoFiltersString)))
                        {
                            result = "AllowedIPs must be defined. Default value is: 0.0.0.0";
                            _splitTunnelingConfigValidity |= NetConfigValidity.AllowedIPsNotValid;

                            return result;
                        }
                    }

                    // The entry text is checked with `IpHelper.IsValidSubnetOrSingleIpAddress` as
                    // the per-address test. Add is enabled only for a valid, non-blank value, so
                    // an empty box still leaves the button off.
                    if (!WireSockConfigValidator.ValidateAddresses(_allowedIP, IpHelper.IsValidSubnetOrSingleIpAddress))
                    {
                        result = Resources.xstrErrorIPFormat;
                        IsValidAllowedIP = false;
                        _splitTunnelingConfigValidity |= NetConfigValidity.AllowedIPsNotValid;
                    }
                    else
                    {
                        IsValidAllowedIP = !String.IsNullOrWhiteSpace(_allowedIP);
                        _splitTunnelingConfigValidity &= (~NetConfigValidity.AllowedIPsNotValid);
                    }
                }
                //RULE: DisallowedIP
                else if (columnName == "DisallowedIP")
                {
                    // Same address check as `AllowedIP`, but no validity bit is set and there is
                    // no required-list rule.
                    if (!WireSockConfigValidator.ValidateAddresses(_disallowedIP, IpHelper.IsValidSubnetOrSingleIpAddress))
                    {
                        result = Resources.xstrErrorIPFormat;
                        IsValidDisallowedIP = false;
                    }
                    else
                    {
                        IsValidDisallowedIP = !String.IsNullOrWhiteSpace(_disallowedIP);
                    }
                }
                else if (columnName == "AllowedApp")
                {
                    // Application entries use the app-filter validator; a valid but blank entry
                    // still leaves Add disabled.
                    if (!WireSockConfigValidator.ValidateAppFilter(_allowedApp))
                    {
                        result = Resources.xstrErrorApplicationFormat;
                        IsValidAllowedApp = false;
                    }
                    else
                    {
                        IsValidAllowedApp = !String.IsNullOrWhiteSpace(_allowedApp);
                    }
                }
                else if (columnName == "DisallowedApp")
                {
                    // Same rule as `AllowedApp`, for the disallowed application entry.
                    if (!WireSockConfigValidator.ValidateAppFilter(_disallowedApp))
                    {
                        result = Resources.xstrErrorApplicationFormat;
                        IsValidDisallowedApp = false;
                    }
                    else
                    {
                        IsValidDisallowedApp = !String.IsNullOrWhiteSpace(_disallowedApp);
                    }
                }
                else if (columnName == "Id")
                {
                    _id?.Trim();
                    // Validates the trimmed `Id` and records the result in the
                    // `DomainNameNotValid` bit.
                    if (!WireSockConfigValidator.ValidateDomain(Id?.Trim()))
                    {
                        result = Resources.xstrErrorID;
                        _splitTunnelingConfigValidity |= NetConfigValidity.DomainNameNotValid;
                    }
                    else
                    {
                        _splitTunnelingConfigValidity &= (~NetConfigValidity.DomainNameNotValid);
                    }
                }
                else if (columnName == "Ip")
                {
                }
                else if (columnName == "Ib")
                {
                    // `Ib` and `Ip` have explicit branches only so they do not fall into the
                    // throwing `else`; both always report no error.
                    return result; //valid
                }
                else
                {
                    // Every property whose binding validates through `IDataErrorInfo` needs a
                    // branch above, or the lookup throws.
                    throw new ArgumentException("Unrecognized property: " + columnName);
                }

                return result;
            }
        }

        #endregion

        /// <summary>
        /// Copies a string property of this view model to the same-named property of
        /// `AppSettings.Default`, then saves. Example: "AllowedIPs" reads the comma-joined list and
        /// writes it to `AppSettings.Default.AllowedIPs`. If either property does not exist, the
        /// read or write is skipped but `SaveRemote` still runs. A non-string property is read as
        /// null by the `as` cast.
        /// </summary>
        private void UpdateProperties(string propertyName)
        {
            var property = this.GetType().GetProperty(propertyName);
            string value = property?.GetValue(this, null) as string;

            var appSettings_property = AppSettings.Default.GetType().GetProperty(propertyName);
            appSettings_property?.SetValue(AppSettings.Default, value);
            
            AppSettings.Default.SaveRemote();
        }

        ICommand _clickCommandListItemMoveUp;
        /// <summary>
        /// Created lazily and cached, so the same command instance is returned to every binding.
        /// </summary>
        public ICommand ListItemMoveUpCommand =>
            _clickCommandListItemMoveUp ??= new CommandHandler(ListItemMoveUpCommandHandler, ListItemMoveUpCanExecute);

        /// <summary>
        /// Enabled only when the first element is a `ListBox` and an item below the top is
        /// selected.
        /// </summary>
        private bool ListItemMoveUpCanExecute(object parameter)
        {
             // Assuming the parameters are passed like: new object[] { listBox, "PropertyName", "ListPropertyName" }
            if (!(parameter is object[] parameters) || parameters.Length < 2 || !(parameters[0] is ListBox listBox))
            {
                return false;
            }
            
            return listBox.SelectedIndex > 0;
        }

        /// <summary>
        /// Moves the selected item up one place in the `ListBox`'s own collection, keeps it
        /// selected and scrolled into view, then persists the property named by the second element.
        /// Example: the item at index 2 moves to index 1, and the selection follows it.
        /// </summary>
        private void ListItemMoveUpCommandHandler(object parameter)
        {
            // Assuming the parameters are passed like: new object[] { listBox, "PropertyName", "ListPropertyName" }
            if (!(parameter is object[] parameters) || parameters.Length < 2 || !(parameters[0] is ListBox listBox) || !(parameters[1] is string propertyName))
            {
                return;
            }

            if (listBox is not null && listBox.SelectedIndex > 0)
            {
                if (listBox.ItemsSource is ObservableCollection<string> itemsCollection)
                {
                    int selectedIndex = listBox.SelectedIndex;
                    itemsCollection.Move(selectedIndex, selectedIndex - 1);
                    listBox.SelectedIndex = selectedIndex - 1;
                    listBox.ScrollIntoView(listBox.SelectedItem);

                    UpdateProperties(propertyName);
                }
            }
        }

        ICommand _clickCommandListItemMoveDown;
        /// <summary>
        /// Created lazily and cached, like the other list commands.
        /// </summary>
        public ICommand ListItemMoveDownCommand =>
            _clickCommandListItemMoveDown ??= new CommandHandler(ListItemMoveDownCommandHandler, ListItemMoveDownCanExecute);

        /// <summary>
        /// Enabled when an item is selected and it is not the last one, e.g. index 1 of 3 is
        /// allowed and index 2 of 3 is not.
        /// </summary>
        private bool ListItemMoveDownCanExecute(object parameter)
        {
            if (!(parameter is object[] parameters) || parameters.Length < 2 || !(parameters[0] is ListBox listBox))
            {
                return false;
            }

            return (listBox.Items.Count > 0) && (listBox.SelectedIndex >= 0) && (listBox.SelectedIndex < (listBox.Items.Count - 1));
        }

        /// <summary>
        /// Mirror of the move-up handler: swaps the item one place down, reselects it and persists
        /// the property named by the second element.
        /// </summary>
        private void ListItemMoveDownCommandHandler(object parameter)
        {
            if (!(parameter is object[] parameters) || parameters.Length < 2 || !(parameters[0] is ListBox listBox) || !(parameters[1] is string propertyName))
            {
                return;
            }

            if ((listBox.Items.Count > 0) && (listBox.SelectedIndex < (listBox.Items.Count - 1)))
            {
                if (listBox.ItemsSource is ObservableCollection<string> itemsCollection)
                {
                    int selectedIndex = listBox.SelectedIndex;
                    itemsCollection.Move(selectedIndex, selectedIndex + 1);
                    listBox.SelectedIndex = selectedIndex + 1;
                    listBox.ScrollIntoView(listBox.SelectedItem);

                    UpdateProperties(propertyName);
                }
            }
        }

        ICommand _clickCommandListItemAdd;
        /// <summary>
        /// Created lazily and cached, like the other list commands.
        /// </summary>
        public ICommand ListItemAddCommand =>
            _clickCommandListItemAdd ??= new CommandHandler(ListItemAddCommandHandler, ListItemAddCanExecute);

        /// <summary>
        /// Needs three elements; the second names the entry property. Example: "AllowedIP" looks up
        /// `IsValidAllowedIP`, and Add is enabled only when that flag is true. A missing flag
        /// property disables the command.
        /// </summary>
        private bool ListItemAddCanExecute(object parameter)
        {
            if (!(parameter is object[] parameters) || parameters.Length < 3)
            {
                return false;
            }

            // Assuming the second parameter is the property name as a string
            if (!(parameters[1] is string propertyName))
            {
                return false;
            }

            if (string.IsNullOrEmpty(propertyName))
            {
                return false;
            }

            string isValidPropertyName = "IsValid" + propertyName;

            var property = this.GetType().GetProperty(isValidPropertyName);
            if (property != null)
            {
                object value = property.GetValue(this, null);
                if (value is bool boolValue && boolValue)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The third element names the list's string property to persist. The entry box is cleared
        /// whether or not it held text.
        /// </summary>
        private void ListItemAddCommandHandler(object parameter)
        {
            if (!(parameter is object[] parameters) || parameters.Length < 3)
            {
                return;
            }

            // Assuming the second parameter is the property name as a string
            if (!(parameters[1] is string propertyName) || !(parameters[2] is string listPropertyName))
            {
                return;
            }

            if (!(parameters[0] is ListBox listBox) || (string.IsNullOrEmpty(propertyName) || string.IsNullOrEmpty(listPropertyName)))
            {
                return;
            }

            var property = this.GetType().GetProperty(propertyName);
            string value = property?.GetValue(this, null) as string;
            // Clearing goes through the entry's setter, so its normalization and change
            // notification apply.
            property?.SetValue(this, String.Empty);

            if (!String.IsNullOrEmpty(value))
            {
                // Only the ends are trimmed. Example: "\"a.exe, b.exe\"" becomes "a.exe, b.exe",
                // which splits into "a.exe" and "b.exe".
                value = value.Trim('"' , ' ');
                if (listBox.ItemsSource is ObservableCollection<string> itemsCollection)
                {
                    var newItems = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                    foreach(var newItem in newItems)
                    {
                        // `Contains` is case-sensitive, so an entry that differs only in letter
                        // case is added as a new item.
                        if (!itemsCollection.Contains(newItem))
                        {
                            // The first new item overwrites the lone placeholder instead of
                            // joining it. Example: ["-"] plus "a.exe" and "b.exe" gives ["a.exe",
                            // "b.exe"], because after the overwrite the single item is no longer
                            // the placeholder.
                            if (itemsCollection.Count == 1)
                            {
                                if (IsListPlaceholder(itemsCollection[0]))
                                {
                                    itemsCollection[0] = newItem.Trim('"', ' ');
                                    continue;
                                }
                            }

                            itemsCollection.Add(newItem.Trim('"', ' '));
                        }
                    }

                    // The last item is selected and the list saved even when every entry was a
                    // duplicate and nothing changed.
                    listBox.SelectedIndex = listBox.Items.Count - 1;
                    listBox.ScrollIntoView(listBox.SelectedItem);

                    UpdateProperties(listPropertyName);
                }
            }
        }

        ICommand _clickCommandListItemRemove;
        /// <summary>
        /// Created lazily and cached, like the other list commands.
        /// </summary>
        public ICommand ListItemRemoveCommand =>
            _clickCommandListItemRemove ??= new CommandHandler(ListItemRemoveCommandHandler, ListItemRemoveCanExecute);

        /// <summary>
        /// Disabled when the list holds only the placeholder; otherwise enabled when the selection
        /// is a valid index.
        /// </summary>
        private bool ListItemRemoveCanExecute(object parameter)
        {
            if (!(parameter is object[] parameters) || parameters.Length < 2 || !(parameters[0] is ListBox listBox))
            {
                return false;
            }

            if (listBox.Items.Count == 1)
            {
                if (IsListPlaceholder(listBox.Items[0]?.ToString() ?? string.Empty))
                {
                    return false;
                }
            }

            return (listBox.Items.Count > 0) && (listBox.SelectedIndex >= 0) && (listBox.SelectedIndex <= (listBox.Items.Count - 1));
        }

        /// <summary>
        /// The last remaining item is replaced by the placeholder rather than removed, so the list
        /// never becomes empty. Selection stays at the same index if an item is still there,
        /// otherwise it moves back one. Example: three items with index 2 removed leaves two items,
        /// and index 1 is selected. The property named by the second element is then persisted.
        /// </summary>
        private void ListItemRemoveCommandHandler(object parameter)
        {
            if (!(parameter is object[] parameters) || parameters.Length < 2 || !(parameters[0] is ListBox listBox) || !(parameters[1] is string propertyName))
            {
                return;
            }

            if (listBox.ItemsSource is ObservableCollection<string> itemsCollection)
            {
                int selectedIndex = listBox.SelectedIndex;

                if (itemsCollection.Count == 1)
                {
                    itemsCollection[0] = NoFiltersString;
                }
                else
                {
                    itemsCollection.RemoveAt(selectedIndex);
                }

                if (selectedIndex > 0)
                {
                    if (selectedIndex < itemsCollection.Count)
                    {
                        listBox.SelectedIndex = selectedIndex;
                    }
                    else
                    {
                        listBox.SelectedIndex = selectedIndex - 1;
                    }
                }
                else
                {
                    listBox.SelectedIndex = 0;
                }

                listBox.ScrollIntoView(listBox.SelectedItem);

                UpdateProperties(propertyName);
            }
        }

        ICommand _clickCommandBrowse;
        /// <summary>
        /// Created lazily and cached; it can always run.
        /// </summary>
        public ICommand ListItemBrowseCommand =>
            _clickCommandBrowse ??= new CommandHandler(ListItemBrowseCommandHandler, () => true);

        /// <summary>
        /// The second element chooses the dialog ("folder", "file" or "process") and the third
        /// names the list property to persist. Returned paths are merged like typed entries:
        /// duplicates are skipped and the first path replaces a lone placeholder. The list is saved
        /// when the dialog returned any value, even if all of them were duplicates.
        /// </summary>
        private void ListItemBrowseCommandHandler(object parameter)
        {
            if (!(parameter is object[] parameters) || parameters.Length < 3)
            {
                return;
            }

            // Assuming the second parameter is the browse type as a string
            if (!(parameters[1] is string browseType) || !(parameters[2] is string listPropertyName))
            {
                return;
            }

            if (!(parameters[0] is ListBox listBox) || (string.IsNullOrEmpty(browseType) || string.IsNullOrEmpty(listPropertyName)))
            {
                return;
            }

            if (listBox.ItemsSource is ObservableCollection<string> itemsCollection)
            {
                bool hasAnyNewValueBeenAdded = false;
                List<string> browseResult = browseType switch
                {
                    "folder" => CommonDialogs.BrowseFolder(),
                    "file" => CommonDialogs.BrowseFile(),
                    "process" => CommonDialogs.BrowseProcess(),
                    _ => null
                };

                foreach (var value in browseResult)
                {
                    hasAnyNewValueBeenAdded = true;

                    if (!itemsCollection.Contains(value))
                    {
                        if (itemsCollection.Count == 1)
                        {
                            if (IsListPlaceholder(itemsCollection[0]))
                            {
                                itemsCollection[0] = value;
                                continue;
                            }
                        }

                        itemsCollection.Add(value);
                    }
                }

                if (hasAnyNewValueBeenAdded)
                {
                    listBox.SelectedIndex = listBox.Items.Count - 1;
                    listBox.ScrollIntoView(listBox.SelectedItem);

                    UpdateProperties(listPropertyName);
                }
            }
        }

        ICommand _clickCommandMouseDoubleClick;
        /// <summary>
        /// Created lazily and cached, like the other list commands.
        /// </summary>
        public ICommand MouseDoubleClickCommand =>
            _clickCommandMouseDoubleClick ??= new CommandHandler(MouseDoubleClickCommandHandler, MouseDoubleClickCanExecute);

        /// <summary>
        /// Needs a `ListBox` and two non-empty property names, and is disabled when the list holds
        /// only the placeholder, so the placeholder cannot be pulled into the entry box.
        /// </summary>
        private bool MouseDoubleClickCanExecute(object parameter)
        {
            if (!(parameter is object[] parameters) || parameters.Length < 3)
            {
                return false;
            }

            if (!(parameter is object[] param) || param.Length < 3 || !(param[0] is ListBox listBox) || !(param[1] is string propertyName) || !(param[2] is string listBoxPropertyName))
            {
                return false;
            }

            if (listBox is not null && (!string.IsNullOrEmpty(propertyName) && !string.IsNullOrEmpty(listBoxPropertyName)))
            {
                if (listBox.Items.Count == 1)
                {
                    if (IsListPlaceholder(listBox.Items[0]?.ToString() ?? string.Empty))
                    {
                        return false;
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves the selected item back into the entry box for editing by setting the property
        /// named by the second element. That setter normalizes the text, e.g. `AllowedIP`
        /// lowercases it. The item is then removed, or turned into the placeholder if it was the
        /// last one. The selection is adjusted as in the remove handler, and the list named by the
        /// third element is persisted.
        /// </summary>
        private void MouseDoubleClickCommandHandler(object parameter) 
        {
            if (!(parameter is object[] parameters) || parameters.Length < 3)
            {
                return;
            }

            // Unpack the parameters
            if (!(parameter is object[] param) || param.Length < 3 || !(param[0] is ListBox listBox) || !(param[1] is string propertyName) || !(param[2] is string listBoxPropertyName))
            {
                return;
            }

            if (listBox is not null && (!string.IsNullOrEmpty(propertyName) && !string.IsNullOrEmpty(listBoxPropertyName)))
            {
                if (listBox.ItemsSource is ObservableCollection<string> itemsCollection)
                {
                    int selectedIndex = listBox.SelectedIndex;
                    if (selectedIndex > -1)
                    {
                        string selectedItem = listBox.SelectedItem as string;
                        var property = this.GetType().GetProperty(propertyName);
                        property?.SetValue(this, selectedItem);

                        if (itemsCollection.Count == 1)
                        {
                            itemsCollection[0] = NoFiltersString;
                        }
                        else
                        {
                            itemsCollection.RemoveAt(selectedIndex);
                        }

                        if (selectedIndex > 0)
                        {
                            // This compares against `listBox.Items.Count` after removal. The count
                            // is unchanged when the last item became the placeholder.
                            if (selectedIndex < listBox.Items.Count)
                            {
                                listBox.SelectedIndex = selectedIndex;
                            }
                            else
                            {
                                listBox.SelectedIndex = selectedIndex - 1;
                            }
                        }
                        else
                        {
                            listBox.SelectedIndex = 0;
                        }

                        UpdateProperties(listBoxPropertyName);
                    }
                }
            }
        }
    }
}
