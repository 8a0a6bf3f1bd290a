namespace Valtetec.Kiosk.Common.Contracts.Payment;

/// <summary>
/// None is zero, the value an unset field takes, and means no identifier is sent.
/// </summary>
public enum PaymentIdentifierMode : byte
{
    None = 0,

    /// <summary>
    /// Treasury transaction reference.
    /// Length is usually 22.
    /// Format: 4-digit Treasury code + 14-digit date + random/control part.
    /// </summary>
    TreasuryIdentifier = 1
}
