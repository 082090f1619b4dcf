/*
 * WPF value converters translate stored settings into list indices or display text for bindings,
 * and most of them also translate back. Each two-way converter keeps a pair of mirrored switches:
 * Convert maps a setting to an index and ConvertBack maps it back. An unknown or null input falls
 * to the first entry. The next-update converter works in one direction only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SollaTia.Properties;
using SollaTia.Update;

namespace SollaTia.Pages;

/// <summary>
/// The two switches must stay exact mirrors so that a value survives a round trip. For example,
/// "fa-IR" becomes 9, and 9 becomes "fa-IR" again.
/// </summary>
[ValueConversion(typeof(string), typeof(int))]
public class AppCultureConverter : IValueConverter {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        // A value that is not a string, or is not listed, becomes 0. Index 0 converts back to
        // "en-US".
        return value as string switch {
            "en-US" => 0,
            "de-DE" => 1,
            "es-ES" => 2,
            "fr-FR" => 3,
            "ru-RU" => 4,
            "tr-TR" => 5,
            "pt-BR" => 6,
            "sl-SI" => 7,
            "ar-SA" => 8,
            "fa-IR" => 9,
            "zh-CN" => 10,
            "ko-KR" => 11,
            "vi-VN" => 12,
            "ja-JP" => 13,
            "hi-IN" => 14,
            "id-ID" => 15,
            "ur-PK" => 16,
            "bn-BD" => 17,
            "bn-IN" => 18,
            "am-ET" => 19,
            "om-ET" => 20,
            _ => 0
        };
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture) {
        var comboboxIndex = 0;
        if (value != null) {
            // A null value leaves the index at 0 and so yields "en-US". A value that is not a
            // boxed int makes the cast throw InvalidCastException.
            comboboxIndex = (int)value;
        }

        return comboboxIndex switch {
            0 => "en-US",
            1 => "de-DE",
            2 => "es-ES",
            3 => "fr-FR",
            4 => "ru-RU",
            5 => "tr-TR",
            6 => "pt-BR",
            7 => "sl-SI",
            8 => "ar-SA",
            9 => "fa-IR",
            10 => "zh-CN",
            11 => "ko-KR",
            12 => "vi-VN",
            13 => "ja-JP",
            14 => "hi-IN",
            15 => "id-ID",
            16 => "ur-PK",
            17 => "bn-BD",
            18 => "bn-IN",
            19 => "am-ET",
            20 => "om-ET",
            _ => "en-US"
        };
    }
}

[ValueConversion(typeof(string), typeof(int))]
public class AppThemeConverter : IValueConverter {
    /// <summary>
    /// Any unknown theme name becomes 0, and index 0 converts back to "Light".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        return value as string switch {
            "Light" => 0,
            "Dark" => 1,
            "System" => 2,
            _ => 0
        };
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture) {
        var index = 0;
        if (value != null) {
            index = (int)value;
        }

        return index switch {
            0 => "Light",
            1 => "Dark",
            2 => "System",
            _ => "Light"
        };
    }
}

[ValueConversion(typeof(UpdateSchedule), typeof(int))]
public class AppUpdateScheduleConverter : IValueConverter {
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture) {
        // A null value is treated as Never, which gives index 0.
        var schedule = UpdateSchedule.Never;
        if (value != null) {
            schedule = (UpdateSchedule)value;
        }

        return schedule switch {
            UpdateSchedule.Never => 0,
            UpdateSchedule.Daily => 1,
            UpdateSchedule.Weekly => 2,
            UpdateSchedule.Monthly => 3,
            _ => 0
        };
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture) {
        // The index starts at -1 so that a null value reaches the default arm. That arm gives
        // Never, the same result as index 0.
        var index = -1;
        if (value != null) {
            index = (int)value;
        }

        return index switch {
            0 => UpdateSchedule.Never,
            1 => UpdateSchedule.Daily,
            2 => UpdateSchedule.Weekly,
            3 => UpdateSchedule.Monthly,
            _ => UpdateSchedule.Never
        };
    }
}

/// <summary>
/// DateTime.MinValue stands for no scheduled check and is shown as the localized manual text.
/// </summary>
[ValueConversion(typeof(DateTime), typeof(string))]
public class AppNextUpdateCheckConverter : IValueConverter {
    public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture) {
        var date = DateTime.MinValue;
        if (value != null) {
            date = (DateTime)value;
        }

        string str = Resources.xstrManually;
        if (date != DateTime.MinValue) {
            try {
                // The invariant culture gives English day names, a month.day.two-digit-year date
                // and a 24-hour time.
                str = date.ToString("dddd, MM.dd.yy, HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch (ArgumentOutOfRangeException) {
                // This fallback uses the invariant general pattern, with a short date and a long
                // time.
                str = date.ToString("G", CultureInfo.InvariantCulture);
            }
        }

        return str;
    }

    /// <summary>
    /// Returning null leaves the bound source unchanged, so this converter is only useful for
    /// one-way display.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture) {
        return null;
    }
}

/// <summary>
/// Stored levels 0, 1, 2, 4 and 255 become indices 1 to 5. Any other level, including -1, null and
/// 3, becomes index 0.
/// </summary>
[ValueConversion(typeof(int), typeof(int))]
public class AppLogLevelConverter : IValueConverter {
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture) {
        var level = -1;
        if (value != null) {
            level = (int)value;
        }

        return level switch {
            0 =>
                1,
            1 =>
                2,
            2 =>
                3,
            4 =>
                4,
            255 =>
                5,
            _ =>
                0
        };
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture) {
        var index = -1;
        if (value != null) {
            index = (int)value;
        }

        // This switch reverses the mapping above, so index 5 gives 255 and index 0 gives -1. A
        // stored 3 is shown as index 0 and is written back as -1.
        return index switch {
            0 =>
                -1,
            1 =>
                0,
            2 =>
                1,
            3 =>
                2,
            4 =>
                4,
            5 =>
                255,
            _ =>
                -1
        };
    }
}
