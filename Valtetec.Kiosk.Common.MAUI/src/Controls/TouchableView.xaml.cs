/*
 * A content container that answers a pointer press with a brief dip in scale and opacity, then
 * runs its bound Command and raises Tapped, both with CommandParameter. The press animation always
 * completes before either of them: 60 ms in, a 50 ms pause and 60 ms out. So the command runs
 * about 170 ms after the press.
 */
using System.Windows.Input;
using Microsoft.Maui.Controls.Xaml;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

public partial class TouchableView : ContentView
{
	public event EventHandler<TappedEventArgs>? Tapped;

	public static readonly BindableProperty CommandProperty = BindableProperty.Create(
		nameof(Command),
		typeof(ICommand),
		typeof(TouchableView),
		defaultValue: null,
		defaultBindingMode: BindingMode.OneWay,
		propertyChanged: null
	);

    public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(
            nameof(CommandParameter),
            typeof(object),
            typeof(TouchableView),
            defaultValue: null,
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: null);

    /// <summary>
    /// سازنده پیشفرض
    /// </summary>
    public TouchableView()
    {
        InitializeComponent();
    }

    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    private async void OnPressed(object sender, PointerEventArgs e)
    {
        await AnimateIn();
        await Task.Delay(50);
        await AnimateOut();
        // CanExecute is checked first, so a null or disabled command is skipped, but Tapped is
        // still raised either way.
        if (Command?.CanExecute(CommandParameter) ?? false)
            Command.Execute(CommandParameter);

        // The Tapped arguments carry CommandParameter as their parameter.
        var tappedEventArgs = new TappedEventArgs(CommandParameter);
        Tapped?.Invoke(this, tappedEventArgs);
    }

    /// <summary>
    /// The two 60 ms animations run together, scaling to 98% and fading to 65% opacity.
    /// </summary>
    private Task AnimateIn()
        => Task.WhenAll(
            this.ScaleToAsync(0.98, 60),
            this.FadeToAsync(0.65, 60)
        );

    /// <summary>
    /// Restores full scale and opacity, also over 60 ms.
    /// </summary>
    private Task AnimateOut()
        => Task.WhenAll(
            this.ScaleToAsync(1.0, 60),
            this.FadeToAsync(1.0, 60)
        );
}
