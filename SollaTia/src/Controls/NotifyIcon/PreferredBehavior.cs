/*
 * Choices for the balloon tip icon and for which mouse click opens the tray popup, including All
 * and None.
 */
using System.Windows;

namespace SollaTia.Controls.NotifyIcon
{
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error,
    }

    public enum PopupActivationMode
    {
        LeftClick,
        RightClick,
        DoubleClick,
        LeftOrRightClick,
        LeftOrDoubleClick,
        MiddleClick,
        All,
        None,
    }
}
