/*
 * Runs one payment on the payment page and routes to the success or failure page according to its
 * result. On first load it shows the flow's DisplayAmount and starts ExecutePaymentAsync in the
 * background with a token from _paymentCancellation. Unloading cancels that token. The back
 * command and the sixty-second inactivity timeout also cancel it, then ask the flow itself to
 * cancel and call the options' reset. A cancelled payment navigates nowhere, while any other
 * exception leads to the failure page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Payment.MAUI.Services;
using Valtetec.Kiosk.Common.Payment.MAUI.Views.Pages;

namespace Valtetec.Kiosk.Common.Payment.MAUI.ViewModels;

public partial class PaymentPageViewModel : TimedBaseViewModel<PaymentPage>
{
    private readonly INavigationService _navigation;
    private readonly IPaymentPageFlow _paymentPageFlow;
    private readonly PaymentOptions _options;
    /// <summary>
    /// Token source for the running payment; it is null before load and after unload.
    /// </summary>
    private CancellationTokenSource? _paymentCancellation;
    /// <summary>
    /// Set on first load and never cleared, so later loads of this instance start no second
    /// payment.
    /// </summary>
    private bool _started;

    [ObservableProperty]
    private string _payableAmount = "-";
    [ObservableProperty]
    private string _statusMessage = "لطفا کارت را بکشید...";

    public PaymentPageViewModel(INavigationService navigation, IPaymentPageFlow paymentPageFlow, PaymentOptions options)
    {
        _navigation = navigation;
        _paymentPageFlow = paymentPageFlow;
        _options = options;
    }

    protected override TimeSpan InactivityTimeout => TimeSpan.FromSeconds(60);

    protected override Task OnTimedLoadedAsync()
    {
        if (_started)
            return Task.CompletedTask;

        _started = true;
        PayableAmount = _paymentPageFlow.DisplayAmount;
        _paymentCancellation = new CancellationTokenSource();
        _ = RunPaymentAsync(_paymentCancellation.Token);
        return Task.CompletedTask;
    }

    protected override async Task OnTimedUnloadedAsync()
    {
        if (_paymentCancellation is not null)
            await _paymentCancellation.CancelAsync();

        _paymentCancellation?.Dispose();
        _paymentCancellation = null;
    }

    protected override async Task OnInactivityTimeoutAsync()
    {
        if (_paymentCancellation is not null)
            await _paymentCancellation.CancelAsync();

        // The flow is told to cancel with CancellationToken.None, so that call itself cannot be
        // aborted before the session resets.
        await _paymentPageFlow.CancelAsync(CancellationToken.None);

        await _options.TriggerResetAsync();
    }

    private async Task RunPaymentAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation from unload, back or timeout ends here silently, because those paths
            // reset or leave on their own; any other exception shows the failure page.
            var result = await _paymentPageFlow.ExecutePaymentAsync(cancellationToken);

            if (result.GoToSuccessPage)
                await _navigation.GoToAsync<PaymentSuccessPageViewModel>();
            else
                await _navigation.GoToAsync<PaymentFailurePageViewModel>();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            await _navigation.GoToAsync<PaymentFailurePageViewModel>();
        }
    }

    [RelayCommand]
    private async Task OnBack()
    {
        if (_paymentCancellation is not null)
            await _paymentCancellation.CancelAsync();

        // Follows the same order as the timeout: stop the local wait, cancel the flow, then reset.
        await _paymentPageFlow.CancelAsync(CancellationToken.None);

        await _options.TriggerResetAsync();
    }
}
