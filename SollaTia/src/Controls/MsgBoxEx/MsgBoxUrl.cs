/*
 * Describes one link in a message box: its target, optional display text, and a color that starts
 * at MessageBoxEx's default link color.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using SollaTia.Common;

namespace SollaTia.Controls.MsgBoxEx
{
    public class MsgBoxUrl
    {
        public Uri? URL { get; set; }
        public string? DisplayName { get; set; }
        public Color Foreground { get; set; } = MessageBoxEx.DefaultUrlForegroundColor;
    }
}
