/*
 * Turns a profile's WireSockProfileStatus into the localized status word shown in the UI, for use
 * in a one-way binding.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SollaTia.Controls.NumericUpDownControl;
using SollaTia.Controls;
using SollaTia.ViewModel;

namespace SollaTia.Pages
{
    [ValueConversionAttribute(typeof(WireSockProfileStatus), typeof(string))]
    public class StatusStringConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter,
                              System.Globalization.CultureInfo culture)
        {

            // A null value is read as WireSockProfileStatus.None, which has no case below and so
            // shows an empty string.
            var status = WireSockProfileStatus.None;
            if (value != null)
            {
                status = (WireSockProfileStatus)value;
            }

            switch (status)
            {
                case WireSockProfileStatus.Inactive:
                    return Properties.Resources.xstrInactive;
                case WireSockProfileStatus.Connected:
                    return Properties.Resources.xstrConnected;
                case WireSockProfileStatus.Disconnected:
                    return Properties.Resources.xstrDisconnected;
            }

            // Any status other than Inactive, Connected or Disconnected, None included, falls
            // through to an empty string rather than a resource text.
            return string.Empty;
        }


        public object ConvertBack(object value, Type targetType, object parameter,
                                  System.Globalization.CultureInfo culture)
        {
            // ConvertBack is not implemented for a OneWay binding.
            return DependencyProperty.UnsetValue;
        }
    }
}
