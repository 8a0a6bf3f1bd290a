using MediatR;
using Microsoft.Maui.ApplicationModel;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.Settings.GetManagerSettingsQuery;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Payment.Services.Scanner;
using Payment.ViewModels.Pages;

namespace Payment.Services.Flow;

/// <summary>
/// Clears the customer's session, hands the keyboard back, and replaces the whole page stack with
/// the start page, chosen by the StartPage setting as the splash chooses it.
/// </summary>
public sealed class PaymentAppResetService : IPaymentAppResetService
{
    private readonly IPaymentFlowSession _paymentFlowSession;
    private readonly IBarcodeScannerInput _scannerInput;
    private readonly INavigationService _navigationService;
    private readonly IOptionService _optionService;
    private readonly ISender _mediator;

    public PaymentAppResetService(
        IPaymentFlowSession paymentFlowSession,
        IBarcodeScannerInput scannerInput,
        INavigationService navigationService,
        IOptionService optionService,
        ISender mediator)
    {
        _paymentFlowSession = paymentFlowSession;
        _scannerInput = scannerInput;
        _navigationService = navigationService;
        _optionService = optionService;
        _mediator = mediator;
    }

    public async Task ResetToLandingAsync()
    {
        _paymentFlowSession.Reset();
        // Scanner keystrokes reach the controls again until the scanning page takes capture.
        _scannerInput.Mode = BarcodeScannerInputMode.PassThrough;

        // Read from the database on every reset, so a StartPage changed in settings applies at once.
        var startPage = (await _mediator.Send(new GetManagerSettingsQuery())).StartPage;

        // Resetting the stack also removes settings pages, which is how leaving settings returns.
        await MainThread.InvokeOnMainThreadAsync(() => startPage
            ? _navigationService.ResetAsync<LandingPageViewModel>()
            : _navigationService.ResetAsync<BarcodeScanningPageViewModel>());
    }

    /// <summary>
    /// The full reset run when settings are left: the settings saved there are reloaded first, so
    /// the terminal, printer, integration and price unit use them from the next customer on.
    /// </summary>
    public async Task ResetAsync()
    {
        await _optionService.ReloadAsync();
        await ResetToLandingAsync();
    }
}
