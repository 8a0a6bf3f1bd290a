namespace Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad.Messages;

/// <summary>
/// The response codes used by Pasargad for payment-oriented flows.
/// </summary>
public static class PasargadResponseCodes
{
    /// <summary>
    /// Successful processing of the requested operation.
    /// </summary>
    public const int Success = 0;

    /// <summary>
    /// User cancelled the payment session.
    /// </summary>
    public const int UserCancelled = -1;

    /// <summary>
    /// The vendor payload failed validation.
    /// </summary>
    public const int InvalidRequestData = -2;

    /// <summary>
    /// The transaction was rejected because it is invalid.
    /// </summary>
    public const int InvalidTransaction = 12;

    /// <summary>
    /// The provided card is invalid.
    /// </summary>
    public const int InvalidCard = 14;

    /// <summary>
    /// The provided card is expired.
    /// </summary>
    public const int ExpiredCard = 33;

    /// <summary>
    /// The provided card PIN is invalid.
    /// </summary>
    public const int InvalidPin = 55;

    /// <summary>
    /// The transaction timed out before completion.
    /// </summary>
    public const int Timeout = 91;
}
