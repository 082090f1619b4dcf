namespace SollaTia.Events
{
    /// <summary>
    /// Unlike the other handlers here, this one passes no sender.
    /// </summary>
    public delegate void WireSockServiceEventHandler(WireSockServiceEventArgs e);
}
