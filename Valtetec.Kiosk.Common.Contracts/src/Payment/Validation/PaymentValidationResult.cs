using System;
using System.Collections.Generic;

namespace Valtetec.Kiosk.Common.Contracts.Payment.Validation;

/// <summary>
/// Represents the result of validating payment amounts against POS rules.
/// </summary>
public sealed record PaymentValidationResult
{
    /// <summary>
    /// Gets a value indicating whether the payment state satisfies all configured validation rules.
    /// </summary>
    public bool IsValid => Errors.Count == 0;

    /// <summary>
    /// Gets validation errors associated with the payment amounts.
    /// </summary>
    public IReadOnlyList<PaymentValidationError> Errors { get; init; } = Array.Empty<PaymentValidationError>();

    /// <summary>
    /// Gets the calculated total payment amount.
    /// </summary>
    public long TotalAmount { get; init; }

    /// <summary>
    /// Creates a successful validation result.
    /// </summary>
    /// <param name="totalAmount">Total calculated payment amount.</param>
    /// <returns>A valid payment validation result.</returns>
    public static PaymentValidationResult Success(long totalAmount) =>
        new()
        {
            TotalAmount = totalAmount,
            Errors = Array.Empty<PaymentValidationError>()
        };

    /// <summary>
    /// Creates a failed validation result with the supplied errors.
    /// </summary>
    /// <param name="errors">Validation errors to report.</param>
    /// <returns>An invalid payment validation result.</returns>
    public static PaymentValidationResult Failed(params PaymentValidationError[] errors) =>
        new()
        {
            TotalAmount = 0,
            Errors = errors
        };

    /// <summary>
    /// Creates a failed validation result with the supplied errors.
    /// </summary>
    /// <param name="errors">Validation errors to report.</param>
    /// <returns>An invalid payment validation result.</returns>
    public static PaymentValidationResult Failed(IReadOnlyList<PaymentValidationError> errors) =>
        new()
        {
            TotalAmount = 0,
            Errors = errors
        };
}
