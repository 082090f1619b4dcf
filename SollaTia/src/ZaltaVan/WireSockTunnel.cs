/*
 * Wraps a native tunnel handle: Connect checks a profile, gets a handle if none is held, copies
 * the profile into interface, peer and extra structures, then creates and starts the tunnel.
 * Disconnect stops and drops the tunnel. The one field _hTunnel is the state all members share.
 * Zero means no tunnel, and every public operation checks it before calling into the DLL. In
 * virtual-adapter mode the Windows network connection is renamed through WMI to the profile name
 * while connected and back to the adapter name afterwards. Dispose goes through Disconnect and
 * marks the instance disposed only once the handle is cleared.
 */
using System;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using Microsoft.VisualBasic;
using SollaTia.Logger;
using SollaTia.Routines;
using static SollaTia.Logger.CommonLoggers;
using static SollaTia.WGBoosterDLL;

namespace SollaTia.ZaltaVan
{
    class WireSockTunnel : WGBoosterWrapper, IDisposable
    {
        /// <summary>
        /// Reset to 0 at the start of each Connect, and set from Marshal.GetLastWin32Error only
        /// when CreateTunnelEx or StartTunnel returns false; a validation failure or GetHandle
        /// failure leaves it at 0.
        /// </summary>
        public int LastError { get; set; }

        /// <summary>
        /// Kept apart from the handle so a level set before Connect is applied when the handle is
        /// created and again on every Connect.
        /// </summary>
        private WGBoosterDLL.WgbLogLevel _logLevel;

        /// <summary>
        /// Left null by the parameterless constructor; it is passed unchanged to GetHandle.
        /// </summary>
        private readonly WgbLogPrinterPtr _logPrinter;

        // has to match "Network and Sharing Center -> Change adapter settings"
        private const string AdapterName = "WireSock Virtual Adapter";

        /// <summary>
        /// Volatile so readers such as Connected see the latest value written by Connect,
        /// Disconnect or Dispose without a cached copy.
        /// </summary>
        private volatile IntPtr _hTunnel = IntPtr.Zero;

        private bool _disposed;

        public WireSockTunnel() 
        {
            // Both stay null, so log messages and the adapter rename on Connect get null here; the
            // rename falls back to an empty string.
            ProfilePath = null;
            ProfileName = null;
        }

        public WireSockTunnel(string profileName, string profilePath, WGBoosterDLL.WgbLogPrinterPtr logPrinter)
        {
            ProfilePath = profilePath;
            ProfileName = profileName;
            _logPrinter = logPrinter;
        }

        /// <summary>
        /// Gets or sets the log level for the tunnel. Setting the value will also update the log level of the underlying tunnel handle if it is already created.
        /// </summary>
        public WGBoosterDLL.WgbLogLevel LogLevel
        {
            set
            {
                // Stored first so that a handle created later by Connect gets this level too.
                _logLevel = value;

                if (_hTunnel != IntPtr.Zero)
                {
                    WGBoosterDLL.SetLogLevel(_hTunnel, value);
                }
            }
            get
            {
                return _logLevel;
            }
        }

        public string ProfilePath { get; private set; }

        public string? ProfileName { get; private set; }

        public bool Connected
        {
            get
            {
                // A non-zero handle alone is not enough; the DLL must also report the tunnel
                // active, so a created but stopped tunnel reads as disconnected.
                return _hTunnel != IntPtr.Zero && TunnelActive(_hTunnel);
            }
        }

        /// <summary>
        /// Unlike the LogLevel setter, this does not store the level, so the next Connect puts back
        /// the stored _logLevel; with no handle it does nothing.
        /// </summary>
        public void SetLogLevel(WgbLogLevel logLevel)
        {
            if(_hTunnel != IntPtr.Zero)
            {
                SetLogLevel(_hTunnel, logLevel);
            }
        }

        public bool Connect(ref WireSockProfile wiresockProfile,
                            bool useJunkPackets,
                            uint jc,
                            uint jmin,
                            uint jmax,
                            uint jd)
        {
            LastError = 0;
            // Only these five fields are required; DNS, MTU, scripts, the preshared key and app
            // filters may be null and are passed through as they are.
            if (wiresockProfile == null ||
                wiresockProfile.PrivateKey == null ||
                wiresockProfile.Address == null ||
                wiresockProfile.PeerKey == null ||
                wiresockProfile.AllowedIPs == null ||
                wiresockProfile.Endpoint == null)
            {
                AppLogger.Error($"[WireSockTunnel::Connect] profile contains not valid values. Profile={ProfilePath}");
                // Each missing field gets its own log line, so several can be reported for one
                // failed call.
                if (wiresockProfile?.PrivateKey == null) AppLogger.Error($"[WireSockTunnel::Connect] wiresockProfile.PrivateKey == null. Profile={ProfilePath}");
                if (wiresockProfile?.Address == null) AppLogger.Error($"[WireSockTunnel::Connect] wiresockProfile.Address == null. Profile={ProfilePath}");
                if (wiresockProfile?.PeerKey == null) AppLogger.Error($"[WireSockTunnel::Connect] wiresockProfile.PeerKey == null. Profile={ProfilePath}");
                if (wiresockProfile?.AllowedIPs == null) AppLogger.Error($"[WireSockTunnel::Connect] wiresockProfile.AllowedIPs == null. Profile={ProfilePath}");
                if (wiresockProfile?.Endpoint == null) AppLogger.Error($"[WireSockTunnel::Connect] wiresockProfile.Endpoint == null. Profile={ProfilePath}");
                return false;
            }

            // A handle kept from an earlier Connect is reused rather than replaced.
            if (_hTunnel == IntPtr.Zero)
            {
                _hTunnel = GetHandle(_logPrinter, _logLevel, false);
            }

            if (_hTunnel == IntPtr.Zero)
            {
                AppLogger.Error($"[WireSockTunnel::Connect] GetHandle failed. Profile={ProfilePath}");
                return false;
            }

            // Re-applied on each Connect, because SetLogLevel(WgbLogLevel) may have changed the
            // handle's level without updating _logLevel.
            SetLogLevel(_hTunnel, _logLevel);

            WgbInterfaceEx iface = new()
            {
                private_key = wiresockProfile?.PrivateKey,
                address = wiresockProfile?.Address,
                dns = wiresockProfile?.Dns,
                mtu = wiresockProfile?.Mtu,
                listen_port = wiresockProfile?.ListenPort,
                script_timeout = wiresockProfile?.ScriptExecTimeout,
                pre_up = wiresockProfile?.PreUpScript,
                post_up = wiresockProfile?.PostUpScript,
                pre_down = wiresockProfile?.PreDownScript,
                post_down = wiresockProfile?.PostDownScript,
            };

            // Set Amnesia parameters
            iface.amnesia.Jc = wiresockProfile?.Jc;
            iface.amnesia.Jmin = wiresockProfile?.Jmin;
            iface.amnesia.Jmax = wiresockProfile?.Jmax;
            iface.amnesia.Jd = wiresockProfile?.Jd;

            // Defaults apply only when all four junk fields are empty in the profile and
            // useJunkPackets is true; for example, with jc=4 and jmin=40 the strings become "4"
            // and "40". If even one field is set, the profile values are kept as they are.
            if (string.IsNullOrEmpty(iface.amnesia.Jc) && string.IsNullOrEmpty(iface.amnesia.Jmin) && string.IsNullOrEmpty(iface.amnesia.Jmax) && string.IsNullOrEmpty(iface.amnesia.Jd) && useJunkPackets)
            {
                AppLogger.Info($"[WireSockTunnel::Connect] Enabling junk packets in default configuration: Jc={jc}, Jmin={jmin}, Jmax={jmax}, Jd={jd}.");
                iface.amnesia.Jc = jc.ToString();
                iface.amnesia.Jmin = jmin.ToString();
                iface.amnesia.Jmax = jmax.ToString();
                iface.amnesia.Jd = jd.ToString();
            }

            // These six fields always come from the profile; the default parameters never fill
            // them.
            iface.amnesia.S1 = wiresockProfile?.S1;
            iface.amnesia.S2 = wiresockProfile?.S2;
            iface.amnesia.H1 = wiresockProfile?.H1;
            iface.amnesia.H2 = wiresockProfile?.H2;
            iface.amnesia.H3 = wiresockProfile?.H3;
            iface.amnesia.H4 = wiresockProfile?.H4;

            WgbPeer peer = new()
            {
                public_key = wiresockProfile?.PeerKey,
                preshared_key = wiresockProfile?.PresharedKey,
                allowed_ips = wiresockProfile?.AllowedIPs,
                endpoint = wiresockProfile?.Endpoint,
                persistent_keep_alive = (uint)(int.TryParse(wiresockProfile?.PersistentKeepAlive, out int keepAlive) ? keepAlive : 0),
            };

            WgbExtraEx extra = new()
            {
                size = Marshal.SizeOf(typeof(WgbExtraEx)),
                allowed_apps = wiresockProfile?.AllowedApps,
                ignored_ips = wiresockProfile?.DisallowedIPs,
                disallowed_apps = wiresockProfile?.DisallowedApps,
            };

            extra.socks5.proxy = wiresockProfile?.Socks5Proxy;
            extra.socks5.username = wiresockProfile?.Socks5ProxyUsername;
            extra.socks5.password = wiresockProfile?.Socks5ProxyPassword;
            extra.socks5.all_traffic = wiresockProfile?.Socks5ProxyAllTraffic;

            try
            {
                if (!CreateTunnelEx(_hTunnel, ref iface, ref peer, ref extra))
                {
                    LastError = Marshal.GetLastWin32Error();
                    AppLogger.Error("[WireSockTunnel::Connect] CreateTunnel failed.");
                    // After a false result the handle is dropped and cleared, so the next Connect
                    // asks for a new one.
                    DropTunnel(_hTunnel);
                    _hTunnel = IntPtr.Zero;
                    return false;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[WireSockTunnel::Connect] CreateTunnelEx exception. Profile={ProfileName}, error={ex.Message}");
                return false;
            }

            // The adapter is renamed before StartTunnel; a rename failure is only logged and does
            // not stop the connect.
            if (TunnelMode == WGTunnelMode.VirtualAdapter)
            {
                try
                {
                    AppLogger.Info("[WireSockTunnel::Connect] changing adapter name to " + ProfileName);
                    ChangeNetConnectionIdByAdapterName(AdapterName, ProfileName ?? "");
                }
                catch (Exception ex)
                {
                    AppLogger.Error($"[WireSockTunnel::Connect] ChangeNetConnectionIdByAdapterName exception. Profile={ProfileName}, error={ex.Message}");
                }
            }

            if (!StartTunnel(_hTunnel))
            {
                LastError = Marshal.GetLastWin32Error();
                AppLogger.Error($"[WireSockTunnel::Connect] StartTunnel failed. Profile={ProfilePath}");
                // Stop, then drop, in the same order as Disconnect, before the handle is cleared.
                StopTunnel(_hTunnel);
                DropTunnel(_hTunnel);
                _hTunnel = IntPtr.Zero;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when there is no handle. bForce clears the handle even when stop or drop
        /// returned false.
        /// </summary>
        public bool Disconnect(bool bForce = false)
        {
            bool result = true;

            if (_hTunnel != IntPtr.Zero)
            {
                try
                {
                    // DropTunnel is tried only after StopTunnel succeeds; a false result skips
                    // both the drop and the adapter rename.
                    result = StopTunnel(_hTunnel);
                }
                catch(Exception ex)
                {
                    AppLogger.Error($"[WireSockTunnel::Disconnect] StopTunnel exception. Profile={ProfileName}, error={ex.Message}");
                    // An exception from StopTunnel counts as success, so the drop is still tried.
                    result = true;
                }

                if (result)
                {
                    try
                    {
                        result = DropTunnel(_hTunnel);
                        if (!result)
                        {
                            AppLogger.Error("[WireSockTunnel::Disconnect] DropTunnel failed");
                        }
                    }
                    catch(Exception ex)
                    {
                        // An exception from DropTunnel leaves result true, so the handle is still
                        // cleared below.
                        AppLogger.Error($"[WireSockTunnel::Disconnect] DropTunnel exception. Profile={ProfileName}, error={ex.Message}");
                    }

                    if(TunnelMode == WGTunnelMode.VirtualAdapter)
                    {
                        try
                        {
                            // Renaming the connection back to the adapter's own name undoes the
                            // profile-name rename that Connect made.
                            ChangeNetConnectionIdByAdapterName(AdapterName, AdapterName);
                        }
                        catch(Exception ex)
                        {
                            AppLogger.Error($"[WireSockTunnel::Disconnect] ChangeNetConnectionIdByAdapterName exception. Profile={ProfileName}, error={ex.Message}");
                        }
                    }
                }

                // With bForce false and a failed stop or drop, the handle is kept so a later call
                // can try again.
                if (result || bForce) 
                {
                    _hTunnel = IntPtr.Zero;
                }
            }

            return result;
        }

        public WGBoosterDLL.WgbStats GetState()
        {
            // With no tunnel, a zeroed stats struct is returned rather than calling the DLL.
            if (_hTunnel == IntPtr.Zero) return default(WgbStats);
            return TunnelState(_hTunnel);
        }

        /// <summary>
        /// False when there is no handle; otherwise it returns what the DLL call returns.
        /// </summary>
        public bool DropTcpSockets()
        {
            return _hTunnel != IntPtr.Zero && TunnelDropTcpSockets(_hTunnel);
        }

        private static void ChangeNetConnectionIdByAdapterName(string adapterFriendlyName, string newName)
        {
            // Backslashes and single quotes are escaped for the WQL string literal; for example
            // a'b becomes a\'b.
            string escapedName = (adapterFriendlyName ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            using var mgmtSearcher = new ManagementObjectSearcher(new SelectQuery("Win32_NetworkAdapter",
                                                                $"Name = '{escapedName}'"));
            foreach (ManagementObject mo in mgmtSearcher.Get())
            {
                // Only adapters that already have a non-empty NetConnectionID are renamed; Put
                // writes the new value back through WMI.
                if (mo["NetConnectionID"] != null && !String.IsNullOrEmpty(mo["NetConnectionID"].ToString()))
                {
                    mo["NetConnectionID"] = newName;
                    mo.Put();
                }
            }
        }

        #region IDisposable Support

        public void Dispose()
        {
            // SuppressFinalize runs even when Dispose(true) leaves the instance undisposed because
            // the handle could not be released.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.Collect();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed && disposing)
            {
                // The lock on this instance keeps two Dispose calls from disconnecting at the same
                // time; other members do not take this lock.
                lock (this)
                {
                    if(_hTunnel != IntPtr.Zero) 
                    {
                        Disconnect();
                    }
                       
                    // A failed stop or drop keeps the handle, and the instance stays undisposed so
                    // a later Dispose can release it.
                    _disposed = _hTunnel == IntPtr.Zero;
                }
            }
        }

        #endregion
    }
}
