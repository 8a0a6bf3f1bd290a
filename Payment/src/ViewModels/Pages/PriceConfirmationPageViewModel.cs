/*
 * Shows the barcode, order id and payable amount of the order held in the payment flow session so
 * the user can confirm it. With no order loaded, it clears the session and replaces itself with
 * the scanning page. Confirming moves on to the payment page, and cancelling clears the session
 * and goes back. After 30 seconds without activity, the app resets to its landing page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Payment.MAUI.ViewModels;
using Payment.Services.Flow;
using Payment.Views.Pages;

namespace Payment.ViewModels.Pages;

public partial class PriceConfirmationPageViewModel : TimedBaseViewModel<PriceConfirmationPage>
{
    private readonly IPaymentFlowSession _paymentFlowSession;
    private readonly INavigationService _navigationService;
    private readonly IPaymentAppResetService _paymentAppResetService;
    private readonly IOptionService _optionService;

    [ObservableProperty]
    private string _barcode;

    [ObservableProperty]
    private string _orderId;

    [ObservableProperty]
    private string _payableAmount;

    public PriceConfirmationPageViewModel(
        IPaymentFlowSession paymentFlowSession,
        INavigationService navigationService,
        IPaymentAppResetService paymentAppResetService,
        IOptionService optionService)
    {
        _paymentFlowSession = paymentFlowSession;
        _navigationService = navigationService;
        _paymentAppResetService = paymentAppResetService;
        _optionService = optionService;

        // "-" is shown until loading fills the fields, and it stays for any value that is missing.
        _barcode = "-";
        _orderId = "-";
        _payableAmount = "-";
    }

    protected override TimeSpan InactivityTimeout => TimeSpan.FromSeconds(30);

    protected override Task OnInactivityTimeoutAsync()
        => _paymentAppResetService.ResetToLandingAsync();

    protected override async Task OnTimedLoadedAsync()
    {
        var order = _paymentFlowSession.CurrentOrder;

        // This page has nothing to show without an order. The session is cleared and the page is
        // replaced, not pushed.
        if (order is null)
        {
            _paymentFlowSession.Reset();
            await _navigationService.ReplaceAsync<BarcodeScanningPageViewModel>();
            return;
        }

        Barcode = _paymentFlowSession.Barcode ?? "-";
        OrderId = string.IsNullOrWhiteSpace(order.OrderId) ? "-" : order.OrderId;
        // A payable amount set on the session wins over the order's own amount. If the session
        // value is null, the order's amount, e.g. 1250000, is formatted instead.
        PayableAmount = FormatAmount(_paymentFlowSession.PayableAmount ?? order.PayableAmount);
    }

    [RelayCommand]
    private async Task ConfirmPaymentAsync()
    {
        // The session is left as it is here, unlike in CancelAsync.
        await _navigationService.GoToAsync<PaymentPageViewModel>();
    }

    [RelayCommand]
    private async Task CancelAsync()
    {
        // The barcode and order are cleared before going back.
        _paymentFlowSession.Reset();
        await _navigationService.BackAsync();
    }

    /// <summary>
    /// Zero or negative amounts show "-"; otherwise digits are grouped with no decimals, e.g.
    /// 1250000 becomes "1,250,000 ریال" under a culture that uses commas, or تومان when the manager's
    /// price unit says so, as on the payment page.
    /// </summary>
    private string FormatAmount(decimal amount)
        => amount <= 0
            ? "-"
            : $"{amount:N0} {(_optionService.Settings.ManagerSettings.PriceUnit == PriceUnitType.TOMAN ? "تومان" : "ریال")}";
}
