/*
 * Drives a PC-POS card terminal over TCP for sales, inquiries, two-stage confirmation or reversal,
 * cancellation and reset, and turns each outcome into a POSResponse and a published operation
 * stage. Every exchange goes through SendSingleRequestAsync, which serializes requests with a
 * semaphore, opens a fresh connection, writes one frame and reads back one length-prefixed reply
 * frame for the response parser to decode. An approved two-stage sale is held in the pending
 * fields until FinalizePaymentAsync confirms or reverses it, and a new sale or a reset discards
 * it. _currentStage is set only through PublishStage and decides whether a cancel may be sent,
 * while the active request's linked cancellation source lets cancel and reset abort it.
 */
using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad.Messages;
using Valtetec.Kiosk.Payment.PcPos.Transport;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad;

/// <summary>
/// No connection stays open between calls. The only state carried from one call to the next is the
/// pending two-stage sale, the current stage and the in-flight request's cancellation source.
/// </summary>
public sealed class PasargadService : IPosService, IDisposable, IPosOperationStageSource, ICancelablePosService, IResettablePosService
{
    /// <summary>
    /// Supplies the endpoint for the logs, the configuration passed to the sale frame builder, and
    /// the CaptureMode that decides whether an approved sale is held for confirmation.
    /// </summary>
    private readonly POSConfigurations _config;
    private readonly ILogger<PasargadService> _logger;
    private readonly ILogger<TcpPcPosConnection> _connectionLogger;
    private readonly PcPosConnectionSettings _connectionSettings;
    /// <summary>
    /// Lets one request frame onto the wire at a time, so a cancel or a second request waits until
    /// the in-flight exchange ends or is cancelled. SendSingleRequestAsync releases it in a finally
    /// block even when the exchange fails.
    /// </summary>
    private readonly SemaphoreSlim _transportLock = new(1, 1);

    /// <summary>
    /// These four fields describe one approved but unconfirmed two-stage sale.
    /// StorePendingTwoStagePayment sets them together and ClearPendingTwoStagePayment nulls them
    /// together. FinalizePaymentAsync needs the response, the amount and a non-blank sequence
    /// number.
    /// </summary>
    private POSResponse? _pendingTwoStageResponse;
    private long? _pendingTwoStageAmount;
    private string? _pendingTwoStageSequenceNumber;
    private string? _pendingTwoStageReferenceNumber;

    /// <summary>
    /// The linked source of the request now on the wire, or null between requests. Cancel and reset
    /// trip it to abort the blocking exchange.
    /// </summary>
    private CancellationTokenSource? _activeOperationCancellation;
    /// <summary>
    /// The last stage passed to PublishStage. Cancel and reset read it to decide whether sending a
    /// cancel-previous request is worth trying.
    /// </summary>
    private PosOperationStage _currentStage = PosOperationStage.Idle;
    /// <summary>
    /// Set once by Dispose. Each public method other than Dispose checks it first.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// DoPaymentAsync reads ResponseCodes.UserCancelledResponseCodes from this object to recognise
    /// a sale that was cancelled.
    /// </summary>
    public IPosSharedMetadata Metadata { get; } = new PasargadMetadata();

    /// <summary>
    /// Raised synchronously from PublishStage on the thread running the operation, so handlers run
    /// inline before the operation goes on.
    /// </summary>
    public event EventHandler<PosOperationStageChangedEventArgs>? OperationStageChanged;

    /// <summary>
    /// Rejects null arguments and builds the connection settings once. Every connection created
    /// later reuses these settings.
    /// </summary>
    public PasargadService(
        POSConfigurations config,
        ILogger<PasargadService> logger,
        ILogger<TcpPcPosConnection> connectionLogger)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _connectionLogger = connectionLogger ?? throw new ArgumentNullException(nameof(connectionLogger));
        _connectionSettings = PcPosConnectionSettingsFactory.Create(config);
    }

    /// <summary>
    /// This is a readiness probe only: it opens a connection and closes it again at once. Any
    /// exception, cancellation included, is caught and returned as false with a Failed stage rather
    /// than thrown.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        _logger.LogInformation(
            "Pasargad POS TCP readiness check requested. ProviderType={ProviderType}, IP={IP}, Port={Port}",
            _config.POSProviderType,
            _config.IP,
            _config.Port);

        IPcPosConnection connection = CreateConnection();

        try
        {
            await connection.ConnectAsync(cancellationToken).ConfigureAwait(false);
            await connection.DisconnectAsync().ConfigureAwait(false);

            PublishStage(PosOperationStage.Idle, "Pasargad TCP readiness check succeeded.");

            _logger.LogInformation(
                "Pasargad POS TCP readiness check succeeded. IP={IP}, Port={Port}",
                _config.IP,
                _config.Port);

            return true;
        }
        catch (Exception ex)
        {
            PublishStage(PosOperationStage.Failed, "Pasargad TCP readiness check failed.");

            _logger.LogWarning(
                ex,
                "Pasargad POS TCP readiness check failed. IP={IP}, Port={Port}",
                _config.IP,
                _config.Port);

            return false;
        }
        finally
        {
            // Runs on both the success and the failure path, so a failed connect still disposes
            // the connection object.
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Each request opens and closes its own connection, so there is nothing to close here. The
    /// method only resets the published stage to Idle.
    /// </summary>
    public Task DisconnectAsync()
    {
        ThrowIfDisposed();

        _logger.LogInformation(
            "Pasargad POS disconnect requested. No persistent TCP connection is held.");

        PublishStage(PosOperationStage.Idle, "Pasargad provider has no persistent connection.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends one sale frame and sorts the parsed reply into success, user cancel, timeout or
    /// failure, checked in that order. Protocol, transport and unexpected errors come back as
    /// synthesized responses rather than exceptions, and only cancellation is rethrown. A null
    /// request throws before the try block, so no stage is published for it.
    /// </summary>
    public async Task<POSResponse> DoPaymentAsync(POSRequest request, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);

        _logger.LogInformation(
            "Pasargad sale started. CaptureMode={CaptureMode}, AccountRoutingMode={AccountRoutingMode}, IdentifierMode={IdentifierMode}, LocalTransactionId={LocalTransactionId}",
            _config.CaptureMode,
            _config.AccountRoutingMode,
            _config.IdentifierMode,
            request.LocalTransactionId);

        // Starting a sale drops any unfinished two-stage sale. A later FinalizePaymentAsync for
        // that dropped sale then fails because no payment is pending.
        ClearPendingTwoStagePayment();

        try
        {
            PublishStage(PosOperationStage.PreparingRequest, "Building Pasargad sale request.");

            // Parsed before the frame is built, so a missing, blank, malformed or zero total
            // becomes a protocol exception and then an InvalidRequestData response. The total is
            // kept only for a later two-stage confirmation or reversal.
            long amount = ReadTotalAmount(request);
            // The builder receives the original request and the configuration, not the total
            // computed above.
            byte[] requestBytes = PasargadProtocol.BuildSaleRequest(
                request,
                _config);

            // WaitingForCard covers the whole blocking exchange up to the final reply. It is one
            // of the two stages in which a cancel is accepted.
            PublishStage(PosOperationStage.WaitingForCard, "Pasargad POS is waiting for card/PIN/final sale response.");

            byte[] responseBytes = await SendSingleRequestAsync(
                requestBytes,
                cancellationToken).ConfigureAwait(false);

            // The stage goes back to PreparingRequest while parsing, which keeps
            // CancelCurrentOperationAsync willing to act during this window.
            PublishStage(PosOperationStage.PreparingRequest, "Parsing Pasargad sale response.");

            POSResponse response = PasargadResponseParser.ParseResponseFrame(responseBytes);
            ApplyProviderMessages(response);

            if (response.ResponseCode == PasargadResponseCodes.Success)
            {
                // In either two-step mode an approved sale is not final yet. The response is
                // returned as approved, and its state is kept for FinalizePaymentAsync. The
                // identifier check below applies only to one-step sales.
                if (_config.CaptureMode is PaymentCaptureMode.TwoStepAutoConfirm or PaymentCaptureMode.TwoStepExplicitConfirm)
                {
                    StorePendingTwoStagePayment(response, amount);
                    PublishStage(PosOperationStage.PaymentApproved, "Pasargad two-stage sale approved. Confirm or reverse is required.");

                    _logger.LogInformation(
                        "Pasargad two-stage sale approved. Amount={Amount}, RRN={RRN}, Trace={Trace}, TerminalId={TerminalId}",
                        response.Price,
                        response.RefNumberOrRRN,
                        response.ResNumberOrTraceNumber,
                        response.TerminalID);

                    return response;
                }

                // A one-step success needs both an RRN and a non-zero trace. Without them the
                // caller gets code 99, with the amounts, dates and card fields copied but no RRN
                // or trace, and the stage becomes Uncertain.
                if (!HasDefinitiveSaleIdentifiers(response))
                {
                    PublishStage(PosOperationStage.Uncertain, "Pasargad sale returned success without definitive transaction identifiers.");

                    _logger.LogWarning(
                        "Pasargad sale returned success without definitive identifiers. ResponseCode={ResponseCode}, RRN={RRN}, Trace={Trace}, TerminalId={TerminalId}",
                        response.ResponseCode,
                        response.RefNumberOrRRN,
                        response.ResNumberOrTraceNumber,
                        response.TerminalID);

                    return new POSResponse
                    {
                        ResponseCode = 99,
                        ResponseEnglish = "Pasargad sale returned success without definitive transaction identifiers. Inquiry is required.",
                        ResponsePersian = "پاسخ پوز پاسارگاد موفق بود اما شناسه قطعی تراکنش دریافت نشد. استعلام لازم است.",
                        TerminalID = response.TerminalID,
                        Price = response.Price,
                        AffectedPrice = response.AffectedPrice,
                        DateTimeGregorian = response.DateTimeGregorian,
                        DateGregorian = response.DateGregorian,
                        DateTimeJalali = response.DateTimeJalali,
                        DateJalai = response.DateJalai,
                        Time = response.Time,
                        CardNumber = response.CardNumber,
                        CardNumberFull = response.CardNumberFull
                    };
                }

                PublishStage(PosOperationStage.Completed, "Pasargad one-step sale completed successfully.");

                _logger.LogInformation(
                    "Pasargad one-step sale completed. Amount={Amount}, RRN={RRN}, Trace={Trace}, TerminalId={TerminalId}",
                    response.Price,
                    response.RefNumberOrRRN,
                    response.ResNumberOrTraceNumber,
                    response.TerminalID);

                return response;
            }

            // User-cancelled codes come from Metadata, while the timeout test uses
            // PasargadErrorTranslator. A code that matches neither falls through to Failed.
            if (Metadata.ResponseCodes.UserCancelledResponseCodes.Contains(response.ResponseCode))
            {
                PublishStage(PosOperationStage.Cancelled, "Pasargad sale was cancelled by user/provider.");

                _logger.LogWarning(
                    "Pasargad sale cancelled. ResponseCode={ResponseCode}, Message={Message}",
                    response.ResponseCode,
                    response.ResponseEnglish);

                return response;
            }

            // A timeout code leaves the sale's outcome unknown, so the stage is Uncertain rather
            // than Failed, which points the caller to an inquiry.
            if (PasargadErrorTranslator.IsTimeout(response.ResponseCode))
            {
                PublishStage(PosOperationStage.Uncertain, "Pasargad sale returned timeout/no definitive response.");

                _logger.LogWarning(
                    "Pasargad sale timeout/uncertain. ResponseCode={ResponseCode}, Message={Message}, RRN={RRN}, Trace={Trace}",
                    response.ResponseCode,
                    response.ResponseEnglish,
                    response.RefNumberOrRRN,
                    response.ResNumberOrTraceNumber);

                return response;
            }

            PublishStage(PosOperationStage.Failed, "Pasargad sale failed.");

            _logger.LogWarning(
                "Pasargad sale failed. ResponseCode={ResponseCode}, Message={Message}, RRN={RRN}, Trace={Trace}",
                response.ResponseCode,
                response.ResponsePersian ?? response.ResponseEnglish,
                response.RefNumberOrRRN,
                response.ResNumberOrTraceNumber);

            return response;
        }
        catch (OperationCanceledException)
        {
            // Rethrown rather than turned into a response, so the caller sees the cancellation.
            // The caller's token and the linked source tripped by cancel or reset both end up here
            // when they surface as OperationCanceledException.
            PublishStage(PosOperationStage.Cancelled, "Pasargad sale operation was cancelled.");

            _logger.LogWarning(
                "Pasargad sale operation cancelled by cancellation token.");

            throw;
        }
        catch (PasargadProtocolException ex)
        {
            // Protocol failures include bad amounts from ReadTotalAmount and invalid reply lengths
            // from SendSingleRequestAsync. CreateProtocolFailureResponse maps each one to a code.
            PublishStage(PosOperationStage.Failed, "Pasargad sale failed because of protocol error.");

            _logger.LogError(
                ex,
                "Pasargad sale protocol error. Failure={Failure}",
                ex.Failure);

            return CreateProtocolFailureResponse(ex);
        }
        catch (PcPosTransportException ex)
        {
            // A transport failure can strike after the terminal has already processed the sale, so
            // the outcome is reported as Uncertain, not Failed, and the response carries code 133.
            PublishStage(PosOperationStage.Uncertain, "Pasargad sale transport failed. Inquiry may be required.");

            _logger.LogError(
                ex,
                "Pasargad sale transport error. Failure={Failure}",
                ex.Failure);

            return CreateTransportFailureResponse(ex);
        }
        catch (Exception ex)
        {
            PublishStage(PosOperationStage.Failed, "Pasargad sale failed with unexpected error.");

            _logger.LogError(
                ex,
                "Pasargad sale unexpected error.");

            return CreateUnexpectedFailureResponse(ex);
        }
    }

    /// <summary>
    /// Uses the same exchange and the same error mapping as a sale, but with the inquiry frame and
    /// the inquiry parser. A parsed reply has just two outcomes: the success code gives Completed
    /// and any other code gives Failed. The pending two-stage state is never touched.
    /// </summary>
    public async Task<POSResponse> InquiryAsync(InquiryRequest request, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);

        _logger.LogInformation(
            "Pasargad inquiry started. RRN={RRN}, Trace={Trace}",
            request.RefNumberOrRRN,
            request.TraceNumber);

        try
        {
            PublishStage(PosOperationStage.PreparingRequest, "Building Pasargad inquiry request.");

            byte[] requestBytes = PasargadProtocol.BuildInquiryRequest(request);

            byte[] responseBytes = await SendSingleRequestAsync(
                requestBytes,
                cancellationToken).ConfigureAwait(false);

            PublishStage(PosOperationStage.PreparingRequest, "Parsing Pasargad inquiry response.");

            POSResponse response = PasargadResponseParser.ParseInquiryResponseFrame(responseBytes);
            ApplyProviderMessages(response);

            if (response.ResponseCode == PasargadResponseCodes.Success)
            {
                PublishStage(PosOperationStage.Completed, "Pasargad inquiry completed successfully.");

                _logger.LogInformation(
                    "Pasargad inquiry completed. ResponseCode={ResponseCode}, RRN={RRN}, Trace={Trace}, TerminalId={TerminalId}",
                    response.ResponseCode,
                    response.RefNumberOrRRN,
                    response.ResNumberOrTraceNumber,
                    response.TerminalID);

                return response;
            }

            PublishStage(PosOperationStage.Failed, "Pasargad inquiry failed.");

            _logger.LogWarning(
                "Pasargad inquiry failed. ResponseCode={ResponseCode}, Message={Message}, RRN={RRN}, Trace={Trace}",
                response.ResponseCode,
                response.ResponseEnglish,
                response.RefNumberOrRRN,
                response.ResNumberOrTraceNumber);

            return response;
        }
        catch (OperationCanceledException)
        {
            PublishStage(PosOperationStage.Cancelled, "Pasargad inquiry operation was cancelled.");

            _logger.LogWarning(
                "Pasargad inquiry operation cancelled by cancellation token.");

            throw;
        }
        catch (PasargadProtocolException ex)
        {
            PublishStage(PosOperationStage.Failed, "Pasargad inquiry failed because of protocol error.");

            _logger.LogError(
                ex,
                "Pasargad inquiry protocol error. Failure={Failure}",
                ex.Failure);

            return CreateProtocolFailureResponse(ex);
        }
        catch (PcPosTransportException ex)
        {
            PublishStage(PosOperationStage.Uncertain, "Pasargad inquiry transport failed.");

            _logger.LogError(
                ex,
                "Pasargad inquiry transport error. Failure={Failure}",
                ex.Failure);

            return CreateTransportFailureResponse(ex);
        }
        catch (Exception ex)
        {
            PublishStage(PosOperationStage.Failed, "Pasargad inquiry failed with unexpected error.");

            _logger.LogError(
                ex,
                "Pasargad inquiry unexpected error.");

            return CreateUnexpectedFailureResponse(ex);
        }
    }

    /// <summary>
    /// Confirms the pending two-stage sale when isSuccess is true and reverses it when false.
    /// Unlike the sale path, failures are thrown rather than returned. A blank reference throws
    /// ArgumentException, a missing or unmatched pending sale throws a protocol exception after an
    /// Uncertain stage, and a rejected reply throws InvalidOperationException. Only a successful
    /// completion clears the pending state, so a failed attempt can be retried.
    /// </summary>
    public async Task FinalizePaymentAsync(string referenceNumber, bool isSuccess, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(referenceNumber))
        {
            throw new ArgumentException("Reference number is required for Pasargad finalize/reverse.", nameof(referenceNumber));
        }

        _logger.LogInformation(
            "Pasargad finalize/reverse started. ReferenceNumber={ReferenceNumber}, IsSuccess={IsSuccess}",
            referenceNumber,
            isSuccess);

        try
        {
            // All three values feed the completion frame, so each must be present before anything
            // is sent.
            if (_pendingTwoStageResponse is null ||
                _pendingTwoStageAmount is null ||
                string.IsNullOrWhiteSpace(_pendingTwoStageSequenceNumber))
            {
                throw new PasargadProtocolException(
                    PasargadProtocolFailure.BufferNotValid,
                    "No pending Pasargad two-stage payment is available for finalize/reverse.");
            }

            // The caller may name the sale by its RRN, sequence number or trace.
            // MatchesPendingTwoStagePayment accepts any of them.
            if (!MatchesPendingTwoStagePayment(referenceNumber))
            {
                throw new PasargadProtocolException(
                    PasargadProtocolFailure.BufferNotValid,
                    $"Reference number '{referenceNumber}' does not match the pending Pasargad two-stage payment.");
            }

            PublishStage(
                isSuccess ? PosOperationStage.Finalizing : PosOperationStage.Reversing,
                isSuccess
                    ? "Building Pasargad two-stage confirmation request."
                    : "Building Pasargad two-stage correction/reversal request.");

            // The amount is the total that ReadTotalAmount summed when the sale was made, not a
            // value taken from the sale reply.
            byte[] requestBytes = PasargadProtocol.BuildTwoStageCompletionRequest(
                amount: _pendingTwoStageAmount.Value,
                sequenceNumber: _pendingTwoStageSequenceNumber!,
                confirm: isSuccess);

            byte[] responseBytes = await SendSingleRequestAsync(
                requestBytes,
                cancellationToken).ConfigureAwait(false);

            PublishStage(PosOperationStage.PreparingRequest, "Parsing Pasargad finalize/reverse response.");

            POSResponse response = PasargadResponseParser.ParseResponseFrame(responseBytes);
            ApplyProviderMessages(response);

            // Code 93 also counts as a successful completion, but only when reversing.
            if (!IsSuccessfulTwoStageCompletionResponse(response, isSuccess))
            {
                _logger.LogWarning(
                    "Pasargad finalize/reverse failed. ReferenceNumber={ReferenceNumber}, IsSuccess={IsSuccess}, ResponseCode={ResponseCode}, Message={Message}, RRN={RRN}, Trace={Trace}",
                    referenceNumber,
                    isSuccess,
                    response.ResponseCode,
                    response.ResponsePersian ?? response.ResponseEnglish,
                    response.RefNumberOrRRN,
                    response.ResNumberOrTraceNumber);

                // This exception type is not among the catch clauses below, so it propagates with
                // no stage change. The stage stays at PreparingRequest and the pending sale stays
                // in place.
                throw new InvalidOperationException(
                    $"Pasargad finalize/reverse failed. Code={response.ResponseCode}, Message={response.ResponsePersian ?? response.ResponseEnglish}");
            }

            // Cleared only after an accepted reply, and before the Completed stage is published.
            ClearPendingTwoStagePayment();

            PublishStage(
                PosOperationStage.Completed,
                isSuccess
                    ? "Pasargad two-stage payment confirmed."
                    : "Pasargad two-stage payment corrected/reversed.");

            _logger.LogInformation(
                "Pasargad finalize/reverse completed. ReferenceNumber={ReferenceNumber}, IsSuccess={IsSuccess}, ResponseCode={ResponseCode}, RRN={RRN}, Trace={Trace}",
                referenceNumber,
                isSuccess,
                response.ResponseCode,
                response.RefNumberOrRRN,
                response.ResNumberOrTraceNumber);
        }
        catch (OperationCanceledException)
        {
            // A cancellation in the middle of completion leaves it unknown whether the terminal
            // applied the completion. The stage is therefore Uncertain, and the pending sale is
            // kept.
            PublishStage(
                PosOperationStage.Uncertain,
                "Pasargad finalize/reverse operation was cancelled. Inquiry is required.");

            _logger.LogWarning(
                "Pasargad finalize/reverse operation cancelled. ReferenceNumber={ReferenceNumber}, IsSuccess={IsSuccess}",
                referenceNumber,
                isSuccess);

            throw;
        }
        catch (PasargadProtocolException ex)
        {
            PublishStage(
                PosOperationStage.Uncertain,
                "Pasargad finalize/reverse failed because of protocol error. Inquiry is required.");

            _logger.LogError(
                ex,
                "Pasargad finalize/reverse protocol error. Failure={Failure}, ReferenceNumber={ReferenceNumber}, IsSuccess={IsSuccess}",
                ex.Failure,
                referenceNumber,
                isSuccess);

            throw;
        }
        catch (PcPosTransportException ex)
        {
            PublishStage(
                PosOperationStage.Uncertain,
                "Pasargad finalize/reverse transport failed. Inquiry is required.");

            _logger.LogError(
                ex,
                "Pasargad finalize/reverse transport error. Failure={Failure}, ReferenceNumber={ReferenceNumber}, IsSuccess={IsSuccess}",
                ex.Failure,
                referenceNumber,
                isSuccess);

            throw;
        }
    }

    /// <summary>
    /// Accepted only while the stage is WaitingForCard or PreparingRequest. Any other stage, such
    /// as PaymentApproved, Finalizing or Reversing, returns false without sending anything.
    /// Otherwise the method trips the in-flight source and then sends a cancel-previous request
    /// through the same single-request path.
    /// </summary>
    public async Task<bool> CancelCurrentOperationAsync(PaymentCancelReason reason, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        _logger.LogWarning(
            "Pasargad cancel requested. Reason={Reason}, CurrentStage={CurrentStage}",
            reason,
            _currentStage);

        if (_currentStage is not PosOperationStage.WaitingForCard and not PosOperationStage.PreparingRequest)
        {
            _logger.LogWarning(
                "Pasargad cancel rejected because current stage is not cancellable. CurrentStage={CurrentStage}",
                _currentStage);

            return false;
        }

        try
        {
            // This must come before the cancel frame is sent. The new request waits on
            // _transportLock, which the in-flight request holds until its cancelled exchange
            // unwinds, so without this step the cancel would queue behind the sale.
            _activeOperationCancellation?.Cancel();

            bool cancelSucceeded = await TrySendCancelPreviousRequestAsync(cancellationToken).ConfigureAwait(false);

            PublishStage(
                cancelSucceeded ? PosOperationStage.Cancelled : PosOperationStage.Uncertain,
                cancelSucceeded ? "Pasargad operation cancelled." : "Pasargad cancel request was not confirmed.");

            // True only when the terminal answered with 0 or a user-cancelled code; a failed or
            // unanswered cancel request gives false and Uncertain.
            return cancelSucceeded;
        }
        catch (Exception ex)
        {
            PublishStage(PosOperationStage.Uncertain, "Pasargad cancel failed.");

            _logger.LogError(
                ex,
                "Pasargad cancel failed. Reason={Reason}",
                reason);

            return false;
        }
    }

    /// <summary>
    /// Always clears the pending two-stage sale locally, and sends a cancel-previous request only
    /// when the stage suggests an exchange may be running. Returns true even if that cancel fails,
    /// because TrySendCancelPreviousRequestAsync reports failure as false instead of throwing. The
    /// method returns false only from its catch block.
    /// </summary>
    public async Task<bool> ResetProviderStateAsync(PosResetReason reason, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        _logger.LogWarning(
            "Pasargad clean-slate reset requested. Reason={Reason}, CurrentStage={CurrentStage}",
            reason,
            _currentStage);

        try
        {
            _activeOperationCancellation?.Cancel();

            // Recorded before the clear so the final Idle message and the log can report whether a
            // confirmable sale was dropped.
            bool hadPendingTwoStage = _pendingTwoStageResponse is not null;
            ClearPendingTwoStagePayment();

            bool cancelSent = false;

            if (_currentStage is PosOperationStage.WaitingForCard or PosOperationStage.PreparingRequest)
            {
                cancelSent = await TrySendCancelPreviousRequestAsync(cancellationToken).ConfigureAwait(false);
            }

            PublishStage(
                PosOperationStage.Idle,
                hadPendingTwoStage
                    ? "Pasargad local pending two-stage state cleared. App should recover by inquiry if needed."
                    : "Pasargad clean-slate reset completed.");

            _logger.LogWarning(
                "Pasargad clean-slate reset completed. Reason={Reason}, HadPendingTwoStage={HadPendingTwoStage}, CancelSent={CancelSent}",
                reason,
                hadPendingTwoStage,
                cancelSent);

            return true;
        }
        catch (Exception ex)
        {
            PublishStage(PosOperationStage.Uncertain, "Pasargad clean-slate reset failed.");

            _logger.LogError(
                ex,
                "Pasargad clean-slate reset failed. Reason={Reason}",
                reason);

            return false;
        }
    }

    /// <summary>
    /// No protocol message is exchanged. The result is exactly what ConnectAsync returns, so a ping
    /// also publishes Idle or Failed.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        _logger.LogInformation(
            "Pasargad ping requested. This performs a TCP readiness check only.");

        return await ConnectAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A second call returns at once. Dispose disposes the semaphore but does not cancel a request
    /// in flight; that request's final Release catches the ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _transportLock.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Each call returns a new TcpPcPosConnection, and the caller is responsible for disposing it.
    /// </summary>
    private IPcPosConnection CreateConnection()
    {
        return new TcpPcPosConnection(_connectionSettings, _connectionLogger);
    }

    /// <summary>
    /// Every request goes out through this method. It waits for the transport lock, links a
    /// cancellation source the service can trip, opens a fresh connection, writes the frame and
    /// reads exactly one reply frame. An empty frame is refused before the lock is taken. The
    /// returned bytes are the whole reply frame, length prefix included.
    /// </summary>
    private async Task<byte[]> SendSingleRequestAsync(byte[] requestBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(requestBytes);

        if (requestBytes.Length == 0)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidLength,
                "Cannot send an empty Pasargad request frame.");
        }

        // Waits on the caller's token only. Cancelling while queued throws before any linked
        // source is recorded, and before the lock is held.
        await _transportLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        // The request's own source is what CancelCurrentOperationAsync and reset cancel.
        var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _activeOperationCancellation = operationCancellation;
        // From here on, every connection call observes both the caller's token and a trip by
        // cancel or reset.
        cancellationToken = operationCancellation.Token;

        try
        {
            IPcPosConnection connection = CreateConnection();

            try
            {
                await connection.ConnectAsync(cancellationToken).ConfigureAwait(false);
                await connection.WriteAsync(requestBytes, cancellationToken).ConfigureAwait(false);

                // The reply is read in two steps because only the prefix tells how long the rest
                // of the frame is.
                byte[] lengthBytes = await connection.ReadExactAsync(
                    PasargadFrameConstants.LengthPrefixSize,
                    cancellationToken).ConfigureAwait(false);

                // Reads the JSON length as a big-endian 32-bit integer from the start of the
                // prefix.
                int jsonLength = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(lengthBytes);

                // A zero, negative or over-limit length is rejected before the rest of the frame
                // is read or a buffer is sized for it. In the sale path this InvalidLength failure
                // maps to code 1000.
                if (jsonLength <= 0 || jsonLength > PasargadFrameConstants.MaxJsonPayloadBytes)
                {
                    throw new PasargadProtocolException(
                        PasargadProtocolFailure.InvalidLength,
                        $"Invalid Pasargad response JSON length: {jsonLength}.");
                }

                // The rest of the frame is the protocol header, the JSON and the MAC. For example,
                // a jsonLength of 200 means reading ProtocolHeaderSize + 200 + MacSize more bytes.
                int remainingLength = PasargadFrameConstants.ProtocolHeaderSize + jsonLength + PasargadFrameConstants.MacSize;

                byte[] remainingBytes = await connection.ReadExactAsync(
                    remainingLength,
                    cancellationToken).ConfigureAwait(false);

                // The prefix and the remainder are joined back together so the parsers see the
                // frame exactly as it arrived.
                byte[] frameBytes = new byte[lengthBytes.Length + remainingBytes.Length];

                lengthBytes.CopyTo(frameBytes, 0);
                remainingBytes.CopyTo(frameBytes, lengthBytes.Length);

                // The connection is disconnected only on the success path. On failure, only the
                // DisposeAsync in the finally block releases it.
                await connection.DisconnectAsync().ConfigureAwait(false);

                return frameBytes;
            }
            finally
            {
                await connection.DisposeAsync();
            }
        }
        finally
        {
            // Resets the shared field to null only if it still holds this request's source.
            Interlocked.CompareExchange(ref _activeOperationCancellation, null, operationCancellation);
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
    /// Trims the reference and compares it, ignoring case, with the stored RRN, the sequence
    /// number, and the pending response's RRN and trace. One match is enough, and a null stored
    /// value never matches. For example, " 123456 " matches a stored sequence number "123456" even
    /// when no trace is stored.
    /// </summary>
    private bool MatchesPendingTwoStagePayment(string referenceNumber)
    {
        string normalizedReference = referenceNumber.Trim();

        return string.Equals(normalizedReference, _pendingTwoStageReferenceNumber, StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalizedReference, _pendingTwoStageSequenceNumber, StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalizedReference, _pendingTwoStageResponse?.RefNumberOrRRN, StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalizedReference, _pendingTwoStageResponse?.ResNumberOrTraceNumber, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sends the cancel-previous frame and reports whether the terminal accepted it: true for the
    /// success code or for a code PasargadErrorTranslator.IsUserCancelled accepts. Every exception,
    /// including cancellation of the given token, is logged and returned as false, so callers never
    /// see it throw.
    /// </summary>
    private async Task<bool> TrySendCancelPreviousRequestAsync(CancellationToken cancellationToken)
    {
        try
        {
            byte[] cancelRequest = PasargadProtocol.BuildCancelPreviousRequest();

            byte[] responseBytes = await SendSingleRequestAsync(
                cancelRequest,
                cancellationToken).ConfigureAwait(false);

            POSResponse response = PasargadResponseParser.ParseResponseFrame(responseBytes);
            ApplyProviderMessages(response);

            _logger.LogInformation(
                "Pasargad cancel previous request completed. ResponseCode={ResponseCode}, Message={Message}",
                response.ResponseCode,
                response.ResponseEnglish);

            return response.ResponseCode == PasargadResponseCodes.Success || PasargadErrorTranslator.IsUserCancelled(response.ResponseCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Pasargad cancel previous request failed.");

            return false;
        }
    }

    /// <summary>
    /// Updates _currentStage before raising the event, so a handler that calls cancel or reset sees
    /// the new stage.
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
    /// Extracts the sequence number from the approved response and stores it together with the sale
    /// total, the response and its RRN.
    /// </summary>
    private void StorePendingTwoStagePayment(POSResponse response, long amount)
    {
        string? sequenceNumber = PasargadResponseParser.ExtractSequenceNumber(response);

        _pendingTwoStageResponse = response;
        _pendingTwoStageAmount = amount;
        _pendingTwoStageSequenceNumber = sequenceNumber;
        _pendingTwoStageReferenceNumber = response.RefNumberOrRRN;

        // The pending sale is still stored without a sequence number, but FinalizePaymentAsync
        // will reject it, so the stage is forced to Uncertain.
        if (string.IsNullOrWhiteSpace(sequenceNumber))
        {
            _logger.LogWarning(
                "Pasargad two-stage sale approved but sequence number was not found. RRN={RRN}, Trace={Trace}",
                response.RefNumberOrRRN,
                response.ResNumberOrTraceNumber);

            PublishStage(
                PosOperationStage.Uncertain,
                "Pasargad two-stage sale approved but sequence number is missing.");

            return;
        }

        _logger.LogDebug(
            "Pasargad pending two-stage payment stored. Amount={Amount}, SequenceNumber={SequenceNumber}, RRN={RRN}",
            amount,
            sequenceNumber,
            response.RefNumberOrRRN);
    }

    /// <summary>
    /// Called when a sale starts, after a completion is accepted, and on reset, so stale values
    /// never survive into the next two-stage sale.
    /// </summary>
    private void ClearPendingTwoStagePayment()
    {
        _pendingTwoStageResponse = null;
        _pendingTwoStageAmount = null;
        _pendingTwoStageSequenceNumber = null;
        _pendingTwoStageReferenceNumber = null;
    }

    /// <summary>
    /// Sums every entry of request.Amounts. A null or empty list, an invalid entry, or a total of
    /// zero throws InvalidMessageStructure. For example, ["1,500", "2500"] gives 4000, while ["0",
    /// "0"] passes each entry but fails the total check.
    /// </summary>
    private static long ReadTotalAmount(POSRequest request)
    {
        if (request.Amounts is null || request.Amounts.Count <= 0)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidMessageStructure,
                "Pasargad sale requires at least one amount.");
        }

        long total = 0;

        foreach (string amount in request.Amounts)
        {
            total += ReadAmount(amount);
        }

        if (total <= 0)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidMessageStructure,
                "Pasargad sale amount must be greater than zero.");
        }

        return total;
    }

    /// <summary>
    /// Trims surrounding whitespace and removes every comma, then parses with NumberStyles.None,
    /// which accepts digits only. So " 12,000 " becomes 12000, while "-5", "+5", "12.5" and "1 000"
    /// are rejected.
    /// </summary>
    private static long ReadAmount(string amountText)
    {
        if (string.IsNullOrWhiteSpace(amountText))
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidMessageStructure,
                "Pasargad amount cannot be empty.");
        }

        string normalized = amountText.Trim().Replace(",", string.Empty, StringComparison.Ordinal);

        if (!long.TryParse(normalized, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long amount) ||
            amount < 0)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidMessageStructure,
                $"Invalid Pasargad amount: {amountText}.");
        }

        return amount;
    }

    /// <summary>
    /// Fills ResponseEnglish and ResponsePersian from the translator's table only where the parsed
    /// reply left them blank, so text supplied by the terminal is kept. Every parsed reply passes
    /// through here before its code is examined.
    /// </summary>
    private static void ApplyProviderMessages(POSResponse response)
    {
        var (persianMessage, englishMessage) = PasargadErrorTranslator.GetMessage(response.ResponseCode);

        response.ResponseEnglish = string.IsNullOrWhiteSpace(response.ResponseEnglish)
            ? englishMessage
            : response.ResponseEnglish;

        response.ResponsePersian = string.IsNullOrWhiteSpace(response.ResponsePersian)
            ? persianMessage
            : response.ResponsePersian;
    }

    /// <summary>
    /// Maps the failure kind to a code: InvalidMac gives 501, BufferNotValid,
    /// InvalidMessageStructure and InvalidJson give InvalidRequestData, and anything else, such as
    /// InvalidLength, gives 1000. The English text has the exception message appended, while the
    /// Persian text is the table entry alone.
    /// </summary>
    private static POSResponse CreateProtocolFailureResponse(PasargadProtocolException exception)
    {
        int code = exception.Failure switch
        {
            PasargadProtocolFailure.InvalidMac => 501,
            PasargadProtocolFailure.BufferNotValid or
            PasargadProtocolFailure.InvalidMessageStructure or
            PasargadProtocolFailure.InvalidJson => PasargadResponseCodes.InvalidRequestData,
            _ => 1000
        };

        var (persianMessage, englishMessage) = PasargadErrorTranslator.GetMessage(code);

        return new POSResponse
        {
            ResponseCode = code,
            ResponseEnglish = $"{englishMessage}: {exception.Message}",
            ResponsePersian = persianMessage
        };
    }

    /// <summary>
    /// Every transport failure is reported as code 133, whatever its Failure kind.
    /// </summary>
    private static POSResponse CreateTransportFailureResponse(PcPosTransportException exception)
    {
        var (persianMessage, englishMessage) = PasargadErrorTranslator.GetMessage(133);

        return new POSResponse
        {
            ResponseCode = 133,
            ResponseEnglish = $"{englishMessage}: {exception.Message}",
            ResponsePersian = persianMessage
        };
    }

    /// <summary>
    /// Catch-all code 1000, the same code used for protocol failures that have no mapping of their
    /// own.
    /// </summary>
    private static POSResponse CreateUnexpectedFailureResponse(Exception exception)
    {
        var (persianMessage, englishMessage) = PasargadErrorTranslator.GetMessage(1000);

        return new POSResponse
        {
            ResponseCode = 1000,
            ResponseEnglish = $"{englishMessage}: {exception.Message}",
            ResponsePersian = persianMessage
        };
    }

    /// <summary>
    /// Requires a non-blank RRN and a trace that, once trimmed, is neither blank nor one of "0",
    /// "00", "000" or "0000". For example, a trace of " 000 " fails, while "0012" passes.
    /// </summary>
    private static bool HasDefinitiveSaleIdentifiers(POSResponse response)
    {
        bool hasRrn = !string.IsNullOrWhiteSpace(response.RefNumberOrRRN);

        string? normalizedTrace = response.ResNumberOrTraceNumber?.Trim();
        bool hasTrace =
            !string.IsNullOrWhiteSpace(normalizedTrace) &&
            !string.Equals(normalizedTrace, "0", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(normalizedTrace, "00", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(normalizedTrace, "000", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(normalizedTrace, "0000", StringComparison.OrdinalIgnoreCase);

        return hasRrn && hasTrace;
    }

    /// <summary>
    /// The success code passes whether the request was a confirmation or a reversal.
    /// </summary>
    private static bool IsSuccessfulTwoStageCompletionResponse(POSResponse response, bool isSuccess)
    {
        if (response.ResponseCode == PasargadResponseCodes.Success)
        {
            return true;
        }

        // اگر درخواست correction باشد و پاسارگاد کد 93 را برگرداند، ابطال موفق تلقی می‌شود.
        if (!isSuccess &&
            response.ResponseCode == 93)
        {
            return true;
        }

        return false;
    }
}
