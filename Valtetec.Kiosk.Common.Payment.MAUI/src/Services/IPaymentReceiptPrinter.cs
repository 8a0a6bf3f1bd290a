/*
 * Contract for printing a receipt; the success page awaits it once with CancellationToken.None.
 */
namespace Valtetec.Kiosk.Common.Payment.MAUI.Services;

public interface IPaymentReceiptPrinter
{
    Task PrintAsync(CancellationToken token);
}
