// Stand-in for CommunityToolkit.Maui (not served): the converters the repo uses, usable as {toolkit:...} markup.
using System.Globalization;

namespace CommunityToolkit.Maui.Converters;

/// <summary>A converter that is its own markup extension, so XAML can write {toolkit:Name}.</summary>
public abstract class MarkupConverter : IValueConverter, IMarkupExtension<IValueConverter>
{
    public abstract object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);

    public virtual object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException($"{GetType().Name} converts one way only.");

    public IValueConverter ProvideValue(IServiceProvider serviceProvider) => this;

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => this;
}

public class InvertedBoolConverter : MarkupConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : throw new ArgumentException("Value must be a bool.", nameof(value));

    public override object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Convert(value, targetType, parameter, culture);
}

public class IsNullConverter : MarkupConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is null;
}

public class IsNotNullConverter : MarkupConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not null;
}

/// <summary>True when the value equals the ConverterParameter.</summary>
public class IsEqualConverter : MarkupConverter
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Equals(value, parameter);
}
