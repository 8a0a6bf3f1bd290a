/*
 * Defines a reusable settings tile that lays out either as a row or as a grid cell. Its title,
 * icons, grid icon size, command and enabled state are all bindable and default to two-way
 * binding. Several read-only properties are derived from those values rather than stored: row and
 * grid visibility, whether a trailing icon is shown, border opacity and a border behavior flag.
 * Because they are derived, the change callbacks on Variant, TrailingIcon and IsControlEnabled
 * raise change notifications for them by hand so bindings stay current.
 */
using System.Windows.Input;
using Microsoft.Maui.Controls.Xaml;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SettingsCard : ContentView
{
    /// <summary>
    /// Changing Variant switches which layout is visible and can hide the trailing icon, so all
    /// three derived properties are re-announced here. Without these calls, bindings to them would
    /// keep their old values.
    /// </summary>
    public static readonly BindableProperty VariantProperty =
        BindableProperty.Create(
            nameof(Variant),
            typeof(SettingsCardVariant),
            typeof(SettingsCard),
            SettingsCardVariant.Row,
            BindingMode.TwoWay,
            propertyChanged: (bindable, _, _) =>
            {
                SettingsCard card = (SettingsCard)bindable;
                card.OnPropertyChanged(nameof(IsRowVisible));
                card.OnPropertyChanged(nameof(IsGridVisible));
                card.OnPropertyChanged(nameof(HasTrailingIcon));
            });

    public static readonly BindableProperty TitleProperty =
        BindableProperty.Create(
            nameof(Title),
            typeof(string),
            typeof(SettingsCard),
            null,
            BindingMode.TwoWay);

    public static readonly BindableProperty LeadingIconProperty =
        BindableProperty.Create(
            nameof(LeadingIcon),
            typeof(string),
            typeof(SettingsCard),
            "settings",
            BindingMode.TwoWay);

    /// <summary>
    /// Only HasTrailingIcon depends on the icon text, so it is the one derived property
    /// re-announced when TrailingIcon changes.
    /// </summary>
    public static readonly BindableProperty TrailingIconProperty =
        BindableProperty.Create(
            nameof(TrailingIcon),
            typeof(string),
            typeof(SettingsCard),
            "arrow_back_ios",
            BindingMode.TwoWay,
            propertyChanged: (bindable, _, _) =>
                ((SettingsCard)bindable).OnPropertyChanged(nameof(HasTrailingIcon)));

    public static readonly BindableProperty GridIconSizeProperty =
        BindableProperty.Create(
            nameof(GridIconSize),
            typeof(double),
            typeof(SettingsCard),
            40d,
            BindingMode.TwoWay);

    public SettingsCard()
    {
        // Builds the visual tree from the companion XAML, which the XamlCompilation attribute
        // compiles at build time.
        InitializeComponent();
    }

    public enum SettingsCardVariant
    {
        Row,
        Grid
    }

    public SettingsCardVariant Variant { get => (SettingsCardVariant)GetValue(VariantProperty); set => SetValue(VariantProperty, value); }

    public bool IsRowVisible => Variant == SettingsCardVariant.Row;

    public bool IsGridVisible => Variant == SettingsCardVariant.Grid;

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public string LeadingIcon { get => (string)GetValue(LeadingIconProperty); set => SetValue(LeadingIconProperty, value); }

    public string TrailingIcon { get => (string)GetValue(TrailingIconProperty); set => SetValue(TrailingIconProperty, value); }

    /// <summary>
    /// True only for a Row card with a non-blank icon. With the default icon a Row card gives true
    /// and a Grid card gives false; a Row card whose icon is set to "  " also gives false.
    /// </summary>
    public bool HasTrailingIcon => Variant == SettingsCardVariant.Row && !string.IsNullOrWhiteSpace(TrailingIcon);

    public double GridIconSize { get => (double)GetValue(GridIconSizeProperty); set => SetValue(GridIconSizeProperty, value); }

    public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

    public static readonly BindableProperty CommandProperty =
        BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(SettingsCard), null, BindingMode.TwoWay);

    public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

    public static readonly BindableProperty CommandParameterProperty =
        BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(SettingsCard), null, BindingMode.TwoWay);

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
    }

    /// <summary>
    /// Neither BorderOpacity nor IsBorderBehaviorEnabled stores a value of its own, so both are
    /// re-announced whenever the enabled state changes.
    /// </summary>
    public static readonly BindableProperty IsControlEnabledProperty =
        BindableProperty.Create(
            nameof(IsControlEnabled),
            typeof(bool),
            typeof(SettingsCard),
            true,
            BindingMode.TwoWay,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                SettingsCard card = (SettingsCard)bindable;
                card.OnPropertyChanged(nameof(card.BorderOpacity));
                card.OnPropertyChanged(nameof(card.IsBorderBehaviorEnabled));
            });

    public bool IsControlEnabled
    {
        get => (bool)GetValue(IsControlEnabledProperty);
        set => SetValue(IsControlEnabledProperty, value);
    }

    /// <summary>
    /// A disabled card is drawn at half opacity: IsControlEnabled false gives 0.5, and true gives
    /// 1.0.
    /// </summary>
    public double BorderOpacity => IsControlEnabled ? 1.0 : 0.5;

    /// <summary>
    /// Mirrors IsControlEnabled under a separate name so bindings can target it directly.
    /// </summary>
    public bool IsBorderBehaviorEnabled => IsControlEnabled;
}
