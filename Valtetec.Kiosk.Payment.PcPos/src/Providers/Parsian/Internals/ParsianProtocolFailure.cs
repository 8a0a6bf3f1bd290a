namespace Valtetec.Kiosk.Payment.PcPos.Providers.Parsian.Internals;

/// <summary>
/// Normalized protocol-side failures raised before a printable vendor response can be produced.
/// </summary>
internal enum ParsianProtocolFailure : byte
{
    /// <summary>
    /// Values are spaced into groups, leaving room to add related failures without renumbering.
    /// </summary>
    Unknown = 0,
    InvalidRequest = 1,
    InvalidAmount = 2,
    InvalidIdentifier = 3,
    UnsupportedPaymentMode = 4,
    UnsupportedAccountRoutingMode = 5,
    UnsupportedIdentifierMode = 6,
    /// <summary>
    /// Build and parse failures sit in their own ranges apart from request validation.
    /// </summary>
    PacketBuildFailed = 10,
    ResponseParseFailed = 20
}
