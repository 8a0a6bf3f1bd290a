/*
 * Sends raw print data to a network printer over one TCP socket, with connect, disconnect and
 * write serialized by a single semaphore so they never overlap. ConnectAsync keeps a live socket
 * or replaces a stale one, and WriteAsync needs a prior successful connect, then pushes the whole
 * buffer and flushes it. Connect and write each link a timeout to the caller's token, and an
 * exception filter tells a timeout apart from caller cancellation. Other failures are logged and
 * rethrown as PrinterException with a code, and a failed or timed-out write tears the socket down,
 * so later writes report not connected until ConnectAsync runs again.
 */
using System.Net.Sockets;

using Microsoft.Extensions.Logging;

using Valtetec.Kiosk.Print.Errors;
using Valtetec.Kiosk.Print.Interfaces;

namespace Valtetec.Kiosk.Print.Connections.TCPIP;

public sealed class TcpPrinterConnection : IPrinterConnection
{
    /// <summary>
    /// Connect waits at most 5 s; the 10 s write limit is applied both as the socket's send and
    /// receive timeout (10000 ms) and as the deadline for the async write and flush.
    /// </summary>
    private static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DefaultWriteTimeout = TimeSpan.FromSeconds(10);

    private readonly string _host;
    private readonly int _port;
    private readonly ILogger<TcpPrinterConnection> _logger;
    /// <summary>
    /// Binary lock (one holder at a time) shared by connect, disconnect and write, so only one of
    /// them touches _client and _stream at once.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);

    /// <summary>
    /// Both are set together only after a successful connect and cleared together by CloseClient;
    /// either being null counts as disconnected.
    /// </summary>
    private TcpClient? _client;
    private NetworkStream? _stream;
    private bool _disposed;

    public TcpPrinterConnection(string host, int port, ILogger<TcpPrinterConnection> logger)
    {
        // Host is checked before trimming, so "   " is rejected here while " printer " is accepted
        // and stored as "printer".
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new PrinterException(PrinterErrorCode.TcpInvalidEndpoint, "TCP printer host/IP address is required.");
        }

        // Port 0 or 70000 is rejected with TcpInvalidEndpoint; both endpoint checks run before the
        // null-logger check.
        if (port is < 1 or > 65535)
        {
            throw new PrinterException(PrinterErrorCode.TcpInvalidEndpoint, $"TCP printer port '{port}' is invalid. Valid range is 1-65535.");
        }

        _host = host.Trim();
        _port = port;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<bool> ConnectAsync(CancellationToken token = default)
    {
        ThrowIfDisposed();

        _logger.LogInformation(
            "TCP printer connect requested. Host={Host}, Port={Port}",
            _host,
            _port);

        // Awaited outside the try, so a cancelled wait never reaches the finally and releases a
        // lock it did not take.
        await _connectionLock.WaitAsync(token);

        try
        {
            // An existing live socket is kept and reported as success without reconnecting.
            if (IsConnected())
            {
                _logger.LogInformation(
                    "TCP printer is already connected. Host={Host}, Port={Port}",
                    _host,
                    _port);

                return true;
            }

            // Drops a socket that exists but failed the liveness check, for example after the
            // printer closed its end.
            CloseClient();

            // Fires when either the caller's token is cancelled or 5 s pass, whichever comes
            // first.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeoutCts.CancelAfter(DefaultConnectTimeout);

            var client = new TcpClient
            {
                NoDelay = true,
                SendTimeout = (int)DefaultWriteTimeout.TotalMilliseconds,
                ReceiveTimeout = (int)DefaultWriteTimeout.TotalMilliseconds
            };

            // The new client is stored only after connect succeeds, so on failure it is disposed
            // here and the fields stay null.
            try
            {
                await client.ConnectAsync(_host, _port, timeoutCts.Token);
            }
            catch
            {
                client.Dispose();
                throw;
            }

            _client = client;
            _stream = client.GetStream();

            _logger.LogInformation(
                "TCP printer connected. Host={Host}, Port={Port}",
                _host,
                _port);

            // Every successful path returns true; failures surface as exceptions, never as false.
            return true;
        }
        catch (OperationCanceledException ex) when (!token.IsCancellationRequested)
        {
            // The caller's token is not cancelled, so the cancellation came from the 5 s timer and
            // is reported as ConnectionTimeout; if both fired, the caller-cancellation branch
            // below handles it instead.
            _logger.LogError(
                ex,
                "TCP printer connect timed out. Host={Host}, Port={Port}, TimeoutMs={TimeoutMs}",
                _host,
                _port,
                DefaultConnectTimeout.TotalMilliseconds);

            throw new PrinterException(
                PrinterErrorCode.ConnectionTimeout,
                $"TCP printer connection timed out. Host={_host}, Port={_port}.",
                ex);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation is rethrown unchanged rather than wrapped.
            _logger.LogWarning(
                "TCP printer connect was cancelled. Host={Host}, Port={Port}",
                _host,
                _port);

            throw;
        }
        catch (Exception ex)
        {
            // Any other error, such as a refused connection, becomes TcpConnectionFailed with the
            // original as inner exception.
            _logger.LogError(
                ex,
                "TCP printer connect failed. Host={Host}, Port={Port}",
                _host,
                _port);

            throw new PrinterException(
                PrinterErrorCode.TcpConnectionFailed,
                $"Failed to connect to TCP printer. Host={_host}, Port={_port}.",
                ex);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        ThrowIfDisposed();

        _logger.LogInformation(
            "TCP printer disconnect requested. Host={Host}, Port={Port}",
            _host,
            _port);

        // Takes no token, so it waits for any in-flight connect or write to finish before closing.
        await _connectionLock.WaitAsync();

        try
        {
            // Also succeeds when nothing is connected, since CloseClient tolerates null fields.
            CloseClient();

            _logger.LogInformation(
                "TCP printer disconnected. Host={Host}, Port={Port}",
                _host,
                _port);

            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "TCP printer disconnect failed. Host={Host}, Port={Port}",
                _host,
                _port);

            throw new PrinterException(
                PrinterErrorCode.DisconnectFailed,
                $"Failed to disconnect TCP printer. Host={_host}, Port={_port}.",
                ex);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    public async Task WriteAsync(byte[] data, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        ArgumentNullException.ThrowIfNull(data);

        // An empty buffer returns before taking the lock, so it succeeds even when not connected.
        if (data.Length == 0)
        {
            return;
        }

        await _connectionLock.WaitAsync(cancellationToken);

        try
        {
            // Writes never connect on their own; ConnectAsync must have succeeded first.
            if (!IsConnected())
            {
                throw new PrinterException(
                    PrinterErrorCode.PrinterNotConnected,
                    $"TCP printer is not connected. Host={_host}, Port={_port}.");
            }

            var stream = _stream;
            if (stream == null)
            {
                throw new PrinterException(
                    PrinterErrorCode.PrinterNotConnected,
                    $"TCP printer stream is not available. Host={_host}, Port={_port}.");
            }

            _logger.LogDebug(
                "TCP printer write started. Host={Host}, Port={Port}, Bytes={ByteCount}",
                _host,
                _port,
                data.Length);

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(DefaultWriteTimeout);

            // The whole buffer is written and then flushed under one 10 s deadline shared by both
            // calls.
            await stream.WriteAsync(data.AsMemory(0, data.Length), timeoutCts.Token);
            await stream.FlushAsync(timeoutCts.Token);

            _logger.LogDebug(
                "TCP printer write completed. Host={Host}, Port={Port}, Bytes={ByteCount}",
                _host,
                _port,
                data.Length);

            return;
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The socket is dropped so later writes fail as not connected until ConnectAsync runs
            // again.
            CloseClient();

            _logger.LogError(
                ex,
                "TCP printer write timed out. Host={Host}, Port={Port}, Bytes={ByteCount}, TimeoutMs={TimeoutMs}",
                _host,
                _port,
                data.Length,
                DefaultWriteTimeout.TotalMilliseconds);

            throw new PrinterException(
                PrinterErrorCode.TcpWriteFailed,
                $"TCP printer write timed out. Host={_host}, Port={_port}, Bytes={data.Length}.",
                ex);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation leaves the socket open and rethrows as is.
            _logger.LogWarning(
                "TCP printer write was cancelled. Host={Host}, Port={Port}, Bytes={ByteCount}",
                _host,
                _port,
                data.Length);

            throw;
        }
        catch (PrinterException)
        {
            // Keeps the not-connected errors thrown above from being wrapped as TcpWriteFailed or
            // closing the client.
            throw;
        }
        catch (Exception ex)
        {
            // Other I/O errors also drop the socket before being wrapped as TcpWriteFailed.
            CloseClient();

            _logger.LogError(
                ex,
                "TCP printer write failed. Host={Host}, Port={Port}, Bytes={ByteCount}",
                _host,
                _port,
                data.Length);

            throw new PrinterException(
                PrinterErrorCode.TcpWriteFailed,
                $"Failed to write to TCP printer. Host={_host}, Port={_port}, Bytes={data.Length}.",
                ex);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Counts as connected only when both fields are set, the client reports Connected, and the
    /// socket is not readable with nothing to read.
    /// </summary>
    private bool IsConnected()
    {
        if (_client == null || _stream == null)
        {
            return false;
        }

        try
        {
            if (!_client.Connected)
            {
                return false;
            }

            var socket = _client.Client;

            // Poll with 0 microseconds returns at once; readable with 0 bytes available means the
            // peer closed the connection, so that is disconnected, while readable with pending
            // bytes still counts as connected.
            return !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
        }
        catch
        {
            // Any exception from the probe, such as on a disposed socket, is treated as
            // disconnected.
            return false;
        }
    }

    /// <summary>
    /// Each disposal step is isolated so a failure in one still runs the next, and the finally
    /// always nulls both fields.
    /// </summary>
    private void CloseClient()
    {
        try
        {
            _stream?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "TCP printer stream dispose failed during cleanup.");
        }

        try
        {
            _client?.Close();
            _client?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "TCP printer client dispose failed during cleanup.");
        }
        finally
        {
            _stream = null;
            _client = null;
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(TcpPrinterConnection));
        }
    }

    /// <summary>
    /// Calling it again does nothing; the flag is set first so any later public call throws
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        _logger.LogInformation(
            "TCP printer connection dispose requested. Host={Host}, Port={Port}",
            _host,
            _port);

        try
        {
            CloseClient();

            _logger.LogInformation(
                "TCP printer connection disposed. Host={Host}, Port={Port}",
                _host,
                _port);
        }
        finally
        {
            // The semaphore is disposed even if closing or logging throws.
            _connectionLock.Dispose();
        }
    }
}
