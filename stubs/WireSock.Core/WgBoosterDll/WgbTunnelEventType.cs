// Stand-in for the vendor core library (not the vendor's code): the tunnel events the service reports.

namespace WireSock.Core.WgBoosterDll;

/// <summary>Sent by the service as an int (0, 1); -1 on the wire means no event.</summary>
public enum WgbTunnelEventType
{
    HandshakeTimeout,
    HandshakeReceived
}
