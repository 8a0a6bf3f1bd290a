/*
 * Shows the error message for one form field by looking up FieldName in the Errors dictionary and
 * putting it in ErrorLabel. Changes to either bindable property go through one static callback to
 * Update, so the label is recomputed whenever either value changes.
 */
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class FormError : ContentView
{
    public FormError()
    {
        InitializeComponent();

        // Update has to run after InitializeComponent because it uses ErrorLabel. Errors is still
        // null at this point, so the label starts empty and hidden.
        Update();
    } // End Constructor

    public static readonly BindableProperty ErrorsProperty =
        BindableProperty.Create(
            nameof(Errors),
            typeof(IDictionary<string, string>),
            typeof(FormError),
            default(IDictionary<string, string>),
            propertyChanged: OnAnyPropertyChanged);

    public static readonly BindableProperty FieldNameProperty =
        BindableProperty.Create(
            nameof(FieldName),
            typeof(string),
            typeof(FormError),
            string.Empty,
            propertyChanged: OnAnyPropertyChanged);

    public IDictionary<string, string>? Errors
    {
        get => (IDictionary<string, string>?)GetValue(ErrorsProperty);
        set => SetValue(ErrorsProperty, value);
    } // End Property Errors

    public string FieldName
    {
        get => (string)GetValue(FieldNameProperty);
        set => SetValue(FieldNameProperty, value);
    } // End Property FieldName

    private static void OnAnyPropertyChanged(
       BindableObject bindable,
       object? oldValue,
       object? newValue)
    {
        ((FormError)bindable).Update();
    } // End OnAnyPropertyChanged

    private void Update()
    {
        // A null dictionary or a blank field name clears the label and hides it.
        if (Errors == null || string.IsNullOrWhiteSpace(FieldName))
        {
            ErrorLabel.Text = string.Empty;
            ErrorLabel.IsVisible = false;
            return;
        }

        // A missing key leaves message null, which gives empty text and hides the label. A message
        // made only of whitespace keeps its text but is also hidden.
        Errors.TryGetValue(FieldName, out var message);

        ErrorLabel.Text = message ?? string.Empty;
        ErrorLabel.IsVisible = !string.IsNullOrWhiteSpace(message);
    } // End Update
} // End Class
