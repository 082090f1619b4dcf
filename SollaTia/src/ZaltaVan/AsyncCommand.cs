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

    /// <summary>
    /// A queued command for the RPC worker; CommandProcessed, when set, is signalled once the
    /// worker has run it.
    /// </summary>
    internal struct AsyncCommandStruct(AsyncCommand commandId, string argument1, string argument2)
    {
        public AsyncCommand CommandID { get; } = commandId;
        public string Argument1 { get; } = argument1;
        public string Argument2 { get; } = argument2;
        public System.Threading.EventWaitHandle CommandProcessed { get; set; }
    }
}
