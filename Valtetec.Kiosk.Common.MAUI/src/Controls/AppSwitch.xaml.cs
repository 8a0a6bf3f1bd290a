/*
 * Code-behind for a switch whose IsToggled bindable property is bound two-way to the
 * binding-context property of the same name. The control reads and writes the parent's value
 * without extra XAML binding, and each change is re-announced through OnPropertyChanged.
 */
using System.Diagnostics.CodeAnalysis;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

[SuppressMessage("SonarQube", "S101: rename class to match naming convention", Justification = "This is a UI control implemented in XAML, PascalCase is mandatory for Xamarin.Forms to load it dynamically.")]
public partial class AppSwitch : ContentView
{
    #region Constructor
    public AppSwitch()
    {
        #pragma warning restore S101
        InitializeComponent();
        OnBindingContextChanged();
        // The path is IsToggledPropertyName, so the binding context needs a bool IsToggled
        // property. Without one, IsToggled keeps its default false.
        SetBinding(IsToggledProperty, new Binding(IsToggledPropertyName) { Mode = BindingMode.TwoWay });
    }
    #endregion

    #region Properties

    /// <summary>
    /// Name of the binding-context property that IsToggled follows.
    /// </summary>
    public const string IsToggledPropertyName = nameof(IsToggled);

    /// <summary>
    /// Defaults to false, binds two-way by default and calls OnIsToggledChanged on every value
    /// change.
    /// </summary>
    public static readonly BindableProperty IsToggledProperty =
        BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(AppSwitch), false, BindingMode.TwoWay, propertyChanged: OnIsToggledChanged);

    public bool IsToggled
    {
        get => (bool)GetValue(IsToggledProperty);
        set => SetValue(IsToggledProperty, value);
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Call event when edit mode changed
    /// </summary>
    /// <param name="obj">bindable object</param>
    /// <param name="oldValue">old value</param>
    /// <param name="newValue">new value</param>
    private static void OnIsToggledChanged(BindableObject obj, object? oldValue, object newValue)
        => ((AppSwitch)obj).OnPropertyChanged(nameof(IsToggled));

    #endregion
}
