/*
 * Drives a receipt printer over an IPrinterConnection by sending ESC/POS byte commands. It sends
 * text, cut commands and images, and it decodes, resizes and thresholds images into 1-bit raster
 * bands. Every public operation except Dispose first checks disposal, then holds a single
 * semaphore for its whole run, so operations never interleave on the wire. A private connected
 * flag gates printing: ConnectAsync sets it, and DisconnectAsync, Dispose and any write failure
 * clear it. After a failure the caller must connect again. Failures reach callers as
 * PrinterException with an error code; cancellation passes through unwrapped.
 */
using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Common.Contracts.Print.Interfaces;
using Valtetec.Kiosk.Print.Errors;
using Valtetec.Kiosk.Print.Interfaces;
using SkiaSharp;
using System.Text;

namespace Valtetec.Kiosk.Print.Providers.EscPos;

public sealed class EscPosPrinterService : IPrinterService, IDisposable
{
    /// <summary>
    /// Upper bound on rows per raster packet; an image of 600 rows is sent as bands of 256, 256 and
    /// 88 rows.
    /// </summary>
    private const int MaxRasterChunkHeight = 256;

    private readonly IPrinterConnection _connection;
    private readonly ILogger<EscPosPrinterService> _logger;
    /// <summary>
    /// Taken by each public operation for its whole body; the private helpers assume the caller
    /// already holds it.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);

    /// <summary>
    /// Tracks what this service believes about the link, not a live check; it is set only by
    /// ConnectAsync and cleared on disconnect, dispose or any failed write.
    /// </summary>
    private bool _isConnected;
    private bool _disposed;

    public EscPosPrinterService(
        IPrinterConnection connection,
        ILogger<EscPosPrinterService> logger)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns true at once if already connected. Otherwise it opens the connection and sends
    /// Initialize. It returns false when the connection reports failure, and throws
    /// PrinterException for any other failure.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        _logger.LogInformation("ESC/POS printer connect requested.");

        // Awaited outside the try, so a cancellation while waiting never reaches the finally that
        // releases a lock it never acquired.
        await _operationLock.WaitAsync(cancellationToken);

        try
        {
            if (_isConnected)
            {
                _logger.LogInformation("ESC/POS printer is already connected.");
                return true;
            }

            var connected = await _connection.ConnectAsync(cancellationToken);

            if (!connected)
            {
                _isConnected = false;
                _logger.LogWarning("ESC/POS printer connection returned false.");
                return false;
            }

            // Set before the Initialize write so that MarkConnectionLost, which does nothing while
            // the flag is false, logs the lost connection if that write fails.
            _isConnected = true;

            try
            {
                // Writes straight to the connection instead of through WriteAsync, so the raw
                // failure lands in the catch below and is wrapped only once; a cancellation here
                // is also caught there and becomes WriteFailed.
                await _connection.WriteAsync(EscPosCommands.Initialize, cancellationToken);
            }
            catch (Exception ex)
            {
                MarkConnectionLost("Initialize", ex);

                try
                {
                    // Best-effort close: a disconnect error is logged and swallowed so the
                    // initialization failure stays the exception the caller sees.
                    await _connection.DisconnectAsync();
                }
                catch (Exception disconnectEx)
                {
                    _logger.LogWarning(
                        disconnectEx,
                        "ESC/POS printer disconnect after failed initialize also failed.");
                }

                throw new PrinterException(
                    PrinterErrorCode.WriteFailed,
                    "ESC/POS printer connected, but initialization command failed.",
                    ex);
            }

            _logger.LogInformation("ESC/POS printer connected and initialized.");
            return true;
        }
        catch (OperationCanceledException)
        {
            _isConnected = false;
            _logger.LogWarning("ESC/POS printer connect was cancelled.");
            throw;
        }
        catch (PrinterException)
        {
            // Rethrown unchanged so the WriteFailed from initialization is not rewrapped as
            // ConnectionFailed by the general catch.
            _isConnected = false;
            throw;
        }
        catch (Exception ex)
        {
            _isConnected = false;
            _logger.LogError(ex, "ESC/POS printer connect failed.");

            throw new PrinterException(
                PrinterErrorCode.ConnectionFailed,
                "Failed to connect ESC/POS printer.",
                ex);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Takes no cancellation token, so it waits for any running operation to finish before closing.
    /// </summary>
    public async Task DisconnectAsync()
    {
        ThrowIfDisposed();

        _logger.LogInformation("ESC/POS printer disconnect requested.");

        await _operationLock.WaitAsync();

        try
        {
            await _connection.DisconnectAsync();

            _logger.LogInformation("ESC/POS printer disconnected.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ESC/POS printer disconnect failed.");

            throw new PrinterException(
                PrinterErrorCode.DisconnectFailed,
                "Failed to disconnect ESC/POS printer.",
                ex);
        }
        finally
        {
            // Cleared whether or not the disconnect succeeded, so after a failed disconnect the
            // service still requires ConnectAsync before printing.
            _isConnected = false;
            _operationLock.Release();
        }
    }

    public async Task PrintTextAsync(string text)
    {
        ThrowIfDisposed();

        // Null or whitespace-only text returns before the lock and the connection check, so it is
        // a silent no-op even when disconnected.
        if (string.IsNullOrWhiteSpace(text))
        {
            _logger.LogWarning("ESC/POS text print skipped because text is empty.");
            return;
        }

        _logger.LogInformation(
            "ESC/POS text print requested. Length={TextLength}",
            text.Length);

        await _operationLock.WaitAsync();

        try
        {
            // Throws PrinterException, which the first catch passes through without a second
            // wrapper.
            EnsureConnected();

            // A platform newline is appended and the whole string is sent as UTF-8 bytes; "Hi"
            // becomes 2 bytes plus 1 or 2 newline bytes.
            var data = Encoding.UTF8.GetBytes(text + Environment.NewLine);

            await WriteAsync(data);

            _logger.LogInformation(
                "ESC/POS text print completed. Bytes={ByteCount}",
                data.Length);
        }
        catch (PrinterException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ESC/POS text print failed.");

            throw new PrinterException(
                PrinterErrorCode.WriteFailed,
                "Failed to print ESC/POS text.",
                ex);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async Task PrintBitmapAsync(
        byte[] imageBytes,
        int width,
        int height)
    {
        ThrowIfDisposed();

        ArgumentNullException.ThrowIfNull(imageBytes);

        if (imageBytes.Length == 0)
            throw new PrinterException(
                PrinterErrorCode.InvalidImageData,
                "Cannot print bitmap because image data is empty.");

        // Height is not validated: zero or negative means derive it from the aspect ratio during
        // resize.
        if (width <= 0)
            throw new PrinterException(
                PrinterErrorCode.InvalidConfiguration,
                $"Cannot print bitmap because target width '{width}' is invalid.");

        _logger.LogInformation(
            "ESC/POS bitmap print requested. ImageBytes={ImageBytes}, TargetWidth={TargetWidth}, TargetHeight={TargetHeight}",
            imageBytes.Length,
            width,
            height);

        await _operationLock.WaitAsync();

        try
        {
            EnsureConnected();

            // Decoding and pixel conversion run on the thread pool while this call keeps holding
            // the lock.
            var rasterPayload = await Task.Run(() =>
                CreateRasterPrintPayload(imageBytes, width, height));

            _logger.LogInformation(
                "Bitmap converted to ESC/POS raster payload. Width={Width}, Height={Height}, WidthBytes={WidthBytes}, RasterBytes={RasterBytes}",
                rasterPayload.Width,
                rasterPayload.Height,
                rasterPayload.WidthBytes,
                rasterPayload.RasterData.Length);

            await PrintRasterDataInChunksAsync(
                rasterPayload.RasterData,
                rasterPayload.WidthBytes,
                rasterPayload.Height);

            // Feeds one line after the last band so following output starts below the image.
            await WriteAsync(EscPosCommands.LineFeed);

            _logger.LogInformation(
                "ESC/POS bitmap print completed. Width={Width}, Height={Height}",
                rasterPayload.Width,
                rasterPayload.Height);
        }
        catch (PrinterException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "ESC/POS bitmap print failed. ImageBytes={ImageBytes}, TargetWidth={TargetWidth}, TargetHeight={TargetHeight}",
                imageBytes.Length,
                width,
                height);

            throw new PrinterException(
                PrinterErrorCode.WriteFailed,
                "Failed to print ESC/POS bitmap.",
                ex);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async Task CutPaperAsync()
    {
        ThrowIfDisposed();

        _logger.LogInformation("ESC/POS cut paper requested.");

        await _operationLock.WaitAsync();

        try
        {
            EnsureConnected();

            // Feed and cut are sent under one lock hold, so no other operation can write between
            // them.
            await WriteAsync(EscPosCommands.FeedLinesBeforeCut);
            await WriteAsync(EscPosCommands.FullCut);

            _logger.LogInformation("ESC/POS cut paper completed.");
        }
        catch (PrinterException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ESC/POS cut paper failed.");

            throw new PrinterException(
                PrinterErrorCode.CutFailed,
                "Failed to cut paper.",
                ex);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Reports whether an Initialize write succeeds. It reuses an open connection, or else opens a
    /// temporary one and closes it afterwards. Any failure except cancellation or disposal returns
    /// false instead of throwing.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken token = default)
    {
        ThrowIfDisposed();

        _logger.LogInformation("ESC/POS ping requested.");

        await _operationLock.WaitAsync(token);

        var temporaryConnectionOpened = false;

        try
        {
            if (_isConnected)
            {
                // If this probe fails, the catch clears the connected flag, so a failed ping
                // forces a reconnect before the next print.
                await _connection.WriteAsync(EscPosCommands.Initialize, token);

                _logger.LogInformation(
                    "ESC/POS ping completed by write probe. Result=True");

                return true;
            }

            // The connected flag stays false during this temporary probe, so a failure here makes
            // MarkConnectionLost a no-op.
            var connected = await _connection.ConnectAsync(token);

            if (!connected)
            {
                _isConnected = false;

                _logger.LogWarning(
                    "ESC/POS ping temporary connection returned false.");

                return false;
            }

            // Set only after the connect succeeds, so the finally disconnects only a connection
            // this call opened.
            temporaryConnectionOpened = true;

            await _connection.WriteAsync(EscPosCommands.Initialize, token);

            _logger.LogInformation(
                "ESC/POS ping completed by temporary connection and write probe. Result=True");

            return true;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("ESC/POS ping was cancelled.");
            throw;
        }
        catch (Exception ex)
        {
            MarkConnectionLost("Ping", ex);

            _logger.LogWarning(
                ex,
                "ESC/POS ping failed. Result=False");

            return false;
        }
        finally
        {
            if (temporaryConnectionOpened)
            {
                try
                {
                    await _connection.DisconnectAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "ESC/POS ping temporary disconnect failed.");
                }

                _isConnected = false;
            }

            _operationLock.Release();
        }
    }

    /// <summary>
    /// Slices the row-major raster into bands of at most MaxRasterChunkHeight rows, each prefixed
    /// with its own header. With widthBytes 72 and 600 rows, bands of 256, 256 and 88 rows start at
    /// offsets 0, 18432 and 36864 and carry 18432, 18432 and 6336 data bytes.
    /// </summary>
    private async Task PrintRasterDataInChunksAsync(
        byte[] rasterData,
        int widthBytes,
        int heightPixels,
        CancellationToken cancellationToken = default)
    {
        var rowSize = widthBytes;
        var totalRows = heightPixels;
        var currentRow = 0;

        while (currentRow < totalRows)
        {
            var chunkHeight = Math.Min(
                MaxRasterChunkHeight,
                totalRows - currentRow);

            var chunkDataLength = rowSize * chunkHeight;
            var chunkOffset = currentRow * rowSize;

            var header = EscPosCommands.RasterImageHeader(
                widthBytes,
                chunkHeight);

            var packet = new byte[header.Length + chunkDataLength];

            Buffer.BlockCopy(header, 0, packet, 0, header.Length);

            Buffer.BlockCopy(
                rasterData,
                chunkOffset,
                packet,
                header.Length,
                chunkDataLength);

            await WriteAsync(packet, cancellationToken);

            currentRow += chunkHeight;

            _logger.LogDebug(
                "ESC/POS raster chunk written. CurrentRow={CurrentRow}, ChunkHeight={ChunkHeight}, PacketBytes={PacketBytes}",
                currentRow,
                chunkHeight,
                packet.Length);
        }
    }

    /// <summary>
    /// Decodes, resizes and packs the image. Both bitmaps are disposed on return, and only the byte
    /// array and the resized dimensions leave this method.
    /// </summary>
    private static RasterPrintPayload CreateRasterPrintPayload(
        byte[] imageBytes,
        int width,
        int height)
    {
        using var sourceBitmap = SKBitmap.Decode(imageBytes);

        if (sourceBitmap is null)
            throw new PrinterException(
                PrinterErrorCode.InvalidImageData,
                "Cannot print bitmap because image data could not be decoded.");

        using var resizedBitmap = ResizeBitmapForPrinter(
            sourceBitmap,
            width,
            height);

        var rasterData = ConvertBitmapToRasterBytes(
            resizedBitmap,
            out var widthBytes);

        return new RasterPrintPayload(
            rasterData,
            widthBytes,
            resizedBitmap.Width,
            resizedBitmap.Height);
    }

    private static SKBitmap ResizeBitmapForPrinter(
        SKBitmap source,
        int targetWidth,
        int requestedHeight)
    {
        var width = targetWidth;
        // A positive requested height is used as given, even if it distorts the image. Otherwise
        // the source aspect ratio is kept and rounded up: a 1000x333 source at width 576 gives 333
        // × 0.576 = 191.808, so 192 rows.
        var height = requestedHeight > 0
            ? requestedHeight
            : (int)Math.Ceiling(source.Height * ((double)targetWidth / source.Width));

        if (height <= 0)
            throw new PrinterException(
                PrinterErrorCode.InvalidImageData,
                "Calculated bitmap height is invalid.");

        var imageInfo = new SKImageInfo(
            width,
            height,
            SKColorType.Bgra8888,
            SKAlphaType.Premul);

        var resized = source.Resize(
            imageInfo,
            SKFilterQuality.Medium);

        if (resized is null)
            throw new PrinterException(
                PrinterErrorCode.InvalidImageData,
                "Failed to resize bitmap for printer.");

        return resized;
    }

    private static byte[] ConvertBitmapToRasterBytes(
        SKBitmap bitmap,
        out int widthBytes)
    {
        // Each byte packs 8 horizontal pixels and the count rounds up: width 576 gives 72 bytes,
        // width 100 gives 13, and the last 4 bits of each row stay 0, meaning white.
        widthBytes = (bitmap.Width + 7) / 8;

        var rasterData = new byte[widthBytes * bitmap.Height];

        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                var pixel = bitmap.GetPixel(x, y);

                // Weighted luma of the pixel on a 0–255 scale.
                var brightness =
                    (pixel.Red * 0.299) +
                    (pixel.Green * 0.587) +
                    (pixel.Blue * 0.114);

                // 배경은 흰색, 문자는 검은색이라고 가정합니다.
                // brightness가 일정 값보다 낮으면 검은 점으로 찍습니다.
                const int blackThreshold = 160;

                // Transparent pixels are blended over white paper, so a transparent background
                // stays white instead of printing as black dots.
                brightness = (brightness * pixel.Alpha / 255.0) + (255 - pixel.Alpha);

                // Examples after blending: opaque grey 200 stays 200 and is skipped; a fully
                // transparent pixel becomes 255; opaque black at alpha 128 becomes 0 + 127 = 127,
                // below 160, so it prints.
                if (brightness >= blackThreshold)
                    continue;

                // The leftmost pixel maps to the most significant bit: x = 10 in row 2 with
                // widthBytes 72 sets bit 5 of byte 145.
                var bytePosition = (y * widthBytes) + (x / 8);
                var bitPosition = 7 - (x % 8);

                rasterData[bytePosition] |= (byte)(1 << bitPosition);
            }
        }

        return rasterData;
    }

    /// <summary>
    /// Caller must hold the lock. An empty array is a no-op, and cancellation is rethrown as is
    /// with the flag left set. Any other failure clears the connected flag and is rewrapped as
    /// WriteFailed with the byte count.
    /// </summary>
    private async Task WriteAsync(
        byte[] data,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();

        ArgumentNullException.ThrowIfNull(data);

        if (data.Length == 0)
            return;

        try
        {
            await _connection.WriteAsync(data, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning(
                "ESC/POS write was cancelled. Bytes={ByteCount}",
                data.Length);

            throw;
        }
        catch (PrinterException ex)
        {
            // Even a PrinterException from the connection is wrapped again, so callers always see
            // WriteFailed from this method.
            MarkConnectionLost("Write", ex);

            throw new PrinterException(
                PrinterErrorCode.WriteFailed,
                $"Failed to write {data.Length} bytes to printer connection.",
                ex);
        }
        catch (Exception ex)
        {
            MarkConnectionLost("Write", ex);

            throw new PrinterException(
                PrinterErrorCode.WriteFailed,
                $"Failed to write {data.Length} bytes to printer connection.",
                ex);
        }
    }

    private void EnsureConnected()
    {
        // Checks only the flag; a link that dropped silently is discovered when a write fails.
        if (!_isConnected)
            throw new PrinterException(
                PrinterErrorCode.PrinterNotConnected,
                "ESC/POS printer is not connected. Call ConnectAsync before printing.");
    }

    private void MarkConnectionLost(
        string operationName,
        Exception exception)
    {
        // Returns early when already disconnected, so the lost-connection warning is logged once
        // per connection.
        if (!_isConnected)
            return;

        _isConnected = false;

        _logger.LogWarning(
            exception,
            "ESC/POS printer connection was marked as lost after operation failure. Operation={Operation}",
            operationName);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(EscPosPrinterService));
    }

    /// <summary>
    /// Runs without the lock. A second call returns at once, and any later call to another public
    /// method throws ObjectDisposedException. A failure while disposing the connection is logged,
    /// not thrown.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _isConnected = false;

        _logger.LogInformation("ESC/POS printer service dispose requested.");

        try
        {
            _connection.Dispose();

            _logger.LogInformation("ESC/POS printer service disposed.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "ESC/POS printer service dispose failed while disposing underlying connection.");
        }
        finally
        {
            _operationLock.Dispose();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// RasterData holds WidthBytes × Height bytes, row after row; Width and Height are the resized
    /// image size in pixels.
    /// </summary>
    private sealed record RasterPrintPayload(
        byte[] RasterData,
        int WidthBytes,
        int Width,
        int Height);
}
