namespace SollaTia.Events
{
    /// <summary>
    /// Subscribers receive the raising object as sender, details in e.
    /// </summary>
    public delegate void SettingsUpdateEventHandler(object sender, SettingsUpdateEventArgs e);
}
