// Stand-in for the vendor core library (not the vendor's code): the connection states the client uses.

namespace WireSock.Core;

/// <summary>
/// Connection state shown by the client's views. The main window names the states Creating,
/// Destroying, Destroyed and Failed; the profile and settings views name the same states
/// Connecting, Disconnecting, Null and Disconnected (or Error), so those names are aliases.
/// </summary>
public enum SollaTiaionState
{
    Destroyed,
    Null = Destroyed,
    Creating,
    Connecting = Creating,
    Connected,
    Destroying,
    Disconnecting = Destroying,
    Failed,
    Disconnected = Failed,
    Error = Failed,
    Backoff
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
