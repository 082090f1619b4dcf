/*
 * Carries a connection state and an optional endpoint name, which defaults to null.
 */
using System;
using WireSock.Core;

namespace SollaTia.Events;

public class ConnectionStateEventArgs(SollaTiaionState state, string endpointName = null) : EventArgs
{
    public SollaTiaionState State { get; } = state;
    public string EndpointName { get; } = endpointName;
}
