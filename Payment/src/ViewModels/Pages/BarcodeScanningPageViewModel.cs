/*
 * Runs a timed kiosk page that waits for a hardware barcode scan, fetches the matching payment
 * order through the integration layer and moves to price confirmation when the fetch succeeds.
 * StartScanner subscribes to the scanner event and arms Capture mode, and each scan is marshalled
 * to the main thread into HandleScannedBarcodeAsync. That method holds the scanner in Suppress
 * mode during a fetch bounded by a 20-second timeout. Failed fetches show a toast and go through
 * RestartAfterFailedFetch to re-arm capture. A header click gesture opens a device-access sheet,
 * and closing that sheet resumes capture. The flags _isScannerActive and _isProcessingBarcode gate
 * scanning, the header gesture and resumption.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using Microsoft.Maui.ApplicationModel;
using Valtetec.Kiosk.Application.Settings;
using GetKioskSettingsQuery = Valtetec.Kiosk.Application.Settings.GetKioskSettingsQuery;
using GetManagerSettingsQuery = Valtetec.Kiosk.Application.Settings.GetManagerSettingsQuery;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Logging.Interfaces;
using Valtetec.Kiosk.Common.Logging.Models;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.Toast;
using Valtetec.Kiosk.Common.MAUI.Utils;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Common.Contracts.Integrations.Interfaces;
using Payment.Services.Flow;
using Payment.Services.Integrations;
using Payment.Services.Scanner;
using Payment.Views.Controls;
using Payment.Views.Pages;

namespace Payment.ViewModels.Pages;

public sealed partial class BarcodeScanningPageViewModel : TimedBaseViewModel<BarcodeScanningPage>
{
    /// <summary>
    /// Deadline for one fetch, counted from when the token source is created; when it elapses, the
    /// OperationCanceledException branch shows the timeout message.
    /// </summary>
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(20);
    private readonly IBarcodeScannerInput _scanner;
    private readonly IPaymentFlowSession _paymentFlowSession;
    private readonly IIntegrationServiceManager _integrationServiceManager;
    private readonly IPaymentIntegrationInitializer _integrationInitializer;
    private readonly INavigationService _navigationService;
    private readonly IPaymentAppResetService _paymentAppResetService;
    private readonly IToastService _toastService;
    private readonly ILoggerService _logger;
    /// <summary>
    /// Built with a count of 3 and a one-second window; HeaderClicked continues only when
    /// RegisterClick returns true.
    /// </summary>
    private readonly MultiClickDetector _headerClickDetector = new MultiClickDetector(3, TimeSpan.FromSeconds(1));
    /// <summary>
    /// Replaced by StartScanner and by each fetch; StopScanner only cancels it, and disposal
    /// happens when it is next replaced.
    /// </summary>
    private CancellationTokenSource? _fetchCancellation;
    /// <summary>
    /// True from StartScanner until StopScanner; while it is false, scans are ignored, the header
    /// gesture does nothing and failed fetches do not re-arm capture.
    /// </summary>
    private bool _isScannerActive;
    /// <summary>
    /// Set for the whole of HandleScannedBarcodeAsync, so a second scan that arrives while a fetch
    /// is in flight is dropped.
    /// </summary>
    private bool _isProcessingBarcode;
    /// <summary>
    /// Mirrors the manager StartPage setting. It starts as true, is forced to false when the
    /// settings fail to load, and decides whether the continue-session prompt is shown.
    /// </summary>
    private bool _isStartPageEnabled = true;

    [ObservableProperty]
    public partial BarcodeScannerPlacement ScannerPlacement { get; set; } = BarcodeScannerPlacement.BottomCenter;

    [ObservableProperty]
    public partial string KioskDisplayName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial KioskDeviceAccessBottomSheetViewModel KioskDeviceAccess { get; set; } = null!;

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? StatusMessage { get; set; }

    public BarcodeScanningPageViewModel(
        KioskDeviceAccessBottomSheetViewModel kioskDeviceAccessViewModel,
        IBarcodeScannerInput scannerInput,
        IPaymentFlowSession paymentFlowSession,
        IIntegrationServiceManager integrationServiceManager,
        IPaymentIntegrationInitializer integrationInitializer,
        INavigationService navigationService,
        IPaymentAppResetService paymentAppResetService,
        IToastService toastService,
        ILoggerService logger)
    {
        _scanner = scannerInput;
        _paymentFlowSession = paymentFlowSession;
        _integrationServiceManager = integrationServiceManager;
        _integrationInitializer = integrationInitializer;
        _navigationService = navigationService;
        _paymentAppResetService = paymentAppResetService;
        _toastService = toastService;
        _logger = logger;
        KioskDeviceAccess = kioskDeviceAccessViewModel;
    }

    /// <summary>
    /// Raised on the main thread each time capture is armed or re-armed; the view model does not
    /// depend on who handles it.
    /// </summary>
    public event EventHandler? ScannerCaptureRequested;

    protected override TimeSpan InactivityTimeout => TimeSpan.FromSeconds(60);

    protected override bool ShouldShowContinueSessionPrompt => _isStartPageEnabled;

    public Task RefreshScannerPlacementAsync() =>
        LoadBarcodeSettingsAsync();

    protected override async Task OnTimedLoadedAsync()
    {
        // Settings load first because _isStartPageEnabled, which is checked next, is set there.
        await LoadBarcodeSettingsAsync();
        if (!_isStartPageEnabled && ContinueSessionBottomSheet is not null)
        {
            ContinueSessionBottomSheet.IsOpen = false;
        }

        ActivateScanner();
    }

    protected override Task OnTimedUnloadedAsync()
    {
        StopScanner();
        return Task.CompletedTask;
    }

    protected override Task OnInactivityTimeoutAsync()
    {
        StopScanner();
        return _paymentAppResetService.ResetToLandingAsync();
    }

    public void ActivateScanner() =>
        StartScanner();

    public void StopScanner()
    {
        // Clearing this first makes RestartAfterFailedFetch and
        // ResumeScannerAfterSettingsSheetClosed skip re-arming if a fetch or the sheet finishes
        // after the page stopped.
        _isScannerActive = false;
        KioskDeviceAccess.PropertyChanged -= OnKioskDeviceAccessPropertyChanged;
        _scanner.BarcodeScanned -= OnBarcodeScanned;
        _scanner.Mode = BarcodeScannerInputMode.PassThrough;
        _fetchCancellation?.Cancel();
    }

    private void StartScanner()
    {
        // Drops any earlier fetch token so that a stale timeout cannot cancel work in the new
        // session.
        _fetchCancellation?.Cancel();
        _fetchCancellation?.Dispose();
        _fetchCancellation = null;
        _isProcessingBarcode = false;
        _isScannerActive = true;
        IsBusy = false;
        StatusMessage = null;
        _paymentFlowSession.StartBarcodeScanning();
        // Unsubscribing before subscribing keeps a single handler attached even when activation is
        // repeated.
        _scanner.BarcodeScanned -= OnBarcodeScanned;
        _scanner.BarcodeScanned += OnBarcodeScanned;
        // If the device-access sheet is already open, the scanner stays in PassThrough and no
        // capture is requested.
        _scanner.Mode = KioskDeviceAccess.IsOpen
            ? BarcodeScannerInputMode.PassThrough
            : BarcodeScannerInputMode.Capture;

        if (!KioskDeviceAccess.IsOpen)
        {
            RequestScannerCapture();
        }
    }

    /// <summary>
    /// This is an event handler, hence async void. Handling moves to the main thread because it
    /// updates bound properties and navigates.
    /// </summary>
    private async void OnBarcodeScanned(object? sender, string barcode)
    {
        await MainThread.InvokeOnMainThreadAsync(() => HandleScannedBarcodeAsync(barcode));
    }

    [RelayCommand]
    private async Task HeaderClicked()
    {
        // Ignores clicks until the multi-click threshold is reached.
        if (!_headerClickDetector.RegisterClick())
        {
            return;
        }

        if (!_isScannerActive || _isProcessingBarcode)
        {
            return;
        }

        // Capture stops before the sheet loads. The handler attached next restores Capture once
        // the sheet's IsOpen turns false.
        _scanner.Mode = BarcodeScannerInputMode.PassThrough;
        KioskDeviceAccess.PropertyChanged -= OnKioskDeviceAccessPropertyChanged;
        KioskDeviceAccess.PropertyChanged += OnKioskDeviceAccessPropertyChanged;
        await KioskDeviceAccess.LoadAsync();
    }

    /// <summary>
    /// Acts only when IsOpen changes to false; other property changes and the sheet opening are
    /// ignored.
    /// </summary>
    private void OnKioskDeviceAccessPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(KioskDeviceAccessBottomSheetViewModel.IsOpen))
        {
            return;
        }

        if (KioskDeviceAccess.IsOpen)
        {
            return;
        }

        ResumeScannerAfterSettingsSheetClosed();
    }

    private void ResumeScannerAfterSettingsSheetClosed()
    {
        // Detaches itself, so later sheet changes re-arm the scanner only if the header gesture
        // subscribes again.
        KioskDeviceAccess.PropertyChanged -= OnKioskDeviceAccessPropertyChanged;
        // If StopScanner ran or a fetch started while the sheet was open, the mode is left
        // unchanged.
        if (!_isScannerActive || _isProcessingBarcode)
        {
            return;
        }

        _scanner.Mode = BarcodeScannerInputMode.Capture;
        RequestScannerCapture();
    }

    /// <summary>
    /// Used by every unsuccessful fetch outcome. It always resets the session to scanning, but
    /// re-arms Capture only when the page is active and the sheet is closed.
    /// </summary>
    private void RestartAfterFailedFetch()
    {
        _paymentFlowSession.StartBarcodeScanning();
        if (_isScannerActive && !KioskDeviceAccess.IsOpen)
        {
            _scanner.Mode = BarcodeScannerInputMode.Capture;
            RequestScannerCapture();
        }
    }

    private async Task LoadBarcodeSettingsAsync()
    {
        try
        {
            // Both queries go through Mediator, and a failure in either one lands in the catch
            // block.
            var kioskSettings = await Mediator.Send(new GetKioskSettingsQuery.GetKioskSettingsQuery());
            var response = await Mediator.Send(new GetManagerSettingsQuery.GetManagerSettingsQuery());

            _isStartPageEnabled = response.StartPage;
            ScannerPlacement = ResolveScannerPlacement(kioskSettings?.KioskType);
            // A null or whitespace-only name is shown as an empty string.
            KioskDisplayName = string.IsNullOrWhiteSpace(response.KioskName)
                ? ""
                : response.KioskName;
        }
        catch (Exception ex)
        {
            // Fallbacks are start page disabled, which hides the continue prompt, BottomCenter
            // placement and an empty name.
            _logger.LogError(ex, "Failed to load barcode page settings.");
            _isStartPageEnabled = false;
            ScannerPlacement = BarcodeScannerPlacement.BottomCenter;
            KioskDisplayName = "";
        }
    }

    /// <summary>
    /// Null and unlisted kiosk types fall back to BottomCenter, the same as WallKiosk; for example,
    /// StandingKiosk gives BottomRight.
    /// </summary>
    private static BarcodeScannerPlacement ResolveScannerPlacement(KioskType? kioskType)
    {
        return kioskType switch
        {
            KioskType.Micro => BarcodeScannerPlacement.LeftSide,
            KioskType.StandingKiosk => BarcodeScannerPlacement.BottomRight,
            KioskType.WallKiosk => BarcodeScannerPlacement.BottomCenter,
            _ => BarcodeScannerPlacement.BottomCenter
        };
    }

    private void RequestScannerCapture()
    {
        // Posts without waiting, so callers on any thread do not block on subscribers.
        MainThread.BeginInvokeOnMainThread(() => ScannerCaptureRequested?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// Handles one fetch at a time and returns at once when the page is inactive or a fetch is
    /// running.
    /// </summary>
    public async Task HandleScannedBarcodeAsync(string barcode)
    {
        if (!_isScannerActive || _isProcessingBarcode)
        {
            return;
        }

        // A null barcode becomes empty and is then rejected together with whitespace-only input.
        var scannedBarcode = barcode ?? string.Empty;
        if (string.IsNullOrWhiteSpace(scannedBarcode))
        {
            return;
        }

        _isProcessingBarcode = true;
        IsBusy = true;
        StatusMessage = "در حال دریافت اطلاعات پرداخت...";
        // Suppress holds during the fetch. On success StopScanner sets PassThrough, and on failure
        // Capture returns only if the page is active and the sheet is closed.
        _scanner.Mode = BarcodeScannerInputMode.Suppress;
        _paymentFlowSession.CaptureBarcode(scannedBarcode);
        _fetchCancellation?.Cancel();
        _fetchCancellation?.Dispose();
        // The 20-second deadline starts here, so it also covers the initialization step below.
        _fetchCancellation = new CancellationTokenSource(FetchTimeout);

        try
        {
            _logger.LogAppFlow(new AppFlowEntry
            {
                ScreenName = "BarcodeScanningPage",
                Action = "BarcodeScanned"
            });

            // Runs before every fetch inside the try block, but it is not given the cancellation
            // token.
            await _integrationInitializer.EnsureInitializedAsync();
            var result = await _integrationServiceManager.FetchDataAsync(
                scannedBarcode,
                _fetchCancellation.Token);

            // The already-paid case is checked before IsSuccess, so it gets a warning toast
            // instead of an error.
            if (result.IsAlreadyPaid)
            {
                StatusMessage = result.ErrorMessage ?? "بارکد پرداخت شده است.";
                await _toastService.ShowWarning(StatusMessage);
                _logger.LogInformation(
                    $"Payment integration fetch rejected already-paid barcode. Barcode: {scannedBarcode}");
                RestartAfterFailedFetch();
                return;
            }

            // Success requires both the IsSuccess flag and non-null OrderDetails.
            if (!result.IsSuccess || result.OrderDetails is null)
            {
                StatusMessage = result.ErrorMessage ?? "اطلاعات پرداخت یافت نشد.";
                await _toastService.ShowError(StatusMessage);
                _logger.LogInformation(
                    $"Payment integration fetch failed. Barcode: {scannedBarcode}; Error: {StatusMessage}");
                RestartAfterFailedFetch();
                return;
            }

            _logger.LogInformation(
                $"Payment integration fetch amount resolved. Barcode: {scannedBarcode}; Amount: {result.PayableAmount}; OrderAmount: {result.OrderDetails.PayableAmount}");
            // The fetched order is stored in the flow session before navigating away.
            _paymentFlowSession.CaptureFetchedOrder(scannedBarcode, result);
            _logger.LogAppFlow(new AppFlowEntry
            {
                ScreenName = "BarcodeScanningPage",
                Action = "IntegrationFetchSucceeded"
            });

            // Stops the scanner before navigating, which detaches the scan handler and clears
            // _isScannerActive.
            StopScanner();
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await _navigationService.GoToAsync<PriceConfirmationPageViewModel>();
            });
        }
        catch (OperationCanceledException)
        {
            // Reached when the deadline elapses, and also when StopScanner cancels a pending fetch
            // that honours the token; in that case the page is inactive, so capture is not
            // re-armed.
            StatusMessage = "مهلت دریافت اطلاعات پرداخت به پایان رسید.";
            await _toastService.ShowWarning(StatusMessage);
            _logger.LogInformation($"Payment integration fetch timed out. Barcode: {scannedBarcode}");
            RestartAfterFailedFetch();
        }
        catch (Exception ex)
        {
            StatusMessage = "خطا در دریافت اطلاعات پرداخت.";
            await _toastService.ShowError(StatusMessage);
            _logger.LogError(ex, "Payment integration fetch failed.");
            RestartAfterFailedFetch();
        }
        finally
        {
            // Runs on every path, including after navigation, so the flags never stay set.
            IsBusy = false;
            _isProcessingBarcode = false;
        }
    }
}
