/*
 * Describes the result of one payment operation as an immutable record, built through three
 * factory methods that fix how the flags combine. Success and Failed both mark the outcome final
 * and differ in IsSuccessful and in the failure details they carry. Uncertain forces the state to
 * Uncertain, leaves IsFinal false and sets RequiresInquiry. Any other field, such as card, trace
 * or timing details, is added afterwards with an initializer or a with expression.
 */
using Valtetec.Kiosk.Common.Contracts.POS.Enums;

namespace Valtetec.Kiosk.Common.Contracts.POS.Models;

public sealed record PaymentOperationOutcome
{
    public PaymentOperationType OperationType { get; init; }

    public PaymentTransactionState State { get; init; }

    public PaymentFailureCategory FailureCategory { get; init; }

    public bool IsSuccessful { get; init; }

    public bool IsFinal { get; init; }

    public bool RequiresInquiry { get; init; }

    /// <summary>
    /// None of the factory methods below sets this or RequiresReversal, so both stay false unless a
    /// caller sets them explicitly.
    /// </summary>
    public bool RequiresFinalize { get; init; }

    public bool RequiresReversal { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null, so it is non-null even when the record is
    /// built without a factory.
    /// </summary>
    public string ProviderName { get; init; } = string.Empty;

    public string? ProviderResponseCode { get; init; }

    public string? ProviderMessage { get; init; }

    public string? TerminalId { get; init; }

    public string? TraceNumber { get; init; }

    public string? Rrn { get; init; }

    public string? MaskedCardNumber { get; init; }

    public long? Amount { get; init; }

    public TimeSpan? Elapsed { get; init; }

    public string? DeveloperMessage { get; init; }

    /// <summary>
    /// FailureCategory is set to None explicitly, and all provider codes, messages and card details
    /// stay null.
    /// </summary>
    public static PaymentOperationOutcome Success(
        PaymentOperationType operationType,
        PaymentTransactionState state,
        string providerName)
    {
        return new PaymentOperationOutcome
        {
            OperationType = operationType,
            State = state,
            ProviderName = providerName,
            IsSuccessful = true,
            IsFinal = true,
            FailureCategory = PaymentFailureCategory.None
        };
    }

    /// <summary>
    /// IsFinal is true here as in Success, so a failed outcome differs from a successful one only
    /// by IsSuccessful and FailureCategory. It differs from an uncertain one by IsFinal.
    /// </summary>
    public static PaymentOperationOutcome Failed(
        PaymentOperationType operationType,
        PaymentTransactionState state,
        PaymentFailureCategory failureCategory,
        string providerName,
        string? providerResponseCode = null,
        string? providerMessage = null,
        string? developerMessage = null)
    {
        return new PaymentOperationOutcome
        {
            OperationType = operationType,
            State = state,
            FailureCategory = failureCategory,
            ProviderName = providerName,
            ProviderResponseCode = providerResponseCode,
            ProviderMessage = providerMessage,
            DeveloperMessage = developerMessage,
            IsSuccessful = false,
            IsFinal = true
        };
    }

    /// <summary>
    /// Takes no state argument because the state is always Uncertain. This is the only factory that
    /// sets RequiresInquiry.
    /// </summary>
    public static PaymentOperationOutcome Uncertain(
        PaymentOperationType operationType,
        PaymentFailureCategory failureCategory,
        string providerName,
        string? providerResponseCode = null,
        string? providerMessage = null,
        string? developerMessage = null)
    {
        return new PaymentOperationOutcome
        {
            OperationType = operationType,
            State = PaymentTransactionState.Uncertain,
            FailureCategory = failureCategory,
            ProviderName = providerName,
            ProviderResponseCode = providerResponseCode,
            ProviderMessage = providerMessage,
            DeveloperMessage = developerMessage,
            IsSuccessful = false,
            IsFinal = false,
            RequiresInquiry = true
        };
    }
}
