using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls.Xaml;

namespace Valtetec.Kiosk.Common.MAUI.Localization;

/// <summary>
/// MAUI MarkupExtension to bind FlowDirection of UI elements to Localization RTL/LTR state.
/// </summary>
[AcceptEmptyServiceProvider]
public class FlowDirection : IMarkupExtension
{
    public object ProvideValue(IServiceProvider serviceProvider)
    {
        // Binding to the shared instance lets every element using this extension switch direction
        // when ApplyCulture raises its change notification.
        var binding = new Binding
        {
            Mode = BindingMode.OneWay,
            Path = nameof(Localization.FlowDirection),
            Source = Localization.Instance
        };

        return binding;
    }
}
