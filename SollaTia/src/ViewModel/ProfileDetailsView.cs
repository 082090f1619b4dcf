/*
 * Shows one selected profile's details for data binding. A caller passes the profile and whether
 * it is active to OnSelectionChanged. Update then clears the cached list collections and decides
 * again whether split tunneling and DPI values come from global AppSettings or from the profile.
 * It then raises a change notification for every property. Comma-separated values are split into
 * collections on their first read after each Update, and weak handlers on the app manager refresh
 * the status when the connection state or the active profile changes.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using WireSock.Core;
using WireSock.Core.Extensions;
using SollaTia.Common;
using SollaTia.Events;
using SollaTia.Properties;

namespace SollaTia.ViewModel
{
    public class ProfileDetailsView : MyNotifyPropertyChanged
    {
        /// <summary>
        /// Null until OnSelectionChanged runs; every getter reads it through ?. so an unselected
        /// view shows nulls or global fallbacks instead of throwing.
        /// </summary>
        private WireSockProfile? _wrProfile;
        /// <summary>
        /// Lazy list caches, where null means rebuild on the next get; Update resets all four so
        /// bindings re-read freshly split values.
        /// </summary>
        private ObservableCollection<string>? _listAllowedIPs;
        private ObservableCollection<string>? _listDisallowedIPs;
        private ObservableCollection<string>? _listAllowedApps;
        private ObservableCollection<string>? _listDisallowedApps;
        /// <summary>
        /// True when the shown profile is the app's active one; set by OnSelectionChanged and
        /// OnActiveProfileChanged, and drives ProfileStatus and CanRemove.
        /// </summary>
        private bool _bActive = false;
        /// <summary>
        /// Cached source decisions that are recomputed only in the constructor and in Update, so a
        /// change to AppSettings or to the profile shows only after Update runs.
        /// </summary>
        private bool _bUseGlobalSplitTunneling;
        private bool _bUseGlobalDpiProtection;

        public ProfileDetailsView()
        {
            var app = WireSockAppManager.Current;
            // Weak subscriptions to the app-wide manager, so the manager does not keep this
            // instance reachable; they need no removal.
            WeakEventManager<WireSockAppManager, ConnectionStateEventArgs>.AddHandler(app, nameof(app.ConnectionStateChanged), OnConnectionStateChanged);
            WeakEventManager<WireSockAppManager, ActiveProfileEventArgs>.AddHandler(app, nameof(app.ActiveProfileChanged), OnActiveProfileChanged);

            // No profile is set yet, so the DPI check sees no Jc/Jmin/Jmax/Jd values and comes
            // down to AppSettings.Default.EnableJunkPackets alone.
            _bUseGlobalSplitTunneling = UseGlobalSplitTunneling();
            _bUseGlobalDpiProtection = UseGlobalDpiProtection();
        }

        /// <summary>
        /// Updates the view with the detail data from the selected profile
        /// </summary>
        /// <param name="wrProfile">The WireSockProfile to get the details from</param>
        /// <param name="bActive">indicates if this profile is the currently active profile</param>
        public void OnSelectionChanged(WireSockProfile wrProfile, bool bActive)
        {
            // Both fields are stored before Update because Update's global-versus-profile checks
            // read _wrProfile.
            _wrProfile = wrProfile;
            _bActive = bActive;

            Update();
        }

        /// <summary>
        /// updates the view from the current data of the selected profile
        /// </summary>
        public void Update()
        {
            // With the caches null, the list getters re-split from the current source the next
            // time a binding reads them.
            _listAllowedIPs = null;
            _listDisallowedIPs = null;
            _listAllowedApps = null;
            _listDisallowedApps = null;
            // Recomputed before notifying because the four split-tunneling strings and
            // JunkPacketsStatus read these flags.
            _bUseGlobalSplitTunneling = UseGlobalSplitTunneling();
            _bUseGlobalDpiProtection = UseGlobalDpiProtection();

            // A null name is the INotifyPropertyChanged convention for every property having
            // changed.
            NotifyPropertyChanged(null);
        }

        /// <summary>
        /// Only status and removability depend on the connection state, so just those two are
        /// raised.
        /// </summary>
        protected void OnConnectionStateChanged(object? sender, ConnectionStateEventArgs e)
        {
            NotifyPropertyChanged(nameof(ProfileStatus));
            NotifyPropertyChanged(nameof(CanRemove));
        }

        protected void OnActiveProfileChanged(object? sender, ActiveProfileEventArgs e)
        {
            // Matched by name: if the shown profile is "home" and e.Name is "work", _bActive
            // becomes false; with no selection the left side is null.
            if (_wrProfile?.ProfileName == e.Name)
            {
                _bActive = true;
            }
            else
            {
                _bActive = false;
            }
            
            // Everything is re-raised, but the list caches and the two global flags stay as they
            // were.
            NotifyPropertyChanged(null);
        }

        //
        // private methods
        //
        
        private bool UseGlobalSplitTunneling()
        {
            // The global split settings apply only when they are enabled globally and either the
            // override setting is on or the profile sets none of its own: no allowed or disallowed
            // apps, no disallowed IPs, and allowed IPs that IsDefaultAllowedIps accepts.
            if (AppSettings.Default.EnableSplitTunnelingGlobally)
            {
                var useGlobalSettings = true;

                // Check if currently displayed profile has no special settings
                // override the global settings

                if (!AppSettings.Default.OverrideSplitTunnelingSettings && 
                    !(string.IsNullOrEmpty(_wrProfile?.AllowedApps) && 
                      string.IsNullOrEmpty(_wrProfile?.DisallowedApps) && 
                      string.IsNullOrEmpty(_wrProfile?.DisallowedIPs) && 
                      WireSockConfigValidator.IsDefaultAllowedIps(_wrProfile?.AllowedIPs)))
                {
                    // Example: global enabled, override off, profile AllowedApps "chrome.exe"
                    // gives false here, so the profile's own values are shown.
                    useGlobalSettings = false;
                }

                if (useGlobalSettings)
                {
                    return true; // yes, use global settings
                }
            }

            return false; // no use profile settings
        }

        private bool UseGlobalDpiProtection()
        {
            // With junk packets disabled globally this returns false whatever the override says,
            // so JunkPacketsStatus then reads the profile's Jc.
            if (AppSettings.Default.EnableJunkPackets)
            {
                var useGlobalSettings = false;

                // Example: override off and profile Jc "4" uses the profile; Jc, Jmin, Jmax and Jd
                // all empty falls back to global.
                if (AppSettings.Default.OverrideJunkPacketsSettings)
                {
                    // User has explicitly overridden DPI settings - use global
                    useGlobalSettings = true;
                }
                else if (string.IsNullOrEmpty(_wrProfile?.Jc) && 
                         string.IsNullOrEmpty(_wrProfile?.Jmin) &&
                         string.IsNullOrEmpty(_wrProfile?.Jmax) &&
                         string.IsNullOrEmpty(_wrProfile?.Jd))
                {
                    // Profile has no DPI settings configured - use global
                    useGlobalSettings = true;
                }

                // When neither branch above applies, the profile's own values are used.
                if (useGlobalSettings)
                {
                    return true; // use global DPI settings
                }
            }

            return false; // use profile DPI settings
        }

        /// <summary>
        /// Read live from the manager on each access, not cached.
        /// </summary>
        public bool Connected => WireSockAppManager.Current.WireSockManager.Connected;

        public WireSockProfileStatus ProfileStatus
        {
            get
            {
                // Active profile: Connected or Disconnected from the manager. Inactive profile:
                // None when it has no endpoint (this includes no selection), otherwise Inactive.
                if (_bActive)
                {
                    if (!Connected)
                    {
                        return WireSockProfileStatus.Disconnected;
                    }

                    return WireSockProfileStatus.Connected;
                }

                if (string.IsNullOrEmpty(_wrProfile?.Endpoint))
                {
                    return WireSockProfileStatus.None;
                }

                return WireSockProfileStatus.Inactive;
            }
        }

        public bool CanRemove
        {
            get
            {
                // Inactive profiles can always be removed; the active one only while the
                // connection state is Null, Disconnected or Error.
                if (!_bActive)
                {
                    return true;
                }

                var state = WireSockAppManager.Current.ConnectionState;
                return (state == SollaTiaionState.Null ||
                        state == SollaTiaionState.Disconnected ||
                        state == SollaTiaionState.Error);
            }
            set
            {
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Each visibility flag needs both the local AppSettings switch and the service ACL to
        /// allow the action.
        /// </summary>
        public bool EditProfileVisible => !AppSettings.Default.DisableProfileEdit && !WireSockAppManager.Current.ServiceAcl.ProhibitProfileSaving;

        public bool RemoveProfileVisible => !AppSettings.Default.DisableProfileDelete && !WireSockAppManager.Current.ServiceAcl.ProhibitProfileDeletion;

        public bool RenameProfileVisible => !AppSettings.Default.DisableProfileRename && !WireSockAppManager.Current.ServiceAcl.ProhibitProfileRenaming;

        /// <summary>
        /// The ! only silences nullable warnings; with no profile these properties return null.
        /// </summary>
        public string ProfileName => _wrProfile?.ProfileName!;

        public string Mtu => _wrProfile?.Mtu!;

        public string Dns => _wrProfile?.Dns!;

        public string VirtualAdapterMode => _wrProfile?.VirtualAdapterMode!;

        /// <summary>
        /// A non-empty profile value wins and is read through IsTrue; an empty or missing one falls
        /// back to the global flag. The matching Details property uses the same emptiness test to
        /// name the source.
        /// </summary>
        public string VirtualAdapterModeStatus
        {
            get
            {
                if (!string.IsNullOrEmpty(VirtualAdapterMode))
                {
                    return VirtualAdapterMode.IsTrue() ? Resources.xstrOn : Resources.xstrOff;
                }

                return (AppSettings.Default.VirtualAdapterMode) 
                    ? Resources.xstrOn : Resources.xstrOff;
            }
        }

        public string VirtualAdapterModeStatusDetails
        {
            get
            {
                if (!string.IsNullOrEmpty(VirtualAdapterMode))
                {
                    return Resources.xstrProfileSettings;
                }

                return Resources.xstrGlobalSettings;
            }
        }

        public string BypassLanTraffic => _wrProfile?.BypassLanTraffic!;

        /// <summary>
        /// Same profile-first, global-fallback pattern as VirtualAdapterModeStatus.
        /// </summary>
        public string BypassLanTrafficStatus
        {
            get
            {
                if (!string.IsNullOrEmpty(BypassLanTraffic))
                {
                    return BypassLanTraffic.IsTrue() ? Resources.xstrOn : Resources.xstrOff;
                }

                return (AppSettings.Default.BypassLanTraffic)
                    ? Resources.xstrOn : Resources.xstrOff;
            }
        }

        public string BypassLanTrafficStatusDetails
        {
            get
            {
                if (!string.IsNullOrEmpty(BypassLanTraffic))
                {
                    return Resources.xstrProfileSettings;
                }

                return Resources.xstrGlobalSettings;
            }
        }

        public string Endpoint => _wrProfile?.Endpoint!;

        /// <summary>
        /// The source switches as a whole: under global split tunneling all four strings come from
        /// AppSettings, otherwise all come from the profile.
        /// </summary>
        public string AllowedIPs => _bUseGlobalSplitTunneling ? AppSettings.Default.AllowedIPs! : _wrProfile?.AllowedIPs!;

        public ObservableCollection<string> AllowedIPsList
        {
            get
            {
                if (_listAllowedIPs == null)
                {
                    var s = AllowedIPs;

                    if (string.IsNullOrEmpty(s))
                    {
                        _listAllowedIPs = new ObservableCollection<string> { "-" };
                    }
                    else
                    {
                        _listAllowedIPs = new ObservableCollection<string>(s.Split(
                                new[] {','}, 
                                System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries)
                            .ToList());
                    }
                }

                return _listAllowedIPs;
            }
        }

        public string DisallowedIPs => _bUseGlobalSplitTunneling ? AppSettings.Default.DisallowedIPs! : _wrProfile?.DisallowedIPs!;

        /// <summary>
        /// Same lazy split and "-" placeholder as AllowedIPsList, as are the two app lists below.
        /// </summary>
        public ObservableCollection<string> DisallowedIPsList
        {
            get
            {
                if (_listDisallowedIPs == null)
                {
                    var s = DisallowedIPs;

                    if (string.IsNullOrEmpty(s))
                    {
                        _listDisallowedIPs = new ObservableCollection<string> { "-" };
                    }
                    else
                    {
                        _listDisallowedIPs = new ObservableCollection<string>(s.Split(
                                new[] {','}, 
                                System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries)
                            .ToList());
                    }
                }

                return _listDisallowedIPs;
            }
        }

        public string AllowedApps => _bUseGlobalSplitTunneling ? AppSettings.Default.AllowedApps! : _wrProfile?.AllowedApps!;

        public ObservableCollection<string> AllowedAppsList
        {
            get
            {
                if (_listAllowedApps == null)
                {
                    var s = AllowedApps;

                    if (string.IsNullOrEmpty(s))
                    {
                        _listAllowedApps = new ObservableCollection<string> { "-" };
                    }
                    else
                    {
                        _listAllowedApps = new ObservableCollection<string>(s.Split(
                                new[] {','}, 
                                System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries)
                            .ToList());
                    }
                }

                return _listAllowedApps;
            }
        }

        public string DisallowedApps => _bUseGlobalSplitTunneling ? AppSettings.Default.DisallowedApps! : _wrProfile?.DisallowedApps!;

        public ObservableCollection<string> DisallowedAppsList
        {
            get
            {
                if (_listDisallowedApps == null)
                {
                    var s = DisallowedApps;

                    if (string.IsNullOrEmpty(s))
                    {
                        _listDisallowedApps = new ObservableCollection<string> { "-" };
                    }
                    else
                    {
                        _listDisallowedApps = new ObservableCollection<string>(s.Split(
                                new[] {','}, 
                                System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries)
                            .ToList());
                    }
                }

                return _listDisallowedApps;
            }
        }

        public string Socks5Proxy => _wrProfile?.Socks5Proxy!;

        public string JunkPacketsStatus
        {
            get
            {
                // In global mode the result is the current global enable flag, which had to be
                // true when the cached flag was computed.
                if (_bUseGlobalDpiProtection)
                {
                    return (AppSettings.Default.EnableJunkPackets)
                        ? Resources.xstrOn
                        : Resources.xstrOff;
                }

                // In profile mode only Jc decides: On when it parses as a positive integer, e.g.
                // "4" gives On, while "0", "-1", "abc" or empty give Off.
                var profileValue = _wrProfile?.Jc;
                if (!string.IsNullOrEmpty(profileValue))
                {
                    if (int.TryParse(profileValue, out var jc))
                    {
                        return jc > 0 ? Resources.xstrOn : Resources.xstrOff;
                    }
                    return Resources.xstrOff;
                }

                return Resources.xstrOff;
            }
        }

        public string JunkPacketsStatusDetails
        {
            get
            {
                if (_bUseGlobalDpiProtection)
                {
                    return Resources.xstrGlobalSettings;
                }

                return Resources.xstrProfileSettings;
            }
        }

        public string AmneziaMagicHeadersStatus
        {
            get
            {
                // On when the profile has a non-empty S1 or S2; no global setting is consulted.
                if (!string.IsNullOrEmpty(_wrProfile?.S1) || !string.IsNullOrEmpty(_wrProfile?.S2))
                {
                    return Resources.xstrOn;
                }
                return Resources.xstrOff;
            }
        }

        public string SplitTunnelingStatus
        {
            get
            {
                // Check if there are explicit local split tunneling settings
                var localHasExplicitSettings = !(string.IsNullOrEmpty(_wrProfile?.AllowedApps) &&
                                                 string.IsNullOrEmpty(_wrProfile?.DisallowedApps) &&
                                                 string.IsNullOrEmpty(_wrProfile?.DisallowedIPs) &&
                                                 WireSockConfigValidator.IsDefaultAllowedIps(_wrProfile?.AllowedIPs));

                // Evaluated on every read, unlike the cached _bUseGlobalSplitTunneling. When the
                // global source is chosen, On means the global settings go beyond defaults, e.g.
                // global enabled, override off, empty profile and global DisallowedApps "x.exe"
                // gives On.
                if (AppSettings.Default.EnableSplitTunnelingGlobally)
                {
                    // Check if there are explicit global settings that would be used
                    var globalHasExplicitSettings = !(string.IsNullOrEmpty(AppSettings.Default.AllowedApps) &&
                                                      string.IsNullOrEmpty(AppSettings.Default.DisallowedApps) &&
                                                      string.IsNullOrEmpty(AppSettings.Default.DisallowedIPs) &&
                                                      WireSockConfigValidator.IsDefaultAllowedIps(AppSettings.Default.AllowedIPs));

                    var globalOverridesLocal = AppSettings.Default.OverrideSplitTunnelingSettings;
                    var shouldUseGlobal = globalOverridesLocal || !localHasExplicitSettings;

                    if (shouldUseGlobal)
                    {
                        return globalHasExplicitSettings ? Resources.xstrOn : Resources.xstrOff;
                    }
                }

                // Reached when global split tunneling is disabled or the profile's own settings
                // take precedence.
                return localHasExplicitSettings ? Resources.xstrOn : Resources.xstrOff;
            }
        }

        public string SplitTunnelingStatusDetails
        {
            get
            {
                // Match the logic used in SplitTunnelingStatus property
                var localHasExplicitSettings = !(string.IsNullOrEmpty(_wrProfile?.AllowedApps) &&
                                                 string.IsNullOrEmpty(_wrProfile?.DisallowedApps) &&
                                                 string.IsNullOrEmpty(_wrProfile?.DisallowedIPs) &&
                                                 WireSockConfigValidator.IsDefaultAllowedIps(_wrProfile?.AllowedIPs));

                // Makes the same source decision as SplitTunnelingStatus, without needing the
                // content of the global settings.
                if (AppSettings.Default.EnableSplitTunnelingGlobally)
                {
                    var globalOverridesLocal = AppSettings.Default.OverrideSplitTunnelingSettings;
                    var shouldUseGlobal = globalOverridesLocal || !localHasExplicitSettings;

                    if (shouldUseGlobal)
                    {
                        return Resources.xstrGlobalSettings;
                    }
                }

                return Resources.xstrProfileSettings;
            }
        }
    }
}
