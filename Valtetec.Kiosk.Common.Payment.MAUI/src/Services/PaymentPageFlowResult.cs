/*
 * Outcome of a payment flow, where GoToSuccessPage picks the success or failure page and an
 * optional message rides along; Success and Failure are shorthands that set the flag to true or
 * false.
 */
namespace Valtetec.Kiosk.Common.Payment.MAUI.Services;

public sealed record PaymentPageFlowResult(bool GoToSuccessPage, string? Message = null)
{
    public static PaymentPageFlowResult Success(string? message = null) => new(true, message);

    public static PaymentPageFlowResult Failure(string? message = null) => new(false, message);
}
