/*
 * Drives one WireSock tunnel at a time through connecting, monitoring and disconnecting on a
 * BackgroundWorker, and reports each state change to OnConnectionEvent on the dispatcher of the
 * thread that built the manager. ConnectTunnel builds the tunnel and its options, then
 * ConnectAsync starts a loop that retries Connect, checks the connect and disconnect timeouts, and
 * samples statistics while connected. The tunnel's event callback and DisconnectTunnel change the
 * shared _connectionState and _bDisconnecting fields, which the loop reads on its next pass. When
 * the loop ends, the state becomes Disposed and a last event is raised.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using SollaTia.Logger;
using WireSockLib;
using WireSockLib.Extensions;
using WireSockLib.Native;
using static WireSockLib.WgBoosterDll;

namespace SollaTia.wiresock
{
    internal class SollaTiaionManager : IDisposable
    {
        /// <summary>
        /// Zero means no connect time limit, because every timeout check in the loop is skipped
        /// when _connectTimeout is 0.
        /// </summary>
        internal const uint WIRESOCK_DEFAULT_CONNECTION_TIMEOUT = 0;
        /// <summary>
        /// Seconds the worker waits after DisconnectTunnel before it calls Disconnect(true) and
        /// leaves its loop; 0 disables that limit.
        /// </summary>
        internal const uint WIRESOCK_DEFAULT_DISCONNECT_TIMEOUT = 30;

        public const int WSAHOST_NOT_FOUND = 11001;

        private const int WIRESOCK_CONNECT_RETRY_ERROR_1 = unchecked((int)0xC0010004);
        private const int WIRESOCK_CONNECT_RETRY_ERROR_2 = unchecked((int)0xC0010005);

        /// <summary>
        /// Captured when the manager is constructed, so events are raised on the constructing
        /// thread; Invoke blocks the worker until every handler has returned.
        /// </summary>
        private readonly Dispatcher _mainThreadDispatcher = Dispatcher.CurrentDispatcher;

        private WSTunnelConnectionState _connectionState = WSTunnelConnectionState.WSTunnelConnectionStateNone;
        private WireSockTunnel _tunnel;
        private WireSockLogger.LogMessageCallback _logMessageCallback;
        /// <summary>
        /// Signalled only by DisconnectTunnel, which wakes the worker's 200 ms wait at once instead
        /// of at the end of the timeout.
        /// </summary>
        private readonly AutoResetEvent _tunnelEvent;
        private BackgroundWorker _worker;

        private WgbLogLevel _logLevel;
        private uint _connectTimeout;
        private uint _disconnectTimeout = WIRESOCK_DEFAULT_DISCONNECT_TIMEOUT;
        private DateTime _connectionStartTime;
        private DateTime _disconnectTimestamp;
        private bool _bAutoReconnect;
        /// <summary>
        /// Set by DisconnectTunnel and cleared only by ConnectTunnel; while it is true, the tunnel
        /// callbacks ignore established and lost events, and the loop stops retrying Connect.
        /// </summary>
        private bool _bDisconnecting;
        /// <summary>
        /// ConnectTunnel replaces this object with a new one, so a caller that kept the old
        /// reference stops seeing updates.
        /// </summary>
        public WireSockStatistics TunnelStatistics;
        private DateTime _statisticsTimestamp;
        private bool _disposed;

        public event SollaTiaionEventHandler OnConnectionEvent;

        public SollaTiaionManager(WireSockLogger.LogMessageCallback logMessageCallback)
        {
            TunnelStatistics = new WireSockStatistics();
            _connectionState = WSTunnelConnectionState.WSTunnelConnectionStateNone;
            _logMessageCallback = logMessageCallback;
            _tunnelEvent = new AutoResetEvent(false);
        }

        public WSTunnelConnectionState ConnectionState
        {
            get
            {
                return _connectionState;
            }
        }

        public bool VirtualAdapterMode
        {
            get; set;
        }

        public int LastError { get; set; }

        public bool Connected
        {
            get
            {
                return _tunnel?.Connected ?? false;
            }
        }

        public uint ConnectionTimeout
        {
            get
            {
                return _connectTimeout;
            }
            set
            {
                _connectTimeout = value;
            }
        }

        public bool AutoReconnect
        {
            get => _bAutoReconnect;
            set => _bAutoReconnect = value;
        }

        public int LogLevel
        {
            get { return (int)_logLevel; }
            // A change reaches a live tunnel at once; the value is otherwise kept only in the
            // field, because ConnectTunnel sets the tunnel's level from its appLogLevel argument.
            set
            {
                if ((int)_logLevel != value)
                {
                    _logLevel = (WgbLogLevel)value;
                    if (_tunnel != null)
                    {
                        _tunnel.LogLevel = _logLevel;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true once the worker is started, not once the tunnel is up; connection results
        /// arrive later through OnConnectionEvent. It returns false only when building the tunnel
        /// or starting the worker throws, and the half-built tunnel is then disposed.
        /// </summary>
        public bool ConnectTunnel(WireSockProfile wr,
                                  int appLogLevel,
                                  uint connectionTimeout,
                                  bool bAutoReconnect,
                                  bool bVirtualAdapterMode = false,
                                  bool useJunkPackets = false,
                                  uint Jc = 0,
                                  uint Jmin = 0,
                                  uint Jmax = 0,
                                  uint Jd = 0,
                                  bool bTcpSocketTermination = false,
                                  bool bBypassLanTraffic = false)
        {
            string tunnelName = wr.ProfileName;
            bool bTunnelCreated = false;

            // Clears any earlier disconnect request so it cannot stop the new attempt, and the
            // counters of the earlier tunnel so the new rates start from its first sample.
            _bDisconnecting = false;
            _disconnectTimestamp = DateTime.MinValue;
            TunnelStatistics = new WireSockStatistics();

            VirtualAdapterMode = bVirtualAdapterMode;

            try
            {
                // The tunnel of an earlier connection is released before it is replaced.
                _tunnel?.Dispose();
                _tunnel = new WireSockTunnel(tunnelName, new WireSockLogger(_logMessageCallback), (WgbLogLevel)appLogLevel, bVirtualAdapterMode);
                CommonLoggers.SetWiresockLoggerName(tunnelName);

                _logLevel = (WgbLogLevel)appLogLevel;

                _connectTimeout = connectionTimeout;
                _bAutoReconnect = bAutoReconnect;

                SollaTiaionOptions connectionOptions = new SollaTiaionOptions
                {
                    JunkPackets = useJunkPackets,
                    Jc = Jc,
                    Jmin = Jmin,
                    Jmax = Jmax,
                    Jd = Jd,
                    TcpSocketsTermination = bTcpSocketTermination
                };

                string localNetworks = null;
                // A non-empty BypassLanTraffic value in the profile overrides the
                // bBypassLanTraffic argument in either direction.
                if (!String.IsNullOrEmpty(wr.BypassLanTraffic))
                {
                    bBypassLanTraffic = wr.BypassLanTraffic.IsTrue();
                }

                // If no private networks are found, the bypass flag still reaches the options, but
                // BypassLanNetworks stays null.
                if (bBypassLanTraffic)
                {
                    List<string> privateNetworks = IpHelper.GetPrivateLocalNetworks();
                    if (privateNetworks.Count > 0)
                    {
                        localNetworks = string.Join(",", privateNetworks);
                        CommonLoggers.AppLogger.Info("BypassLanTraffic is enabled. Excluding local networks from tunnel:" + localNetworks);
                        CommonLoggers.LogWireSockMessage("BypassLanTraffic is enabled. Excluding local networks from tunnel:" + localNetworks);
                    }
                }

                connectionOptions.BypassLanTraffic = bBypassLanTraffic;
                connectionOptions.BypassLanNetworks = localNetworks;

                ConnectAsync(wr, connectionOptions);

                bTunnelCreated = true;
            }
            catch (Exception e)
            {
                CommonLoggers.AppLogger.Error("tunnel.Connect() exception: " + e.Message);
                _tunnel?.Dispose();
                _tunnel = null;
            }
            return bTunnelCreated;
        }

        /// <summary>
        /// The DoWork closure keeps its own attempt time, error and exit flag, while sharing
        /// _connectionState, _bDisconnecting and LastError with the tunnel callback and
        /// DisconnectTunnel.
        /// </summary>
        private void ConnectAsync(WireSockProfile wr, SollaTiaionOptions connectionOptions)
        {
            var worker = _worker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };

            worker.DoWork += (s, e) =>
            {
                DateTime connectionTimeStamp = DateTime.Now;
                bool bTunnelCreated = false;
                int lastError = 0;
                bool bExitLoop = false;

                _connectionState = WSTunnelConnectionState.WSTunnelConnectionStateConnecting;
                _connectionStartTime = DateTime.Now;
                e.Result = lastError;
                LastError = 0;

                // Starts as Connecting, so the signalled-wait branch acts only after the state has
                // moved away from that value, which in practice means a disconnect request.
                WSTunnelConnectionState activeState = _connectionState;

                // The handler runs on the tunnel's side and only changes fields and raises events;
                // the loop reacts to these changes on its next 200 ms pass.
                _tunnel.TunnelEvent += (object sender,
                                        WgbTunnelEventType type,
                                        uint status) =>
                {
                    switch (type)
                    {
                        case WgbTunnelEventType.WGB_TUNNEL_EVENT_TYPE_TUNNEL_ESTABLISHED:
                            if ((_connectionState != WSTunnelConnectionState.WSTunnelConnectionStateConnected) && !_bDisconnecting)
                            {
                                _statisticsTimestamp = DateTime.Now;
                                _connectionStartTime = DateTime.Now;
                                _connectionState = WSTunnelConnectionState.WSTunnelConnectionStateConnected;
                                NotifyConnectionEvent(this);
                                // Existing TCP sockets are dropped just after each transition to
                                // Connected, so that later connections can go through the tunnel.
                                if (connectionOptions.TcpSocketsTermination)
                                {
                                    _tunnel?.DropTcpSockets();
                                }
                            }
                            break;

                        // A tunnel that is already lost or disposed, or that is being
                        // disconnected, is ignored, so each loss is reported once.
                        case WgbTunnelEventType.WGB_TUNNEL_EVENT_TYPE_TUNNEL_LOST:

                            if ((_connectionState != WSTunnelConnectionState.WSTunnelConnectionStateTunnelLost) &&
                                (_connectionState != WSTunnelConnectionState.WSTunnelConnectionStateDisposed) &&
                                !_bDisconnecting)
                            {
                                _connectionState = WSTunnelConnectionState.WSTunnelConnectionStateTunnelLost;
                                NotifyConnectionEvent(this);

                                // With auto-reconnect on, the state goes back to Connecting and
                                // the connect timeout restarts from now; bTunnelCreated stays
                                // true, so the loop waits for Connected instead of calling Connect
                                // again.
                                if (!_bDisconnecting && AutoReconnect)
                                {
                                    _connectionState = WSTunnelConnectionState.WSTunnelConnectionStateConnecting;
                                    connectionTimeStamp = DateTime.Now;
                                }
                                else
                                {
                                    bExitLoop = true;
                                }
                            }
                            break;

                        case WgbTunnelEventType.WGB_TUNNEL_EVENT_TYPE_DETOURS_ERROR:
                            // The status is kept in LastError for handlers to read, and an event
                            // is raised only while a connection attempt is still running.
                            LastError = (int)status;
                            if (_connectionState == WSTunnelConnectionState.WSTunnelConnectionStateConnecting)
                            {
                                NotifyConnectionEvent(this);
                            }
                            break;

                        default:
                            break;
                    }
                };

                do
                {
                    // True when the previous pass ended on one of the two retry errors, so the
                    // connecting notice is raised once on entering and once on leaving that retry
                    // phase. Example: failure with RETRY_1 raises an event, a second RETRY_1
                    // failure does not, and the next success raises one again.
                    bool bInformConnecting = (LastError == WIRESOCK_CONNECT_RETRY_ERROR_1) || (LastError == WIRESOCK_CONNECT_RETRY_ERROR_2);
                    if (!bTunnelCreated)
                    {
                        LastError = 0;
                        // A disconnect that comes before any successful Connect ends the loop
                        // without calling Disconnect.
                        if (_bDisconnecting)
                        {
                            _connectionState = WSTunnelConnectionState.WSTunnelConnectionStateDisconnecting;
                            break;
                        }

                        try
                        {
                            // Exceptions count as a failed attempt and are logged; LastError is
                            // then read from the tunnel.
                            bTunnelCreated = _tunnel?.Connect(wr, connectionOptions) ?? false;
                        }
                        catch (Exception ex)
                        {
                            CommonLoggers.AppLogger.Error("tunnel.Connect() exception: " + ex.Message);
                        }

                        if (!bTunnelCreated)
                        {
                            // With no tunnel, LastError falls back to the local lastError, which
                            // stays 0.
                            LastError = _tunnel?.LastError ?? lastError;
                            if (_connectTimeout != 0)
                            {
                                // Example: with _connectTimeout 10, a failure 11 seconds after
                                // connectionTimeStamp sets TimedOut and leaves the loop.
                                if ((DateTime.Now - connectionTimeStamp).TotalSeconds > _connectTimeout)
                                {
                                    _connectionState = WSTunnelConnectionState.WSTunnelConnectionStateTimedOut;
                                    NotifyConnectionEvent(this);
                                    break;
                                }
                            }
                            if ((LastError != WIRESOCK_CONNECT_RETRY_ERROR_1) && (LastError != WIRESOCK_CONNECT_RETRY_ERROR_2))
                            {
                                // Other errors are cleared to 0, so only the two retry codes carry
                                // over to the next pass as bInformConnecting.
                                LastError = lastError;
                                if (bInformConnecting)
                                {
                                    NotifyConnectionEvent(this);
                                }
                            }
                            else
                            {
                                if (!bInformConnecting)
                                {
                                    NotifyConnectionEvent(this);
                                }
                            }

                            // Paces failed attempts to about five per second, and the continue
                            // skips the wait and state checks below.
                            Thread.Sleep(200);
                            continue;
                        }
                        else
                        {
                            LastError = 0;
                            if (bInformConnecting)
                            {
                                NotifyConnectionEvent(this);
                            }
                        }
                    }

                    // tunnelEvent will wait up to 200 ms and return false if nothing happened.
                    // event is fired only when connection state is changed by WireSockAPI.
                    // tunnel stayed connected, however it's statistics needs to be updated.
                    if (_tunnelEvent.WaitOne(200))
                    {
                        // Lock and compare keep a disconnect from being acted on twice when the
                        // event is signalled again with no state change.
                        lock (this)
                        {
                            if (activeState != _connectionState)
                            {
                                activeState = _connectionState;
                                if (_connectionState == WSTunnelConnectionState.WSTunnelConnectionStateDisconnecting)
                                {
                                    if (bTunnelCreated)
                                    {
                                        WireSockTunnel t = _tunnel;
                                        if (t != null)
                                        {
                                            // The worker stays in the loop after this call; the
                                            // Disconnecting branch below ends it once Connected
                                            // turns false or the disconnect timeout passes.
                                            t.Disconnect(false);
                                        }
                                    }
                                    else
                                    {
                                        bExitLoop = true;
                                    }
                                }
                            }
                        }
                    }
                    else if (_connectionState == WSTunnelConnectionState.WSTunnelConnectionStateConnecting)
                    {
                        if (_connectTimeout != 0)
                        {
                            if ((DateTime.Now - connectionTimeStamp).TotalSeconds > _connectTimeout)
                            {
                                _connectionState = WSTunnelConnectionState.WSTunnelConnectionStateTimedOut;
                                NotifyConnectionEvent(this);
                                bExitLoop = true;
                                continue;
                            }
                        }

                        // Polls Connected in case the established event did not arrive, with the
                        // same bookkeeping as that event.
                        if (_tunnel?.Connected ?? false)
                        {
                            _statisticsTimestamp = DateTime.Now;
                            _connectionStartTime = DateTime.Now;
                            _connectionState = WSTunnelConnectionState.WSTunnelConnectionStateConnected;
                            NotifyConnectionEvent(this);
                        }
                    }
                    else if (_connectionState == WSTunnelConnectionState.WSTunnelConnectionStateConnected)
                    {
                        // Called about every 200 ms, though GetTunnelStatistics itself only
                        // samples once at least one whole second has passed.
                        GetTunnelStatistics();
                    }
                    else if (_connectionState == WSTunnelConnectionState.WSTunnelConnectionStateDisconnecting)
                    {
                        // Leaving early needs both a disconnect request and a tunnel that reports
                        // it is no longer connected.
                        if (_bDisconnecting)
                        {
                            if (!(_tunnel?.Connected ?? false))
                            {
                                bExitLoop = true;
                                continue;
                            }
                        }

                        if (_disconnectTimeout != 0)
                        {
                            // Example: with the default 30, a tunnel still connected 31 seconds
                            // after DisconnectTunnel is forced down with Disconnect(true), and the
                            // loop ends.
                            if ((DateTime.Now - _disconnectTimestamp).TotalSeconds > _disconnectTimeout)
                            {
                                _tunnel?.Disconnect(true);
                                bExitLoop = true;
                            }
                        }
                    }

                } while (!worker.CancellationPending && !bExitLoop);
            };

            worker.RunWorkerCompleted += (s, e) =>
            {
                // Runs after every exit path of the loop, including cancellation from Dispose, so
                // listeners always see a final Disposed state.
                _connectionState = WSTunnelConnectionState.WSTunnelConnectionStateDisposed;
                NotifyConnectionEvent(this);
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Only records the request and returns true; the worker does the actual disconnect, and
        /// the Disposed event marks when it has finished.
        /// </summary>
        public bool DisconnectTunnel()
        {
            _disconnectTimestamp = DateTime.Now;
            _connectionState = WSTunnelConnectionState.WSTunnelConnectionStateDisconnecting;
            _bDisconnecting = true;
            // The state and flag are written before the signal, so the woken worker sees
            // Disconnecting on its next pass.
            _tunnelEvent.Set();
            return true;
        }

        protected virtual void NotifyConnectionEvent(object connection)
        {
            // dispatch event from main thread
            _mainThreadDispatcher.Invoke(() =>
            {
                OnConnectionEvent?.Invoke(connection);
            });
        }

        /// <summary>
        /// Derives rates in bits per second from the change in byte counters since the last sample.
        /// Example: rx_bytes moving from 1,000,000 to 3,000,000 over 2 seconds gives (2,000,000 ×
        /// 8) / 2 = 8,000,000.
        /// </summary>
        private void GetTunnelStatistics()
        {
            TimeSpan statisticsTimeSpan = DateTime.Now - _statisticsTimestamp;
            // TimeSpan.Seconds is the whole-seconds part, so samples less than a second apart are
            // skipped; this also keeps the division from being by zero.
            if (_tunnel != null && statisticsTimeSpan.Seconds > 0)
            {
                WgbStats st = _tunnel.GetState();
                // While the stored counter is still 0 (the first sample after ConnectTunnel), only
                // the counter is recorded and no rate is computed.
                if (TunnelStatistics.rx_bytes > 0)
                {
                    TunnelStatistics.rx_bytes_sec = ((st.rx_bytes - TunnelStatistics.rx_bytes) * 8) / (ulong)statisticsTimeSpan.Seconds;
                }

                if (TunnelStatistics.tx_bytes > 0)
                {
                    TunnelStatistics.tx_bytes_sec = ((st.tx_bytes - TunnelStatistics.tx_bytes) * 8) / (ulong)statisticsTimeSpan.Seconds;
                }

                TunnelStatistics.rx_bytes = st.rx_bytes;
                TunnelStatistics.tx_bytes = st.tx_bytes;
                TunnelStatistics.estimated_loss = st.estimated_loss;
                TunnelStatistics.estimated_rtt = st.estimated_rtt;

                // Measured from the last switch to Connected, so a reconnect restarts the
                // connection time.
                TunnelStatistics.connection_time = DateTime.Now - _connectionStartTime;
                _statisticsTimestamp = DateTime.Now;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // With no finalizer shown, only the explicit Dispose path releases anything, and a
            // second call does nothing.
            if (_disposed || !disposing)
            {
                return;
            }

            lock (this)
            {
                if (disposing)
                {
                    // The worker ends at its next pass; the tunnel and the wait handle go now.
                    _worker?.CancelAsync();
                    _tunnel?.Dispose();
                    _tunnel = null;
                    _tunnelEvent.Dispose();
                }
                _disposed = true;
            }
        }
    }
}
