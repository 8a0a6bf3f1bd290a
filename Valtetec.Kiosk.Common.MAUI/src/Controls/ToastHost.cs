/*
 * Shows one toast at a time at the top of an input-transparent overlay. Each AddAsync call takes a
 * semaphore, removes any toast still listed, animates a new card in, keeps it for its Duration and
 * then animates it out. The lock is held for that whole sequence, so concurrent calls queue, and
 * each returned task finishes only after its own toast is gone. CreateToastView builds the card
 * from a tinted icon, a label of up to two lines and a ToastIndicator that drains over the same
 * Duration.
 */
using CommunityToolkit.Maui.Behaviors;
using Microsoft.Maui.Controls.Shapes;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

public class ToastHost : ContentView
{
    private readonly VerticalStackLayout _stack;
    private readonly List<View> _activeToasts = [];

    /// <summary>
    /// A count of 1 makes this a mutex; it is a SemaphoreSlim rather than a lock statement because
    /// the holder awaits inside it.
    /// </summary>
    private readonly SemaphoreSlim _toastMutationLock = new(1, 1);

    public ToastHost()
    {
        // The high ZIndex keeps the overlay above sibling content, and InputTransparent lets
        // touches reach the page underneath.
        ZIndex = 9999;
        InputTransparent = true;

        _stack = new VerticalStackLayout
        {
            Spacing = 10,
            Padding = new Thickness(20),
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Fill
        };

        Content = _stack;
    }

    /// <summary>
    /// Warning, Error and Info only preset State; the icon, Duration and colours keep the
    /// ToastOptions defaults.
    /// </summary>
    public Task AddWarningAsync(string message)
    {
        return AddAsync(new ToastOptions
        {
            Message = message,
            State = ToastState.Warning
        });
    }

    public Task AddErrorAsync(string message)
    {
        return AddAsync(new ToastOptions
        {
            Message = message,
            State = ToastState.Error
        });
    }

    public Task AddInfoAsync(string message)
    {
        return AddAsync(new ToastOptions
        {
            Message = message,
            State = ToastState.Info
        });
    }

    public async Task AddAsync(ToastOptions options)
    {
        // Keep the show/replace/remove operation atomic so a new toast cannot
        // modify the collection while another toast is being removed
        await _toastMutationLock.WaitAsync();

        try
        {
            // View changes and animations have to run on the UI thread, so the whole display
            // sequence is marshalled there.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // An explicit Color takes precedence; otherwise the state chooses it, so Error
                // with no Color gives #C50F13 for the icon tint and the bar.
                var toastColor = options.Color ?? ResolveColor(options.State);
                // Each removal takes the view out of the list before it awaits, so this loop
                // always shrinks toward zero.
                while (_activeToasts.Count > 0)
                    // Animate the current toast
                    await RemoveToastAsync(_activeToasts[0]);

                var toastView = CreateToastView(options, toastColor);
                // The toast starts transparent, 18 units higher and at 96% size, so the entry
                // animation fades it in while it slides down and grows into place.
                toastView.Opacity = 0;
                toastView.TranslationY = -18;
                toastView.Scale = 0.96;

                _activeToasts.Add(toastView);

                _stack.Children.Add(toastView);

                // The three 180 ms animations run together, so the toast is fully in after about
                // 180 ms.
                await Task.WhenAll(
                    toastView.FadeToAsync(1, 180, Easing.CubicOut),
                    toastView.TranslateToAsync(0, 0, 180, Easing.CubicOut),
                    toastView.ScaleToAsync(1, 180, Easing.CubicOut));

                // The delay runs while the semaphore is still held, which keeps the next queued
                // toast waiting.
                await Task.Delay(options.Duration);

                await RemoveToastAsync(toastView);
            });
        }
        finally
        {
            _toastMutationLock.Release();
        }
    }

    private View CreateToastView(ToastOptions options, Microsoft.Maui.Graphics.Color toastColor)
    {
        var icon = new Image
        {
            Source = options.Icon,
            WidthRequest = 50,
            HeightRequest = 50,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        // Tints the icon with the same colour as the indicator fill.
        icon.Behaviors.Add(new IconTintColorBehavior
        {
            TintColor = toastColor
        });

        var label = new Label
        {
            Text = options.Message,
            FontSize = 30,
            FontFamily = "IRANSansX700",
            VerticalOptions = LayoutOptions.Center,
            TextColor = options.TextColor,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 2
        };

        var content = new Grid
        {
            Padding = new Thickness(20),
            ColumnSpacing = 16,
            ColumnDefinitions =
            [
                new() { Width = GridLength.Auto },
                new() { Width = GridLength.Star }
            ]
        };
        content.Add(icon, 0, 0);
        content.Add(label, 1, 0);

        var indicator = new ToastIndicator
        {
            HeightRequest = 7,
            FillColor = toastColor,
            TrackColor = Microsoft.Maui.Graphics.Color.FromArgb("#E5E7EB")
        };

        // Each toast view gets its own captured flag, so separate toasts start separate
        // animations.
        var progressAnimationStarted = false;

        indicator.SizeChanged += async (_, _) =>
        {
            // MAUI calls SizeChanged every time the toast arranges itself.
            // Start only once, and only after the indicator has a real width
            if (progressAnimationStarted)
                return;

            // Early layout passes can report a width of zero, and draining a zero-width bar would
            // show nothing.
            if (indicator.Width <= 0)
                return;

            progressAnimationStarted = true;

            // The bar drains over the same Duration the toast stays up; it starts at first layout,
            // so it runs alongside the entry animation.
            await indicator.AnimateToZeroAsync(options.Duration);
        };

        var toastLayout = new Grid
        {
            RowDefinitions =
            [
                new() { Height = GridLength.Auto },
                new() { Height = new GridLength(7) }
            ]
        };
        // The content row sizes to the text, and the second row is fixed at 7 to match the
        // indicator's HeightRequest.
        toastLayout.Add(content, 0, 0);
        toastLayout.Add(indicator, 0, 1);

        return new Border
        {
            BackgroundColor = options.BackgroundColor,
            StrokeThickness = 0,
            Padding = 0,
            HorizontalOptions = LayoutOptions.Fill,
            Content = toastLayout,
            Shadow = new Shadow
            {
                Brush = Brush.Black,
                Opacity = 0.14f,
                Radius = 18,
                Offset = new Point(0, 3)
            },
            StrokeShape = new RoundRectangle
            {
                CornerRadius = new CornerRadius(22)
            }
        };
    }


    /// <summary>
    /// Returns at once for a view that is no longer listed, so the loop in AddAsync and the final
    /// removal never remove the same toast twice.
    /// </summary>
    private async Task RemoveToastAsync(View toastView, bool animated = true)
    {
        if (!_activeToasts.Contains(toastView))
            return;

        // The view leaves the list before the exit animation, so a second call made during that
        // animation returns early.
        _activeToasts.Remove(toastView);

        if (animated)
            await Task.WhenAll(
                toastView.FadeToAsync(0, 160, Easing.CubicIn),
                toastView.TranslateToAsync(0, -16, 160, Easing.CubicIn),
                toastView.ScaleToAsync(0.96, 160, Easing.CubicIn));

        // The view leaves the layout only once the 160 ms fade, lift and shrink have finished.
        _stack.Children.Remove(toastView);
    }

    private static Microsoft.Maui.Graphics.Color ResolveColor(ToastState state)
    {
        return state switch
        {
            ToastState.Warning => Microsoft.Maui.Graphics.Color.FromArgb("#EAA801"),
            ToastState.Error => Microsoft.Maui.Graphics.Color.FromArgb("#C50F13"),
            ToastState.Info => Microsoft.Maui.Graphics.Color.FromArgb("#28C6E0"),
            ToastState.Success => Microsoft.Maui.Graphics.Color.FromArgb("#09984A"),
            _ => Microsoft.Maui.Graphics.Color.FromArgb("#28C6E0")
        };
    }
}
