using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Valtetec.Kiosk.Common.MAUI.Localization;

/// <summary>
/// XAML markup extension used to localize strings across the application.
/// This extension supports formatted strings in existing language files
/// by using an index (<see cref="Index"/>) which is standard in .NET formatted strings.
/// The original formatted string in the language resource must be compatible
/// with <see cref="string.Format(IFormatProvider?, string, object?[])"/>.
/// <paramref name="Index"/> corresponds to <c>{0}</c>,
/// and the string is localized with the parsed parameters.
/// </summary>
[ContentProperty(nameof(Key))]
[AcceptEmptyServiceProvider]
public class TranslateExtension : IMarkupExtension
{
    public required string Key { get; set; }

    public object? ProvideValue(IServiceProvider serviceProvider)
    {
        // A null Key yields a null value rather than a binding.
        if (Key == null) return default(object);

        // The indexer path "[Key]" is re-read whenever "Item[]" changes, so the text follows
        // language switches.
        var binding = new Binding
        {
            Mode = BindingMode.OneWay,
            Path = $"[{Key}]", // This string indexer invokes the resource manager for the specified Key.
            Source = Localization.Instance
        };

        return binding;
    }
}
