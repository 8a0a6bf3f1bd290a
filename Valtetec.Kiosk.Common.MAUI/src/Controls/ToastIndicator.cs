/*
 * Draws a thin progress bar made of a BoxView fill inside a clipping Grid track. The fill is sized
 * to the indicator's full width and shrunk by ScaleX around its right edge, so a lower Progress
 * leaves less bar, drawn against the right end. The bindable FillColor and TrackColor copy their
 * values straight onto the two inner views. AnimateToZeroAsync resets the bar to full and scales
 * the fill down to nothing over the given time.
 */
namespace Valtetec.Kiosk.Common.MAUI.Controls;

public sealed class ToastIndicator : ContentView
{
    /// <summary>
    /// The default of 1 means a full bar; every change goes through UpdateProgress, which clamps
    /// the value to the range 0 to 1.
    /// </summary>
    public static readonly BindableProperty ProgressProperty =
        BindableProperty.Create(
            nameof(Progress),
            typeof(double),
            typeof(ToastIndicator),
            1d,
            BindingMode.OneWay,
            propertyChanged: OnProgressChanged);

    public static readonly BindableProperty FillColorProperty =
        BindableProperty.Create(
            nameof(FillColor),
            typeof(Color),
            typeof(ToastIndicator),
            Colors.Black,
            BindingMode.OneWay,
            propertyChanged: OnFillColorChanged);

    public static readonly BindableProperty TrackColorProperty =
        BindableProperty.Create(
            nameof(TrackColor),
            typeof(Color),
            typeof(ToastIndicator),
            Microsoft.Maui.Graphics.Color.FromArgb("#E5E7EB"),
            BindingMode.OneWay,
            propertyChanged: OnTrackColorChanged);

    private readonly BoxView fill;
    private readonly Grid track;

    // Value between 1 and 0
    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public Color FillColor
    {
        get => (Color)GetValue(FillColorProperty);
        set => SetValue(FillColorProperty, value);
    }

    public Color TrackColor
    {
        get => (Color)GetValue(TrackColorProperty);
        set => SetValue(TrackColorProperty, value);
    }

    public ToastIndicator()
    {
        HeightRequest = 7;

        // Nothing has been set yet, so these are the property defaults; later changes reach the
        // inner views through the property-changed callbacks.
        fill = new BoxView
        {
            BackgroundColor = FillColor,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Fill,
            AnchorX = 1,
            ScaleX = Progress
        };

        track = new Grid
        {
            BackgroundColor = TrackColor,
            IsClippedToBounds = true
        };
        track.Add(fill);

        Content = track;

        // Every size change copies the new width to the fill and reapplies Progress.
        SizeChanged += (_, _) => UpdateFillWidth();
    }

    public async Task AnimateToZeroAsync(TimeSpan duration)
    {
        UpdateFillWidth();

        fill.CancelAnimations();
        // Setting Progress resets ScaleX to 1 through OnProgressChanged. The animation then drives
        // fill.ScaleX directly, so Progress itself stays at 1.
        Progress = 1;

        // The duration is cut to whole milliseconds for the uint argument; for example, 4 seconds
        // gives 4000.
        await fill.ScaleXToAsync(0, (uint)duration.TotalMilliseconds, Easing.Linear);
    }

    private static void OnProgressChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is ToastIndicator indicator)
            indicator.UpdateProgress();
    }

    private static void OnFillColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is ToastIndicator indicator && newValue is Color color)
            indicator.fill.BackgroundColor = color;
    }

    private static void OnTrackColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is ToastIndicator indicator && newValue is Color color)
            indicator.track.BackgroundColor = color;
    }

    private void UpdateFillWidth()
    {
        // Until the first layout Width is not positive, and copying it would give the fill no
        // usable width.
        if (Width <= 0)
            return;

        fill.WidthRequest = Width;
        UpdateProgress();
    }

    private void UpdateProgress()
    {
        fill.ScaleX = Math.Clamp(
            Progress,
            0,
            1);
    }
}
