/*
 * Action to run after processing ends: none, update, restart, or shutdown.
 */
namespace SollaTia
{
    public enum PostProcessingCommandType
    {
        None,
        Update,
        Restart,
        Shutdown
    };
}
