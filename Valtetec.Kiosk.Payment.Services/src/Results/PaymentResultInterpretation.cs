/*
 * Holds the result of reading a sale response: a status text, flags telling the caller whether to
 * finalize, reverse or inquire, and the transaction state and failure category.
 */
using Valtetec.Kiosk.Common.Contracts.POS.Enums;

namespace Valtetec.Kiosk.Payment.Services.Results;

internal sealed record PaymentResultInterpretation
{
    public required string Status { get; init; }

    public required bool IsProviderSuccess { get; init; }

    public required bool IsFinal { get; init; }

    public required bool RequiresFinalize { get; init; }

    public required bool RequiresReversal { get; init; }

    public required bool RequiresInquiry { get; init; }

    public required PaymentTransactionState TransactionState { get; init; }

    public required PaymentFailureCategory FailureCategory { get; init; }

    public string? DeveloperMessage { get; init; }
}
