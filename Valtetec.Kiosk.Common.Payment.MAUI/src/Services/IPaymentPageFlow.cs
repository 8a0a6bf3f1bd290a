/*
 * Contract the payment page uses to show an amount, run a payment and cancel it.
 */
namespace Valtetec.Kiosk.Common.Payment.MAUI.Services;

public interface IPaymentPageFlow
{
    string DisplayAmount { get; }

    Task<PaymentPageFlowResult> ExecutePaymentAsync(CancellationToken token);

    Task CancelAsync(CancellationToken token);
}
