/*
 * Drives a Parsian PC-POS terminal over TCP for sales, reversals and last-transaction inquiries,
 * turning their results into POSResponse values and published operation stages. Sale, reversal and
 * inquiry each build a packet with ParsianProtocol, then ExecuteSingleRequestAsync opens a fresh
 * connection under a one-slot semaphore, writes the packet, reads until a length-prefixed frame is
 * complete and parses it. Protocol, transport and unexpected exceptions are mapped to internal
 * response codes; transport failures and interrupted sales are marked Uncertain so the caller can
 * follow up with an inquiry. The in-flight request's linked cancellation source is shared under a
 * lock so ResetProviderStateAsync can abort it from another call. A separate persistent connection
 * handled by ConnectAsync, DisconnectAsync, reset and Dispose is never used to carry requests.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Payment.PcPos.Providers.Parsian.Internals;
using Valtetec.Kiosk.Payment.PcPos.Providers.Parsian.Messages;
using Valtetec.Kiosk.Payment.PcPos.Transport;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Parsian;

/// <summary>
/// Implements the generic POS contract plus stage reporting and reset for the Parsian terminal;
/// callers observe progress through OperationStageChanged rather than return values alone.
/// </summary>
public sealed class ParsianService : IPosService, IDisposable, IPosOperationStageSource, IResettablePosService
{
    public IPosSharedMetadata SharedMetadata { get; } = new ParsianSharedMetadata();

    /// <summary>
    /// Terminal settings (host, port, capture, routing and identifier modes); read on every
    /// connection build and every sale request.
    /// </summary>
    private readonly POSConfigurations _config;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<ParsianService> _logger;

    /// <summary>
    /// Persistent connection opened by ConnectAsync; requests open their own connections and do not
    /// use this one.
    /// </summary>
    private IPcPosConnection? _connection;
    /// <summary>
    /// Settings from the most recent CreateConnection call; ReadParsianResponseAsync reads its
    /// response size cap from here.
    /// </summary>
    private PcPosConnectionSettings? _connectionSettings;
    private bool _disposed;

    /// <summary>
    /// Connection and cancellation source of the request currently in ExecuteSingleRequestAsync,
    /// both guarded by _stateLock.
    /// </summary>
    private IPcPosConnection? _activeRequestConnection;
    private CancellationTokenSource? _activeOperationCancellation;

    /// <summary>
    /// Last stage passed to PublishStage; the reset log reports it as the stage the reset
    /// interrupted.
    /// </summary>
    private PosOperationStage _currentStage;

    public ParsianService(POSConfigurations config)
        : this(config, NullLoggerFactory.Instance)
    {
    }

    public ParsianService(
        POSConfigurations config,
        ILoggerFactory loggerFactory)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = loggerFactory.CreateLogger<ParsianService>();

        // Makes the non-Unicode code-page encodings available to Encoding.GetEncoding on .NET
        // Core, which the Parsian message codec can then use.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Returns the same instance as SharedMetadata, so both properties expose one set of response
    /// codes.
    /// </summary>
    public IPosSharedMetadata Metadata => SharedMetadata;

    public event EventHandler<PosOperationStageChangedEventArgs>? OperationStageChanged;

    /// <summary>
    /// Allows one request at a time onto the terminal; ExecuteSingleRequestAsync takes it before
    /// connecting and releases it in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _transportLock = new(initialCount: 1, maxCount: 1);
    /// <summary>
    /// Guards only the active request fields, so a reset can read them while a request holds
    /// _transportLock.
    /// </summary>
    private readonly object _stateLock = new();

    public async Task<bool> ConnectAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        // Reuses a live persistent connection instead of reconnecting.
        if (_connection?.IsConnected == true)
        {
            return true;
        }

        try
        {
            // Drops a stale, disconnected connection before a new one replaces it.
            _connection?.Dispose();
            _connection = CreateConnection();

            await _connection.ConnectAsync(cancellationToken).ConfigureAwait(false);

            _logger.LogInformation(
                "Parsian PcPos connected. Host={Host}, Port={Port}",
                _config.IP,
                _config.Port);

            return true;
        }
        catch (PcPosTransportException ex)
        {
            _logger.LogWarning(
                ex,
                "Parsian PcPos connect failed. Failure={Failure}, Host={Host}, Port={Port}",
                ex.Failure,
                _config.IP,
                _config.Port);

            // Clears the failed connection so a later ConnectAsync starts fresh instead of reusing
            // it.
            SafeDisposeConnection();
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Parsian PcPos connect failed with unexpected exception. Host={Host}, Port={Port}",
                _config.IP,
                _config.Port);

            SafeDisposeConnection();
            return false;
        }
    }

    public Task<bool> ResetProviderStateAsync(
        PosResetReason reason,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        _logger.LogWarning(
            "Parsian clean-slate reset requested. Reason={Reason}, CurrentStage={CurrentStage}",
            reason,
            _currentStage);

        try
        {
            // Cancels the linked token of an in-flight request without waiting for it; that
            // request disposes its own connection and releases the transport lock in its finally
            // block, and a sale interrupted this way returns code 99 with stage Uncertain.
            CancelActiveRequestConnection();

            SafeDisposeConnection();

            PublishStage(PosOperationStage.Idle, "Parsian clean-slate reset completed.");

            _logger.LogWarning(
                "Parsian clean-slate reset completed. Reason={Reason}",
                reason);

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            // If the reset throws, the state of the last transaction is unknown, so the stage is
            // set to Uncertain.
            PublishStage(PosOperationStage.Uncertain, "Parsian clean-slate reset failed.");

            _logger.LogError(
                ex,
                "Parsian clean-slate reset failed. Reason={Reason}",
                reason);

            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Returns without publishing a stage if the service is disposed; otherwise it publishes Idle
    /// whether or not the terminal disconnect succeeds.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Detaches the field before awaiting, so _connection is already null even if the
        // disconnect throws.
        var connection = _connection;
        _connection = null;

        if (connection is null)
        {
            PublishStage(PosOperationStage.Idle, "Parsian POS disconnected.");
            return;
        }

        try
        {
            await connection.DisconnectAsync().ConfigureAwait(false);

            _logger.LogInformation(
                "Parsian PcPos disconnected. Host={Host}, Port={Port}",
                _config.IP,
                _config.Port);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Parsian PcPos disconnect failed. Host={Host}, Port={Port}",
                _config.IP,
                _config.Port);
        }
        finally
        {
            connection.Dispose();

            PublishStage(PosOperationStage.Idle, "Parsian POS disconnected.");
        }
    }

    /// <summary>
    /// Stages move PreparingRequest, WaitingForCard, then Completed or Failed; argument and
    /// disposed checks throw before the try, while every later exception becomes a POSResponse.
    /// </summary>
    public async Task<POSResponse> DoPaymentAsync(
        POSRequest request,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);

        _logger.LogInformation(
            "Parsian sale started. CaptureMode={CaptureMode}, AccountRoutingMode={AccountRoutingMode}, IdentifierMode={IdentifierMode}",
            _config.CaptureMode,
            _config.AccountRoutingMode,
            _config.IdentifierMode);

        try
        {
            PublishStage(PosOperationStage.PreparingRequest, "Building Parsian sale request.");

            byte[] requestBytes = ParsianProtocol.BuildSaleRequest(
                request,
                _config);

            _logger.LogInformation(
                "Parsian sale request built. ByteCount={ByteCount}",
                requestBytes.Length);

            PublishStage(
                PosOperationStage.WaitingForCard,
                "Parsian POS is waiting for card/PIN/final sale response.");

            POSResponse response = await ExecuteSingleRequestAsync(
                requestBytes,
                cancellationToken).ConfigureAwait(false);

            // Any device code other than the shared Success code counts as a failed sale, though
            // the device response is still returned unchanged.
            if (response.ResponseCode == SharedMetadata.ResponseCodes.Success)
            {
                PublishStage(
                    PosOperationStage.Completed,
                    "Parsian sale completed successfully.");
            }
            else
            {
                PublishStage(
                    PosOperationStage.Failed,
                    "Parsian sale failed.");
            }

            _logger.LogInformation(
                "Parsian sale completed. ResponseCode={ResponseCode}, RRN={RRN}, Trace={Trace}, TerminalId={TerminalId}",
                response.ResponseCode,
                response.RefNumberOrRRN,
                response.ResNumberOrTraceNumber,
                response.TerminalID);

            return response;
        }
        catch (ParsianProtocolException ex)
        {
            PublishStage(
                PosOperationStage.Failed,
                "Parsian sale failed because of protocol error.");

            _logger.LogError(
                ex,
                "Parsian sale protocol failure. Failure={Failure}",
                ex.Failure);

            return MapProtocolFailure(ex);
        }
        catch (PcPosTransportException ex)
        {
            PublishStage(
                PosOperationStage.Uncertain,
                "Parsian sale transport failed. Inquiry may be required.");

            _logger.LogWarning(
                ex,
                "Parsian sale transport failure. Failure={Failure}",
                ex.Failure);

            return MapTransportFailure(ex);
        }
        catch (OperationCanceledException ex)
        {
            PublishStage(
                PosOperationStage.Uncertain,
                "Parsian sale was interrupted. Inquiry may be required.");

            _logger.LogWarning(
                ex,
                "Parsian sale interrupted by cancellation/reset.");

            return CreateInternalFailure(
                99,
                "Parsian sale was interrupted by reset or cancellation.",
                "پرداخت پارسیان قطع شد. برای اطمینان استعلام بگیرید.");
        }
        catch (Exception ex)
        {
            PublishStage(
                PosOperationStage.Failed,
                "Parsian sale failed with unexpected error.");

            _logger.LogError(
                ex,
                "Parsian sale unexpected failure.");

            return CreateInternalFailure(
                96,
                "Parsian sale internal error.",
                "خطای داخلی در پرداخت پارسیان.");
        }
    }

    /// <summary>
    /// A successful sale needs no further step. Only a failed sale gets a reversal. A non-success
    /// reversal code throws, and every failure here, including cancellation, publishes
    /// Uncertain before rethrowing to the caller.
    /// </summary>
    public async Task FinalizePaymentAsync(
        string referenceNumber,
        bool isSuccess,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        // A successful one-step sale sends nothing and publishes no stage.
        if (isSuccess)
        {
            _logger.LogInformation(
                "Parsian finalize skipped because successful one-step sale auto-settles. ReferenceNumber={ReferenceNumber}",
                referenceNumber);

            return;
        }

        try
        {
            PublishStage(
                PosOperationStage.Finalizing,
                "Building Parsian reversal request.");

            byte[] requestBytes = ParsianProtocol.BuildFinalizeRequest(
                referenceNumber,
                isSuccess);

            // An empty packet from the builder means no reversal is sent; the stage still ends as
            // Completed.
            if (requestBytes.Length == 0)
            {
                _logger.LogInformation(
                    "Parsian reversal skipped because protocol builder returned empty packet. ReferenceNumber={ReferenceNumber}",
                    referenceNumber);

                PublishStage(
                    PosOperationStage.Completed,
                    "Parsian reversal skipped.");

                return;
            }

            POSResponse response = await ExecuteSingleRequestAsync(
                requestBytes,
                cancellationToken).ConfigureAwait(false);

            // A non-success reversal code publishes Uncertain and throws, and the catch below
            // publishes Uncertain again before rethrowing.
            if (response.ResponseCode != SharedMetadata.ResponseCodes.Success)
            {
                PublishStage(
                    PosOperationStage.Uncertain,
                    "Parsian reversal failed. Inquiry may be required.");

                throw new InvalidOperationException(
                    $"Parsian reversal failed. Code={response.ResponseCode}, Message={response.ResponseEnglish}");
            }

            PublishStage(
                PosOperationStage.Completed,
                "Parsian reversal completed.");

            _logger.LogInformation(
                "Parsian reversal completed. ReferenceNumber={ReferenceNumber}, ResponseCode={ResponseCode}, RRN={RRN}, Trace={Trace}",
                referenceNumber,
                response.ResponseCode,
                response.RefNumberOrRRN,
                response.ResNumberOrTraceNumber);
        }
        catch
        {
            PublishStage(
                PosOperationStage.Uncertain,
                "Parsian reversal failed. Inquiry may be required.");

            throw;
        }
    }

    /// <summary>
    /// Unlike DoPaymentAsync, cancellation is not caught separately here, so it falls into the
    /// general catch and returns code 96 with stage Failed.
    /// </summary>
    public async Task<POSResponse> InquiryAsync(
        InquiryRequest request,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);

        _logger.LogInformation(
            "Parsian inquiry started. RRN={RRN}, Trace={Trace}",
            request.RefNumberOrRRN,
            request.TraceNumber);

        try
        {
            PublishStage(PosOperationStage.PreparingRequest, "Building Parsian inquiry request.");

            byte[] requestBytes = ParsianProtocol.BuildInquiryRequest(request);

            POSResponse response = await ExecuteSingleRequestAsync(
                requestBytes,
                cancellationToken).ConfigureAwait(false);

            // A non-success device response is returned as-is, without checking which transaction
            // it describes.
            if (response.ResponseCode != SharedMetadata.ResponseCodes.Success)
            {
                PublishStage(PosOperationStage.Failed, "Parsian inquiry failed.");
                return response;
            }

            // The terminal reports its last transaction, so a successful response must still be
            // matched to the requested RRN or trace.
            if (MatchesRequestedInquiry(response, request))
            {
                PublishStage(PosOperationStage.Completed, "Parsian inquiry matched requested transaction.");
                return response;
            }

            PublishStage(PosOperationStage.Failed, "Parsian inquiry returned last transaction, but it did not match requested transaction.");

            _logger.LogWarning(
                "Parsian inquiry mismatch. RequestedRRN={RequestedRRN}, RequestedTrace={RequestedTrace}, ResponseRRN={ResponseRRN}, ResponseTrace={ResponseTrace}",
                request.RefNumberOrRRN,
                request.TraceNumber,
                response.RefNumberOrRRN,
                response.ResNumberOrTraceNumber);

            return CreateInternalFailure(
                99,
                "Parsian last transaction did not match requested RRN/Trace.",
                "آخرین تراکنش پارسیان با تراکنش مورد نظر تطابق ندارد.");
        }
        catch (ParsianProtocolException ex)
        {
            PublishStage(PosOperationStage.Failed, "Parsian inquiry failed because of protocol error.");

            _logger.LogError(
                ex,
                "Parsian inquiry protocol failure. Failure={Failure}",
                ex.Failure);

            return MapProtocolFailure(ex);
        }
        catch (PcPosTransportException ex)
        {
            PublishStage(PosOperationStage.Uncertain, "Parsian inquiry transport failed.");

            _logger.LogWarning(
                ex,
                "Parsian inquiry transport failure. Failure={Failure}",
                ex.Failure);

            return MapTransportFailure(ex);
        }
        catch (Exception ex)
        {
            PublishStage(PosOperationStage.Failed, "Parsian inquiry failed with unexpected error.");

            _logger.LogError(
                ex,
                "Parsian inquiry unexpected failure.");

            return CreateInternalFailure(
                96,
                "Parsian inquiry internal error.",
                "خطای داخلی در استعلام پارسیان.");
        }
    }

    /// <summary>
    /// Uses a throwaway connection that skips the transport lock and never touches _connection; any
    /// exception, including cancellation, yields false.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        try
        {
            // await using disposes the test connection even when connect or disconnect throws.
            await using var testConnection = CreateConnection();

            await testConnection.ConnectAsync(cancellationToken).ConfigureAwait(false);
            await testConnection.DisconnectAsync().ConfigureAwait(false);

            _logger.LogInformation(
                "Parsian PcPos TCP ping succeeded. Host={Host}, Port={Port}",
                _config.IP,
                _config.Port);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Parsian PcPos TCP ping failed. Host={Host}, Port={Port}",
                _config.IP,
                _config.Port);

            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so that ThrowIfDisposed rejects new operations while cleanup runs.
        _disposed = true;

        SafeDisposeConnection();
        // A request still in flight is not cancelled here; its later Release hits the
        // ObjectDisposedException caught in ExecuteSingleRequestAsync.
        _transportLock.Dispose();
    }

    /// <summary>
    /// Runs one connect-write-read-parse exchange on a new connection per call, so requests never
    /// share a socket.
    /// </summary>
    private async Task<POSResponse> ExecuteSingleRequestAsync(
        byte[] requestBytes,
        CancellationToken cancellationToken)
    {
        // An empty packet is reported as ResponseParseFailed, which MapProtocolFailure turns into
        // code 99.
        if (requestBytes.Length == 0)
        {
            throw new ParsianProtocolException(
                ParsianProtocolFailure.ResponseParseFailed,
                "Cannot execute an empty Parsian request packet.");
        }

        // Taken before the linked source exists, so a cancelled wait throws without creating
        // anything that the finally block would need to release.
        await _transportLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        // Links the caller's token to a source that ResetProviderStateAsync can cancel
        // independently.
        var activeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        IPcPosConnection? connection = null;

        try
        {
            connection = CreateConnection();

            // Registered before ConnectAsync so a reset can abort the connect step as well as the
            // write and read.
            SetActiveRequestConnection(connection, activeCts);

            await connection.ConnectAsync(activeCts.Token).ConfigureAwait(false);

            _logger.LogInformation(
                "Parsian transaction connection opened. Host={Host}, Port={Port}",
                _config.IP,
                _config.Port);

            await connection.WriteAsync(
                requestBytes,
                activeCts.Token).ConfigureAwait(false);

            byte[] responseBytes = await ReadParsianResponseAsync(
                connection,
                activeCts.Token).ConfigureAwait(false);

            POSResponse response = ParseParsianResponse(responseBytes);

            // Disconnects gracefully only on success; on any exception the finally block disposes
            // the connection without disconnecting.
            await connection.DisconnectAsync().ConfigureAwait(false);

            return response;
        }
        finally
        {
            if (connection is not null)
            {
                // Runs before the lock is released, so the next request cannot open a connection
                // while this one is still being torn down.
                await connection.DisposeAsync();
            }

            // Also disposes the linked source, so a later reset finds no source to cancel.
            ClearActiveRequestConnection(activeCts);

            try
            {
                _transportLock.Release();
            }
            catch (ObjectDisposedException)
            {
                // The service was disposed while this request was in flight.
            }
        }
    }

    /// <summary>
    /// Throws IncompleteResponse on an empty read, which MapTransportFailure turns into code 99.
    /// </summary>
    private async Task<byte[]> ReadParsianResponseAsync(
        IPcPosConnection connection,
        CancellationToken cancellationToken)
    {
        // The connection returns when one complete packet is detected.
        PcPosConnectionSettings settings = _connectionSettings
                                           ?? PcPosConnectionSettingsFactory.Create(_config);

        // Static lambda captures no state; the connection keeps reading until the predicate
        // accepts the buffer or MaxResponseBytes is reached.
        byte[] responseBytes = await connection.ReadUntilAsync(
            static buffer => IsCompleteParsianResponse(buffer),
            settings.MaxResponseBytes,
            cancellationToken).ConfigureAwait(false);

        if (responseBytes.Length == 0)
        {
            throw new PcPosTransportException(
                PcPosTransportFailure.IncompleteResponse,
                "Parsian PcPos returned an empty response.");
        }

        return responseBytes;
    }

    private POSResponse ParseParsianResponse(byte[] responseBytes)
    {
        POSResponse response = ParsianResponseParser.ParseResponse(responseBytes);

        ApplyParsianMessage(response);

        return response;
    }

    /// <summary>
    /// Frame is a 4-digit ASCII length header followed by that many bytes; for example a buffer
    /// starting "0012" is complete at 16 bytes and incomplete at 15.
    /// </summary>
    private static bool IsCompleteParsianResponse(ReadOnlyMemory<byte> responseBytes)
    {
        // Fewer than 4 bytes cannot hold the header yet, so reading continues.
        if (responseBytes.Length < 4)
        {
            return false;
        }

        ReadOnlySpan<byte> span = responseBytes.Span;

        // Length is stored in the first 4 bytes as an ASCII decimal number.
        for (int index = 0; index < 4; index++)
        {
            byte value = span[index];

            // A non-digit in the header never becomes valid, so this predicate keeps returning
            // false for that buffer.
            if (value < (byte)'0' || value > (byte)'9')
            {
                return false;
            }
        }

        // Four ASCII digits give 0 to 9999; for "0150" this computes 0 + 100 + 50 + 0 = 150.
        int declaredLength =
            ((span[0] - (byte)'0') * 1000) +
            ((span[1] - (byte)'0') * 100) +
            ((span[2] - (byte)'0') * 10) +
            (span[3] - (byte)'0');

        // A header of "0000" is never accepted as a complete frame.
        if (declaredLength <= 0)
        {
            return false;
        }

        // Extra bytes past the declared length are accepted and left in the buffer passed to the
        // parser.
        return responseBytes.Length >= declaredLength + 4;
    }

    private static bool MatchesRequestedInquiry(
        POSResponse response,
        InquiryRequest request)
    {
        // Only the requested values are trimmed; the response values are compared as returned,
        // ordinal and ignoring case.
        string? requestedRrn = request.RefNumberOrRRN?.Trim();
        string? requestedTrace = request.TraceNumber?.Trim();

        // With no RRN or trace requested, any successful last transaction counts as a match.
        if (string.IsNullOrWhiteSpace(requestedRrn) &&
            string.IsNullOrWhiteSpace(requestedTrace))
        {
            return true;
        }

        bool rrnMatches =
            !string.IsNullOrWhiteSpace(requestedRrn) &&
            string.Equals(
                requestedRrn,
                response.RefNumberOrRRN,
                StringComparison.OrdinalIgnoreCase);

        bool traceMatches =
            !string.IsNullOrWhiteSpace(requestedTrace) &&
            string.Equals(
                requestedTrace,
                response.ResNumberOrTraceNumber,
                StringComparison.OrdinalIgnoreCase);

        // Either value matching is enough; for example requested RRN "123" and trace "55" match a
        // response with RRN "123" and trace "56".
        return rrnMatches || traceMatches;
    }

    private void SetActiveRequestConnection(
        IPcPosConnection connection,
        CancellationTokenSource activeCancellation)
    {
        lock (_stateLock)
        {
            _activeRequestConnection = connection;
            _activeOperationCancellation = activeCancellation;
        }
    }

    private void ClearActiveRequestConnection(CancellationTokenSource activeCancellation)
    {
        lock (_stateLock)
        {
            _activeRequestConnection = null;

            // Clears the shared source only if it is still this request's own source.
            if (ReferenceEquals(_activeOperationCancellation, activeCancellation))
            {
                _activeOperationCancellation = null;
            }
        }

        // Disposed outside the lock once no shared field refers to it.
        activeCancellation.Dispose();
    }

    private void CancelActiveRequestConnection()
    {
        CancellationTokenSource? activeCancellation;

        lock (_stateLock)
        {
            // Copied under the lock, then cancelled outside it so cancellation callbacks do not
            // run while _stateLock is held.
            activeCancellation = _activeOperationCancellation;
        }

        try
        {
            activeCancellation?.Cancel();
        }
        catch
        {
            // Ignore cancellation races.
        }
    }

    private void SafeDisposeConnection()
    {
        try
        {
            _connection?.Dispose();
        }
        catch
        {
            // Ignore disposal errors.
        }
        finally
        {
            // Cleared in finally so the field is null even when Dispose throws.
            _connection = null;
        }
    }

    private IPcPosConnection CreateConnection()
    {
        // Settings are rebuilt from _config on every call and cached for ReadParsianResponseAsync.
        _connectionSettings = PcPosConnectionSettingsFactory.Create(_config);

        return new TcpPcPosConnection(
            _connectionSettings,
            _loggerFactory.CreateLogger<TcpPcPosConnection>());
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread before the operation continues.
    /// </summary>
    private void PublishStage(PosOperationStage stage, string? message = null)
    {
        _currentStage = stage;

        OperationStageChanged?.Invoke(
            this,
            new PosOperationStageChangedEventArgs
            {
                Stage = stage,
                Message = message
            });
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Fills only blank messages, so text produced by the response parser takes precedence over the
    /// translator's text for the code.
    /// </summary>
    private static void ApplyParsianMessage(POSResponse response)
    {
        (string persianMessage, string englishMessage) =
            ParsianErrorTranslator.GetMessage(response.ResponseCode);

        if (string.IsNullOrWhiteSpace(response.ResponsePersian))
        {
            response.ResponsePersian = persianMessage;
        }

        if (string.IsNullOrWhiteSpace(response.ResponseEnglish))
        {
            response.ResponseEnglish = englishMessage;
        }
    }

    /// <summary>
    /// Request-validation failures get negative codes -41 to -44, a bad response gets 99 and any
    /// other protocol failure gets 96.
    /// </summary>
    private static POSResponse MapProtocolFailure(ParsianProtocolException exception)
    {
        return exception.Failure switch
        {
            ParsianProtocolFailure.InvalidAmount
                => CreateInternalFailure(
                    -41,
                    "Invalid Parsian amount.",
                    "مبلغ ارسالی به پوز پارسیان نامعتبر است."),

            ParsianProtocolFailure.InvalidIdentifier
                => CreateInternalFailure(
                    -42,
                    "Invalid Parsian payment identifier.",
                    "شناسه پرداخت پارسیان نامعتبر است."),

            ParsianProtocolFailure.UnsupportedPaymentMode
                => CreateInternalFailure(
                    -43,
                    "Unsupported Parsian payment mode.",
                    "مدل پرداخت انتخاب‌شده برای پارسیان پشتیبانی نمی‌شود."),

            ParsianProtocolFailure.UnsupportedAccountRoutingMode
                => CreateInternalFailure(
                    -44,
                    "Unsupported Parsian account routing mode.",
                    "مدل تسهیم حساب انتخاب‌شده برای پارسیان پشتیبانی نمی‌شود."),

            ParsianProtocolFailure.ResponseParseFailed
                => CreateInternalFailure(
                    99,
                    "Invalid Parsian response.",
                    "پاسخ دریافتی از پوز پارسیان نامعتبر است."),

            _ => CreateInternalFailure(
                96,
                "Parsian protocol error.",
                "خطای پروتکل پارسیان.")
        };
    }

    /// <summary>
    /// Connect-stage failures and disconnect or dispose map to 50; write, read and
    /// incomplete-response failures, and any others, map to 99.
    /// </summary>
    private static POSResponse MapTransportFailure(PcPosTransportException exception)
    {
        return exception.Failure switch
        {
            PcPosTransportFailure.InvalidSettings or
            PcPosTransportFailure.ConnectTimeout or
            PcPosTransportFailure.ConnectFailed
                => CreateInternalFailure(
                    50,
                    "Parsian connection failed.",
                    "ارتباط با پوز پارسیان برقرار نشد."),

            PcPosTransportFailure.WriteTimeout or
            PcPosTransportFailure.WriteFailed
                => CreateInternalFailure(
                    99,
                    "Parsian request send failed.",
                    "ارسال درخواست به پوز پارسیان ناموفق بود."),

            PcPosTransportFailure.ReadTimeout or
            PcPosTransportFailure.ReadFailed or
            PcPosTransportFailure.IncompleteResponse
                => CreateInternalFailure(
                    99,
                    "Parsian response was not received.",
                    "پاسخی از پوز پارسیان دریافت نشد."),

            PcPosTransportFailure.Disconnected or
            PcPosTransportFailure.Disposed
                => CreateInternalFailure(
                    50,
                    "Parsian connection was disconnected.",
                    "ارتباط با پوز پارسیان قطع شد."),

            _ => CreateInternalFailure(
                99,
                "Parsian transport error.",
                "خطای ارتباطی پوز پارسیان.")
        };
    }

    /// <summary>
    /// Builds a response with only a code and messages; RRN, trace and terminal id keep their
    /// default values.
    /// </summary>
    private static POSResponse CreateInternalFailure(
        int responseCode,
        string englishMessage,
        string persianMessage)
    {
        return new POSResponse
        {
            ResponseCode = responseCode,
            ResponseEnglish = englishMessage,
            ResponsePersian = persianMessage
        };
    }
}
