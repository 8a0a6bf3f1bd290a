/*
 * Drives a Saman PC-POS terminal over TCP for sales, inquiries, two-step confirm or reverse, app
 * cancellation and reset, and turns every outcome into a POSResponse with English and Persian
 * messages. Each sale or inquiry opens a fresh connection through ReconnectForTransactionAsync,
 * writes a packet built by SamanProtocol, reads until the socket goes idle, and parses the bytes
 * as hex frames, treating response code 15 as an intermediate frame. Progress goes out through
 * PublishStage, and CancelCurrentOperationAsync acts only while that stage is WaitingForCard and
 * no final sale response has been read. In the two-step capture modes an approved sale keeps its
 * live connection and response in the pending fields, and DoPaymentAsync refuses new sales until
 * FinalizePaymentAsync sends the confirm or reverse packet. The cancellation flags, the active
 * cancellation source and the stage are read and written under _operationStateLock.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.Utilities;
using Valtetec.Kiosk.Payment.PcPos.Providers.Saman.Internals;
using Valtetec.Kiosk.Payment.PcPos.Providers.Saman.Messages;
using Valtetec.Kiosk.Payment.PcPos.Transport;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Saman;

/// <summary>
/// One instance holds at most one transaction connection in _connection, and an approved two-step
/// sale pins that same object in _pendingTwoStepConnection until it is confirmed, reversed or
/// reset.
/// </summary>
public sealed class SamanService : IPosService, IDisposable, IPosOperationStageSource, ICancelablePosService, IResettablePosService
{
    private readonly POSConfigurations _config;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<SamanService> _logger;

    /// <summary>
    /// Replaced on every sale and inquiry by ReconnectForTransactionAsync, and reused by the cancel
    /// and reset paths to send dispose packets on the live socket.
    /// </summary>
    private IPcPosConnection? _connection;
    /// <summary>
    /// Set only by ExecuteSaleConversationAsync for an approved two-step sale, and normally the
    /// same object as _connection at that moment. Together with _pendingTwoStepResponse it marks a
    /// sale that still needs FinalizePaymentAsync.
    /// </summary>
    private IPcPosConnection? _pendingTwoStepConnection;
    /// <summary>
    /// While this is non-null, DoPaymentAsync returns code -47 without touching the terminal.
    /// </summary>
    private POSResponse? _pendingTwoStepResponse;
    /// <summary>
    /// Kept from the last CreateConnection call so that ReadSamanResponseAsync reads with the same
    /// MaxResponseBytes limit the connection was built with.
    /// </summary>
    private PcPosConnectionSettings? _connectionSettings;

    /// <summary>
    /// The linked source of the sale now running. The cancel and reset paths cancel it to abort
    /// pending reads and writes, and DoPaymentAsync clears it in its finally block only if it still
    /// owns it.
    /// </summary>
    private CancellationTokenSource? _activeSaleCancellation;
    /// <summary>
    /// The last non-blank TerminalID seen in any parsed frame. SendSaleCompletionPacketAsync falls
    /// back to it when the final response carries no TerminalID.
    /// </summary>
    private string? _lastTerminalId;
    /// <summary>
    /// Set by the cancel and reset paths before they cancel tokens or close sockets. The exception
    /// filters in DoPaymentAsync read it to turn the resulting cancellation or transport error into
    /// code 98 instead of a failure code.
    /// </summary>
    private bool _appCancelRequested;
    private bool _disposed;
    /// <summary>
    /// Inquiry makes at most two attempts, and only a ReadFailed transport error on the first
    /// attempt leads to the second.
    /// </summary>
    private const int InquiryMaxAttempts = 2;
    /// <summary>
    /// Set once the sale loop reads a frame other than code 15. From then on
    /// CancelCurrentOperationAsync refuses, because the terminal has already given its result.
    /// </summary>
    private bool _finalSaleResponseReceived;
    private readonly object _operationStateLock = new();
    private PosOperationStage _operationStage = PosOperationStage.Idle;

    /// <summary>
    /// Metadata returns this same instance.
    /// </summary>
    public IPosSharedMetadata SharedMetadata { get; } = new SamanMetadata();

    public SamanService(POSConfigurations config)
        : this(config, NullLoggerFactory.Instance)
    {
    }

    public SamanService(POSConfigurations config, ILoggerFactory loggerFactory)
    {
        // A null config or logger factory throws here, before any other field is set.
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = _loggerFactory.CreateLogger<SamanService>();
        // Makes code-page encodings available to Encoding.GetEncoding on .NET, which ships only a
        // few encodings built in. Registering the same provider again on each construction does no
        // harm.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public event EventHandler<PosOperationStageChangedEventArgs>? OperationStageChanged;

    public IPosSharedMetadata Metadata => SharedMetadata;

    public async Task<bool> ConnectAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        // An existing connection that still reports IsConnected is kept as it is. A disconnected
        // one is disposed and replaced below.
        if (_connection is { IsConnected: true })
        {
            return true;
        }

        try
        {
            // Throws from Dispose are not caught at this point, so they reach the catch below,
            // which logs them as a connect failure and returns false.
            _connection?.Dispose();
            _connection = CreateConnection();
            await _connection.ConnectAsync(cancellationToken).ConfigureAwait(false);

            _logger.LogInformation(
                "Saman PcPos connected. Host={Host}, Port={Port}",
                _config.IP,
                _config.Port);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Saman PcPos connect failed. Host={Host}, Port={Port}",
                _config.IP,
                _config.Port);

            try
            {
                // Failures here are swallowed so the method always returns false, and never
                // throws, when the connect fails.
                _connection?.Dispose();
            }
            catch
            {
                // Ignore dispose failures during failed connect cleanup.
            }

            _connection = null;
            return false;
        }
    }

    public async Task DisconnectAsync()
    {
        ThrowIfDisposed();

        // The field is cleared before the await, so a concurrent call sees no connection while
        // this one is closing it.
        var connection = _connection;
        _connection = null;

        if (connection is null)
        {
            // Even with no connection, the pending two-step state is dropped and the stage goes
            // back to Idle, so calling this again gives the same end state.
            ClearPendingTwoStepState();
            PublishStage(PosOperationStage.Idle, "Saman POS disconnected.");
            return;
        }

        try
        {
            // If DisconnectAsync throws, the exception reaches the caller, but the finally block
            // still disposes the socket, clears the pending state and publishes Idle.
            await connection.DisconnectAsync().ConfigureAwait(false);

            _logger.LogInformation(
                "Saman PcPos disconnected. Host={Host}, Port={Port}",
                _config.IP,
                _config.Port);
        }
        finally
        {
            try
            {
                connection.Dispose();
            }
            catch
            {
                // Ignore final dispose failure after disconnect.
            }

            ClearPendingTwoStepState();
            PublishStage(PosOperationStage.Idle, "Saman POS disconnected.");
        }
    }

    public async Task<POSResponse> DoPaymentAsync(
        POSRequest request,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);

        // A sale stored for later confirm or reverse blocks every new sale. FinalizePaymentAsync
        // or ResetProviderStateAsync must clear it first.
        if (_pendingTwoStepResponse is not null)
        {
            return CreateInternalFailure(
                responseCode: -47,
                englishMessage: "A Saman two-step payment is pending confirm or reverse.",
                persianMessage: "یک پرداخت دومرحله‌ای سامان در انتظار تایید یا برگشت است.");
        }

        // The linked source lets CancelCurrentOperationAsync and ResetProviderStateAsync abort
        // this sale without the caller's token, while the caller's own cancellation still flows
        // through.
        using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Each sale starts with both flags cleared, so a cancel or reset left over from an earlier
        // operation cannot mark this one as cancelled or finished.
        lock (_operationStateLock)
        {
            _activeSaleCancellation = operationCancellation;
            _appCancelRequested = false;
            _finalSaleResponseReceived = false;
        }

        try
        {
            // Any earlier connection is closed and a new one opened, so each sale starts on a
            // fresh socket. A connect failure surfaces as PcPosTransportException and maps to code
            // 3.
            var connection = await ReconnectForTransactionAsync(operationCancellation.Token).ConfigureAwait(false);
            var packet = SamanProtocol.BuildSaleRequest(request, _config);

            // An empty packet returns -30 straight away. No stage is published and the new
            // connection stays open.
            if (packet.Length == 0)
            {
                return CreateInternalFailure(
                    responseCode: -30,
                    englishMessage: "Saman sale request packet was empty.",
                    persianMessage: "بسته درخواست پرداخت سامان خالی است.");
            }

            _logger.LogInformation(
                "Saman sale request built. ByteCount={ByteCount}, CaptureMode={CaptureMode}, AccountRoutingMode={AccountRoutingMode}, IdentifierMode={IdentifierMode}",
                packet.Length,
                _config.CaptureMode,
                _config.AccountRoutingMode,
                _config.IdentifierMode);

            await connection
                .WriteAsync(packet, operationCancellation.Token)
                .ConfigureAwait(false);
            // The stage changes only after the request has been written, so the window in which
            // CancelCurrentOperationAsync is accepted starts here.
            PublishStage(PosOperationStage.WaitingForCard, "Waiting for card swipe.");

            var response = await ExecuteSaleConversationAsync(connection, operationCancellation.Token)
                .ConfigureAwait(false);

            _logger.LogInformation(
                "Saman sale conversation completed. ResponseCode={ResponseCode}, RRN={RRN}, Trace={Trace}, TerminalID={TerminalID}",
                response.ResponseCode,
                response.RefNumberOrRRN,
                response.ResNumberOrTraceNumber,
                response.TerminalID);

            return response;
        }
        catch (OperationCanceledException) when (_appCancelRequested)
        {
            _logger.LogInformation(
                "Saman sale cancelled by app before card swipe.");
            PublishStage(PosOperationStage.Completed, "Payment cancelled before card swipe.");

            return new POSResponse
            {
                ResponseCode = 98,
                ResponseEnglish = "Payment cancelled before card swipe.",
                ResponsePersian = "پرداخت قبل از کشیدن کارت لغو شد."
            };
        }
        catch (PcPosTransportException transportEx) when (_appCancelRequested)
        {
            _logger.LogInformation(
                transportEx,
                "Saman sale transport was interrupted by app cancellation before card swipe.");
            PublishStage(PosOperationStage.Completed, "Payment cancelled before card swipe.");

            return new POSResponse
            {
                ResponseCode = 98,
                ResponseEnglish = "Payment cancelled before card swipe.",
                ResponsePersian = "پرداخت قبل از کشیدن کارت لغو شد."
            };
        }
        catch (SamanProtocolException protocolEx)
        {
            _logger.LogError(
                protocolEx,
                "Saman sale protocol failure. Failure={Failure}",
                protocolEx.Failure);
            PublishStage(PosOperationStage.Failed, "Saman protocol failure.");

            return MapProtocolFailure(protocolEx);
        }
        catch (PcPosTransportException transportEx)
        {
            _logger.LogWarning(
                transportEx,
                "Saman sale transport failure. Failure={Failure}",
                transportEx.Failure);
            // A read timeout or incomplete response happens after the request went out, so the
            // stage becomes FinalizationFailed, the same stage used where a result is uncertain.
            // Connect and other failures publish plain Failed.
            PublishStage(
                transportEx.Failure is PcPosTransportFailure.ReadTimeout or PcPosTransportFailure.IncompleteResponse
                    ? PosOperationStage.FinalizationFailed
                    : PosOperationStage.Failed,
                "Saman transport failure.");

            return MapTransportFailure(transportEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Saman sale failed with unexpected exception.");
            PublishStage(PosOperationStage.Failed, "Saman payment internal error.");

            return CreateInternalFailure(
                responseCode: -1,
                englishMessage: "Saman payment internal error.",
                persianMessage: "خطای داخلی در پرداخت سامان.");
        }
        finally
        {
            lock (_operationStateLock)
            {
                // A newer sale may have stored its own source in the meantime. The field is
                // cleared only when it still refers to this call's source, which the using
                // declaration disposes as the method returns.
                if (ReferenceEquals(_activeSaleCancellation, operationCancellation))
                {
                    _activeSaleCancellation = null;
                }
            }
        }
    }

    public async Task FinalizePaymentAsync(
        string referenceNumber,
        bool isSuccess,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // The stage is published before the pending state is checked, so a call with nothing
        // pending still shows Finalizing or Reversing and then FinalizationFailed.
        PublishStage(
            isSuccess
                ? PosOperationStage.Finalizing
                : PosOperationStage.Reversing,
            isSuccess
                ? "Confirming Saman two-step payment."
                : "Reversing Saman two-step payment.");

        try
        {
            // The check looks only at the pending fields. The referenceNumber argument is used for
            // logging only and is not compared with the stored response.
            if (_pendingTwoStepConnection is null || _pendingTwoStepResponse is null)
            {
                throw new SamanProtocolException(
                    SamanProtocolFailure.DisposeFailed,
                    "Saman finalize/reverse was requested, but there is no pending two-step sale response.");
            }

            // isSuccess true sends the acknowledgement packet, and false sends the same packet
            // type with isAcknowledged false, on the connection the sale was read from.
            await SendSaleCompletionPacketAsync(
                    _pendingTwoStepConnection,
                    _pendingTwoStepResponse,
                    isAcknowledged: isSuccess,
                    cancellationToken)
                .ConfigureAwait(false);

            _logger.LogInformation(
                "Saman pending two-step completion sent. IsSuccess={IsSuccess}, ReferenceNumber={ReferenceNumber}, ResponseCode={ResponseCode}, RRN={RRN}, Trace={Trace}",
                isSuccess,
                referenceNumber,
                _pendingTwoStepResponse.ResponseCode,
                _pendingTwoStepResponse.RefNumberOrRRN,
                _pendingTwoStepResponse.ResNumberOrTraceNumber);

            // ClearPendingTwoStepState runs even when the disconnect throws. The exception still
            // reaches the outer catch, which then reports FinalizationFailed although the
            // completion packet was already written.
            try
            {
                await _pendingTwoStepConnection.DisconnectAsync().ConfigureAwait(false);
            }
            finally
            {
                ClearPendingTwoStepState();
            }

            PublishStage(
                isSuccess ? PosOperationStage.PaymentApproved : PosOperationStage.Completed,
                isSuccess
                    ? "Saman two-step payment confirmed."
                    : "Saman two-step payment reversed.");
        }
        catch (Exception ex)
        {
            PublishStage(
                PosOperationStage.FinalizationFailed,
                "Saman two-step finalize/reverse result is uncertain.");

            _logger.LogError(
                ex,
                "Saman finalize failed. ReferenceNumber={ReferenceNumber}, IsSuccess={IsSuccess}",
                referenceNumber,
                isSuccess);
            // Unlike the sale and inquiry paths, failures here are rethrown to the caller and not
            // turned into a POSResponse.
            throw;
        }
    }

    public async Task<POSResponse> InquiryAsync(
        InquiryRequest request,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);

        // Example with two attempts: a ReadFailed on attempt 1 disconnects, waits 2 seconds and
        // tries again. A ReadFailed on attempt 2 fails the filter because attempt is no longer
        // below 2, so the transport handler maps it to code 2.
        for (int attempt = 1; attempt <= InquiryMaxAttempts; attempt++)
        {
            try
            {
                return await ExecuteInquiryOnceAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (PcPosTransportException ex) when (attempt < InquiryMaxAttempts && IsRetryableInquiryFailure(ex))
            {
                _logger.LogWarning(
                    ex,
                    "Saman inquiry failed with retryable transport error. Attempt={Attempt}, MaxAttempts={MaxAttempts}, Failure={Failure}, RRN={RRN}, Trace={Trace}",
                    attempt,
                    InquiryMaxAttempts,
                    ex.Failure,
                    request.RefNumberOrRRN,
                    request.TraceNumber);

                try
                {
                    // DisconnectAsync also drops any pending two-step state and publishes Idle
                    // before the retry.
                    await DisconnectAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Try inquiry once more on a fresh TCP connection, even if the old socket is already broken.
                }

                // The pause uses the caller's token, so a cancellation during it throws
                // OperationCanceledException out of InquiryAsync instead of returning a
                // POSResponse.
                await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            }
            catch (SamanProtocolException ex)
            {
                _logger.LogError(ex, "Saman inquiry protocol failure. Failure={Failure}", ex.Failure);
                return MapProtocolFailure(ex);
            }
            catch (PcPosTransportException ex)
            {
                _logger.LogWarning(ex, "Saman inquiry transport failure. Failure={Failure}", ex.Failure);
                return MapTransportFailure(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Saman inquiry failed with unexpected exception.");

                return CreateInternalFailure(
                    responseCode: -1,
                    englishMessage: "Saman inquiry internal error.",
                    persianMessage: "خطای داخلی در استعلام سامان.");
            }
        }
        
        return CreateInternalFailure(
            responseCode: 2,
            englishMessage: "Saman inquiry failed after retry.",
            persianMessage: "استعلام سامان پس از تلاش مجدد ناموفق بود.");
    }

    public async Task<bool> CancelCurrentOperationAsync(
        PaymentCancelReason reason,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        _logger.LogWarning(
            "Saman cancel requested. Stage={Stage}, Reason={Reason}, FinalSaleResponseReceived={FinalSaleResponseReceived}, HasConnection={HasConnection}",
            GetCurrentStage(),
            reason,
            _finalSaleResponseReceived,
            _connection is not null);

        // The stage is read again after logging. A cancel is refused unless the stage is
        // WaitingForCard, which DoPaymentAsync publishes after writing the request and the sale
        // loop republishes for each code-15 frame.
        var stage = GetCurrentStage();

        if (stage != PosOperationStage.WaitingForCard)
        {
            _logger.LogWarning(
                "Saman cancel rejected because current stage is not WaitingForCard. Stage={Stage}, Reason={Reason}",
                stage,
                reason);

            return false;
        }

        IPcPosConnection? connectionToDispose;
        CancellationTokenSource? activeCancellation;

        lock (_operationStateLock)
        {
            // The flag is checked under the same lock that ExecuteSaleConversationAsync uses to
            // set it. So once the final frame has been marked as read, cancel returns false and
            // the sale result stands.
            if (_finalSaleResponseReceived)
            {
                _logger.LogWarning(
                    "Saman cancel rejected because final sale response was already received. Reason={Reason}",
                    reason);
                return false;
            }

            // The flag is set before any token is cancelled or socket closed, so the exception
            // filters in DoPaymentAsync already see it when the resulting exceptions arrive.
            _appCancelRequested = true;
            connectionToDispose = _connection;
            activeCancellation = _activeSaleCancellation;
        }

        // Saman cancel is intentionally a HARD CANCEL.
        // Do not send 12-byte cancel/refund packet. Instead:
        // send legacy dispose twice, cancel active waits, then dispose the socket.
        if (connectionToDispose is not null)
        {
            try
            {
                // A failed dispose sequence is only logged. The token cancel and the disconnect
                // below still run, and the method still returns true.
                await SendLegacyDisposeTwiceAsync(connectionToDispose, reason, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Saman legacy dispose sequence failed during app cancellation. Reason={Reason}",
                    reason);
            }

            try
            {
                activeCancellation?.Cancel();
            }
            catch
            {
                // Ignore cancel token failures.
            }

            try
            {
                // The connection object stays in _connection after this disconnect. The next
                // ConnectAsync or ReconnectForTransactionAsync disposes it and replaces it.
                await connectionToDispose.DisconnectAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Saman disconnect failed during legacy app cancellation.");
            }

            PublishStage(PosOperationStage.Completed, "Saman payment cancelled using legacy dispose flow.");
            return true;
        }

        // No active terminal/connection yet; only local app wait can be cancelled.
        activeCancellation?.Cancel();
        // With no connection, cancelling the token lets DoPaymentAsync's filtered
        // OperationCanceledException handler return code 98.
        PublishStage(PosOperationStage.Completed, "Saman payment cancelled before card swipe.");
        return true;
    }
    public async Task<bool> ResetProviderStateAsync(
        PosResetReason reason,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        IPcPosConnection? connectionToDispose;
        IPcPosConnection? pendingConnectionToDispose;
        POSResponse? pendingResponse;
        CancellationTokenSource? activeCancellation;
        PosOperationStage stage;

        // Everything the reset needs is captured under the lock in one step, and the awaits below
        // work only on those captured references.
        lock (_operationStateLock)
        {
            connectionToDispose = _connection;
            pendingConnectionToDispose = _pendingTwoStepConnection;
            pendingResponse = _pendingTwoStepResponse;
            activeCancellation = _activeSaleCancellation;
            stage = _operationStage;

            // Critical app-exit/reset flag:
            // if a sale/inquiry is active or provider socket exists, any read/write cancellation
            // from this reset must not be translated into POSResponse code 3.
            if (activeCancellation is not null)
            {
                _appCancelRequested = true;
            }
        }

        var success = true;

        // Both pending fields must be set for the sale to count as pending. In that case no
        // dispose packets are sent, so success stays true and the stage ends as Idle.
        var hasTwoStepPending = pendingConnectionToDispose is not null && pendingResponse is not null;

        _logger.LogWarning(
            "Saman clean-slate reset requested. Reason={Reason}, Stage={Stage}, HasActiveConnection={HasActiveConnection}, HasPendingTwoStep={HasPendingTwoStep}",
            reason,
            stage,
            connectionToDispose is not null,
            hasTwoStepPending);

        if (hasTwoStepPending)
        {
            // Only the pending sale's RRN and trace number are kept, in this log line. The pending
            // fields themselves are cleared at the end of the reset, so a later
            // FinalizePaymentAsync finds nothing to finalize.
            _logger.LogWarning(
                    "Saman clean-slate found pending two-step payment. It will NOT reverse it because Saman can auto-confirm after the provider decision window. Preserve this transaction for inquiry recovery. RRN={RRN}, Trace={Trace}, Reason={Reason}",
                    pendingResponse!.RefNumberOrRRN,
                    pendingResponse.ResNumberOrTraceNumber,
                    reason);
        }
        else if (connectionToDispose is not null)
        {
            try
            {
                await SendLegacyDisposeTwiceAsync(connectionToDispose, reason, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only this failure makes the reset report false and end in FinalizationFailed.
                // Failures to disconnect or dispose below are logged but leave success true.
                success = false;
                _logger.LogWarning(
                    ex,
                    "Saman clean-slate legacy dispose sequence failed. Reason={Reason}",
                    reason);
            }
        }

        try
        {
            activeCancellation?.Cancel();
        }
        catch
        {
            // Ignore cancel token failures during app-shutdown/page reset.
        }

        if (connectionToDispose is not null)
        {
            // The active connection is closed after the token cancel, so reads blocked on it are
            // already cancelled by the time the socket goes away.
            await SafeDisconnectAndDisposeConnectionAsync(connectionToDispose, "active clean-slate connection").ConfigureAwait(false);
        }

        // Normally the pending two-step connection is the same object as _connection.
        // Dispose it separately only when it is a different object, as a defensive cleanup.
        if (pendingConnectionToDispose is not null && !ReferenceEquals(pendingConnectionToDispose, connectionToDispose))
        {
            await SafeDisconnectAndDisposeConnectionAsync(pendingConnectionToDispose, "pending two-step clean-slate connection").ConfigureAwait(false);
        }

        lock (_operationStateLock)
        {
            // Fields are cleared only while they still hold the captured objects, so a connection
            // opened by another call during the awaits above is left alone.
            if (ReferenceEquals(_connection, connectionToDispose))
            {
                _connection = null;
            }

            if (ReferenceEquals(_pendingTwoStepConnection, pendingConnectionToDispose))
            {
                _pendingTwoStepConnection = null;
                _pendingTwoStepResponse = null;
            }

            // Cleared so that the next sale after a reset can be cancelled again.
            _finalSaleResponseReceived = false;

            // Keep cancellation flag set if this reset still has local active operation tokens.
            // A new DoPaymentAsync/InquiryAsync will reset _appCancelRequested when it starts.
            if (activeCancellation is null)
            {
                _appCancelRequested = false;
            }
        }

        // Example: a pending two-step sale skips the dispose step, so success is true and the
        // stage is Idle with the preserved message. With no pending sale and a failed dispose
        // sequence, the stage is FinalizationFailed with the uncertainty message.
        PublishStage(
            success ? PosOperationStage.Idle : PosOperationStage.FinalizationFailed,
            hasTwoStepPending
                ? "Saman clean-slate reset completed. Pending two-step payment preserved for inquiry recovery."
                : success
                    ? "Saman clean-slate reset completed."
                    : "Saman clean-slate reset completed with uncertainty.");

        return success;
    }

    /// <summary>
    /// The two overloads differ only in the reason enum, which is turned into text for the log
    /// lines.
    /// </summary>
    private async Task SendLegacyDisposeTwiceAsync(
        IPcPosConnection connection,
        PaymentCancelReason reason,
        CancellationToken cancellationToken)
    {
        await SendLegacyDisposeTwiceCoreAsync(connection, reason.ToString(), cancellationToken).ConfigureAwait(false);
    }

    private async Task SendLegacyDisposeTwiceAsync(
        IPcPosConnection connection,
        PosResetReason reason,
        CancellationToken cancellationToken)
    {
        await SendLegacyDisposeTwiceCoreAsync(connection, reason.ToString(), cancellationToken).ConfigureAwait(false);
    }

    private async Task SendLegacyDisposeTwiceCoreAsync(
        IPcPosConnection connection,
        string reason,
        CancellationToken cancellationToken)
    {
        // One packet is built and written twice on the same connection.
        var disposePacket = SamanProtocol.BuildDisposeRequest();

        await connection
            .WriteAsync(disposePacket, cancellationToken)
            .ConfigureAwait(false);

        _logger.LogInformation(
            "Saman legacy dispose packet 1 sent. Reason={Reason}",
            reason);

        // The pause between the two writes uses CancellationToken.None, so it always runs in full.
        // Only the writes themselves can be cancelled by the caller's token.
        await Task.Delay(TimeSpan.FromMilliseconds(300), CancellationToken.None).ConfigureAwait(false);

        await connection
            .WriteAsync(disposePacket, cancellationToken)
            .ConfigureAwait(false);

        _logger.LogInformation(
            "Saman legacy dispose packet 2 sent. Reason={Reason}",
            reason);
    }

    /// <summary>
    /// Only the configured IP is pinged, with a fixed 1000 ms timeout. The port is not used, and
    /// the token is not passed on.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken cancellationToken)
    {
        return await NetworkHelper
            .PingHostAsync(_config.IP, timeoutMs: 1000)
            .ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Calling Dispose again has no effect. After the first call, every public method that
        // calls ThrowIfDisposed throws ObjectDisposedException.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        try
        {
            // The socket is disposed without DisconnectAsync, no stage event is raised, and any
            // active sale's cancellation source is not cancelled here.
            _connection?.Dispose();
        }
        catch
        {
            // Best effort only.
        }

        _connection = null;
        ClearPendingTwoStepState();
    }

    private IPcPosConnection CreateConnection()
    {
        // The settings are stored in a field so that later reads in ReadSamanResponseAsync use the
        // same limits as this connection.
        _connectionSettings = PcPosConnectionSettingsFactory.Create(_config);

        return new TcpPcPosConnection(
            _connectionSettings,
            _loggerFactory.CreateLogger<TcpPcPosConnection>());
    }

    private async Task<IPcPosConnection> ReconnectForTransactionAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();

        // An existing connection is torn down even if it is still connected, so each transaction
        // starts on a fresh socket. Disconnect and dispose failures are logged or ignored so they
        // do not block the new connection.
        if (_connection is not null)
        {
            try
            {
                await _connection.DisconnectAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(
                    ex,
                    "Saman previous transaction connection disconnect failed before reconnect.");
            }

            try
            {
                _connection.Dispose();
            }
            catch
            {
                // Best effort only.
            }

            _connection = null;
        }

        // If ConnectAsync throws, the exception reaches the caller and _connection keeps the new,
        // unconnected object until a later call replaces it.
        _connection = CreateConnection();
        await _connection.ConnectAsync(cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Saman PcPos transaction connection opened. Host={Host}, Port={Port}",
            _config.IP,
            _config.Port);

        return _connection;
    }

    private async Task<POSResponse> ExecuteSaleConversationAsync(
        IPcPosConnection connection,
        CancellationToken cancellationToken)
    {
        int responseCount = 0;
        POSResponse response;

        // Code-15 frames are treated as intermediate. The loop keeps reading until another code
        // arrives, and it has no count limit, so only the read timeout or the token ends a run of
        // code-15 frames.
        while (true)
        {
            responseCount++;

            var responseBytes = await ReadSamanResponseAsync(connection, cancellationToken).ConfigureAwait(false);
            response = ParseSamanResponse(responseBytes);

            _logger.LogInformation(
                "Saman sale response received. ResponseCount={ResponseCount}, ResponseCode={ResponseCode}, RRN={RRN}, Trace={Trace}, TerminalID={TerminalID}, Time={Time}, Date={Date}",
                responseCount,
                response.ResponseCode,
                response.RefNumberOrRRN,
                response.ResNumberOrTraceNumber,
                response.TerminalID,
                response.Time,
                response.DateGregorian);

            if (response.ResponseCode != 15)
            {
                break;
            }

            PublishStage(
                PosOperationStage.WaitingForCard,
                "Saman terminal is ready and waiting for card/final result.");

            _logger.LogInformation(
                "Saman sale received terminal-ready intermediate response. Waiting for final response. ResponseCode={ResponseCode}",
                response.ResponseCode);
        }

        // Marking the final frame under the lock is what stops CancelCurrentOperationAsync from
        // closing the socket once a result exists.
        lock (_operationStateLock)
        {
            _finalSaleResponseReceived = true;
        }

        // A code-98 response gets no completion packet, and the stage becomes Completed instead of
        // Failed.
        if (response.ResponseCode == 98)
        {
            PublishStage(PosOperationStage.Completed, "Saman payment was cancelled by user/app.");
            _logger.LogInformation(
                "Saman sale received user/app cancellation response. ResponseCode={ResponseCode}",
                response.ResponseCode);
            return response;
        }

        // Code 17 is returned as 0 and no completion packet is sent. ApplySamanMessage fills only
        // blank messages, so the texts set when the frame was first parsed as 17 are kept.
        if (response.ResponseCode == 17)
        {
            response.ResponseCode = 0;
            ApplySamanMessage(response);

            PublishStage(
                PosOperationStage.PaymentApproved,
                "Saman legacy immediate-success response received.");
            return response;
        }

        // Capture modes TwoStepExplicitConfirm and TwoStepAutoConfirm defer the ack. The live connection is stored
        // and left open for FinalizePaymentAsync, and DoPaymentAsync refuses new sales until it is
        // resolved.
        if (response.ResponseCode == 0 && RequiresDeferredSamanCompletion())
        {
            // The connection kept here is the same object as _connection, so it stays open until
            // FinalizePaymentAsync, a reset or the next reconnect closes it.
            _pendingTwoStepConnection = connection;
            _pendingTwoStepResponse = response;

            PublishStage(
                PosOperationStage.FinalizeRequired,
                "Two-step payment approved. Confirm or reverse is required.");

            _logger.LogInformation(
                "Saman two-step sale response stored for later confirm/reverse. ResponseCode={ResponseCode}, RRN={RRN}, Trace={Trace}, TerminalID={TerminalID}",
                response.ResponseCode,
                response.RefNumberOrRRN,
                response.ResNumberOrTraceNumber,
                response.TerminalID);

            return response;
        }

        // In one-step mode every final code other than 98 and 17 is acknowledged with
        // isAcknowledged true, failures included. Example: code 0 is acknowledged and published as
        // PaymentApproved. Any other non-zero code is acknowledged and then published as Failed.
        await SendSaleCompletionPacketAsync(
                connection,
                response,
                isAcknowledged: true,
                cancellationToken)
            .ConfigureAwait(false);

        PublishStage(
            response.ResponseCode == 0 ? PosOperationStage.PaymentApproved : PosOperationStage.Failed,
            "Saman one-step sale conversation completed.");

        return response;
    }

    private async Task<POSResponse> ExecuteInquiryConversationAsync(
        IPcPosConnection connection,
        CancellationToken cancellationToken)
    {
        POSResponse? lastIntermediateResponse = null;
        // Each read can hold several frames. The first frame that is not code 15 is returned, and
        // any frames after it in the same buffer are discarded.
        const int MaxReads = 3;

        for (var readCount = 1; readCount <= MaxReads; readCount++)
        {
            var responseBytes = await ReadSamanResponseAsync(connection, cancellationToken).ConfigureAwait(false);
            var responses = ParseSamanResponses(responseBytes);
            

            _logger.LogInformation(
                "Saman inquiry TCP response parsed. ReadCount={ReadCount}, ByteCount={ByteCount}, FrameCount={FrameCount}",
                readCount,
                responseBytes.Length,
                responses.Count);

            foreach (var response in responses)
            {
                _logger.LogInformation(
                    "Saman inquiry frame received. ReadCount={ReadCount}, ResponseCode={ResponseCode}, RRN={RRN}, Trace={Trace}, TerminalID={TerminalID}",
                    readCount,
                    response.ResponseCode,
                    response.RefNumberOrRRN,
                    response.ResNumberOrTraceNumber,
                    response.TerminalID);

                if (response.ResponseCode == 15)
                {
                    lastIntermediateResponse = response;

                    _logger.LogInformation(
                        "Saman inquiry received intermediate response 15. Checking for final inquiry response.");

                    continue;
                }

                return response;
            }
        }

        if (lastIntermediateResponse is not null)
        {
            // Three reads with only code-15 frames end as a ReadTimeout transport error, which
            // InquiryAsync maps to code 99.
            throw new PcPosTransportException(
                PcPosTransportFailure.ReadTimeout,
                "Saman inquiry only returned intermediate response 15 and no final inquiry result.");
        }

        throw new PcPosTransportException(
            PcPosTransportFailure.ReadTimeout,
            "Saman inquiry did not return a parseable response.");
    }

    private async Task SendSaleCompletionPacketAsync(
        IPcPosConnection connection,
        POSResponse response,
        bool isAcknowledged,
        CancellationToken cancellationToken)
    {
        // Code 98 never gets a completion packet, whether it comes from the one-step path or the
        // two-step path.
        if (response.ResponseCode == 98)
        {
            _logger.LogInformation(
                "Saman sale completion packet skipped for user cancel response 98.");
            return;
        }

        // Example: if the final frame has a blank TerminalID but an earlier code-15 frame carried
        // one, that earlier ID from _lastTerminalId is used.
        var terminalId = !string.IsNullOrWhiteSpace(response.TerminalID)
            ? response.TerminalID
            : _lastTerminalId;

        if (string.IsNullOrWhiteSpace(terminalId))
        {
            // Missing TerminalID is reported as a DisposeFailed protocol error, which
            // MapProtocolFailure turns into the generic -40 code.
            throw new SamanProtocolException(
                SamanProtocolFailure.DisposeFailed,
                "Saman sale completion packet requires TerminalID, but response did not contain one.");
        }

        // The packet echoes the terminal's own Time and DateGregorian from the response, so the
        // completion refers to that exact transaction.
        var completionPacket = SamanProtocol.BuildSaleAcknowledgementRequest(
            terminalId,
            isAcknowledged,
            response.Time,
            response.DateGregorian);

        await connection
            .WriteAsync(completionPacket, cancellationToken)
            .ConfigureAwait(false);

        _logger.LogInformation(
            "Saman sale completion packet sent. ResponseCode={ResponseCode}, IsAcknowledged={IsAcknowledged}, TerminalID={TerminalID}, Time={Time}, Date={Date}",
            response.ResponseCode,
            isAcknowledged,
            terminalId,
            response.Time,
            response.DateGregorian);
    }

    private async Task<byte[]> ReadSamanResponseAsync(
        IPcPosConnection connection,
        CancellationToken cancellationToken)
    {
        // If no connection has been created yet, settings are built from the config on the spot,
        // so the size limit is still defined.
        var settings = _connectionSettings ?? PcPosConnectionSettingsFactory.Create(_config);

        // Saman responses can arrive over multiple TCP packets.
        // Keep reading until the socket is idle after receiving at least one payload.
        var responseBytes = await connection
            .ReadUntilIdleAsync(TimeSpan.FromMilliseconds(1000), settings.MaxResponseBytes, cancellationToken)
            .ConfigureAwait(false);

        // An empty buffer is reported as ReadTimeout, which the sale path maps to code 99 and
        // stage FinalizationFailed.
        if (responseBytes.Length == 0)
        {
            throw new PcPosTransportException(
                PcPosTransportFailure.ReadTimeout,
                "Saman PcPos returned an empty response.");
        }

        return responseBytes;
    }

    private POSResponse ParseSamanResponse(byte[] responseBytes)
    {
        // The parser works on the uppercase hex string of the whole buffer, not on raw bytes, and
        // parse errors propagate to the caller.
        var response = SamanResponseParser.ParseResponse(Convert.ToHexString(responseBytes));
        ApplySamanMessage(response);

        if (!string.IsNullOrWhiteSpace(response.TerminalID))
        {
            _lastTerminalId = response.TerminalID;
        }

        return response;
    }

    /// <summary>
    /// Splits one read buffer into frames at each aligned header found by FindSamanFrameHeaders and
    /// parses each one. Bytes before the first header are left out. Example: bytes 03 00 AB 03 00
    /// CD give hex "0300AB0300CD", headers at 0 and 6, and frames "0300AB" and "0300CD".
    /// </summary>
    private IReadOnlyList<POSResponse> ParseSamanResponses(byte[] responseBytes)
    {
        var hexResponse = Convert.ToHexString(responseBytes);
        var frameHeaderIndexes = FindSamanFrameHeaders(hexResponse);

        // With no header found, the whole buffer goes to ParseSamanResponse, which throws if it
        // cannot be parsed.
        if (frameHeaderIndexes.Count == 0)
        {
            return new[] { ParseSamanResponse(responseBytes) };
        }

        var responses = new List<POSResponse>();

        for (int index = 0; index < frameHeaderIndexes.Count; index++)
        {
            var start = frameHeaderIndexes[index];
            var end = index + 1 < frameHeaderIndexes.Count
                ? frameHeaderIndexes[index + 1]
                : hexResponse.Length;

            // Header indexes only increase, so this check just guards against an empty slice.
            if (end <= start)
            {
                continue;
            }

            var frameHex = hexResponse[start..end];

            try
            {
                var response = SamanResponseParser.ParseResponse(frameHex);
                ApplySamanMessage(response);

                if (!string.IsNullOrWhiteSpace(response.TerminalID))
                {
                    _lastTerminalId = response.TerminalID;
                }

                responses.Add(response);
            }
            catch (Exception ex)
            {
                // A frame that fails to parse is logged and skipped, so one bad frame does not
                // lose the valid frames next to it.
                _logger.LogDebug(
                    ex,
                    "Saman response frame parse failed. FrameIndex={FrameIndex}, FrameHexLength={FrameHexLength}",
                    index,
                    frameHex.Length);
            }
        }

        // If no frame parsed, the whole buffer is parsed once more as a single response. That call
        // throws when it also fails, so this method never returns an empty list.
        return responses.Count > 0
            ? responses
            : new[] { ParseSamanResponse(responseBytes) };
    }

    /// <summary>
    /// Returns the hex-string positions of every "0300" match that begins on a byte boundary,
    /// meaning an even index.
    /// </summary>
    private static List<int> FindSamanFrameHeaders(string hexResponse)
    {
        var result = new List<int>();
        var searchIndex = 0;

        while (searchIndex < hexResponse.Length)
        {
            // The comparison ignores case, so lowercase hex input is matched as well.
            var headerIndex = hexResponse.IndexOf("0300", searchIndex, StringComparison.OrdinalIgnoreCase);

            if (headerIndex < 0)
            {
                break;
            }

            // Avoid treating unrelated bytes inside another frame as a new frame.
            // Accept only header positions at hex-char alignment and byte-aligned to Saman 0300 header.
            if ((headerIndex % 2) == 0)
            {
                result.Add(headerIndex);
            }

            // Jumping past an aligned match means overlapping occurrences are never reported twice.
            // A misaligned match advances by one character only, so a nearby aligned header is still found.
            searchIndex = (headerIndex % 2) == 0 ? headerIndex + 4 : headerIndex + 1;
        }

        return result;
    }

    /// <summary>
    /// Messages come from SamanErrorTranslator for the current ResponseCode, so calling this after
    /// changing the code only updates fields that are still blank.
    /// </summary>
    private static void ApplySamanMessage(POSResponse response)
    {
        var (persianMessage, englishMessage) = SamanErrorTranslator.GetMessage(response.ResponseCode);

        // Only fill missing/empty messages. Do not overwrite provider messages for success/reverse cases.
        if (string.IsNullOrWhiteSpace(response.ResponseEnglish))
        {
            response.ResponseEnglish = englishMessage;
        }

        if (string.IsNullOrWhiteSpace(response.ResponsePersian))
        {
            response.ResponsePersian = persianMessage;
        }
    }

    /// <summary>
    /// Only TwoStepExplicitConfirm and TwoStepAutoConfirm defer the acknowledgement. Every other
    /// capture mode acknowledges at once in ExecuteSaleConversationAsync.
    /// </summary>
    private bool RequiresDeferredSamanCompletion()
    {
        return _config.CaptureMode is PaymentCaptureMode.TwoStepExplicitConfirm or PaymentCaptureMode.TwoStepAutoConfirm;
    }

    private void ClearPendingTwoStepState()
    {
        try
        {
            // The pending connection is disposed only when it is a different object from
            // _connection. When it is the same object, it is left for the normal connection
            // teardown.
            if (_pendingTwoStepConnection is not null && !ReferenceEquals(_pendingTwoStepConnection, _connection))
            {
                _pendingTwoStepConnection.Dispose();
            }
        }
        catch
        {
            // Best effort only.
        }

        // The fields are cleared even if Dispose threw, so the pending block in DoPaymentAsync is
        // always lifted.
        _pendingTwoStepConnection = null;
        _pendingTwoStepResponse = null;
    }

    /// <summary>
    /// Disconnect and dispose are tried one after the other, and a failure in the first does not
    /// skip the second. Failures are logged, never thrown.
    /// </summary>
    private async Task SafeDisconnectAndDisposeConnectionAsync(
        IPcPosConnection connection,
        string context)
    {
        try
        {
            await connection.DisconnectAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Saman connection disconnect failed during cleanup. Context={Context}",
                context);
        }

        try
        {
            connection.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Saman connection dispose failed during cleanup. Context={Context}",
                context);
        }
    }
    private void PublishStage(PosOperationStage stage, string? message = null)
    {
        // The stage is written under the lock, and the event is raised after the lock is released,
        // on the calling thread.
        lock (_operationStateLock)
        {
            _operationStage = stage;
        }

        OperationStageChanged?.Invoke(
            this,
            new PosOperationStageChangedEventArgs
            {
                Stage = stage,
                Message = message
            });
    }

    /// <summary>
    /// Reads the last published stage under the same lock that PublishStage writes it under.
    /// </summary>
    private PosOperationStage GetCurrentStage()
    {
        lock (_operationStateLock)
        {
            return _operationStage;
        }
    }

    /// <summary>
    /// Maps protocol failures to negative codes: InvalidAmount -41, InvalidIdentifier -42,
    /// UnsupportedPaymentMode -43, UnsupportedAccountRoutingMode -44, MacGenerationFailed -45,
    /// ResponseParseFailed -46. Every other failure, DisposeFailed included, maps to -40.
    /// </summary>
    private static POSResponse MapProtocolFailure(SamanProtocolException exception)
    {
        return exception.Failure switch
        {
            SamanProtocolFailure.InvalidAmount => CreateInternalFailure(
                responseCode: -41,
                englishMessage: "Invalid Saman amount.",
                persianMessage: "مبلغ ارسالی به پوز سامان نامعتبر است."),

            SamanProtocolFailure.InvalidIdentifier => CreateInternalFailure(
                responseCode: -42,
                englishMessage: "Invalid Saman payment identifier.",
                persianMessage: "شناسه پرداخت سامان نامعتبر است."),

            SamanProtocolFailure.UnsupportedPaymentMode => CreateInternalFailure(
                responseCode: -43,
                englishMessage: "Unsupported Saman payment mode.",
                persianMessage: "حالت پرداخت سامان پشتیبانی نمی‌شود."),

            SamanProtocolFailure.UnsupportedAccountRoutingMode => CreateInternalFailure(
                responseCode: -44,
                englishMessage: "Unsupported Saman account routing mode.",
                persianMessage: "حالت تسهیم/حساب سامان پشتیبانی نمی‌شود."),

            SamanProtocolFailure.MacGenerationFailed => CreateInternalFailure(
                responseCode: -45,
                englishMessage: "Saman MAC generation failed.",
                persianMessage: "تولید کد امنیتی پیام سامان ناموفق بود."),

            SamanProtocolFailure.ResponseParseFailed => CreateInternalFailure(
                responseCode: -46,
                englishMessage: "Saman response parse failed.",
                persianMessage: "تحلیل پاسخ پوز سامان ناموفق بود."),

            _ => CreateInternalFailure(
                responseCode: -40,
                englishMessage: "Saman protocol error.",
                persianMessage: "خطای پروتکل سامان.")
        };
    }

    /// <summary>
    /// Maps connect failures and Disconnected to code 3, WriteTimeout, ReadTimeout and
    /// IncompleteResponse to 99, and every other failure, ReadFailed included, to 2.
    /// </summary>
    private static POSResponse MapTransportFailure(PcPosTransportException exception)
    {
        return exception.Failure switch
        {
            PcPosTransportFailure.ConnectTimeout => CreateInternalFailure(
                responseCode: 3,
                englishMessage: "Saman POS connection timed out.",
                persianMessage: "مهلت اتصال به پوز سامان تمام شد."),

            PcPosTransportFailure.ConnectFailed => CreateInternalFailure(
                responseCode: 3,
                englishMessage: "Could not connect to Saman POS.",
                persianMessage: "اتصال به پوز سامان برقرار نشد."),

            PcPosTransportFailure.WriteTimeout => CreateInternalFailure(
                responseCode: 99,
                englishMessage: "Saman POS request send timed out.",
                persianMessage: "مهلت ارسال درخواست به پوز سامان تمام شد."),

            PcPosTransportFailure.ReadTimeout => CreateInternalFailure(
                responseCode: 99,
                englishMessage: "Saman POS response timed out.",
                persianMessage: "مهلت دریافت پاسخ از پوز سامان تمام شد."),

            PcPosTransportFailure.IncompleteResponse => CreateInternalFailure(
                responseCode: 99,
                englishMessage: "Saman POS response was incomplete.",
                persianMessage: "پاسخ پوز سامان ناقص دریافت شد."),

            PcPosTransportFailure.Disconnected => CreateInternalFailure(
                responseCode: 3,
                englishMessage: "Saman POS connection was disconnected.",
                persianMessage: "اتصال پوز سامان قطع شد."),

            _ => CreateInternalFailure(
                responseCode: 2,
                englishMessage: "Saman POS transport error.",
                persianMessage: "خطای ارتباطی پوز سامان.")
        };
    }

    private async Task<POSResponse> ExecuteInquiryOnceAsync(InquiryRequest request, CancellationToken cancellationToken)
    {
        // Each attempt opens a fresh connection, which also closes any connection kept for a
        // pending two-step sale.
        var connection = await ReconnectForTransactionAsync(cancellationToken).ConfigureAwait(false);

        var packet = SamanProtocol.BuildInquiryRequest(request);

        if (packet.Length == 0)
        {
            // An empty packet returns -31 without writing anything and without retrying.
            return CreateInternalFailure(
                responseCode: -31,
                englishMessage: "Saman inquiry request packet was empty.",
                persianMessage: "بسته درخواست استعلام سامان خالی است.");
        }

        _logger.LogInformation(
            "Saman inquiry request built. ByteCount={ByteCount}, RRN={RRN}, Trace={Trace}",
            packet.Length,
            request.RefNumberOrRRN,
            request.TraceNumber);

        await connection
            .WriteAsync(packet, cancellationToken)
            .ConfigureAwait(false);

        var response = await ExecuteInquiryConversationAsync(connection, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Saman inquiry conversation completed. ResponseCode={ResponseCode}, RRN={RRN}, Trace={Trace}, TerminalID={TerminalID}",
            response.ResponseCode,
            response.RefNumberOrRRN,
            response.ResNumberOrTraceNumber,
            response.TerminalID);

        return response;
    }

    /// <summary>
    /// Builds a response with only a code and two messages. RRN, trace number and TerminalID are
    /// left at their defaults.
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

    /// <summary>
    /// Only ReadFailed is retried. Timeouts, incomplete responses and connect failures return on
    /// the first attempt.
    /// </summary>
    private static bool IsRetryableInquiryFailure(PcPosTransportException ex)
    {
        return ex.Failure == PcPosTransportFailure.ReadFailed;
    }
    private void ThrowIfDisposed()
    {
        // Called at the start of each public operation except PingAsync, which still works after
        // Dispose.
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
