namespace Valtetec.Kiosk.Payment.PcPos.Providers.Saman.Internals;

/// <summary>
/// Normalized protocol-side failures raised before a terminal response can be printed by upper layers.
/// </summary>
public enum SamanProtocolFailure : byte
{
    /// <summary>
    /// Validation failures use 1-5; MAC, packet and parse stages each take a separate band of ten.
    /// </summary>
    Unknown = 0,
    InvalidRequest = 1,
    InvalidAmount = 2,
    InvalidIdentifier = 3,
    UnsupportedPaymentMode = 4,
    UnsupportedAccountRoutingMode = 5,
    MacGenerationFailed = 20,
    PacketBuildFailed = 30,
    ResponseParseFailed = 40,
    DisposeFailed = 50
}
