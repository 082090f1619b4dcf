/*
 * Carries a connected flag, a tunnel connection state and nine prohibit flags to event handlers.
 * Each constructor parameter is copied unchanged into a get-only property, so the values cannot
 * change after construction.
 */
using System;
using WireSock.Core;

namespace SollaTia.Events;

public class WireSockServiceEventArgs(
    bool bConnected,
    WSTunnelConnectionState state,
    bool prohibitProfileReading,
    bool prohibitProfileSaving,
    bool prohibitProfileListing,
    bool prohibitProfileImport,
    bool prohibitProfileExport,
    bool prohibitConnectDisconnect,
    bool prohibitProfileDeletion,
    bool prohibitProfileDuplication,
    bool prohibitProfileRenaming)
    : EventArgs
{
    /// <summary>
    /// Exposes the bConnected parameter under the name Connected.
    /// </summary>
    public bool Connected { get; } = bConnected;

    public WSTunnelConnectionState State { get; } = state;

    /// <summary>
    /// Each Prohibit property takes the constructor parameter of the same name, listed in the same
    /// order.
    /// </summary>
    public bool ProhibitProfileReading { get; } = prohibitProfileReading;

    public bool ProhibitProfileSaving { get; } = prohibitProfileSaving;

    public bool ProhibitProfileListing { get; } = prohibitProfileListing;

    public bool ProhibitProfileImport { get; } = prohibitProfileImport;

    public bool ProhibitProfileExport { get; } = prohibitProfileExport;

    public bool ProhibitConnectDisconnect { get; } = prohibitConnectDisconnect;

    public bool ProhibitProfileDeletion { get; } = prohibitProfileDeletion;

    public bool ProhibitProfileDuplication { get; } = prohibitProfileDuplication;

    public bool ProhibitProfileRenaming { get; } = prohibitProfileRenaming;
}
