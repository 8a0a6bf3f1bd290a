/*
 * Shows the success page, starts a receipt print once, and resets the session after ten seconds of
 * inactivity without offering to continue it.
 */
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Payment.MAUI.Services;
using Valtetec.Kiosk.Common.Payment.MAUI.Views.Pages;

namespace Valtetec.Kiosk.Common.Payment.MAUI.ViewModels;

public partial class PaymentSuccessPageViewModel : TimedBaseViewModel<PaymentSuccessPage>
{
    private readonly IPaymentReceiptPrinter _receiptPrinter;
    private readonly PaymentOptions _options;
    /// <summary>
    /// Keeps the receipt from printing again when this instance loads a second time.
    /// </summary>
    private bool _printed;

    public PaymentSuccessPageViewModel(IPaymentReceiptPrinter receiptPrinter, PaymentOptions options)
    {
        _receiptPrinter = receiptPrinter;
        _options = options;
    }

    protected override TimeSpan InactivityTimeout => TimeSpan.FromSeconds(10);
    /// <summary>
    /// Opts out of the base class's continue-session prompt before the timeout.
    /// </summary>
    protected override bool ShouldShowContinueSessionPrompt => false;

    protected override Task OnTimedLoadedAsync()
    {
        if (_printed)
            return Task.CompletedTask;

        _printed = true;
        // The print is not awaited, so loading does not wait on the printer.
        _ = PrintReceiptAsync();
        return Task.CompletedTask;
    }

    protected override Task OnInactivityTimeoutAsync()
        => _options.TriggerResetAsync();

    private async Task PrintReceiptAsync()
    {
        try
        {
            // Passing CancellationToken.None lets printing run on after the page leaves, and the
            // empty catch keeps print failures from reaching the page.
            await _receiptPrinter.PrintAsync(CancellationToken.None);
        }
        catch
        {
        }
    }
}
