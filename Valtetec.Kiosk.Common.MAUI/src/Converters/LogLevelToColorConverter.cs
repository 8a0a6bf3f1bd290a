/*
 * Maps a logging LogLevel to a color for log views, with IsBackground choosing between a
 * background palette and a foreground palette for the same level.
 */
using CommunityToolkit.Maui.Converters;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace Valtetec.Kiosk.Common.MAUI.Converters;

public class LogLevelToColorConverter : IValueConverter
{
    public bool IsBackground { get; set; } = true;

    /// <summary>
    /// Only Warning, Error and Information have their own entries; Critical, Debug, Trace and None
    /// share the Information colors.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        LogLevel level;
        // Non-LogLevel values, including null, render transparent.
        if (value is LogLevel)
             level = (LogLevel)value;
        else
            return Colors.Transparent;

        // Map log levels to colors
        return level switch
        {
            LogLevel.Warning => IsBackground ? Color.FromArgb("#FFF1C1") : Color.FromArgb("#B48A00"),
            LogLevel.Error => IsBackground ? Color.FromArgb("#F6D9D9") : Color.FromArgb("#C50F13"),
            LogLevel.Information => IsBackground ? Color.FromArgb("#F8F8F8") : Color.FromArgb("#434343"),
            _ => IsBackground ? Color.FromArgb("#F8F8F8") : Color.FromArgb("#434343"), // Default color
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
