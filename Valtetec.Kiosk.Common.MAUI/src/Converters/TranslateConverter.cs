using System.Globalization;

namespace Valtetec.Kiosk.Common.MAUI.Converters;

/// <summary>
/// Shows a bound resource key as its translation; a value that is not a string passes through.
/// </summary>
public sealed class TranslateConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string key ? Localization.Localization.Instance[key] : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException($"{nameof(TranslateConverter)} supports one-way conversion only.");
}
