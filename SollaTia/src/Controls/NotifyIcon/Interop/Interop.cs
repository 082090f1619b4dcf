using System;
using System.Runtime.InteropServices;

namespace SollaTia.Controls.NotifyIcon.Interop
{
    /// <summary>
    /// The implicit values 0 to 4 follow the Shell_NotifyIcon NIM_ order, so members must not be
    /// reordered.
    /// </summary>
    public enum NotifyCommand
    {
        Add,
        Modify,
        Delete,
        SetFocus,
        SetVersion
    }

    /// <summary>
    /// These numbers are nIconDataVersion values, so 1 and 2 are deliberately not used.
    /// </summary>
    public enum NotifyIconVersion
    { // nIconDataVersion
        Win95 = 0,
        Win2000 = 3,
        Vista = 4
    }

    [Flags]
    public enum IconDataMembers
    {
        Message = 0x01, // Callback message
        Icon = 0x02,    // Icon
        Tip = 0x04,     // Tooltip
        State = 0x08,   // State change
        Info = 0x10,    // General info
        Realtime = 0x40,// Realtime changes
        UseLegacyToolTips = 0x80,
    }

    /// <summary>
    /// Sequential layout keeps field order for native calls. cbSize must hold the struct's
    /// marshalled size.
    /// </summary>
    [StructLayout( LayoutKind.Sequential )]
    internal struct NotifyIconIdentifier
    {
        public uint cbSize;
        public IntPtr hWnd;
        public uint uID;
        public Guid guidItem;
    }

    public enum IconState
    {
        Visible,
        Hidden,
    }

    public enum MouseEvent
    {
        MouseMove = 0,
        IconRightMouseDown = 1,
        IconLeftMouseDown = 2,
        IconRightMouseUp = 3,
        IconLeftMouseUp = 4,
        IconMiddleMouseDown = 5,
        IconMiddleMouseUp = 6,
        IconDoubleClick = 7,
        BalloonToolTipClicked = 8
    }

    /// <summary>
    /// Info, Warning, Error and User are values, not bits, since Error is 0x03. Only NoSound,
    /// LargeIcon and RespectQuietTime should be OR-ed onto one of them.
    /// </summary>
    public enum BalloonFlags
    {
        None = 0x00,
        Info = 0x01,    // Information flag
        Warning = 0x02, // Warning flag
        Error = 0x03,   // Error flag
        User = 0x04,    // User supplied icon
        NoSound = 0x10, // Suppress NotifyIcon sound
        LargeIcon = 0x20,   // Large user supplied icon
        RespectQuietTime = 0x80
    }

    public struct Point
    {
        public int X;
        public int Y;
    }

    public struct Size
    {
        public int Width;
        public int Height;
    }

    /// <summary>
    /// Width is Right minus Left and height is Bottom minus Top.
    /// </summary>
    internal struct WinApiRect
    {
        public int Left;    // X position of upper-left corner
        public int Top;     // Y position of upper-left corner
        public int Right;   // X position of lower-right corner
        public int Bottom;  // Y position of lower-right corner
    }
}
