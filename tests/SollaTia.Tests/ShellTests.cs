/*
 * Checks three pieces of shell logic in isolation: how WireSockAppManager.MapState turns tunnel
 * states into view states, when TerminalErrorPresenter shows or clears its text, and how startup
 * switches are parsed with a fallback culture.
 */
using SollaTia.ViewModel;
using WireSock.Core;
using Xunit;

namespace SollaTia.Tests;

public class ShellTests
{
    [Fact]
    public void WireStatesMapToTheStatesTheViewsShow()
    {
        // Without profiles the result is Destroyed, even though the tunnel reports Connected.
        Assert.Equal(SollaTiaionState.Destroyed, WireSockAppManager.MapState(WSTunnelConnectionState.Connected, hasProfiles: false));
        Assert.Equal(SollaTiaionState.Creating, WireSockAppManager.MapState(WSTunnelConnectionState.Connecting, true));
        Assert.Equal(SollaTiaionState.Connected, WireSockAppManager.MapState(WSTunnelConnectionState.Connected, true));
        Assert.Equal(SollaTiaionState.Destroying, WireSockAppManager.MapState(WSTunnelConnectionState.Disconnecting, true));
        Assert.Equal(SollaTiaionState.Backoff, WireSockAppManager.MapState(WSTunnelConnectionState.Waiting, true));
        // A tunnel that is down reads as Failed in the main window and Disconnected in the pages.
        var down = WireSockAppManager.MapState(WSTunnelConnectionState.Stopped, true);
        Assert.Equal(SollaTiaionState.Failed, down);
        // The same value is checked against both names, so the test holds only if Failed and
        // Disconnected compare equal.
        Assert.Equal(SollaTiaionState.Disconnected, down);
    }

    [Fact]
    public void TerminalErrorShowsOnlyInEndedStates()
    {
        var presenter = new TerminalErrorPresenter();
        // Update returns true only when the displayed text changes. Entering Failed fills it,
        // repeating Failed changes nothing, and returning to Creating clears it again.
        Assert.False(presenter.Update(SollaTiaionState.Creating, 5));
        Assert.Equal(string.Empty, presenter.Text);
        Assert.True(presenter.Update(SollaTiaionState.Failed, 5));
        Assert.NotEmpty(presenter.Text);
        Assert.False(presenter.Update(SollaTiaionState.Failed, 5));
        Assert.True(presenter.Update(SollaTiaionState.Creating, 5));
        Assert.Equal(string.Empty, presenter.Text);
    }

    [Fact]
    public void StartupSwitchesAreParsed()
    {
        // Slash and dash prefixes are both accepted, the switches differ in case, and the
        // unrecognised extra argument does not stop parsing.
        var args = WireSockAppManagerStartupArgs.Parse(["/AutoConnect", "-skipelevation", "/culture:de-DE", "extra"], "en-US");
        Assert.True(args.AutoConnect);
        Assert.True(args.SkipElevation);
        Assert.False(args.DoNotMinimize);
        Assert.Equal("de-DE", args.Culture);
        // With no culture switch, the second argument comes back as the culture.
        Assert.Equal("en-US", WireSockAppManagerStartupArgs.Parse([], "en-US").Culture);
    }
}
