namespace Valtetec.Kiosk.Payment.PcPos.Transport;

/// <summary>
/// Represents a raw POS transport connection.
/// This abstraction hides the concrete networking implementation from provider logic.
/// </summary>
public interface IPcPosConnection : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Gets a value indicating whether the connection is currently open.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Opens the transport connection to the POS device.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token to observe while connecting.</param>
    Task ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes the transport connection to the POS device.
    /// </summary>
    Task DisconnectAsync();

    /// <summary>
    /// Writes a request packet to the POS device.
    /// </summary>
    /// <param name="data">The raw packet bytes to send.</param>
    /// <param name="cancellationToken">The cancellation token to observe while writing.</param>
    Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads an exact number of bytes from the POS device.
    /// </summary>
    /// <param name="length">The byte count to read.</param>
    /// <param name="cancellationToken">The cancellation token to observe while reading.</param>
    Task<byte[]> ReadExactAsync(int length, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads raw bytes until a provided completeness check succeeds.
    /// </summary>
    /// <param name="isComplete">The predicate used to determine when the accumulated buffer is complete.</param>
    /// <param name="maxBytes">The maximum number of bytes to accumulate while waiting for completion.</param>
    /// <param name="cancellationToken">The cancellation token to observe while reading.</param>
    Task<byte[]> ReadUntilAsync(
        Func<ReadOnlyMemory<byte>, bool> isComplete,
        int maxBytes,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads bytes until the stream remains idle for a configured interval, then returns the accumulated buffer.
    /// </summary>
    /// <param name="idleTimeout">The stream silence duration required before reading stops.</param>
    /// <param name="maxBytes">The maximum number of bytes to accumulate while waiting for idle.</param>
    /// <param name="cancellationToken">The cancellation token to observe while reading.</param>
    Task<byte[]> ReadUntilIdleAsync(
        TimeSpan idleTimeout,
        int maxBytes,
        CancellationToken cancellationToken = default);
}
