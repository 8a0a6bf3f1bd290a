/*
 * Code-behind for a toast whose IsOpened is bound two-way to the binding context's IsOpened. A
 * one-shot timer closes the toast when it elapses.
 */
namespace Valtetec.Kiosk.Common.MAUI.Controls;

#pragma warning disable S101
public partial class AppToast
#pragma warning restore S101
{
    /// <summary>
    /// Name of the binding-context property that IsOpened follows.
    /// </summary>
    public const string IsOpenedPropertyName = nameof(IsOpened);

    public static readonly BindableProperty IsOpenedProperty =
        BindableProperty.Create(nameof(IsOpened), typeof(bool), typeof(AppToast), false, BindingMode.TwoWay);

    private readonly System.Timers.Timer _resetTimer;

    public bool IsOpened
    {
        get => (bool)GetValue(IsOpenedProperty);
        set => SetValue(IsOpenedProperty, value);
    }

    public AppToast()
    {
        InitializeComponent();

        OnBindingContextChanged();

        _resetTimer = new System.Timers.Timer();
        // With AutoReset false, each Start raises Elapsed once.
        _resetTimer.AutoReset = false;
        _resetTimer.Elapsed += Timer_Elapsed;

        SetBinding(IsOpenedProperty, new Binding(IsOpenedPropertyName) { Mode = BindingMode.TwoWay });
    }

    /// <summary>
    /// Elapsed fires off the UI thread, so the close is dispatched back through the control's
    /// dispatcher.
    /// </summary>
    private void Timer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        => Dispatcher.Dispatch(() => IsOpened = false);
}
