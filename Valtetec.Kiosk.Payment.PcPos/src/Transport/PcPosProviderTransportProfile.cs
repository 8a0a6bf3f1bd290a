namespace Valtetec.Kiosk.Payment.PcPos.Transport;

/// <summary>
/// Represents default transport timing and socket behavior for a POS provider.
/// </summary>
public sealed record PcPosProviderTransportProfile
{
    /// <summary>
    /// Gets the default connection timeout.
    /// </summary>
    public required TimeSpan ConnectTimeout { get; init; }

    /// <summary>
    /// Gets the default POS response timeout.
    /// </summary>
    public required TimeSpan ReadTimeout { get; init; }

    /// <summary>
    /// Gets the default request write timeout.
    /// </summary>
    public required TimeSpan WriteTimeout { get; init; }

    /// <summary>
    /// Gets the default socket receive buffer size.
    /// </summary>
    public required int ReceiveBufferSize { get; init; }

    /// <summary>
    /// Gets the maximum accepted response size.
    /// </summary>
    public required int MaxResponseBytes { get; init; }

    /// <summary>
    /// Gets a value indicating whether Nagle's algorithm should be disabled.
    /// </summary>
    public bool NoDelay { get; init; } = true;
}
