/*
 * Delegate called when an update check ends; bRestart passes a restart flag.
 */
namespace SollaTia.Update
{
    public delegate void UpdateCheckCompleteHandler(object sender, bool bRestart);
}
