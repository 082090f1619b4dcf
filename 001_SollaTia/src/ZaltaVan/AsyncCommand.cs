namespace SollaTia.ZaltaVan
{
    /// <summary>
    /// Internal to this assembly, with implicit values 0 to 3 in this order.
    /// </summary>
    internal enum AsyncCommand
    {
        Connect,
        Disconnect,
        Reload,
        ResetLock
    }
}
