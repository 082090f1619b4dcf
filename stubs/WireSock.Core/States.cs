// Stand-in for the vendor core library (not the vendor's code): the connection states the client uses.

namespace WireSock.Core;

/// <summary>Connection state shown by the client's views.</summary>
public enum SollaTiaionState
{
    Null,
    Creating,
    Connecting,
    Connected,
    Destroying,
    Destroyed,
    Disconnecting,
    Disconnected,
    Failed,
    Backoff,
    Error
}

/// <summary>Connection state as the service sends it over the wire (0 to 6 in this order).</summary>
public enum WSTunnelConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Failed,
    Waiting,
    Stopped,
    Disconnecting
}
