/*
 * Maps a profile status to a pack URI string naming a 16x16 status icon, for one-way WPF binding.
 * Inactive, Connected and Disconnected get the grey, green and red images. Any other status,
 * including a null value, yields an empty string. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using SollaTia.ViewModel;

namespace SollaTia.Pages;

[ValueConversion(typeof(WireSockProfileStatus), typeof(string))]
public class DisplayedImagePathConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var status = WireSockProfileStatus.None;
        // A null value keeps the None default, so it falls through to the empty-string arm.
        if (value != null)
        {
            status = (WireSockProfileStatus)value;
        }

        return status switch
        {
            WireSockProfileStatus.Inactive => "pack://application:,,,/Resources/grey2.16.16.png",
            WireSockProfileStatus.Connected => "pack://application:,,,/Resources/green2.16.16.png",
            WireSockProfileStatus.Disconnected => "pack://application:,,,/Resources/red2.16.16.png",
            _ => string.Empty,
        };
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // UnsetValue tells the binding engine that no source value is produced.
        return DependencyProperty.UnsetValue;
    }
}
