/*
 * Reads barcodes as text typed into an entry and passes each trimmed value to the view model. A
 * value is submitted when the entry completes or when its text contains a carriage return or line
 * feed, and the entry is then cleared and refocused. The scanner animations play only while the
 * page is both loaded and visible. Appearing subscribes to the view model's capture request so the
 * entry can regain focus, and disappearing unsubscribes and stops the scanner.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Payment.ViewModels.Pages;
using Payment.Views.Infrastructure;

namespace Payment.Views.Pages;

public partial class BarcodeScanningPage : BaseContentPage<BarcodeScanningPageViewModel>
{
    /// <summary>
    /// Loaded/Unloaded and appearing/disappearing set these two flags separately, so animation
    /// needs both to be true.
    /// </summary>
    private bool _isLoaded;
    private bool _isVisible;

    public BarcodeScanningPage(BarcodeScanningPageViewModel vm)
    {
        InitializeComponent();

        ((BindableObject)this).BindingContext = vm;

        ScannerAnimation.Source = PlatformGifSources.BarcodeScanner;

        Loaded += OnPageLoaded;
        Unloaded += OnPageUnloaded;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _isVisible = true;
        ApplyAnimationState();

        if (BindingContext is BarcodeScanningPageViewModel viewModel)
        {
            // Removing the handler before adding it keeps a single subscription if OnAppearing
            // runs twice.
            viewModel.ScannerCaptureRequested -= FocusBarcodeInputEntry;
            viewModel.ScannerCaptureRequested += FocusBarcodeInputEntry;
            viewModel.RefreshScannerPlacementAsync();
        }

        BarcodeInputEntry.IsEnabled = true;
        MainThread.BeginInvokeOnMainThread(() => BarcodeInputEntry.Focus());
    }

    protected override void OnDisappearing()
    {
        if (BindingContext is BarcodeScanningPageViewModel viewModel)
        {
            viewModel.ScannerCaptureRequested -= FocusBarcodeInputEntry;
            viewModel.StopScanner();
        }

        BarcodeInputEntry.Unfocus();
        // The entry stays disabled while the page is hidden and is re-enabled in OnAppearing.
        BarcodeInputEntry.IsEnabled = false;
        _isVisible = false;
        ApplyAnimationState();
        base.OnDisappearing();
    }

    private void OnPageLoaded(object? sender, EventArgs e)
    {
        _isLoaded = true;
        ApplyAnimationState();
    }

    private void OnPageUnloaded(object? sender, EventArgs e)
    {
        _isLoaded = false;
        ApplyAnimationState();
    }

    private void ApplyAnimationState()
    {
        bool shouldAnimate = _isLoaded && _isVisible;
        ScannerAnimation.IsAnimationPlaying = shouldAnimate;
        ScannerPlacementView.IsAnimationPlaying = shouldAnimate;
    }

    private void FocusBarcodeInputEntry(object? sender, EventArgs e)
        => BarcodeInputEntry.Focus();

    private void OnHeaderTapped(object sender, TappedEventArgs e)
    {
        var viewModel = BindingContext as BarcodeScanningPageViewModel;
        if (viewModel is null) return;

        if (viewModel.HeaderClickedCommand.CanExecute(null))
            viewModel.HeaderClickedCommand.Execute(null);
    }

    private async void OnBarcodeInputCompleted(object? sender, EventArgs e)
    {
        await SubmitBarcodeInputAsync();
    }

    private async void OnBarcodeInputTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Clearing Text in SubmitBarcodeInputAsync lands here as an empty value and returns, so
        // clearing never starts another submission.
        if (string.IsNullOrWhiteSpace(e.NewTextValue))
        {
            return;
        }

        // For example, "ABC123\r\n" submits "ABC123"; if Completed also fires, the entry is
        // already empty and that call returns.
        if (e.NewTextValue.Contains('\r') || e.NewTextValue.Contains('\n'))
        {
            await SubmitBarcodeInputAsync();
        }
    }

    private async Task SubmitBarcodeInputAsync()
    {
        string? value = BarcodeInputEntry.Text?.Trim('\0', '\r', '\n', '\t', ' ');
        // Clearing and refocusing happen before the blank check, so even blank input resets the
        // entry.
        BarcodeInputEntry.Text = string.Empty;
        BarcodeInputEntry.Focus();

        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (BindingContext is BarcodeScanningPageViewModel viewModel)
        {
            await viewModel.HandleScannedBarcodeAsync(value);
        }
    }
}
