/*
 * Shows its content only while the bound Value equals CompareTo, and hides it otherwise. A change
 * to either bindable property routes through OnPropertyChanged, which recomputes IsVisible, so the
 * two values can be set in any order.
 */
using System.Runtime.CompilerServices;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

public class EnumEqualsView : ContentView
{
    public static readonly BindableProperty ValueProperty = BindableProperty.Create(
            "Value",
            typeof(object),
            typeof(EnumEqualsView),
            default(object?),
            BindingMode.OneWay);

    public static readonly BindableProperty CompareToProperty = BindableProperty.Create(
            "CompareTo",
            typeof(object),
            typeof(EnumEqualsView),
            default(object?),
            BindingMode.OneWay);

    public object? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public object? CompareTo
    {
        get => GetValue(CompareToProperty);
        set => SetValue(CompareToProperty, value);
    }

    #region Overides

    protected override void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        // Only Value's Equals is used, so a null Value hides the view even when CompareTo is also
        // null. Boxed enums of the same type and member match: Mode.A against Mode.A shows it. An
        // enum against its underlying int does not.
        if (propertyName == ValueProperty.PropertyName || propertyName == CompareToProperty.PropertyName)
            IsVisible = Value?.Equals(CompareTo) ?? false;
    }

    #endregion
}
