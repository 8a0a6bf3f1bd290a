/*
 * Receipt printer that prints nothing and returns an already completed task.
 */
namespace Valtetec.Kiosk.Common.Payment.MAUI.Services;

public sealed class NoOpPaymentReceiptPrinter : IPaymentReceiptPrinter
{
    public Task PrintAsync(CancellationToken token)
        => Task.CompletedTask;
}
