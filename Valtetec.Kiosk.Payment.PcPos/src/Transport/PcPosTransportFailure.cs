namespace Valtetec.Kiosk.Payment.PcPos.Transport;

/// <summary>
/// Normalized transport-level failure categories reported by <see cref="IPcPosConnection"/> implementations.
/// This keeps upper layers independent from the concrete networking stack used by the connection.
/// </summary>
public enum PcPosTransportFailure : byte
{
    /// <summary>
    /// Each group of ten covers one stage: connect, write, read, then connection state, with
    /// Disposed kept apart at 90.
    /// </summary>
    Unknown = 0,
    InvalidSettings = 1,
    ConnectTimeout = 10,
    ConnectFailed = 11,
    WriteTimeout = 20,
    WriteFailed = 21,
    ReadTimeout = 30,
    ReadFailed = 31,
    /// <summary>
    /// A read that ended before the expected bytes arrived, as opposed to a timeout or stream
    /// error.
    /// </summary>
    IncompleteResponse = 32,
    ResponseTooLarge = 33,
    Disconnected = 40,
    Disposed = 90
}
