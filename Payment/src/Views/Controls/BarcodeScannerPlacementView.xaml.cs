/*
 * Shows one of three prebuilt scanner layouts, chosen by the bindable Placement value, and can
 * bounce that layout's arrow image in a loop. Changing Placement switches which layout is visible
 * and restarts the loop if IsAnimationPlaying is true. Toggling IsAnimationPlaying starts or stops
 * the loop, and losing the platform handler stops it. A single CancellationTokenSource field holds
 * the running loop, so each start first cancels and disposes the previous one. Each stop puts
 * every arrow back at zero translation.
 */
using Microsoft.Maui.Controls;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Payment.Views.Controls;

/// <summary>
/// Each value maps to one layout, one arrow image and one offset in the switches below.
/// </summary>
public enum BarcodeScannerPlacement
{
    LeftSide,
    BottomCenter,
    BottomRight
}

public partial class BarcodeScannerPlacementView : ContentView
{
    /// <summary>
    /// The BottomCenter default does not raise OnPlacementChanged, so the constructor calls
    /// ApplyPlacement itself.
    /// </summary>
    public static readonly BindableProperty PlacementProperty = BindableProperty.Create(
        nameof(Placement),
        typeof(BarcodeScannerPlacement),
        typeof(BarcodeScannerPlacementView),
        BarcodeScannerPlacement.BottomCenter,
        BindingMode.OneWay,
        propertyChanged: OnPlacementChanged);

    public static readonly BindableProperty InstructionTextProperty = BindableProperty.Create(
        nameof(InstructionText),
        typeof(string),
        typeof(BarcodeScannerPlacementView),
        "قبض خود را اسکن کنید");

    public static readonly BindableProperty InstructionFontSizeProperty = BindableProperty.Create(
        nameof(InstructionFontSize),
        typeof(double),
        typeof(BarcodeScannerPlacementView),
        34d);

    public static readonly BindableProperty IsAnimationPlayingProperty = BindableProperty.Create(
        nameof(IsAnimationPlaying),
        typeof(bool),
        typeof(BarcodeScannerPlacementView),
        false,
        BindingMode.OneWay,
        propertyChanged: OnIsAnimationPlayingChanged);

    /// <summary>
    /// Null whenever no loop is running, because StopArrowAnimation cancels, disposes and clears
    /// it.
    /// </summary>
    private CancellationTokenSource? _animationCancellation;

    public BarcodeScannerPlacementView()
    {
        InitializeComponent();
        ApplyPlacement();
    }

    public BarcodeScannerPlacement Placement
    {
        get => (BarcodeScannerPlacement)GetValue(PlacementProperty);
        set => SetValue(PlacementProperty, value);
    }

    public string InstructionText
    {
        get => (string)GetValue(InstructionTextProperty);
        set => SetValue(InstructionTextProperty, value);
    }

    public double InstructionFontSize
    {
        get => (double)GetValue(InstructionFontSizeProperty);
        set => SetValue(InstructionFontSizeProperty, value);
    }

    public bool IsAnimationPlaying
    {
        get => (bool)GetValue(IsAnimationPlayingProperty);
        set => SetValue(IsAnimationPlayingProperty, value);
    }

    /// <summary>
    /// When the handler is removed, the loop stops. When a handler is attached while
    /// IsAnimationPlaying is already true, the loop starts.
    /// </summary>
    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();

        if (Handler is null)
        {
            StopArrowAnimation();
            return;
        }

        if (IsAnimationPlaying)
        {
            StartArrowAnimation();
        }
    }

    private static void OnPlacementChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (BarcodeScannerPlacementView)bindable;
        view.ApplyPlacement();
        view.RestartArrowAnimation();
    }

    private static void OnIsAnimationPlayingChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (BarcodeScannerPlacementView)bindable;
        if ((bool)newValue)
        {
            view.StartArrowAnimation();
            return;
        }

        view.StopArrowAnimation();
    }

    private void ApplyPlacement()
    {
        // The named layouts come from InitializeComponent; if any is missing, visibility is left
        // as it is.
        if (LeftSideLayout is null || BottomCenterLayout is null || BottomRightLayout is null)
        {
            return;
        }

        // For a defined enum value exactly one layout is visible; an undefined value hides all
        // three.
        LeftSideLayout.IsVisible = Placement == BarcodeScannerPlacement.LeftSide;
        BottomCenterLayout.IsVisible = Placement == BarcodeScannerPlacement.BottomCenter;
        BottomRightLayout.IsVisible = Placement == BarcodeScannerPlacement.BottomRight;
    }

    private void RestartArrowAnimation()
    {
        if (!IsAnimationPlaying)
        {
            return;
        }

        StartArrowAnimation();
    }

    private void StartArrowAnimation()
    {
        // Stopping first means only one loop drives the arrows, and it starts from zero
        // translation.
        StopArrowAnimation();

        var arrow = GetActiveArrowImage();
        // An undefined Placement has no arrow, so no loop runs and the token source stays null.
        if (arrow is null)
        {
            return;
        }

        _animationCancellation = new CancellationTokenSource();
        // The task is not awaited; the loop ends only through this token.
        _ = RunArrowAnimationAsync(arrow, _animationCancellation.Token);
    }

    private void StopArrowAnimation()
    {
        if (_animationCancellation is not null)
        {
            if (!_animationCancellation.IsCancellationRequested)
            {
                _animationCancellation.Cancel();
            }

            _animationCancellation.Dispose();
            _animationCancellation = null;
        }

        ResetArrowTranslations();
    }

    private async Task RunArrowAnimationAsync(Image arrow, CancellationToken cancellationToken)
    {
        try
        {
            ResetArrowTranslations();

            // Each cycle moves the arrow out to the offset over 420 ms, back to the origin over
            // 420 ms, then waits 60 ms, about 900 ms in all. For BottomRight the arrow goes 48
            // right and 48 down, then returns. TranslateTo is not given the token, so cancellation
            // is checked after each step and takes effect once the current move ends.
            while (!cancellationToken.IsCancellationRequested)
            {
                var (offsetX, offsetY) = GetAnimationOffset();

                await arrow.TranslateTo(offsetX, offsetY, 420, Easing.SinInOut);
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                await arrow.TranslateTo(0, 0, 420, Easing.SinInOut);
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                await Task.Delay(60, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private Image? GetActiveArrowImage()
    {
        return Placement switch
        {
            BarcodeScannerPlacement.LeftSide => LeftSideArrowImage,
            BarcodeScannerPlacement.BottomCenter => BottomCenterArrowImage,
            BarcodeScannerPlacement.BottomRight => BottomRightArrowImage,
            _ => null
        };
    }

    /// <summary>
    /// Negative X moves left and positive Y moves down; an undefined Placement gives no movement.
    /// </summary>
    private (double X, double Y) GetAnimationOffset()
    {
        return Placement switch
        {
            BarcodeScannerPlacement.LeftSide => (-44, 0),
            BarcodeScannerPlacement.BottomCenter => (0, 56),
            BarcodeScannerPlacement.BottomRight => (48, 48),
            _ => (0, 0)
        };
    }

    private void ResetArrowTranslations()
    {
        ResetArrowTranslation(LeftSideArrowImage);
        ResetArrowTranslation(BottomCenterArrowImage);
        ResetArrowTranslation(BottomRightArrowImage);
    }

    /// <summary>
    /// Arrows that were not created are skipped, so resetting works even before all named elements
    /// exist.
    /// </summary>
    private static void ResetArrowTranslation(Image? image)
    {
        if (image is null)
        {
            return;
        }

        image.TranslationX = 0;
        image.TranslationY = 0;
    }
}
