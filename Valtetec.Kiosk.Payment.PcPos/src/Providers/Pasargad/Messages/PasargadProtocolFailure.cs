namespace Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad.Messages;

/// <summary>
/// Normalized protocol-side failures raised before a printable vendor response can be produced.
/// </summary>
public enum PasargadProtocolFailure : byte
{
    /// <summary>
    /// Values 1-7 are input and framing checks; build and parse failures start at 10.
    /// </summary>
    Unknown = 0,
    InvalidJson = 1,
    InvalidFrame = 2,
    InvalidLength = 3,
    InvalidMac = 4,
    InvalidRequest = 5,
    InvalidAmount = 6,
    UnsupportedPaymentMode = 7,
    PacketBuildFailed = 10,
    ResponseParseFailed = 11,
    BufferNotValid = 12,
    InvalidMessageStructure = 13
}
