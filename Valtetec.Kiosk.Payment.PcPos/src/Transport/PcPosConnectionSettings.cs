namespace Valtetec.Kiosk.Payment.PcPos.Transport;

/// <summary>
/// Represents transport-level configuration for the direct POS TCP connection.
/// </summary>
public sealed record PcPosConnectionSettings
{
    /// <summary>
    /// Gets the POS device IP address or hostname.
    /// </summary>
    public required string Host { get; init; }

    /// <summary>
    /// Gets the POS device TCP port.
    /// </summary>
    public required int Port { get; init; }

    /// <summary>
    /// Gets the maximum time allowed to establish the TCP connection.
    /// </summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Gets the maximum time allowed to wait for a POS response.
    /// </summary>
    public TimeSpan ReadTimeout { get; init; } = TimeSpan.FromSeconds(65);

    /// <summary>
    /// Gets the maximum time allowed to write a POS request.
    /// </summary>
    public TimeSpan WriteTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Gets the socket receive buffer size in bytes.
    /// </summary>
    public int ReceiveBufferSize { get; init; } = 8192;

    /// <summary>
    /// Gets the maximum accepted response size in bytes.
    /// </summary>
    public int MaxResponseBytes { get; init; } = 8192;

    /// <summary>
    /// Gets a value indicating whether Nagle's algorithm should be disabled.
    /// </summary>
    public bool NoDelay { get; init; } = true;

    /// <summary>
    /// Validates that the connection settings are usable.
    /// </summary>
    public void Validate()
    {
        // Whitespace-only hosts are rejected as well as null or empty ones; the host text is not
        // otherwise parsed here, so a malformed address fails only when the connection is
        // attempted.
        if (string.IsNullOrWhiteSpace(Host))
            throw new PcPosTransportException(PcPosTransportFailure.InvalidSettings, "PcPos host/IP address is required.");

        // Port 0 is rejected because a client cannot connect to it, and 65535 is the largest TCP
        // port number.
        if (Port <= 0 || Port > 65535)
            throw new PcPosTransportException(PcPosTransportFailure.InvalidSettings, "PcPos port must be between 1 and 65535.");

        // A zero or negative timeout would either fail immediately or be read as no limit by some
        // socket APIs, so only positive durations are accepted.
        if (ConnectTimeout <= TimeSpan.Zero)
            throw new PcPosTransportException(PcPosTransportFailure.InvalidSettings, "PcPos connect timeout must be greater than zero.");

        if (ReadTimeout <= TimeSpan.Zero)
            throw new PcPosTransportException(PcPosTransportFailure.InvalidSettings, "PcPos read timeout must be greater than zero.");

        if (WriteTimeout <= TimeSpan.Zero)
            throw new PcPosTransportException(PcPosTransportFailure.InvalidSettings, "PcPos write timeout must be greater than zero.");

        // Sizes are checked only for being positive; there is no upper bound and no requirement
        // that the buffer be at least as large as MaxResponseBytes.
        if (ReceiveBufferSize <= 0)
            throw new PcPosTransportException(PcPosTransportFailure.InvalidSettings, "PcPos receive buffer size must be greater than zero.");

        if (MaxResponseBytes <= 0)
            throw new PcPosTransportException(PcPosTransportFailure.InvalidSettings, "PcPos max response bytes must be greater than zero.");
    }
}
