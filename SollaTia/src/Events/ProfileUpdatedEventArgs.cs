/*
 * Carries one profile name, set at construction, to event handlers.
 */
using System;

namespace SollaTia.Events;

public class ProfileUpdatedEventArgs(string profileName) : EventArgs
{
    public string Name { get; } = profileName;
}
