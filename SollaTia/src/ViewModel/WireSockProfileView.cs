/*
 * Backs the edit page for one WireSock tunnel profile. LoadFromWireSockProfile copies a
 * WireSockProfile into text-valued properties. Each setter raises change notifications and marks
 * the view as edited. The IDataErrorInfo indexer checks each bound field by name and records every
 * failure as a bit in a flags field. The four filter lists are kept as observable collections that
 * hold a placeholder entry when they are empty, and they are joined back into comma-separated
 * text. SaveToWireSockProfile writes the trimmed values back when there are edits, and CanSave,
 * CanReload and CanRemove are computed from the edit flag, the error bits, NewProfile and the
 * connection state.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SollaTia.Common;
using WireSock.Core;
using WireSock.Core.Extensions;
using WireSock.Core.Native;

namespace SollaTia.ViewModel
{
    public class WireSockProfileView : MyNotifyPropertyChanged, IDataErrorInfo
    {
        /// <summary>
        /// Each member is a distinct power of two, so several failures can be held in _uError at
        /// once. For example, a bad MTU (2) and a bad DNS (8) together give 10, and IsError stays
        /// true until both bits are cleared.
        /// </summary>
        [Flags]
        enum WireSockProfileValidity
        {
            LocalAddressNotValid = 1,
            MtuNotValid = 2,
            TableNotValid = 4,
            DnsNotValid = 8,
            PrivateKeyNotValid = 16,
            ListenPortNotValid = 32,
            EndpointNotValid = 64,
            PersistentKeepAliveNotValid = 128,
            PublicKeyNotValid = 256,
            PresharedKeyNotValid = 512,
            /// <summary>
            /// Set when the allowed IP list has no real entry. It is cleared only by
            /// AllowedAddressAdd, AllowedAddressDelete or the reset in LoadFromWireSockProfile, and
            /// the "AllowedIP" validation never clears it.
            /// </summary>
            AllowedIPsNotValid = 1024,
            DisallowedIPsNotValid = 2048,
            AllowedAppsNotValid = 4096,
            DisallowedAppsNotValid = 8192,
            Socks5ProxyNotValid = 16384,
            Socks5ProxyUsernameNotValid = 32768,
            Socks5ProxyPasswordNotValid = 65536,
            ProfileNameNotValid = 131072,
            JcNotValid = 262144,
            JminNotValid = 524288,
            JmaxNotValid = 1048576,
            JdNotValid = 2097152,
            S1NotValid = 4194304,
            S2NotValid = 8388608,
            H1NotValid = 16777216,
            H2NotValid = 33554432,
            H3NotValid = 67108864,
            H4NotValid = 134217728,
            /// <summary>
            /// Unlike the other bits, this one is not set by the indexer. Invalidate sets and
            /// clears it from the result of the text validation.
            /// </summary>
            ProfileTextNotValid = 268435456,
        }

        private WireSockProfile _wrProfile;

        /// <summary>
        /// These fields hold the profile settings as text, exactly as they are edited. Most setters
        /// trim before storing, and ValidateError reads these fields directly rather than going
        /// through the properties.
        /// </summary>
        private string _profileName;
        private string _interfaceName;
        private string _localAddress;
        private string _mtu;
        private string _table;
        private string _dns;
        private string _privateKey;
        private string _listenPort;
        private string _scriptExecTimeout;
        private string _preUpScript;
        private string _postUpScript;
        private string _preDownScript;
        private string _postDownScript;
        private string _virtualAdapterMode;
        private string _bypassLanTraffic;
        private string _peerName;
        private string _endpoint;
        private string _persistentKeepAlive;
        private string _publicKey;
        private string _presharedKey;
        private string _socks5Proxy;
        private string _socks5ProxyUsername;
        private string _socks5ProxyPassword;
        /// <summary>
        /// The raw text is read only at load to seed _socks5ProxyAllTrafficBool. After that the
        /// checkbox edits the bool, and the Socks5ProxyAllTraffic property rebuilds the text from
        /// the bool.
        /// </summary>
        private string _socks5ProxyAllTraffic;
        private bool _socks5ProxyAllTrafficBool;
        private string _jc;
        private string _jmin;
        private string _jmax;
        private string _jd;
        private string _s1;
        private string _s2;
        private string _h1;
        private string _h2;
        private string _h3;
        private string _h4;
        /// <summary>
        /// Each list holds either real entries or exactly one placeholder entry (NoFiltersString).
        /// The string properties AllowedIPs, DisallowedIPs, AllowedApps and DisallowedApps turn the
        /// placeholder back into null.
        /// </summary>
        private ObservableCollection<string> _listAllowedIPs;
        private ObservableCollection<string> _listDisallowedIPs;
        private ObservableCollection<string> _listAllowedApps;
        private ObservableCollection<string> _listDisallowedApps;
        /// <summary>
        /// Text typed for an entry that has not been added yet. It is validated on its own to
        /// enable the matching Add button and is never copied into the profile by
        /// SaveToWireSockProfile.
        /// </summary>
        private string _allowedIP;
        private string _disallowedIP;
        private string _allowedApp;
        private string _disallowedApp;

        /// <summary>
        /// Enable the Add buttons of the four lists. ValidateError sets each one to true when its
        /// pending entry is non-blank and passes its check.
        /// </summary>
        private bool _isAddAllowedIpEnabled;
        private bool _isAddDisallowedIpEnabled;
        private bool _isAllowedAppAddEnabled;
        private bool _isDisallowedAppAddEnabled;

        /// <summary>
        /// The union of the failing validity bits, where zero means no recorded error. A bit
        /// changes only when its field is validated, when a list add or delete runs, or when
        /// Invalidate runs, so a field nobody has re-queried keeps its old bit.
        /// </summary>
        private WireSockProfileValidity _uError;


        /// <summary>
        /// True while there are unsaved edits. Every changing setter assigns ConfigUpdated, and
        /// load and save clear it.
        /// </summary>
        private bool _bUpdated;
        /// <summary>
        /// Until the first load finishes, ConfigUpdated ignores assignments. This keeps the setter
        /// calls made during that first load from marking the view as edited.
        /// </summary>
        private bool _bInitialized;

        /// <summary>
        /// Together with _bConnected, this flag drives ProfileStatus and CanRemove. Both are set
        /// from outside through ActiveConnection and Connected.
        /// </summary>
        private bool _bActive;
        private bool _bConnected;

        /// <summary>
        /// Selects the edit page title and makes CanReload false.
        /// </summary>
        private bool _bNewProfile;

        /// <summary>
        /// This localized text serves as the placeholder entry of an empty filter list. It is
        /// compared exactly with == in the AllowedIPs checks, but case-insensitively in
        /// IsListPlaceholder.
        /// </summary>
        private string NoFiltersString { get; } = Properties.Resources.xstrNoFilters;

        /// <summary>
        /// The lists are created here so that getters reading Count, such as DisallowedIPs, which
        /// has no null check, work before the first load.
        /// </summary>
        public WireSockProfileView()
        {
            _listAllowedIPs = new ObservableCollection<string>();
            _listDisallowedIPs = new ObservableCollection<string>();
            _listAllowedApps = new ObservableCollection<string>();
            _listDisallowedApps = new ObservableCollection<string>();
        }

        /// <summary>
        /// Assigns most fields through their setters so that each one raises its notification and
        /// its binding re-validates. The SOCKS5 values are assigned directly and then notified
        /// together. The method ends by clearing the edit flag, because the setters marked the view
        /// as changed. On the first call those marks are ignored, since _bInitialized is still
        /// false. On later calls they set _bUpdated, which the assignment to ConfigUpdated at the
        /// end resets.
        /// </summary>
        public void LoadFromWireSockProfile(ref WireSockProfile wrProfile, bool newProfile = false)
        {
            // This must be read before _uError is cleared two steps below. Otherwise the method
            // could not tell that the previous profile had the AllowedIPs error, and that error
            // would not be shown again.
            bool allowedIPsNeedsUpdate = (_uError & WireSockProfileValidity.AllowedIPsNotValid) != 0;

            _wrProfile = wrProfile;

            // All error bits are dropped here. They come back as the bindings query the indexer
            // again for the properties notified below.
            _uError = 0;

            this.NewProfile = newProfile;

            this.ProfileName = wrProfile.ProfileName;
            this.InterfaceName = wrProfile.InterfaceName;
            this.LocalAddress = wrProfile.Address;
            this.Mtu = wrProfile.Mtu;
            this.Table = wrProfile.Table;
            this.Dns = wrProfile.Dns;
            this.PrivateKey = wrProfile.PrivateKey;
            this.ListenPort = wrProfile.ListenPort;
            this.ScriptExecTimeout = wrProfile.ScriptExecTimeout;
            this.PreUpScript = wrProfile.PreUpScript;
            this.PostUpScript = wrProfile.PostUpScript;
            this.PreDownScript = wrProfile.PreDownScript;
            this.PostDownScript = wrProfile.PostDownScript;
            this.BypassLanTraffic = wrProfile.BypassLanTraffic;
            this.VirtualAdapterMode = wrProfile.VirtualAdapterMode;
            this.PeerName = wrProfile.PeerName;
            this.Endpoint = wrProfile.Endpoint;
            this.PersistentKeepAlive = wrProfile.PersistentKeepAlive;
            this.PublicKey = wrProfile.PeerKey;
            this.PresharedKey = wrProfile.PresharedKey;

            // An empty or null value puts the placeholder into the existing collection. Any other
            // value replaces the collection with a new one that holds the split entries.
            this.AllowedIPs = wrProfile.AllowedIPs;
            this.DisallowedIPs = wrProfile.DisallowedIPs;
            this.AllowedApps = wrProfile.AllowedApps;
            this.DisallowedApps = wrProfile.DisallowedApps;

            // Notifying AllowedIP makes its validation run again. When the list has no real entry,
            // that run reports that allowed IPs must be defined. When the previous profile had
            // that error, the run clears the message shown for it. Otherwise no notification is
            // needed.
            if ((_listAllowedIPs.Count == 0) || ((_listAllowedIPs.Count == 1) && (_listAllowedIPs[0] == NoFiltersString)))
            {
                NotifyPropertyChanged("AllowedIP");
            }
            else if (allowedIPsNeedsUpdate)
            {
                NotifyPropertyChanged("AllowedIP");
            }

            // These are assigned without the setters, so they are not trimmed here and do not mark
            // the view as changed. All three are notified only once they hold the new profile's
            // values, because the validation of each reads the other two. Notifying them one by
            // one through the setters would check the proxy against the previous profile's
            // credentials.
            _socks5Proxy = wrProfile.Socks5Proxy;
            _socks5ProxyUsername = wrProfile.Socks5ProxyUsername;
            _socks5ProxyPassword = wrProfile.Socks5ProxyPassword;

            NotifyPropertyChanged("Socks5Proxy");
            NotifyPropertyChanged("Socks5ProxyUsername");
            NotifyPropertyChanged("Socks5ProxyPassword");

            _socks5ProxyAllTraffic = wrProfile.Socks5ProxyAllTraffic;
            // Any letter case of "true" counts. For example, "TRUE" gives true, while null, "" or
            // "yes" give false.
            _socks5ProxyAllTrafficBool = (_socks5ProxyAllTraffic != null) && string.Equals(_socks5ProxyAllTraffic, "true", StringComparison.OrdinalIgnoreCase);
            NotifyPropertyChanged("Socks5ProxyAllTrafficBool");

            this.Jc = wrProfile.Jc;
            this.Jmin = wrProfile.Jmin;
            this.Jmax = wrProfile.Jmax;
            this.Jd = wrProfile.Jd;

            this.S1 = wrProfile.S1;
            this.S2 = wrProfile.S2;
            this.H1 = wrProfile.H1;
            this.H2 = wrProfile.H2;
            this.H3 = wrProfile.H3;
            this.H4 = wrProfile.H4;

            // These derived properties have no setters, and the Jc and S1/S2 setters do not notify
            // them, so they are refreshed here once all values are in place.
            NotifyPropertyChanged("JunkPacketsStatus");
            NotifyPropertyChanged("JunkPacketsStatusDetails");
            NotifyPropertyChanged("AmneziaMagicHeadersStatus");

            // The Add buttons stay off until the pending entry text is validated and found
            // non-blank.
            this.IsAddAllowedIpEnabled = false;
            this.IsAddDisallowedIpEnabled = false;
            this.IsAllowedAppAddEnabled = false;
            this.IsDisallowedAppAddEnabled = false;

            // This must come before the ConfigUpdated assignment below. While _bInitialized is
            // false, ConfigUpdated ignores every assignment.
            _bInitialized = true;

            // Resets the edit flag that the setter calls above turned on. The Can* assignments
            // that follow only make the bindings read those properties again.
            this.ConfigUpdated = false;
            this.CanSave = false;
            this.CanReload = false;
            this.CanRemove = false;
        }

        /// <summary>
        /// Copies values into the profile only when there are unsaved edits, and returns whether it
        /// did. Text values are trimmed and nulls stay null through ?.Trim. VirtualAdapterMode and
        /// BypassLanTraffic are copied as they are. The flags are cleared in both cases.
        /// </summary>
        public bool SaveToWireSockProfile(ref WireSockProfile wrProfile)
        {
            bool res = _bUpdated;

            if (_bUpdated)
            {
                wrProfile.ProfileName = this.ProfileName?.Trim();
                wrProfile.InterfaceName = this.InterfaceName?.Trim();
                wrProfile.Address = this.LocalAddress?.Trim();
                wrProfile.Mtu = this.Mtu?.Trim();
                wrProfile.Table = this.Table?.Trim();
                wrProfile.Dns = this.Dns?.Trim();
                wrProfile.PrivateKey = this.PrivateKey?.Trim();
                wrProfile.ListenPort = this.ListenPort?.Trim();
                wrProfile.ScriptExecTimeout = this.ScriptExecTimeout?.Trim();
                wrProfile.PreUpScript = this.PreUpScript?.Trim();
                wrProfile.PostUpScript = this.PostUpScript?.Trim();
                wrProfile.PreDownScript = this.PreDownScript?.Trim();
                wrProfile.PostDownScript = this.PostDownScript?.Trim();
                wrProfile.VirtualAdapterMode = this.VirtualAdapterMode;
                wrProfile.BypassLanTraffic = this.BypassLanTraffic;
                wrProfile.PeerName = this.PeerName?.Trim();
                wrProfile.Endpoint = this.Endpoint?.Trim();
                wrProfile.PersistentKeepAlive = this.PersistentKeepAlive?.Trim();
                wrProfile.PresharedKey = this.PresharedKey?.Trim();
                wrProfile.PeerKey = this.PublicKey?.Trim();
                // The list getters return null for a placeholder-only list. As a result, a list
                // with no filters is saved as null and never as the placeholder text.
                wrProfile.AllowedIPs = this.AllowedIPs?.Trim();
                wrProfile.DisallowedIPs = this.DisallowedIPs?.Trim();
                wrProfile.AllowedApps = this.AllowedApps?.Trim();
                wrProfile.DisallowedApps = this.DisallowedApps?.Trim();

                wrProfile.Socks5Proxy = this.Socks5Proxy?.Trim();
                wrProfile.Socks5ProxyUsername = this.Socks5ProxyUsername?.Trim();
                wrProfile.Socks5ProxyPassword = this.Socks5ProxyPassword?.Trim();
                // This is "true" only when a proxy address is set and the checkbox is on, and null
                // otherwise. For example, with the checkbox on but the proxy cleared, null is
                // saved.
                wrProfile.Socks5ProxyAllTraffic = this.Socks5ProxyAllTraffic?.Trim();

                wrProfile.Jc = this.Jc?.Trim();
                wrProfile.Jmin = this.Jmin?.Trim();
                wrProfile.Jmax = this.Jmax?.Trim();
                wrProfile.Jd = this.Jd?.Trim();

                wrProfile.S1 = this.S1?.Trim();
                wrProfile.S2 = this.S2?.Trim();
                wrProfile.H1 = this.H1?.Trim();
                wrProfile.H2 = this.H2?.Trim();
                wrProfile.H3 = this.H3?.Trim();
                wrProfile.H4 = this.H4?.Trim();

                // File could be saved without any issue as long as the profile was saved with no errors
                wrProfile.IsValid = true;
            }

            // Assigning ConfigUpdated notifies CanSave and CanReload only when it actually changes
            // the flag. The Can* assignments that follow notify in every case.
            this.ConfigUpdated = false;
            this.CanSave = false;
            this.CanReload = false;
            this.CanRemove = false;

            return res;
        }

        /// <summary>
        /// The properties notified here derive from AppSettings.Default, from connection state or
        /// from the junk packet fields. None of these raises a notification for them, so a caller
        /// refreshes them with this method after such a change.
        /// </summary>
        public void Update()
        {
            NotifyPropertyChanged("JunkPacketsStatus");
            NotifyPropertyChanged("JunkPacketsStatusDetails");

            NotifyPropertyChanged("BypassLanTrafficStatus");
            NotifyPropertyChanged("BypassLanTrafficStatusDetails");

            NotifyPropertyChanged("VirtualAdapterModeStatus");
            NotifyPropertyChanged("VirtualAdapterModeStatusDetails");

            NotifyPropertyChanged("ProfileStatus");

            // Notifying ProfileName also makes its binding run the ProfileName check again.
            NotifyPropertyChanged("ProfileName");
        }

        /// <summary>
        /// Shows the view again when its page is loaded anew: every binding reads and validates
        /// its value again, and the edits are kept.
        /// </summary>
        public void Reload()
        {
            NotifyPropertyChanged(null);
        }

        /// <summary>
        /// Told by the text validation (MyDocumentHighlighter) whether the profile text is valid:
        /// an invalid text blocks saving and shows the message in Error.
        /// </summary>
        public void Invalidate(bool ok, string? msg)
        {
            // Only the ProfileTextNotValid bit is touched. Bits set by the field checks stay as
            // they are.
            if (ok)
            {
                _uError &= ~WireSockProfileValidity.ProfileTextNotValid;
            }
            else
            {
                _uError |= WireSockProfileValidity.ProfileTextNotValid;
            }

            this.Error = msg ?? string.Empty;
            // CanSave's setter ignores the value it is given. Whether saving is possible still
            // comes from _bUpdated and _uError, so ok == true does not enable saving while other
            // bits are set.
            this.CanSave = ok;
        }

        /// <summary>
        /// Uses a culture-aware, case-insensitive comparison. A real entry that differs from the
        /// placeholder text only in letter case is therefore also taken as the placeholder.
        /// </summary>
        private bool IsListPlaceholder(string stringToTest)
        {
            return string.Equals(stringToTest, NoFiltersString, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// A plain auto-property that raises no notification. Bound UI sees a new value only when
        /// it reads the property again.
        /// </summary>
        public WireSockProfileViewMode ViewMode { get; set; }

        public WireSockProfileEditWizardExpansion WizardExpansion { get; set; }

        /// <summary>
        /// EditPageTitle is derived from this flag, so both are notified when the flag changes.
        /// </summary>
        public bool NewProfile
        {
            get { return _bNewProfile; }
            set
            {
                if (value != _bNewProfile)
                {
                    _bNewProfile = value;

                    NotifyPropertyChanged("NewProfile");
                    NotifyPropertyChanged("EditPageTitle");
                }
            }
        }

        public string EditPageTitle
        {
            get => _bNewProfile ? Properties.Resources.xstrTitleNewProfile : Properties.Resources.xstrTitleEditProfile;
        }

        /// <summary>
        /// Shows the warning text while any error bit is set. The CanSave setter raises this
        /// notification, so every validation that touches CanSave refreshes the tooltip.
        /// </summary>
        public string EditPageSaveButtonTooltip
        {
            get => this.IsError ? Properties.Resources.xstrSaveConfigWarning : Properties.Resources.xstrSaveConfig;
        }


        /// <summary>
        /// Has no notification of its own. It is true while _uError has any bit set, including
        /// ProfileTextNotValid.
        /// </summary>
        public bool IsError
        {
            get => _uError != 0;
        }

        /// <summary>
        /// Assignments are ignored until the first load has finished. CanReload and CanSave read
        /// this flag, so both are notified whenever it changes.
        /// </summary>
        public bool ConfigUpdated
        {
            get => _bUpdated;
            set
            {
                if (_bInitialized && (value != _bUpdated))
                {
                    _bUpdated = value;

                    this.NotifyPropertyChanged("ConfigUpdated");
                    this.NotifyPropertyChanged("CanReload");
                    this.NotifyPropertyChanged("CanSave");
                }
            }
        }

        /// <summary>
        /// The getter gives true only when there are edits and no error bits. The setter discards
        /// its value and only asks the bindings to read again. For example, with _bUpdated true and
        /// MtuNotValid set, CanSave stays false even right after CanSave = true.
        /// </summary>
        public bool CanSave
        {
            get => (_bUpdated && (_uError == 0));
            set
            {
                NotifyPropertyChanged("EditPageSaveButtonTooltip");
                NotifyPropertyChanged("CanSave");
            }
        }

        /// <summary>
        /// True only for an existing profile with unsaved edits. A new profile never offers reload.
        /// </summary>
        public bool CanReload
        {
            get => (this.ConfigUpdated) && (!this.NewProfile);
            set
            {
                NotifyPropertyChanged("CanReload");
            }
        }

        /// <summary>
        /// The getter comes down to !(active &amp;&amp; connected). An active and connected profile
        /// gives false, an active but disconnected one gives true, and an inactive one gives true.
        /// The setter only raises a notification.
        /// </summary>
        public bool CanRemove
        {
            get => (this.ActiveConnection && !this.Connected) || !this.ActiveConnection;
            set
            {
                NotifyPropertyChanged("CanRemove");
            }
        }

        /// <summary>
        /// ProfileStatus and CanRemove both read this flag, so they are notified together with it.
        /// </summary>
        public bool ActiveConnection
        {
            get => _bActive;
            set
            {
                if (value != _bActive)
                {
                    _bActive = value;

                    NotifyPropertyChanged("ProfileStatus");
                    NotifyPropertyChanged("CanRemove");
                    NotifyPropertyChanged("ActiveConnection");
                }
            }
        }

        /// <summary>
        /// Paired with ActiveConnection. The derived ProfileStatus and CanRemove are notified when
        /// this flag changes.
        /// </summary>
        public bool Connected
        {
            get => _bConnected;
            set
            {
                if (value != _bConnected)
                {
                    _bConnected = value;

                    NotifyPropertyChanged("ProfileStatus");
                    NotifyPropertyChanged("CanRemove");
                    NotifyPropertyChanged("Connected");
                }
            }
        }

        /// <summary>
        /// An active profile reports Connected or Disconnected from _bConnected. An inactive one
        /// reports None when no endpoint is set and Inactive otherwise. The Endpoint setter does
        /// not notify this property, but Update does.
        /// </summary>
        public WireSockProfileStatus ProfileStatus
        {
            get
            {
                if (_bActive)
                {
                    return _bConnected ? WireSockProfileStatus.Connected : WireSockProfileStatus.Disconnected;
                }

                return string.IsNullOrEmpty(_endpoint) ? WireSockProfileStatus.None : WireSockProfileStatus.Inactive;
            }
        }

        /// <summary>
        /// This value is not trimmed on assignment, unlike most fields. SaveToWireSockProfile trims
        /// it. The notification also triggers the ProfileName check in the indexer.
        /// </summary>
        public string ProfileName
        {
            get => _profileName;
            set
            {
                if (_profileName != value)
                {
                    _profileName = value;

                    NotifyPropertyChanged("ProfileName");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string InterfaceName
        {
            get => _interfaceName;
            set
            {
                if (_interfaceName != value)
                {
                    _interfaceName = value;

                    NotifyPropertyChanged("InterfaceName");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string LocalAddress
        {
            get => _localAddress;
            set
            {
                if (_localAddress != value)
                {
                    _localAddress = value?.Trim();

                    NotifyPropertyChanged("LocalAddress");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string Mtu
        {
            get => _mtu;
            set
            {
                // The incoming value is compared untrimmed and the stored one trimmed. For
                // example, assigning " 1420" while the field holds "1420" counts as a change: it
                // stores "1420" again and sets ConfigUpdated.
                if (_mtu != value)
                {
                    _mtu = value?.Trim();

                    NotifyPropertyChanged("Mtu");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string Table
        {
            get => _table;
            set
            {
                if (_table != value)
                {
                    _table = value?.Trim();

                    NotifyPropertyChanged("Table");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string Dns
        {
            get => _dns;
            set
            {
                if (_dns != value)
                {
                    _dns = value?.Trim();

                    NotifyPropertyChanged("Dns");
                    this.ConfigUpdated = true;
                }
            }
        }

        /// <summary>
        /// Besides storing the trimmed key, this setter derives LocalPublicKey from it each time
        /// the key changes.
        /// </summary>
        public string PrivateKey
        {
            get => _privateKey;
            set
            {
                if (_privateKey != value)
                {
                    _privateKey = value?.Trim();

                    NotifyPropertyChanged("PrivateKey");
                    this.ConfigUpdated = true;

                    // The derivation runs only for a non-empty key that
                    // WireSockProfile.ValidateKey accepts. The key is Base64-decoded, passed
                    // through Curve25519.GetPublicKey, and Base64-encoded again. Any exception
                    // along the way leaves LocalPublicKey empty, as does an invalid key.
                    if (!string.IsNullOrEmpty(_privateKey) && WireSockProfile.ValidateKey(_privateKey))
                    {
                        try
                        {
                            byte[] privateKey = Convert.FromBase64String(_privateKey);
                            this.LocalPublicKey = Convert.ToBase64String(Curve25519.GetPublicKey(privateKey));
                        }
                        catch (Exception)
                        {
                            this.LocalPublicKey = string.Empty;
                        }
                    }
                    else
                    {
                        this.LocalPublicKey = string.Empty;
                    }
                    // LocalPublicKey has a private setter that raises no notification, so its
                    // binding is refreshed here.
                    NotifyPropertyChanged("LocalPublicKey");
                }
            }
        }

        /// <summary>
        /// Null until PrivateKey is first assigned. After that it holds the derived key or an empty
        /// string.
        /// </summary>
        public string LocalPublicKey { get; private set; }

        public string ListenPort
        {
            get => _listenPort;
            set
            {
                if (_listenPort != value)
                {
                    _listenPort = value?.Trim();

                    NotifyPropertyChanged("ListenPort");
                    this.ConfigUpdated = true;
                }
            }
        }

        /// <summary>
        /// The script setters store text as it is given, without trimming. Only
        /// SaveToWireSockProfile trims it.
        /// </summary>
        public string PreUpScript
        {
            get => _preUpScript;
            set
            {
                if (_preUpScript != value)
                {
                    _preUpScript = value;

                    NotifyPropertyChanged("PreUpScript");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string PostUpScript
        {
            get => _postUpScript;
            set
            {
                if (_postUpScript != value)
                {
                    _postUpScript = value;

                    NotifyPropertyChanged("PostUpScript");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string PreDownScript
        {
            get => _preDownScript;
            set
            {
                if (_preDownScript != value)
                {
                    _preDownScript = value;

                    NotifyPropertyChanged("PreDownScript");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string PostDownScript
        {
            get => _postDownScript;
            set
            {
                if (_postDownScript != value)
                {
                    _postDownScript = value;

                    NotifyPropertyChanged("PostDownScript");
                    this.ConfigUpdated = true;
                }
            }
        }

        /// <summary>
        /// Stored trimmed. No range is checked for this field: its entry in the indexer only
        /// refreshes CanSave.
        /// </summary>
        public string ScriptExecTimeout
        {
            get => _scriptExecTimeout;
            set
            {
                if (_scriptExecTimeout != value)
                {
                    _scriptExecTimeout = value?.Trim();

                    NotifyPropertyChanged("ScriptExecTimeout");
                    this.ConfigUpdated = true;
                }
            }
        }

        /// <summary>
        /// This setter has no equality check. Every assignment, including the one in
        /// LoadFromWireSockProfile, notifies the two status properties and marks the view as
        /// changed. The load still ends unchanged because it resets ConfigUpdated at the end.
        /// </summary>
        public string VirtualAdapterMode
        {
            get => _virtualAdapterMode;
            set
            {
                _virtualAdapterMode = value;

                NotifyPropertyChanged("VirtualAdapterMode");
                NotifyPropertyChanged("VirtualAdapterModeStatus");
                NotifyPropertyChanged("VirtualAdapterModeStatusDetails");

                this.ConfigUpdated = true;
            }
        }

        /// <summary>
        /// Shows On/Off from the profile value when one is set. An empty value falls back to the
        /// global VirtualAdapterMode setting.
        /// </summary>
        public string VirtualAdapterModeStatus
        {
            get
            {
                if (!string.IsNullOrEmpty(_virtualAdapterMode))
                {
                    return _virtualAdapterMode.IsTrue() ? Properties.Resources.xstrOn : Properties.Resources.xstrOff;
                }
                else
                {
                    return AppSettings.Default.VirtualAdapterMode ? Properties.Resources.xstrOn : Properties.Resources.xstrOff;
                }
            }
        }

        /// <summary>
        /// A value set in the profile wins over the global setting. Restart-required text is shown
        /// when the effective mode is on, as judged by IsTrue or the global flag, and the process
        /// is not elevated. Otherwise the text names where the value came from. For example, a
        /// profile value of "false" shows the defined-in-profile text.
        /// </summary>
        public string VirtualAdapterModeStatusDetails
        {
            get
            {
                if (!string.IsNullOrEmpty(_virtualAdapterMode))
                {
                    return (_virtualAdapterMode.IsTrue() && !ApplicationEx.IsCurrentProcessElevated()) ? Properties.Resources.xstrRestartRequired : Properties.Resources.xstrDefinedInProfile;
                }
                else
                {
                    return (AppSettings.Default.VirtualAdapterMode && !ApplicationEx.IsCurrentProcessElevated()) ? Properties.Resources.xstrRestartRequired : Properties.Resources.xstrGlobalSettings;
                }
            }
        }

        /// <summary>
        /// Like VirtualAdapterMode, this setter has no equality check and marks the view as changed
        /// on every assignment. It also refreshes both derived status texts.
        /// </summary>
        public string BypassLanTraffic
        {
            get => _bypassLanTraffic;
            set
            {
                _bypassLanTraffic = value;

                NotifyPropertyChanged("BypassLanTraffic");
                NotifyPropertyChanged("BypassLanTrafficStatus");
                NotifyPropertyChanged("BypassLanTrafficStatusDetails");

                this.ConfigUpdated = true;
            }
        }

        /// <summary>
        /// A non-empty profile value decides On or Off through IsTrue. An empty one falls back to
        /// AppSettings.Default.BypassLanTraffic.
        /// </summary>
        public string BypassLanTrafficStatus
        {
            get
            {
                if (!string.IsNullOrEmpty(_bypassLanTraffic))
                {
                    return _bypassLanTraffic.IsTrue() ? Properties.Resources.xstrOn : Properties.Resources.xstrOff;
                }
                else
                {
                    return AppSettings.Default.BypassLanTraffic ? Properties.Resources.xstrOn : Properties.Resources.xstrOff;
                }
            }
        }

        /// <summary>
        /// Reports only where the value comes from: the profile when the field is non-empty, the
        /// global settings otherwise.
        /// </summary>
        public string BypassLanTrafficStatusDetails
        {
            get
            {
                if (!string.IsNullOrEmpty(_bypassLanTraffic))
                {
                    return Properties.Resources.xstrDefinedInProfile;
                }
                else
                {
                    return Properties.Resources.xstrGlobalSettings;
                }
            }
        }

        public string PeerName
        {
            get => _peerName;
            set
            {
                if (_peerName != value)
                {

                    _peerName = value?.Trim();

                    NotifyPropertyChanged("PeerName");
                    this.ConfigUpdated = true;
                }
            }
        }

        /// <summary>
        /// Whether this is empty also decides between None and Inactive in ProfileStatus for a
        /// profile that is not active.
        /// </summary>
        public string Endpoint
        {
            get => _endpoint;
            set
            {
                if (_endpoint != value)
                {
                    _endpoint = value?.Trim();

                    NotifyPropertyChanged("Endpoint");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string PersistentKeepAlive
        {
            get => _persistentKeepAlive;
            set
            {
                if (_persistentKeepAlive != value)
                {
                    _persistentKeepAlive = value?.Trim();

                    NotifyPropertyChanged("PersistentKeepAlive");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string PublicKey
        {
            get => _publicKey;
            set
            {
                if (_publicKey != value)
                {
                    _publicKey = value?.Trim();

                    NotifyPropertyChanged("PublicKey");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string PresharedKey
        {
            get => _presharedKey;
            set
            {
                if (_presharedKey != value)
                {
                    _presharedKey = value?.Trim();

                    NotifyPropertyChanged("PresharedKey");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string AllowedIPs
        {
            get
            {
                if (_listAllowedIPs != null)
                {
                    if ((_listAllowedIPs.Count == 1) && IsListPlaceholder(_listAllowedIPs[0]))
                    {
                        return null;
                    }

                    return string.Join(",", _listAllowedIPs.ToArray()).Trim();
                }
                return null;
            }
            set
            {
                if (value == null || string.IsNullOrEmpty(value))
                {
                    _listAllowedIPs.Clear();
                    _listAllowedIPs.Add(NoFiltersString);
                }
                else
                {
                    // This branch replaces the collection instance, so bindings that hold the old
                    // instance need the AllowedIPsList notification. The empty branch above
                    // changes the existing collection in place, so its own change events reach the
                    // bound list.
                    _listAllowedIPs = new ObservableCollection<string>(value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList());

                    // Do not notify propert change on this AllowedIPs property since ValidateAllowedIPs question causes issues
                    // Do notify changes on list property
                    NotifyPropertyChanged("AllowedIPsList");
                }
            }
        }

        /// <summary>
        /// Replaces the collection reference as given. The placeholder convention is not applied
        /// here, so an empty collection assigned this way stays empty.
        /// </summary>
        public ObservableCollection<string> AllowedIPsList
        {
            get => _listAllowedIPs;
            set
            {
                _listAllowedIPs = value;
                NotifyPropertyChanged("AllowedIPsList");
            }
        }

        /// <summary>
        /// There is no null check in this getter. It relies on the collection created in the
        /// constructor, or on the one made by the setter.
        /// </summary>
        public string DisallowedIPs
        {
            get
            {
                if ((_listDisallowedIPs.Count == 1) && IsListPlaceholder(_listDisallowedIPs[0]))
                {
                    return null;
                }

                return string.Join(",", _listDisallowedIPs.ToArray()).Trim();
            }
            set
            {
                if (value == null || string.IsNullOrEmpty(value))
                {
                    _listDisallowedIPs.Clear();
                    _listDisallowedIPs.Add(NoFiltersString);
                }
                else
                {
                    _listDisallowedIPs = new ObservableCollection<string>(value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList());

                    // Do not notify propert change on this DisallowedIPs property since ValidateAllowedIPs question causes issues
                    // Do notify changes on list property
                    NotifyPropertyChanged("DisallowedIPsList");
                }
            }
        }

        public ObservableCollection<string> DisallowedIPsList
        {
            get => _listDisallowedIPs;
            set
            {
                _listDisallowedIPs = value;
                NotifyPropertyChanged("DisallowedIPsList");
            }
        }

        /// <summary>
        /// Works the same way as AllowedIPs: comma-joined entries, null for a list that holds only
        /// the placeholder, and a split on commas with trimming when set.
        /// </summary>
        public string AllowedApps
        {
            get
            {
                if ((_listAllowedApps.Count == 1) && IsListPlaceholder(_listAllowedApps[0]))
                {
                    return null;
                }

                return string.Join(",", _listAllowedApps.ToArray()).Trim();
            }
            set
            {
                if (value == null || string.IsNullOrEmpty(value))
                {
                    _listAllowedApps.Clear();
                    _listAllowedApps.Add(NoFiltersString);
                }
                else
                {
                    _listAllowedApps = new ObservableCollection<string>(value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList());

                    // Do not notify propert change on this AllowedApps property since ValidateAllowedIPs question causes issues
                    // Do notify changes on list property
                    NotifyPropertyChanged("AllowedAppsList");
                }
            }
        }

        public ObservableCollection<string> AllowedAppsList
        {
            get => _listAllowedApps;
            set
            {
                _listAllowedApps = value;
                NotifyPropertyChanged("AllowedAppsList");
            }
        }

        public string DisallowedApps
        {
            get
            {
                if ((_listDisallowedApps.Count == 1) && IsListPlaceholder(_listDisallowedApps[0]))
                {
                    return null;
                }

                return string.Join(",", _listDisallowedApps.ToArray()).Trim();
            }
            set
            {
                if (value == null || string.IsNullOrEmpty(value))
                {
                    _listDisallowedApps.Clear();
                    _listDisallowedApps.Add(NoFiltersString);
                }
                else
                {
                    _listDisallowedApps = new ObservableCollection<string>(value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList());

                    // Do not notify propert change on this DisallowedApps property since ValidateAllowedIPs question causes issues
                    // Do notify changes on list property
                    NotifyPropertyChanged("DisallowedAppsList");
                }
            }
        }

        public ObservableCollection<string> DisallowedAppsList
        {
            get => _listDisallowedApps;
            set
            {
                _listDisallowedApps = value;
                NotifyPropertyChanged("DisallowedAppsList");
            }
        }

        /// <summary>
        /// Stored trimmed. If the shared SOCKS5 bit was set before this change, the username and
        /// password are notified as well. Their checks also test the proxy, so they can now clear
        /// that bit and remove their own messages.
        /// </summary>
        public string Socks5Proxy
        {
            get => _socks5Proxy;
            set
            {
                if (_socks5Proxy != value)
                {
                    bool needsUpdate = (_uError & (WireSockProfileValidity.Socks5ProxyNotValid)) != 0;

                    _socks5Proxy = value?.Trim();

                    NotifyPropertyChanged("Socks5Proxy");

                    if (needsUpdate)
                    {
                        NotifyPropertyChanged("Socks5ProxyUsername");
                        NotifyPropertyChanged("Socks5ProxyPassword");
                    }

                    this.ConfigUpdated = true;
                }
            }
        }

        public string Socks5ProxyUsername
        {
            get => _socks5ProxyUsername;
            set
            {
                if (_socks5ProxyUsername != value)
                {
                    _socks5ProxyUsername = value?.Trim();

                    NotifyPropertyChanged("Socks5ProxyUsername");
                    this.ConfigUpdated = true;
                }
            }
        }
        public string Socks5ProxyPassword
        {
            get => _socks5ProxyPassword;
            set
            {
                if (_socks5ProxyPassword != value)
                {
                    _socks5ProxyPassword = value?.Trim();

                    NotifyPropertyChanged("Socks5ProxyPassword");
                    this.ConfigUpdated = true;
                }
            }
        }

        /// <summary>
        /// Derived text with no setter. It gives "true" only when a proxy address is set and the
        /// checkbox is on, and null otherwise.
        /// </summary>
        public string Socks5ProxyAllTraffic
        {
            get
            {
                if (!string.IsNullOrEmpty(_socks5Proxy) && _socks5ProxyAllTrafficBool)
                {
                    return "true";
                }
                return null;
            }
        }

        /// <summary>
        /// Notifies the derived text property. The CanSave assignment makes the Save button read
        /// its state again, and that state still depends on _uError.
        /// </summary>
        public bool Socks5ProxyAllTrafficBool
        {
            get => _socks5ProxyAllTrafficBool;
            set
            {
                if (_socks5ProxyAllTrafficBool != value)
                {
                    _socks5ProxyAllTrafficBool = value;

                    NotifyPropertyChanged("Socks5ProxyAllTraffic");
                    this.ConfigUpdated = true;
                    this.CanSave = true;
                }
            }
        }

        /// <summary>
        /// Jc, Jmin, Jmax and Jd are stored trimmed. Their ranges are checked in the indexer, not
        /// here.
        /// </summary>
        public string Jc
        {
            get => _jc;
            set
            {
                if (_jc != value)
                {
                    _jc = value?.Trim();

                    NotifyPropertyChanged("Jc");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string Jmin
        {
            get => _jmin;
            set
            {
                if (_jmin != value)
                {
                    _jmin = value?.Trim();

                    NotifyPropertyChanged("Jmin");
                    this.ConfigUpdated = true;
                }
            }
        }


        public string Jmax
        {
            get => _jmax;
            set
            {
                if (_jmax != value)
                {
                    _jmax = value?.Trim();

                    NotifyPropertyChanged("Jmax");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string Jd
        {
            get => _jd;
            set
            {
                if (_jd != value)
                {
                    _jd = value?.Trim();

                    NotifyPropertyChanged("Jd");
                    this.ConfigUpdated = true;
                }
            }
        }

        /// <summary>
        /// A Jc value set in the profile means On only when it parses as an integer above zero. For
        /// example, "5" gives On, while "0" or "abc" give Off. An empty Jc falls back to
        /// AppSettings.Default.EnableJunkPackets.
        /// </summary>
        public string JunkPacketsStatus
        {
            get
            {
                if (!string.IsNullOrEmpty(_jc))
                {
                    if (int.TryParse(_jc, out int jcValue) && (jcValue > 0))
                    {
                        return Properties.Resources.xstrOn;
                    }
                    else
                    {
                        return Properties.Resources.xstrOff;
                    }
                }
                else
                {
                    return AppSettings.Default.EnableJunkPackets ? Properties.Resources.xstrOn : Properties.Resources.xstrOff;
                }
            }
        }

        public string JunkPacketsStatusDetails
        {
            get
            {
                if (!string.IsNullOrEmpty(_jc))
                {
                    return Properties.Resources.xstrDefinedInProfile;
                }
                else
                {
                    return Properties.Resources.xstrGlobalSettings;
                }
            }
        }

        /// <summary>
        /// Only S1 and S2 are read here. A profile with only H1 to H4 set shows Off.
        /// </summary>
        public string AmneziaMagicHeadersStatus
        {
            get
            {
                return !string.IsNullOrEmpty(_s1) || !string.IsNullOrEmpty(_s2) ? Properties.Resources.xstrOn : Properties.Resources.xstrOff;
            }
        }

        /// <summary>
        /// The six S/H values must all be set or all be empty, and each field's check reads the
        /// other five. Every setter in this group therefore notifies all six, so that their
        /// bindings validate again together.
        /// </summary>
        public string S1
        {
            get => _s1;
            set
            {
                if (_s1 != value)
                {
                    _s1 = value?.Trim();

                    NotifyPropertyChanged("S1");
                    NotifyPropertyChanged("S2");
                    NotifyPropertyChanged("H1");
                    NotifyPropertyChanged("H2");
                    NotifyPropertyChanged("H3");
                    NotifyPropertyChanged("H4");
                    this.ConfigUpdated = true;
                }
            }
        }

        /// <summary>
        /// Notifies the whole S/H group for the same all-or-none rule described at S1.
        /// </summary>
        public string S2
        {
            get => _s2;
            set
            {
                if (_s2 != value)
                {
                    _s2 = value?.Trim();

                    NotifyPropertyChanged("S2");
                    NotifyPropertyChanged("S1");
                    NotifyPropertyChanged("H1");
                    NotifyPropertyChanged("H2");
                    NotifyPropertyChanged("H3");
                    NotifyPropertyChanged("H4");
                    this.ConfigUpdated = true;
                }
            }
        }

        /// <summary>
        /// The H values are stored as text and trimmed. A hex form is handled only at validation.
        /// </summary>
        public string H1
        {
            get => _h1;
            set
            {
                if (_h1 != value)
                {
                    _h1 = value?.Trim();

                    NotifyPropertyChanged("H1");
                    NotifyPropertyChanged("S1");
                    NotifyPropertyChanged("S2");
                    NotifyPropertyChanged("H2");
                    NotifyPropertyChanged("H3");
                    NotifyPropertyChanged("H4");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string H2
        {
            get => _h2;
            set
            {
                if (_h2 != value)
                {
                    _h2 = value?.Trim();

                    NotifyPropertyChanged("H2");
                    NotifyPropertyChanged("S1");
                    NotifyPropertyChanged("S2");
                    NotifyPropertyChanged("H1");
                    NotifyPropertyChanged("H3");
                    NotifyPropertyChanged("H4");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string H3
        {
            get => _h3;
            set
            {
                if (_h3 != value)
                {
                    _h3 = value?.Trim();

                    NotifyPropertyChanged("H3");
                    NotifyPropertyChanged("S1");
                    NotifyPropertyChanged("S2");
                    NotifyPropertyChanged("H1");
                    NotifyPropertyChanged("H2");
                    NotifyPropertyChanged("H4");
                    this.ConfigUpdated = true;
                }
            }
        }

        public string H4
        {
            get => _h4;
            set
            {
                if (_h4 != value)
                {
                    _h4 = value?.Trim();

                    NotifyPropertyChanged("H4");
                    NotifyPropertyChanged("S1");
                    NotifyPropertyChanged("S2");
                    NotifyPropertyChanged("H1");
                    NotifyPropertyChanged("H2");
                    NotifyPropertyChanged("H3");
                    this.ConfigUpdated = true;
                }
            }
        }

        /// <summary>
        /// The value is lower-cased and trimmed before it is compared and stored. For example,
        /// "FE80::1 " is stored as "fe80::1", and null stays null. The notification triggers the
        /// AllowedIP check, which also sets IsAddAllowedIpEnabled.
        /// </summary>
        public string AllowedIP
        {
            get => _allowedIP;
            set
            {
                string updateValue = null;

                if(value != null)
                {
                    updateValue = value.ToLower().Trim();
                }

                if (_allowedIP != updateValue)
                {
                    _allowedIP = updateValue;
                    NotifyPropertyChanged("AllowedIP");
                }
            }
        }

        /// <summary>
        /// Normalized in the same way as AllowedIP. Its check only switches the Add button and sets
        /// no error bit.
        /// </summary>
        public string DisallowedIP
        {
            get => _disallowedIP;
            set
            {
                string updateValue = null;

                if (value != null)
                {
                    updateValue = value.ToLower().Trim();
                }

                if (_disallowedIP != updateValue)
                {
                    _disallowedIP = updateValue;
                    NotifyPropertyChanged("DisallowedIP");
                }
            }
        }

        /// <summary>
        /// The comparison ignores case and uses the untrimmed incoming value. A change only in
        /// letter case is therefore ignored and the old spelling is kept. For example, while
        /// "chrome.exe" is held, assigning "Chrome.exe" does nothing.
        /// </summary>
        public string AllowedApp
        {
            get => _allowedApp;
            set
            {
                if (!string.Equals(_allowedApp, value, StringComparison.CurrentCultureIgnoreCase))
                {
                    _allowedApp = value?.Trim();
                    NotifyPropertyChanged("AllowedApp");
                }
            }
        }

        public string DisallowedApp
        {
            get => _disallowedApp;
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
        /// Notifies only on a real change. ValidateError drives it, and LoadFromWireSockProfile
        /// switches it off.
        /// </summary>
        public bool IsAddAllowedIpEnabled
        {
            set
            {
                if (_isAddAllowedIpEnabled != value)
                {
                    _isAddAllowedIpEnabled = value;
                    this.NotifyPropertyChanged("IsAddAllowedIpEnabled");
                }
            }
            get => _isAddAllowedIpEnabled;
        }

        public bool IsAddDisallowedIpEnabled
        {
            set
            {
                if (_isAddDisallowedIpEnabled != value)
                {
                    _isAddDisallowedIpEnabled = value;
                    this.NotifyPropertyChanged("IsAddDisallowedIpEnabled");
                }
            }
            get => _isAddDisallowedIpEnabled;
        }

        public bool IsAllowedAppAddEnabled
        {
            set
            {
                if (_isAllowedAppAddEnabled != value)
                {
                    _isAllowedAppAddEnabled = value;
                    this.NotifyPropertyChanged("IsAllowedAppAddEnabled");
                }
            }
            get => _isAllowedAppAddEnabled;
        }

        public bool IsDisallowedAppAddEnabled
        {
            set
            {
                if (_isDisallowedAppAddEnabled != value)
                {
                    _isDisallowedAppAddEnabled = value;
                    this.NotifyPropertyChanged("IsDisallowedAppAddEnabled");
                }
            }
            get => _isDisallowedAppAddEnabled;
        }

        /// <summary>
        /// LastError, LastErrorDescription and ProfileBody are plain auto-properties that raise no
        /// notification.
        /// </summary>
        public string LastError { get; set; }

        public string LastErrorDescription { get; set; }

        public string ProfileBody { get; set; }

        private void List_AddItem(ref ObservableCollection<string> list, string item, string listPropertyName)
        {
            if (!list.Contains(item))
            {
                if ((list.Count == 1) && IsListPlaceholder(list[0]))
                {
                    list[0] = item;
                }
                else
                {
                    list.Add(item);
                }

                NotifyPropertyChanged(listPropertyName);

                this.ConfigUpdated = true;
                this.CanSave = true;
            }
        }

        /// <summary>
        /// With a single entry, that entry is replaced by the placeholder whatever the index is, so
        /// the list never becomes empty. For example, ["a"] becomes [placeholder], while ["a", "b"]
        /// with index 0 becomes ["b"]. With two or more entries, an out-of-range index makes
        /// RemoveAt throw ArgumentOutOfRangeException.
        /// </summary>
        private void List_DeleteItem(ref ObservableCollection<string> list, int index, string listPropertyName)
        {
            if (list.Count == 1)
            {
                list[0] = NoFiltersString;
            }
            else
            {
                list.RemoveAt(index);
            }
            NotifyPropertyChanged(listPropertyName);

            this.ConfigUpdated = true;
            this.CanSave = true;
        }

        /// <summary>
        /// Index 0 or a single-entry list leaves the list unchanged and does not mark it as edited.
        /// Otherwise, for example, index 2 in a list of four swaps places with index 1.
        /// </summary>
        private void List_MoveUp(ref ObservableCollection<string> list, int index, string listPropertyName)
        {
            if ((list.Count > 1) && (index > 0))
            {
                list.Move(index, index - 1);
                NotifyPropertyChanged(listPropertyName);

                this.ConfigUpdated = true;
                this.CanSave = true;
            }
        }

        /// <summary>
        /// The last index or a single-entry list is a no-op. Otherwise the entry moves one place
        /// toward the end.
        /// </summary>
        private void List_MoveDown(ref ObservableCollection<string> list, int index, string listPropertyName)
        {
            if ((list.Count > 1) && (index < (list.Count - 1)))
            {
                list.Move(index, index + 1);
                NotifyPropertyChanged(listPropertyName);

                this.ConfigUpdated = true;
                this.CanSave = true;
            }
        }

        /// <summary>
        /// After the add, the AllowedIPs bit is worked out again from the list. It is set while no
        /// real entry remains and cleared otherwise. AllowedIP is then notified so its message
        /// matches. Only the allowed IP list carries this rule.
        /// </summary>
        public void AllowedAddressAdd(string address)
        {
            List_AddItem(ref _listAllowedIPs, address, "AllowedIPsList");

            if ((_listAllowedIPs.Count == 0) || ((_listAllowedIPs.Count == 1) && (_listAllowedIPs[0] == NoFiltersString)))
            {
                _uError |= WireSockProfileValidity.AllowedIPsNotValid;
                this.CanSave = false;
                NotifyPropertyChanged("AllowedIP");
            }
            else
            {
                _uError &= ~WireSockProfileValidity.AllowedIPsNotValid;
                this.CanSave = true;
                NotifyPropertyChanged("AllowedIP");
            }
        }

        /// <summary>
        /// Deleting the only real entry leaves the placeholder, which sets AllowedIPsNotValid and
        /// blocks saving until an address is added.
        /// </summary>
        public void AllowedAddressDelete(int index)
        {
            List_DeleteItem(ref _listAllowedIPs, index, "AllowedIPsList");

            if ((_listAllowedIPs.Count == 0) || ((_listAllowedIPs.Count == 1) && (_listAllowedIPs[0] == NoFiltersString)))
            {
                _uError |= WireSockProfileValidity.AllowedIPsNotValid;
                this.CanSave = false;
                NotifyPropertyChanged("AllowedIP");
            }
            else
            {
                _uError &= ~WireSockProfileValidity.AllowedIPsNotValid;
                this.CanSave = true;
                NotifyPropertyChanged("AllowedIP");
            }
        }

        public void AllowedAddressMoveUp(int index)
        {
            List_MoveUp(ref _listAllowedIPs, index, "AllowedIPsList");
        }

        public void AllowedAddressMoveDown(int index)
        {
            List_MoveDown(ref _listAllowedIPs, index, "AllowedIPsList");
        }

        /// <summary>
        /// The disallowed and app lists keep no validity bit. A list of these kinds that holds only
        /// the placeholder does not block saving.
        /// </summary>
        public void DisallowedAddressAdd(string address)
        {
            List_AddItem(ref _listDisallowedIPs, address, "DisallowedIPsList");
        }

        public void DisallowedAddressDelete(int index)
        {
            List_DeleteItem(ref _listDisallowedIPs, index, "DisallowedIPsList");
        }

        public void DisallowedAddressMoveUp(int index)
        {
            List_MoveUp(ref _listDisallowedIPs, index, "DisallowedIPsList");
        }

        public void DisallowedAddressMoveDown(int index)
        {
            List_MoveDown(ref _listDisallowedIPs, index, "DisallowedIPsList");
        }

        public void AllowedAppAdd(string appName)
        {
            List_AddItem(ref _listAllowedApps, appName, "AllowedAppsList");
        }

        public void AllowedAppDelete(int index)
        {
            List_DeleteItem(ref _listAllowedApps, index, "AllowedAppsList");
        }

        public void AllowedAppMoveUp(int index)
        {
            List_MoveUp(ref _listAllowedApps, index, "AllowedAppsList");
        }

        public void AllowedAppMoveDown(int index)
        {
            List_MoveDown(ref _listAllowedApps, index, "AllowedAppsList");
        }

        public void DisallowedAppAdd(string appName)
        {
            List_AddItem(ref _listDisallowedApps, appName, "DisallowedAppsList");
        }

        public void DisallowedAppDelete(int index)
        {
            List_DeleteItem(ref _listDisallowedApps, index, "DisallowedAppsList");
        }

        public void DisallowedAppMoveUp(int index)
        {
            List_MoveUp(ref _listDisallowedApps, index, "DisallowedAppsList");
        }

        public void DisallowedAppMoveDown(int index)
        {
            List_MoveDown(ref _listDisallowedApps, index, "DisallowedAppsList");
        }

        /// <summary>
        /// The object-level error: the last message of the text validation, empty when none.
        /// </summary>
        public string Error
        {
            get => _error;
            set
            {
                _error = value;
                NotifyPropertyChanged("Error");
            }
        }

        private string _error = string.Empty;

        /// <summary>
        /// WPF calls this for each property bound with data-error validation, and an empty string
        /// means valid. The call also changes state: it updates _uError and the Add-button flags.
        /// An unknown name throws, so every property bound this way needs a case below.
        /// </summary>
        public string this[string columnName] => ValidateError(columnName);

        /// <summary>
        /// Most cases follow the same pattern. On failure they set a message and a bit; on success
        /// they clear the bit. Then they assign CanSave, which only refreshes bindings, since
        /// CanSave itself is computed from _bUpdated and _uError.
        /// </summary>
        private string ValidateError(string columnName)
        {
            string msg = string.Empty;

            switch (columnName)
            {
                // An empty name fails. A name with any of the listed characters also fails; for
                // example, "home/office" gets the characters message.
                case "ProfileName":
                    {
                        if (string.IsNullOrEmpty(_profileName))
                        {
                            msg = Properties.Resources.xstrErrorProfileNameNoEmpty;

                            _uError |= WireSockProfileValidity.ProfileNameNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            char[] invalidChars = { '\\', '/', ':', '*', '?', '\"', '<', '>', '|', ',', ';' };
                            if (_profileName.IndexOfAny(invalidChars) > -1)
                            {
                                msg = Properties.Resources.xstrErrorProfileNameCharacters + " \\ / : * ? \\\" < > |,;";
                            }
                        }

                        if (msg != string.Empty)
                        {
                            _uError |= WireSockProfileValidity.ProfileNameNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.ProfileNameNotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // Fields with no rule only make the save state be read again and return no
                // message.
                case "InterfaceName":
                    this.CanSave = true;
                    break;
                // Required. A blank value fails, and any other value must pass
                // WireSockProfile.ValidateAddresses with IpHelper.IsValidSubnetOrSingleIpAddress
                // as the check.
                case "LocalAddress":
                    {
                        if (!WireSockProfile.ValidateAddresses(_localAddress, IpHelper.IsValidSubnetOrSingleIpAddress) || string.IsNullOrWhiteSpace(_localAddress))
                        {
                            msg = Properties.Resources.xstrErrorAddressFormat;
                            _uError |= WireSockProfileValidity.LocalAddressNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.LocalAddressNotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // Unlike LocalAddress, there is no blank check here. Whether an empty DNS passes
                // depends only on ValidateAddresses with IpHelper.IsValidIpAddress.
                case "Dns":
                    {
                        if (!WireSockProfile.ValidateAddresses(_dns, IpHelper.IsValidIpAddress))
                        {
                            msg = Properties.Resources.xstrErrorAddressFormat;
                            _uError |= WireSockProfileValidity.DnsNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.DnsNotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // The bounds 576 and 65535 are passed to WireSockProfile.ValidateInt.
                case "Mtu":
                    {
                        if (!WireSockProfile.ValidateInt(_mtu, 576, 65535))
                        {
                            msg = Properties.Resources.xstrErrorMTUFormat;
                            _uError |= WireSockProfileValidity.MtuNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.MtuNotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // Required. Both the blank check and WireSockProfile.ValidateKey must pass.
                case "PrivateKey":
                    {
                        if (!WireSockProfile.ValidateKey(_privateKey) || string.IsNullOrWhiteSpace(_privateKey))
                        {
                            msg = Properties.Resources.xstrErrorKeyFormat;
                            _uError |= WireSockProfileValidity.PrivateKeyNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.PrivateKeyNotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // The bounds 1 and 65535 are passed to ValidateInt.
                case "ListenPort":
                    {
                        if (!WireSockProfile.ValidateInt(_listenPort, 1, 65535))
                        {
                            msg = Properties.Resources.xstrErrorListenPortFormat;
                            _uError |= WireSockProfileValidity.ListenPortNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.ListenPortNotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                case "ScriptExecTimeout":
                    this.CanSave = true;
                    break;
                case "PreUpScript":
                    this.CanSave = true;
                    break;
                case "PostUpScript":
                    this.CanSave = true;
                    break;
                case "PreDownScript":
                    this.CanSave = true;
                    break;
                case "PostDownScript":
                    this.CanSave = true;
                    break;
                case "PeerName":
                    this.CanSave = true;
                    break;
                // Required. The value must also pass ValidateAddresses with
                // IpHelper.IsValidAddress, the same check used for the SOCKS5 proxy.
                case "Endpoint":
                    {
                        if (!WireSockProfile.ValidateAddresses(_endpoint, IpHelper.IsValidAddress) || string.IsNullOrWhiteSpace(_endpoint))
                        {
                            msg = Properties.Resources.xstrErrorEndpointFormat;
                            _uError |= WireSockProfileValidity.EndpointNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.EndpointNotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // The bounds 0 and 65535 are passed to ValidateInt.
                case "PersistentKeepAlive":
                    {
                        if (!WireSockProfile.ValidateInt(_persistentKeepAlive, 0, 65535))
                        {
                            msg = Properties.Resources.xstrErrorPersistentKeepAliveFormat;
                            _uError |= WireSockProfileValidity.PersistentKeepAliveNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.PersistentKeepAliveNotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // This is the peer key, and it is required in the same way as PrivateKey.
                case "PublicKey":
                    {
                        if (!WireSockProfile.ValidateKey(_publicKey) || string.IsNullOrWhiteSpace(_publicKey))
                        {
                            msg = Properties.Resources.xstrErrorKeyFormat;
                            _uError |= WireSockProfileValidity.PublicKeyNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.PublicKeyNotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // There is no blank check, and the message text is the optional-key variant. The
                // outcome for an empty value rests on ValidateKey alone.
                case "PresharedKey":
                    {
                        if (!WireSockProfile.ValidateKey(_presharedKey))
                        {
                            msg = Properties.Resources.xstrErrorKeyFormatOptional;
                            _uError |= WireSockProfileValidity.PresharedKeyNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.PresharedKeyNotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // This case has two jobs. While the pending text is blank and the list has no real
                // entry, it reports the list-level error, sets the bit and leaves at once.
                // Otherwise it checks the pending text and enables Add only for a non-blank valid
                // value. It never clears AllowedIPsNotValid.
                case "AllowedIP":
                    {
                        if(string.IsNullOrWhiteSpace(_allowedIP))
                        {
                            if ((_listAllowedIPs.Count == 0) || ((_listAllowedIPs.Count == 1) && (_listAllowedIPs[0] == NoFiltersString)))
                            {
                                msg = @"AllowedIPs must be defined. Default value is: 0.0.0.0";
                                _uError |= WireSockProfileValidity.AllowedIPsNotValid;
                                this.CanSave = false;
                                break;
                            }
                        }

                        this.CanSave = true;

                        if (!WireSockProfile.ValidateAddresses(_allowedIP, IpHelper.IsValidSubnetOrSingleIpAddress))
                        {
                            msg = Properties.Resources.xstrErrorIPFormat;
                            this.IsAddAllowedIpEnabled = false;
                        }
                        else
                        {
                            this.IsAddAllowedIpEnabled = !string.IsNullOrWhiteSpace(_allowedIP);
                        }

                        break;
                    }
                // Only switches the Add button. A bad pending entry shows a message but sets no
                // bit, so it does not block saving.
                case "DisallowedIP":
                    {
                        if (!WireSockProfile.ValidateAddresses(_disallowedIP, IpHelper.IsValidSubnetOrSingleIpAddress))
                        {
                            msg = Properties.Resources.xstrErrorIPFormat;
                            this.IsAddDisallowedIpEnabled = false;
                        }
                        else
                        {
                            this.IsAddDisallowedIpEnabled = !string.IsNullOrWhiteSpace(_disallowedIP);
                        }


                        break;
                    }
                // Checked with WireSockProfile.ValidateAppFilter. The result only switches the Add
                // button and sets no error bit.
                case "AllowedApp":
                    {
                        if (!WireSockProfile.ValidateAppFilter(_allowedApp))
                        {
                            msg = Properties.Resources.xstrErrorApplicationFormat;
                            this.IsAllowedAppAddEnabled = false;
                        }
                        else
                        {
                            this.IsAllowedAppAddEnabled = !string.IsNullOrWhiteSpace(_allowedApp);
                        }
                        break;
                    }
                case "DisallowedApp":
                    {
                        if (!WireSockProfile.ValidateAppFilter(_disallowedApp))
                        {
                            msg = Properties.Resources.xstrErrorApplicationFormat;
                            this.IsDisallowedAppAddEnabled = false;
                        }
                        else
                        {
                            this.IsDisallowedAppAddEnabled = !string.IsNullOrWhiteSpace(_disallowedApp);
                        }
                        break;
                    }
                case "BypassLanTraffic":
                    {
                        this.CanSave = true;
                        break;
                    }
                // An empty proxy with no username and no password returns no message. An empty
                // proxy with either credential set fails. Any other value must pass the address
                // check.
                case "Socks5Proxy":
                    {
                        if (string.IsNullOrEmpty(_socks5Proxy))
                        {
                            if (string.IsNullOrEmpty(_socks5ProxyUsername) && string.IsNullOrEmpty(_socks5ProxyPassword))
                            {
                                break;
                            }
                            else
                            {
                                msg = Properties.Resources.xstrSocks5ProxyShouldNotBeEmpty;
                                _uError |= WireSockProfileValidity.Socks5ProxyNotValid;
                                this.CanSave = false;
                                break;
                            }
                        }

                        if (!WireSockProfile.ValidateAddresses(_socks5Proxy, IpHelper.IsValidAddress))
                        {
                            msg = Properties.Resources.xstrErrorSocks5ProxyFormat;
                            _uError |= WireSockProfileValidity.Socks5ProxyNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.Socks5ProxyNotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // Both credentials share the proxy's bit. Credentials without a proxy fail.
                // Otherwise the proxy address itself is checked, so an invalid proxy also marks
                // the username and password fields.
                case "Socks5ProxyUsername":
                case "Socks5ProxyPassword":
                    {
                        if (!string.IsNullOrEmpty(_socks5ProxyUsername) || !string.IsNullOrEmpty(_socks5ProxyPassword))
                        {
                            if (string.IsNullOrEmpty(_socks5Proxy))
                            {
                                msg = Properties.Resources.xstrSocks5ProxyShouldNotBeEmpty;
                                _uError |= WireSockProfileValidity.Socks5ProxyNotValid;
                                this.CanSave = false;
                                break;
                            }
                        }

                        if (!WireSockProfile.ValidateAddresses(_socks5Proxy, IpHelper.IsValidAddress))
                        {
                            msg = Properties.Resources.xstrErrorSocks5ProxyFormat;
                            _uError |= WireSockProfileValidity.Socks5ProxyNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.Socks5ProxyNotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // The bounds 0 and 128 are passed to ValidateInt.
                case "Jc":
                    {
                        if (!WireSockProfile.ValidateInt(_jc, 0, 128))
                        {
                            msg = Properties.Resources.xstrErrorJc;
                            _uError |= WireSockProfileValidity.JcNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.JcNotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // Jmin and Jmax share the bounds 0 and 1280.
                case "Jmin":
                    {
                        if (!WireSockProfile.ValidateInt(_jmin, 0, 1280) /* source may differ, but it should be around MTU*/)
                        {
                            msg = Properties.Resources.xstrErrorJmin;
                            _uError |= WireSockProfileValidity.JminNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.JminNotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                case "Jmax":
                    {
                        if (!WireSockProfile.ValidateInt(_jmax, 0, 1280) /* source may differ, but it should be around MTU*/)
                        {
                            msg = Properties.Resources.xstrErrorJmax;
                            _uError |= WireSockProfileValidity.JmaxNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.JmaxNotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // The bounds 0 and 200 are passed to ValidateInt.
                case "Jd":
                    {
                        if (!WireSockProfile.ValidateInt(_jd, 0, 200))
                        {
                            msg = Properties.Resources.xstrErrorJd;
                            _uError |= WireSockProfileValidity.JdNotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.JdNotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // All-or-none rule: when any of S2 or H1 to H4 is set, S1 must be set too. For
                // example, H1 set with S1 empty gives the Amnezia-parameters message on S1. A
                // present value must then fall in 0..1280.
                case "S1":
                    {
                        if (!string.IsNullOrEmpty(_s2) || 
                            !string.IsNullOrEmpty(_h1) || !string.IsNullOrEmpty(_h2) || !string.IsNullOrEmpty(_h3) || !string.IsNullOrEmpty(_h4))
                        {
                            if (string.IsNullOrEmpty(_s1))
                            {
                                msg = Properties.Resources.xstrErrorAmneziaParameters;
                                _uError |= WireSockProfileValidity.S1NotValid;
                                this.CanSave = false;
                                break;
                            }
                        }

                        if (!WireSockProfile.ValidateInt(_s1, 0, 1280) /* source may differ, but it should be around MTU*/)
                        {
                            msg = Properties.Resources.xstrErrorS1;
                            _uError |= WireSockProfileValidity.S1NotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.S1NotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // The same all-or-none rule and 0..1280 range as S1, applied to S2.
                case "S2":
                    {
                        if (!string.IsNullOrEmpty(_s1) || 
                            !string.IsNullOrEmpty(_h1) || !string.IsNullOrEmpty(_h2) || !string.IsNullOrEmpty(_h3) || !string.IsNullOrEmpty(_h4))
                        {
                            if (string.IsNullOrEmpty(_s2))
                            {
                                msg = Properties.Resources.xstrErrorAmneziaParameters;
                                _uError |= WireSockProfileValidity.S2NotValid;
                                this.CanSave = false;
                                break;
                            }
                        }

                        if (!WireSockProfile.ValidateInt(_s2, 0, 1280) /* source may differ, but it should be around MTU*/)
                        {
                            msg = Properties.Resources.xstrErrorS2;
                            _uError |= WireSockProfileValidity.S2NotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.S2NotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // Follows the all-or-none rule like S1. Before the range check, any leading '0'
                // and 'x' characters are stripped; for example, "0x1A2B" becomes "1A2B". The value
                // is then checked against 0 to uint.MaxValue with a number style that allows hex
                // digits.
                case "H1":
                    {
                        if (!string.IsNullOrEmpty(_s1) || !string.IsNullOrEmpty(_s2) ||
                            !string.IsNullOrEmpty(_h2) || !string.IsNullOrEmpty(_h3) || !string.IsNullOrEmpty(_h4))
                        {
                            if (string.IsNullOrEmpty(_h1))
                            {
                                msg = Properties.Resources.xstrErrorAmneziaParameters;
                                _uError |= WireSockProfileValidity.H1NotValid;
                                this.CanSave = false;
                                break;
                            }
                        }

                        if (!WireSockProfile.ValidateInt(_h1?.TrimStart(new char[] { '0', 'x' }),
                            0, uint.MaxValue, NumberStyles.Integer | NumberStyles.AllowHexSpecifier))
                        {
                            msg = Properties.Resources.xstrErrorH1;
                            _uError |= WireSockProfileValidity.H1NotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.H1NotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // Same prefix stripping, hex-allowing style and 0 to uint.MaxValue range as H1.
                case "H2":
                    {
                        if (!string.IsNullOrEmpty(_s1) || !string.IsNullOrEmpty(_s2) || 
                            !string.IsNullOrEmpty(_h1) || !string.IsNullOrEmpty(_h3) || !string.IsNullOrEmpty(_h4))
                        {
                            if (string.IsNullOrEmpty(_h2))
                            {
                                msg = Properties.Resources.xstrErrorAmneziaParameters;
                                _uError |= WireSockProfileValidity.H2NotValid;
                                this.CanSave = false;
                                break;
                            }
                        }

                        if (!WireSockProfile.ValidateInt(_h2?.TrimStart(new char[] { '0', 'x' }),
                            0, uint.MaxValue, NumberStyles.Integer | NumberStyles.AllowHexSpecifier))
                        {
                            msg = Properties.Resources.xstrErrorH2;
                            _uError |= WireSockProfileValidity.H2NotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.H2NotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // Same all-or-none rule and hex handling as H1 and H2.
                case "H3":
                    {
                        if (!string.IsNullOrEmpty(_s1) || !string.IsNullOrEmpty(_s2) || 
                            !string.IsNullOrEmpty(_h1) || !string.IsNullOrEmpty(_h2) || !string.IsNullOrEmpty(_h4))
                        {
                            if (string.IsNullOrEmpty(_h3))
                            {
                                msg = Properties.Resources.xstrErrorAmneziaParameters;
                                _uError |= WireSockProfileValidity.H3NotValid;
                                this.CanSave = false;
                                break;
                            }
                        }

                        if (!WireSockProfile.ValidateInt(_h3?.TrimStart(new char[] { '0', 'x' }),
                            0, uint.MaxValue, NumberStyles.Integer | NumberStyles.AllowHexSpecifier))
                        {
                            msg = Properties.Resources.xstrErrorH3;
                            _uError |= WireSockProfileValidity.H3NotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.H3NotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // Same all-or-none rule and hex handling as the other H fields.
                case "H4":
                    {
                        if (!string.IsNullOrEmpty(_s1) || !string.IsNullOrEmpty(_s2) || 
                            !string.IsNullOrEmpty(_h1) || !string.IsNullOrEmpty(_h2) || !string.IsNullOrEmpty(_h3))
                        {
                            if (string.IsNullOrEmpty(_h4))
                            {
                                msg = Properties.Resources.xstrErrorAmneziaParameters;
                                _uError |= WireSockProfileValidity.H4NotValid;
                                this.CanSave = false;
                                break;
                            }
                        }

                        if (!WireSockProfile.ValidateInt(_h4?.TrimStart(new char[] { '0', 'x' }),
                            0, uint.MaxValue, NumberStyles.Integer | NumberStyles.AllowHexSpecifier))
                        {
                            msg = Properties.Resources.xstrErrorH4;
                            _uError |= WireSockProfileValidity.H4NotValid;
                            this.CanSave = false;
                        }
                        else
                        {
                            _uError &= ~(WireSockProfileValidity.H4NotValid);
                            this.CanSave = true;
                        }
                        break;
                    }
                // A property name with no case here means a binding asked about a field this class
                // does not validate.
                default:
                    throw new ArgumentException("Unrecognized property: " + columnName);
            };

            // An empty string tells the binding that the field is valid, and any other text is
            // shown as its error.
            return msg;
        }
    }
}
