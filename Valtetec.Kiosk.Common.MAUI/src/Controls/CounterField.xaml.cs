/*
 * A whole-number counter: the plus and minus commands move Value by Step. Every write to Value,
 * whether from the commands or from a two-way binding, is coerced through Clamp into Start..End.
 */
using System.Windows.Input;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

/// <summary>
/// Whole-number field with minus and plus buttons; Value moves by Step and stays within Start..End.
/// </summary>
public partial class CounterField : ContentView
{
    public static readonly BindableProperty ValueProperty =
        BindableProperty.Create(nameof(Value), typeof(int), typeof(CounterField), 0, BindingMode.TwoWay,
            coerceValue: (bindable, value) => ((CounterField)bindable).Clamp((int)value));

    public static readonly BindableProperty StartProperty =
        BindableProperty.Create(nameof(Start), typeof(int), typeof(CounterField), 0);

    public static readonly BindableProperty EndProperty =
        BindableProperty.Create(nameof(End), typeof(int), typeof(CounterField), int.MaxValue);

    public static readonly BindableProperty StepProperty =
        BindableProperty.Create(nameof(Step), typeof(int), typeof(CounterField), 1);

    public CounterField()
    {
        // Adding in long keeps Value plus Step from wrapping. For example, 2147483647 plus 1 is
        // 2147483648, which Clamp brings back to End (int.MaxValue by default).
        IncreaseCommand = new Command(() => Value = Clamp((long)Value + Step));
        DecreaseCommand = new Command(() => Value = Clamp((long)Value - Step));
        InitializeComponent();
    }

    public int Value { get => (int)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public int Start { get => (int)GetValue(StartProperty); set => SetValue(StartProperty, value); }
    public int End { get => (int)GetValue(EndProperty); set => SetValue(EndProperty, value); }
    public int Step { get => (int)GetValue(StepProperty); set => SetValue(StepProperty, value); }

    public ICommand IncreaseCommand { get; }
    public ICommand DecreaseCommand { get; }

    /// <summary>
    /// When End is below Start, the upper bound becomes Start, so Math.Clamp never gets a min above
    /// its max, which would throw. For example, with Start 5 and End 2, every value turns into 5.
    /// </summary>
    private int Clamp(long value) => (int)Math.Clamp(value, Start, Math.Max(Start, End));
}
