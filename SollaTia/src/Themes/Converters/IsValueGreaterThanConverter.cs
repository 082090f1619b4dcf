/*
 * One-way WPF converter that turns an int into true when it exceeds a threshold, taken from a
 * string converter parameter or zero by default.
 */
namespace SollaTia.Themes.Converters;

using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

[ValueConversion(typeof(int), typeof(bool))]
[Localizability(LocalizationCategory.NeverLocalize)]
public sealed class IsValueGreaterThanConverter : IValueConverter {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        bool result = false;

        if (value is int) {
            int valueInt = (int)value;
            string? intStr = parameter as string;
            if (intStr != null) {
                int intParameter;
                // If parsing fails, intParameter stays 0, so "abc" compares against zero; value 5
                // with parameter "3" gives true.
                int.TryParse(intStr, out intParameter);
                result = valueInt > intParameter;
            }
            else {
                result = valueInt > 0;
            }
        }
        // Any non-int value, including null, yields false.
        return result;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
        // Leaves the source unchanged on target-to-source updates.
        return Binding.DoNothing;
    }
}
