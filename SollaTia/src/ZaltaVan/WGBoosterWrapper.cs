/*
 * Routes tunnel operations to one of two native function families chosen by TunnelMode: the wgbp_
 * entry points for VirtualAdapter and the wgb_ ones for any other mode, both imported from
 * WGBoosterDLL. Setting the mode rebinds all eleven delegate fields together, so every public
 * method calls whichever family is current. A caller gets a handle from GetHandle and passes it to
 * the create, start, stop, drop and query methods. While a delegate is null, its method returns a
 * neutral value (zero handle, false or zeroed statistics) or does nothing instead of calling
 * native code.
 */
using System;
using static SollaTia.ZaltaVan.WGBoosterDLL;

namespace SollaTia.ZaltaVan;

internal class WGBoosterWrapper
{
    /// <summary>
    /// Clears every delegate, then requests Transparent mode through the setter, which rebinds only
    /// when the requested mode differs from the stored one.
    /// </summary>
    public WGBoosterWrapper()
    {
        _getHandle = null;
        _setLogLevel = null;
        _createTunnelFromFile = null;
        _startTunnel = null;
        _stopTunnel = null;
        _dropTunnel = null;
        _tunnelActive = null;
        _tunnelState = null;
        _tunnelDropTcpSockets = null;
        _createTunnel = null;
        _createTunnelEx = null;

        TunnelMode = WGTunnelMode.Transparent;
    }

    public WGTunnelMode TunnelMode
    {
        get { return _adapterMode; }

        set
        {
            // Setting the mode already stored leaves the delegates as they are.
            if (value != _adapterMode)
            {
                // Only VirtualAdapter selects the wgbp_ family; any other value, Transparent
                // included, falls through to the wgb_ family.
                if (value == WGTunnelMode.VirtualAdapter)
                {
                    _getHandle = wgbp_get_handle;
                    _setLogLevel = wgbp_set_log_level;
                    _createTunnelFromFile = wgbp_create_tunnel_from_file_w;
                    _startTunnel = wgbp_start_tunnel;
                    _stopTunnel = wgbp_stop_tunnel;
                    _dropTunnel = wgbp_drop_tunnel;
                    _tunnelActive = wgbp_get_tunnel_active;
                    _tunnelState = wgbp_get_tunnel_state;
                    _createTunnel = wgbp_create_tunnel;
                    _createTunnelEx = wgbp_create_tunnel_ex;
                    _tunnelDropTcpSockets = wgbp_drop_all_tcp_sockets;
                }
                else
                {
                    _getHandle = wgb_get_handle;
                    _setLogLevel = wgb_set_log_level;
                    _createTunnelFromFile = wgb_create_tunnel_from_file_w;
                    _startTunnel = wgb_start_tunnel;
                    _stopTunnel = wgb_stop_tunnel;
                    _dropTunnel = wgb_drop_tunnel;
                    _tunnelActive = wgb_get_tunnel_active;
                    _tunnelState = wgb_get_tunnel_state;
                    _createTunnel = wgb_create_tunnel;
                    _createTunnelEx = wgb_create_tunnel_ex;
                    _tunnelDropTcpSockets = wgb_drop_all_tcp_sockets;
                }

                // The mode is stored after the delegates are bound, so the getter reports the
                // family now in use.
                _adapterMode = value;
            }
        }
    }

    /// <summary>
    /// Holds the enum's default value until the setter changes it.
    /// </summary>
    private WGTunnelMode _adapterMode;

    //
    // Tunnel
    //
    public nint GetHandle(WgbLogPrinterPtr logPrinter, WgbLogLevel logLevel, bool enableTrafficCapture)
    {
        // Returns a zero handle when no function is bound.
        return _getHandle != null
            ? _getHandle(logPrinter, logLevel, enableTrafficCapture)
            : IntPtr.Zero;
    }

    public void SetLogLevel(nint handle, WgbLogLevel logLevel)
    {
        // Does nothing while no function is bound.
        _setLogLevel?.Invoke(handle, logLevel);
    }

    public bool CreateTunnelFromFile(nint handle, string fileName)
    {
        // The && short-circuit returns false without calling native code when no function is
        // bound; the other bool methods below follow the same pattern.
        return _createTunnelFromFile != null && _createTunnelFromFile(handle, fileName);
    }

    public bool CreateTunnel(nint handle, ref WgbInterface interfaceSettings, ref WgbPeer peerSettings, ref WgbExtra extra)
    {
        return _createTunnel != null && _createTunnel(handle, ref interfaceSettings, ref peerSettings, ref extra);
    }

    public bool CreateTunnelEx(nint handle, ref WgbInterfaceEx interfaceSettings, ref WgbPeer peerSettings,
        ref WgbExtraEx extra)
    {
        // The extended variant takes the extended interface and extra structures but the same peer
        // structure as CreateTunnel.
        return _createTunnelEx != null && _createTunnelEx(handle, ref interfaceSettings, ref peerSettings, ref extra);
    }

    public bool StartTunnel(nint handle)
    {
        return _startTunnel != null && _startTunnel(handle);
    }

    public bool StopTunnel(nint handle)
    {
        return _stopTunnel != null && _stopTunnel(handle);
    }

    public bool DropTunnel(nint handle)
    {
        return _dropTunnel != null && _dropTunnel(handle);
    }

    public bool TunnelActive(nint handle)
    {
        return _tunnelActive != null && _tunnelActive(handle);
    }

    public WgbStats TunnelState(nint handle)
    {
        WgbStats state;
        // Assigning each field makes the local definitely assigned, and gives an all-zero result
        // when no state function is bound.
        state.time_since_last_handshake = 0;
        state.tx_bytes = 0U;
        state.rx_bytes = 0U;
        state.estimated_loss = 0.0f;
        state.estimated_rtt = 0;

        if (_tunnelState != null)
            state = _tunnelState(handle);

        return state;
    }

    public bool TunnelDropTcpSockets(nint handle)
    {
        return _tunnelDropTcpSockets != null && _tunnelDropTcpSockets(handle);
    }


    //
    // Pointers to the functions
    //
    private delegate nint PtrGetHandle(WgbLogPrinterPtr logPrinter, WgbLogLevel logLevel, bool enableTrafficCapture);

    private delegate void PtrSetLogLevel(nint handle, WgbLogLevel logLevel);

    private delegate bool PtrCreateTunnelFromFile(nint handle, string fileName);

    /// <summary>
    /// One signature serves start, stop, drop, the activity check and the TCP socket drop, all of
    /// which take only the handle and return a bool.
    /// </summary>
    private delegate bool PtrTunnelAction(nint handle);

    private delegate WgbStats PtrTunnelState(nint handle);

    private delegate bool PtrCreateTunnel(nint handle, ref WgbInterface interfaceSettings,
        ref WgbPeer peerSettings, ref WgbExtra extra);

    private delegate bool PtrCreateTunnelEx(nint handle, ref WgbInterfaceEx interfaceSettings,
        ref WgbPeer peerSettings, ref WgbExtraEx extra);

    /// <summary>
    /// These fields are null until a mode is bound, and each public method checks for null before
    /// it calls one.
    /// </summary>
    private PtrGetHandle _getHandle;
    private PtrSetLogLevel _setLogLevel;
    private PtrCreateTunnelFromFile _createTunnelFromFile;
    private PtrTunnelAction _startTunnel;
    private PtrTunnelAction _stopTunnel;
    private PtrTunnelAction _dropTunnel;
    private PtrTunnelAction _tunnelActive;
    private PtrTunnelState _tunnelState;
    private PtrTunnelAction _tunnelDropTcpSockets;
    private PtrCreateTunnel _createTunnel;
    private PtrCreateTunnelEx _createTunnelEx;
}
