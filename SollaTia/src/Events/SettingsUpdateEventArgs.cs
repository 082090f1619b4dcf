/*
 * Carries an optional name, null when omitted, to event handlers.
 */
using System;

namespace SollaTia.Events;

public class SettingsUpdateEventArgs(string name = null) : EventArgs
{
    public string Name { get; } = name;
}
