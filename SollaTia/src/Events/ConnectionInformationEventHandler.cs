namespace SollaTia.Events
{
    /// <summary>
    /// Follows the usual sender and event-args pattern of the other handlers.
    /// </summary>
    public delegate void ConnectionInformationEventHandler(object sender, ConnectionInformationEventArgs e);
}
