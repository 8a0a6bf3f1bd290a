/*
 * Scales a numeric binding value by a ratio and clamps the result between a minimum and a maximum,
 * all three read from a ConverterParameter string of the form ratio|min|max. Conversion is one-way
 * only.
 */
using System.Globalization;
using Microsoft.Maui.Controls;

namespace Valtetec.Kiosk.Common.MAUI.Converters
{
    public sealed class RatioClampConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A missing or malformed parameter returns Binding.DoNothing, which leaves the target
            // property at its current value.
            if (!TryParseOptions(parameter, out var ratio, out var minimum, out var maximum))
                return Binding.DoNothing;

            // Zero, negative, NaN, infinite or unsupported inputs fall back to the minimum instead
            // of being scaled.
            if (!TryConvertToDouble(value, out var source) || source <= 0 || double.IsNaN(source) || double.IsInfinity(source))
                return minimum;

            // With parameter "0.5|100|400", 600 gives 300, 1000 gives 500 clamped to 400, and 150
            // gives 75 raised to 100.
            return Math.Clamp(source * ratio, minimum, maximum);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException($"{nameof(RatioClampConverter)} supports one-way conversion only.");
        }

        private static bool TryParseOptions(object parameter, out double ratio, out double minimum, out double maximum)
        {
            ratio = 0;
            minimum = 0;
            maximum = 0;

            if (parameter is not string rawParameter)
                return false;

            // Empty segments are dropped, so "0.5||400" has only two parts and is rejected.
            var parts = rawParameter.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length != 3)
                return false;

            // Numbers are parsed with the invariant culture, so the decimal separator is a dot;
            // requiring maximum >= minimum keeps Math.Clamp from throwing on an inverted range.
            return double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out ratio)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out minimum)
                && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out maximum)
                && ratio >= 0
                && minimum >= 0
                && maximum >= minimum;
        }

        private static bool TryConvertToDouble(object value, out double result)
        {
            // Only these five numeric types are accepted; strings, short, byte and other types
            // report failure.
            switch (value)
            {
                case double doubleValue:
                    result = doubleValue;
                    return true;
                case float floatValue:
                    result = floatValue;
                    return true;
                case int intValue:
                    result = intValue;
                    return true;
                case long longValue:
                    result = longValue;
                    return true;
                case decimal decimalValue:
                    result = (double)decimalValue;
                    return true;
                default:
                    result = 0;
                    return false;
            }
        }
    }
}
