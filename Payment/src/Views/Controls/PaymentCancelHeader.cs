/*
 * A tappable header: one label shows Text at HeaderTextFontSize, and a tap anywhere on the view
 * runs Command. The label and the tap recognizer are bound to this control's own properties, so
 * changing any of them later updates the view with no extra code.
 */
using System.Windows.Input;
using Microsoft.Maui.Controls;

namespace Payment.Views.Controls;

/// <summary>
/// The tappable "never mind" header of the price page: a label whose text and font size are
/// bindable, running Command when tapped anywhere on it.
/// </summary>
public class PaymentCancelHeader : ContentView
{
    public static readonly BindableProperty TextProperty = BindableProperty.Create(
        nameof(Text),
        typeof(string),
        typeof(PaymentCancelHeader),
        string.Empty);

    public static readonly BindableProperty CommandProperty = BindableProperty.Create(
        nameof(Command),
        typeof(ICommand),
        typeof(PaymentCancelHeader));

    public static readonly BindableProperty HeaderTextFontSizeProperty = BindableProperty.Create(
        nameof(HeaderTextFontSize),
        typeof(double),
        typeof(PaymentCancelHeader),
        24d);

    public PaymentCancelHeader()
    {
        var label = new Label
        {
            FontFamily = "IRANSansXFA700",
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center
        };
        // These bindings name this control as their source, so they ignore whatever BindingContext
        // the page sets on the header.
        label.SetBinding(Label.TextProperty, new Binding(nameof(Text), source: this));
        label.SetBinding(Label.FontSizeProperty, new Binding(nameof(HeaderTextFontSize), source: this));
        // The colour comes from a dynamic resource, so the text colour follows runtime changes to
        // that resource.
        label.SetDynamicResource(Label.TextColorProperty, "GreyDark10");

        var tapGestureRecognizer = new TapGestureRecognizer();
        // The recognizer sits on the ContentView rather than the label, so the whole area is
        // tappable. With no Command bound, a tap does nothing.
        tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(Command), source: this));
        GestureRecognizers.Add(tapGestureRecognizer);

        Content = label;
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public double HeaderTextFontSize
    {
        get => (double)GetValue(HeaderTextFontSizeProperty);
        set => SetValue(HeaderTextFontSizeProperty, value);
    }
}
