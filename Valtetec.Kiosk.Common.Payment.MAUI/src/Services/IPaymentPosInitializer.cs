/*
 * Contract with one awaitable setup step, EnsureInitializedAsync, which takes no cancellation
 * token.
 */
namespace Valtetec.Kiosk.Common.Payment.MAUI.Services;

public interface IPaymentPosInitializer
{
    Task EnsureInitializedAsync();
}
