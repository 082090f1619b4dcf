namespace SollaTia.wiresock
{
    /// <summary>
    /// Connection states for WireSock Tunnel
    /// </summary>
    public enum WSTunnelConnectionState : int
    {
        /// <summary>
        /// Values are implicit, 0 upward in declaration order; reordering renumbers every member.
        /// </summary>
        NotConnected,
        Connecting,
        Handshake,
        Connected,
        Disconnecting,
        Disconnected,
        ConnectionTimeout,
        ConnectionDone
    }
}
