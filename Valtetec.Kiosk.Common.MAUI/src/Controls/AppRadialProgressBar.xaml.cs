
/*
 * Code-behind for a radial progress bar whose XAML child content lands in InnerContent, a bindable
 * View property.
 */
namespace Valtetec.Kiosk.Common.MAUI.Controls;

[ContentProperty(nameof(InnerContent))]
public partial class AppRadialProgressBar
#pragma warning disable S101
{
    public View? InnerContent
    #pragma warning restore S101
    {
        get => (View?)GetValue(InnerContentProperty);
        set => SetValue(InnerContentProperty, value);
    }

    public static readonly BindableProperty InnerContentProperty =
        BindableProperty.Create(nameof(InnerContent), typeof(View), typeof(AppRadialProgressBar), default(View));

    #region Constructor

    public AppRadialProgressBar()
    {
        InitializeComponent();
        // Runs the binding-context handling once at construction, right after the XAML is loaded.
        OnBindingContextChanged();
    }

    #endregion
}
