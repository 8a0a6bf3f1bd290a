namespace Valtetec.Kiosk.Common.Contracts.Payment.Validation;

/// <summary>
/// Describes a single user-facing payment validation error.
/// </summary>
public sealed record PaymentValidationError
{
    /// <summary>
    /// Gets the stable machine-readable error code.
    /// </summary>
    public required string Code { get; init; }

    /// <summary>
    /// Gets the human-readable error message.
    /// </summary>
    public required string Message { get; init; }

    /// <summary>
    /// Gets an optional field or property name associated with the validation error.
    /// </summary>
    public string? FieldName { get; init; }
}
