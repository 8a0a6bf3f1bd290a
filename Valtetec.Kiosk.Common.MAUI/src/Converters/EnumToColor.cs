using System.Globalization;

namespace Valtetec.Kiosk.Common.MAUI.Converters;

/// <summary>
/// Shows an enum value (a log level) as its translated member name; the level's colour comes
/// from LogLevelToColorConverter. Usable as {converters:EnumToColor} markup.
/// </summary>
public sealed class EnumToColor : IValueConverter, IMarkupExtension<IValueConverter>
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Enum member ? Localization.Localization.Instance[member.ToString()] : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException($"{nameof(EnumToColor)} supports one-way conversion only.");

    public IValueConverter ProvideValue(IServiceProvider serviceProvider) => this;

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => this;
}
