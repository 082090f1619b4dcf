/*
 * Tray icon states shown to the user: connected, disconnected, or warning.
 */
namespace SollaTia.ViewModel
{
    public enum NotifyIconType
    {
        NotifyIconConnected,
        NotifyIconDisconnected,
        NotifyIconWarning
    }
}
