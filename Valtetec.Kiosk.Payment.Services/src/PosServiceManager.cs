/*
 * Runs kiosk card payments through one POS provider instance, which IPosStrategyFactory builds
 * from the current POSConfigurations, and records most results as a structured outcome log entry.
 * InitializeAsync and UpdateSettingsAsync replace the provider. Connect, disconnect, sale,
 * inquiry, finalize/reverse and ping each hold _operationLock for their whole run, so only one of
 * them reaches the provider at a time. Cancel and reset do not take the lock, so they can reach
 * the provider while a sale is still holding it. Cancel is allowed only in the last stage that
 * PublishStage recorded, and PublishStage also forwards stage events raised by the provider.
 * Provider exceptions are logged and turned into false or a synthetic POSResponse, except in
 * disconnect and finalize/reverse, which log them and rethrow.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Common.Contracts.POS.Enums;
using Valtetec.Kiosk.Common.Contracts.POS.Models;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.Contracts.Payment.Validation;
using Valtetec.Kiosk.Payment.Services.Results;
using Valtetec.Kiosk.Payment.Services.Validation;

namespace Valtetec.Kiosk.Payment.Services;

/// <summary>
/// Owns the active provider and its stage subscription. Callers reach the provider only through
/// these methods, and each method logs its result with a PaymentOperationOutcome.
/// </summary>
public sealed class PosServiceManager : IPosServiceManager, IDisposable
{
    private readonly IPosStrategyFactory _factory;
    private readonly ILogger<PosServiceManager> _logger;
    /// <summary>
    /// Lets one holder in at a time. Every public operation except CancelCurrentOperationAsync,
    /// ResetProviderStateAsync and Dispose waits on it before touching _activePosService. Each of
    /// them releases it in a finally block, which is reached only after the wait has succeeded.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);

    /// <summary>
    /// Null before the first InitializeAsync or UpdateSettingsAsync, after a failed provider
    /// creation, and after Dispose. Every operation checks for null and takes its not-configured
    /// path.
    /// </summary>
    private IPosService? _activePosService;
    /// <summary>
    /// Holds the same object the handler was attached to, so UnsubscribeFromProviderStages can
    /// detach it later. It is null when the provider does not implement IPosOperationStageSource.
    /// </summary>
    private IPosOperationStageSource? _activeStageSource;
    /// <summary>
    /// The last stage published, either by this manager or forwarded from the provider.
    /// CancelCurrentOperationAsync reads it without the lock and proceeds only when it is
    /// WaitingForCard.
    /// </summary>
    private PosOperationStage _currentStage = PosOperationStage.Idle;

    /// <summary>
    /// Both scope builders set this key and the next one to "Transaction", so entries from the call
    /// scope and from the outcome scope carry the same stream tags.
    /// </summary>
    private const string LogTypeField = "LogType";
    private const string PaymentLogStreamField = "PaymentLogStream";

    /// <summary>
    /// Set once by Dispose. ThrowIfDisposed checks it at the start of every public operation.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Starts as a default-constructed configuration. It is replaced before the provider is
    /// created, because the factory, GetProviderName, sale validation and every log message read
    /// it.
    /// </summary>
    public POSConfigurations CurrentConfig { get; private set; } = new();

    /// <summary>
    /// Null whenever no provider is active. IsProviderSuccess then falls back to response code 0.
    /// </summary>
    public IPosSharedMetadata? Metadata => _activePosService?.Metadata;

    public PosServiceManager(
        IPosStrategyFactory factory,
        ILogger<PosServiceManager> logger)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Raised synchronously from PublishStage. For forwarded provider events it runs on whatever
    /// thread the provider raised its own event.
    /// </summary>
    public event EventHandler<PosOperationStageChangedEventArgs>? OperationStageChanged;

    /// <summary>
    /// Unlike UpdateSettingsAsync, this replaces any existing provider without calling its
    /// DisconnectAsync. CreateServiceInstance catches a factory failure itself, so this method
    /// still returns normally and logs "initialized" while the provider is null and the stage is
    /// Faulted.
    /// </summary>
    public async Task InitializeAsync(POSConfigurations config)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(config);

        // The wait takes no token, so initialization waits as long as any running operation holds
        // the lock.
        await _operationLock.WaitAsync().ConfigureAwait(false);

        try
        {
            // This must come before CreateServiceInstance, because the factory builds the provider
            // from CurrentConfig.
            CurrentConfig = config;
            CreateServiceInstance();

            _logger.LogInformation(
                "POS manager initialized. ProviderType={ProviderType}, IP={IP}, Port={Port}",
                CurrentConfig.POSProviderType,
                CurrentConfig.IP,
                CurrentConfig.Port);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Steps run in order: disconnect the old provider, swap the configuration, then build and
    /// subscribe the new provider, all under one lock so no payment can start halfway through.
    /// </summary>
    public async Task UpdateSettingsAsync(POSConfigurations newConfig)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(newConfig);

        await _operationLock.WaitAsync().ConfigureAwait(false);

        try
        {
            // If this disconnect throws, the exception leaves the method and no new provider is
            // created. The old instance stays active beside the old CurrentConfig, so the next
            // update with these settings tries again.
            await DisconnectCoreAsync().ConfigureAwait(false);
            // This is reached only after the old provider has disconnected.
            CurrentConfig = newConfig;
            CreateServiceInstance();

            _logger.LogInformation(
                "POS manager settings updated. ProviderType={ProviderType}, IP={IP}, Port={Port}",
                CurrentConfig.POSProviderType,
                CurrentConfig.IP,
                CurrentConfig.Port);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Returns false when there is no provider, when the provider reports failure, or when the
    /// provider throws, including a cancellation raised inside the provider. Only a cancelled lock
    /// wait, a disposed manager or a bad argument escapes as an exception.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationToken token = default)
    {
        ThrowIfDisposed();

        // The wait sits before the try block. A cancelled wait therefore throws without running
        // the finally block, which is correct because no slot was taken, and without logging any
        // outcome.
        await _operationLock.WaitAsync(token).ConfigureAwait(false);

        // The stopwatch starts after the lock is acquired, so Elapsed measures the connect work
        // and not the time spent queued behind another operation.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            if (_activePosService is null)
            {
                // Logged with category ProviderNotConfigured, which keeps it apart from real
                // connection failures that use Connection.
                LogPaymentOutcome(
                    PaymentOperationOutcome.Failed(
                        operationType: PaymentOperationType.Connect,
                        state: PaymentTransactionState.ConnectionFailed,
                        failureCategory: PaymentFailureCategory.ProviderNotConfigured,
                        providerName: GetProviderName(),
                        providerResponseCode: null,
                        providerMessage: null,
                        developerMessage: "POS connect rejected because no provider is configured."),
                    stopwatch.Elapsed);

                _logger.LogWarning("POS connect rejected because no provider is configured.");

                return false;
            }

            _logger.LogInformation(
                "Connecting to POS provider. ProviderType={ProviderType}, IP={IP}, Port={Port}",
                CurrentConfig.POSProviderType,
                CurrentConfig.IP,
                CurrentConfig.Port);

            var result = await _activePosService.ConnectAsync(token).ConfigureAwait(false);

            stopwatch.Stop();

            // The outcome is built by hand with IsFinal true in both cases. A false result is
            // therefore logged by LogPaymentOutcome as "failed" at Warning level, not as
            // "uncertain".
            LogPaymentOutcome(
                new PaymentOperationOutcome
                {
                    OperationType = PaymentOperationType.Connect,
                    State = result
                        ? PaymentTransactionState.Connected
                        : PaymentTransactionState.ConnectionFailed,
                    FailureCategory = result
                        ? PaymentFailureCategory.None
                        : PaymentFailureCategory.Connection,
                    ProviderName = GetProviderName(),
                    IsSuccessful = result,
                    IsFinal = true,
                    Elapsed = stopwatch.Elapsed,
                    DeveloperMessage = result
                        ? "POS provider connected."
                        : "POS provider connection failed."
                },
                stopwatch.Elapsed);

            _logger.LogInformation(
                "POS connect completed. ProviderType={ProviderType}, Success={Success}",
                CurrentConfig.POSProviderType,
                result);

            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            // The with expression copies the outcome returned by Failed and sets Elapsed to the
            // stopped stopwatch value.
            LogPaymentOutcome(
                PaymentOperationOutcome.Failed(
                    operationType: PaymentOperationType.Connect,
                    state: PaymentTransactionState.ConnectionFailed,
                    failureCategory: PaymentFailureCategory.Connection,
                    providerName: GetProviderName(),
                    providerResponseCode: null,
                    providerMessage: null,
                    developerMessage: ex.Message) with
                {
                    Elapsed = stopwatch.Elapsed
                },
                stopwatch.Elapsed);

            _logger.LogError(
                ex,
                "POS connect failed. ProviderType={ProviderType}",
                CurrentConfig.POSProviderType);

            return false;
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Logs a Success outcome even when no provider exists, because DisconnectCoreAsync then only
    /// publishes Idle. A provider exception is logged as ProviderDisconnectFailed and rethrown, and
    /// the finally block still releases the lock.
    /// </summary>
    public async Task DisconnectAsync()
    {
        ThrowIfDisposed();

        await _operationLock.WaitAsync().ConfigureAwait(false);

        var stopwatch = Stopwatch.StartNew();

        try
        {
            await DisconnectCoreAsync().ConfigureAwait(false);

            stopwatch.Stop();

            LogPaymentOutcome(
                PaymentOperationOutcome.Success(
                    PaymentOperationType.Disconnect,
                    PaymentTransactionState.Idle,
                    GetProviderName()) with
                {
                    Elapsed = stopwatch.Elapsed,
                    DeveloperMessage = "POS provider disconnected."
                },
                stopwatch.Elapsed);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            LogPaymentOutcome(
                PaymentOperationOutcome.Failed(
                    operationType: PaymentOperationType.Disconnect,
                    state: PaymentTransactionState.Failed,
                    failureCategory: PaymentFailureCategory.ProviderDisconnectFailed,
                    providerName: GetProviderName(),
                    providerResponseCode: null,
                    providerMessage: null,
                    developerMessage: ex.Message) with
                {
                    Elapsed = stopwatch.Elapsed
                },
                stopwatch.Elapsed);

            // A bare throw keeps the provider's original stack trace for the caller.
            throw;
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// The sale runs in this order: provider check, validation, scoped provider call,
    /// interpretation, outcome log. The provider's response is returned unchanged, and the
    /// interpretation is used only for logging. Any exception after the lock is taken, including a
    /// cancellation raised by the provider, becomes a -1 response instead of propagating.
    /// </summary>
    public async Task<POSResponse> DoPaymentAsync(
        POSRequest request,
        CancellationToken token = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);

        await _operationLock.WaitAsync(token).ConfigureAwait(false);

        var stopwatch = Stopwatch.StartNew();

        try
        {
            // This check runs before validation, so with no provider even an invalid request gets
            // the -1 not-configured response, not the -10 validation response.
            if (_activePosService is null)
            {
                var response = CreateNotConfiguredResponse();

                LogPaymentOutcome(
                    PaymentOperationOutcome.Failed(
                        operationType: PaymentOperationType.Sale,
                        state: PaymentTransactionState.Failed,
                        failureCategory: PaymentFailureCategory.ProviderNotConfigured,
                        providerName: GetProviderName(),
                        providerResponseCode: response.ResponseCode.ToString(CultureInfo.InvariantCulture),
                        providerMessage: BuildProviderMessage(response),
                        developerMessage: "POS sale rejected because no provider is configured.") with
                    {
                        Elapsed = stopwatch.Elapsed
                    },
                    stopwatch.Elapsed);

                return response;
            }

            // Validation runs against CurrentConfig. Its TotalAmount is the amount logged for the
            // sale, both here and in the success path, rather than any amount read back from the
            // response.
            var validation = PosRequestValidator.ValidateSale(request, CurrentConfig);

            if (!validation.IsValid)
            {
                // The response carries code -10 and the joined error text as its English message,
                // so the caller sees the same text that is logged.
                var validationResponse = CreateValidationFailureResponse(validation);
                var validationText = BuildValidationErrorText(validation);

                // Amount is logged as null for a zero or negative total. For example, TotalAmount
                // 0 is recorded as no amount, while 150000 is recorded as 150000.
                LogPaymentOutcome(
                    PaymentOperationOutcome.Failed(
                        operationType: PaymentOperationType.Sale,
                        state: PaymentTransactionState.Failed,
                        failureCategory: PaymentFailureCategory.Validation,
                        providerName: GetProviderName(),
                        providerResponseCode: validationResponse.ResponseCode.ToString(CultureInfo.InvariantCulture),
                        providerMessage: validationText,
                        developerMessage: validationText) with
                    {
                        Amount = validation.TotalAmount <= 0L ? null : validation.TotalAmount,
                        Elapsed = stopwatch.Elapsed
                    },
                    stopwatch.Elapsed,
                    new Dictionary<string, object?>
                    {
                        ["ValidationErrorCount"] = validation.Errors.Count,
                        ["ValidationErrors"] = validationText,
                        ["LocalTransactionId"] = request.LocalTransactionId
                    });

                _logger.LogWarning(
                    "POS sale rejected by validation. ProviderType={ProviderType}, ErrorCount={ErrorCount}, LocalTransactionId={LocalTransactionId}, Errors={Errors}",
                    CurrentConfig.POSProviderType,
                    validation.Errors.Count,
                    request.LocalTransactionId,
                    validationText);

                return validationResponse;
            }

            // The using declaration disposes this scope when the try block exits, whether by
            // return or by exception. It is gone before the catch block runs, so logs written in
            // the catch block lack these fields.
            using var paymentScope = BeginPaymentScope(
                operationType: PaymentOperationType.Sale,
                transactionState: PaymentTransactionState.Started,
                failureCategory: PaymentFailureCategory.None,
                amount: validation.TotalAmount,
                localTransactionId: request.LocalTransactionId);

            _logger.LogInformation(
                "POS sale started. ProviderType={ProviderType}, Amount={Amount}, CaptureMode={CaptureMode}, AccountRoutingMode={AccountRoutingMode}, IdentifierMode={IdentifierMode}, LocalTransactionId={LocalTransactionId}",
                CurrentConfig.POSProviderType,
                validation.TotalAmount,
                CurrentConfig.CaptureMode,
                CurrentConfig.AccountRoutingMode,
                CurrentConfig.IdentifierMode,
                request.LocalTransactionId);

            // The token goes to the provider. A cancellation the provider raises is caught below
            // and turned into the internal failure response.
            var posResponse = await _activePosService
                .DoPaymentAsync(request, token)
                .ConfigureAwait(false);

            // The stopwatch is stopped before interpretation, so Elapsed covers validation and the
            // provider call but not the logging work.
            stopwatch.Stop();

            // Metadata comes from the active provider, which is non-null here. The interpreter
            // receives that provider's metadata together with the configuration used for the sale.
            var interpretation = PaymentResultInterpreter.InterpretSaleResult(
                posResponse,
                CurrentConfig,
                Metadata);

            var outcome = CreateSaleOutcome(
                posResponse,
                interpretation,
                validation.TotalAmount,
                stopwatch.Elapsed);

            // Adds the configuration modes and the interpreted Status to the outcome scope, next
            // to the fields CreateSaleOutcome already filled.
            LogPaymentOutcome(
                outcome,
                stopwatch.Elapsed,
                new Dictionary<string, object?>
                {
                    ["LocalTransactionId"] = request.LocalTransactionId,
                    ["CaptureMode"] = CurrentConfig.CaptureMode,
                    ["AccountRoutingMode"] = CurrentConfig.AccountRoutingMode,
                    ["IdentifierMode"] = CurrentConfig.IdentifierMode,
                    ["Status"] = interpretation.Status
                });

            _logger.LogInformation(
                "POS sale completed. ProviderType={ProviderType}, CaptureMode={CaptureMode}, AccountRoutingMode={AccountRoutingMode}, IdentifierMode={IdentifierMode}, ResponseCode={ResponseCode}, Status={Status}, State={State}, FailureCategory={FailureCategory}, IsFinal={IsFinal}, RequiresInquiry={RequiresInquiry}, RequiresFinalize={RequiresFinalize}, RequiresReversal={RequiresReversal}, TraceNumber={TraceNumber}, RRN={RRN}, ElapsedMs={ElapsedMs}",
                CurrentConfig.POSProviderType,
                CurrentConfig.CaptureMode,
                CurrentConfig.AccountRoutingMode,
                CurrentConfig.IdentifierMode,
                posResponse.ResponseCode,
                interpretation.Status,
                interpretation.TransactionState,
                interpretation.FailureCategory,
                interpretation.IsFinal,
                interpretation.RequiresInquiry,
                interpretation.RequiresFinalize,
                interpretation.RequiresReversal,
                posResponse.ResNumberOrTraceNumber,
                posResponse.RefNumberOrRRN,
                stopwatch.Elapsed.TotalMilliseconds);

            // Callers get the raw provider response. Flags such as RequiresFinalize or
            // RequiresReversal appear only in the logs, so callers must judge the response
            // themselves.
            return posResponse;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            // Logged as Uncertain rather than Failed with category Unknown. The caller receives
            // code -1, which the not-configured case also uses, and only the message texts tell
            // the two apart.
            LogPaymentOutcome(
                PaymentOperationOutcome.Uncertain(
                    operationType: PaymentOperationType.Sale,
                    failureCategory: PaymentFailureCategory.Unknown,
                    providerName: GetProviderName(),
                    developerMessage: ex.Message) with
                {
                    Elapsed = stopwatch.Elapsed
                },
                stopwatch.Elapsed);

            _logger.LogError(
                ex,
                "POS sale failed with unexpected manager exception. ProviderType={ProviderType}",
                CurrentConfig.POSProviderType);

            return CreateInternalFailureResponse(
                "Internal payment error.",
                "خطای داخلی در عملیات پرداخت.");
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Works like DoPaymentAsync but skips validation. Its outcome comes from
    /// CreateResponseOutcome, with InquirySucceeded on success and InquiryRequired otherwise.
    /// Exceptions after the lock are logged and returned as a -1 response.
    /// </summary>
    public async Task<POSResponse> InquiryAsync(
        InquiryRequest request,
        CancellationToken token = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);

        await _operationLock.WaitAsync(token).ConfigureAwait(false);

        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Logged with IsFinal false and RequiresInquiry true, so LogPaymentOutcome writes the
            // "uncertain" warning here, unlike the final "failed" used for sale and connect.
            if (_activePosService is null)
            {
                var response = CreateNotConfiguredResponse();

                LogPaymentOutcome(
                    PaymentOperationOutcome.Failed(
                        operationType: PaymentOperationType.Inquiry,
                        state: PaymentTransactionState.InquiryRequired,
                        failureCategory: PaymentFailureCategory.ProviderNotConfigured,
                        providerName: GetProviderName(),
                        providerResponseCode: response.ResponseCode.ToString(CultureInfo.InvariantCulture),
                        providerMessage: BuildProviderMessage(response),
                        developerMessage: "POS inquiry rejected because no provider is configured.") with
                    {
                        RequiresInquiry = true,
                        IsFinal = false,
                        Elapsed = stopwatch.Elapsed
                    },
                    stopwatch.Elapsed,
                    new Dictionary<string, object?>
                    {
                        ["Rrn"] = request.RefNumberOrRRN,
                        ["TraceNumber"] = request.TraceNumber
                    });

                return response;
            }

            // The scope carries the request's RRN and trace number, because the response does not
            // exist yet.
            using var paymentScope = BeginPaymentScope(
                operationType: PaymentOperationType.Inquiry,
                transactionState: PaymentTransactionState.Inquiring,
                failureCategory: PaymentFailureCategory.None,
                rrn: request.RefNumberOrRRN,
                traceNumber: request.TraceNumber);

            _logger.LogInformation(
                "POS inquiry started. ProviderType={ProviderType}, RRN={RRN}, Trace={Trace}",
                CurrentConfig.POSProviderType,
                request.RefNumberOrRRN,
                request.TraceNumber);

            var posResponse = await _activePosService
                .InquiryAsync(request, token)
                .ConfigureAwait(false);

            stopwatch.Stop();

            // A success code gives InquirySucceeded. Codes 68 and 99 give TimedOut. Any other code
            // gives InquiryRequired, and both non-success cases are not final.
            var outcome = CreateResponseOutcome(
                operationType: PaymentOperationType.Inquiry,
                response: posResponse,
                successState: PaymentTransactionState.InquirySucceeded,
                failureState: PaymentTransactionState.InquiryRequired,
                defaultFailureCategory: PaymentFailureCategory.InquiryRequired,
                elapsed: stopwatch.Elapsed);

            // Each key prefers the response value and falls back to the request value. For
            // example, a null response RRN logs the request RRN. These keys replace the outcome's
            // own Rrn and TraceNumber in BeginPaymentOutcomeScope.
            LogPaymentOutcome(
                outcome,
                stopwatch.Elapsed,
                new Dictionary<string, object?>
                {
                    ["Rrn"] = posResponse.RefNumberOrRRN ?? request.RefNumberOrRRN,
                    ["TraceNumber"] = posResponse.ResNumberOrTraceNumber ?? request.TraceNumber
                });

            _logger.LogInformation(
                "POS inquiry completed. ProviderType={ProviderType}, ResponseCode={ResponseCode}, State={State}, FailureCategory={FailureCategory}, RRN={RRN}, Trace={Trace}, ElapsedMs={ElapsedMs}",
                CurrentConfig.POSProviderType,
                posResponse.ResponseCode,
                outcome.State,
                outcome.FailureCategory,
                posResponse.RefNumberOrRRN,
                posResponse.ResNumberOrTraceNumber,
                stopwatch.Elapsed.TotalMilliseconds);

            return posResponse;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            // Exceptions are categorised as InquiryRequired rather than Unknown, with the request
            // identifiers attached as extra fields.
            LogPaymentOutcome(
                PaymentOperationOutcome.Uncertain(
                    operationType: PaymentOperationType.Inquiry,
                    failureCategory: PaymentFailureCategory.InquiryRequired,
                    providerName: GetProviderName(),
                    developerMessage: ex.Message) with
                {
                    Elapsed = stopwatch.Elapsed
                },
                stopwatch.Elapsed,
                new Dictionary<string, object?>
                {
                    ["Rrn"] = request.RefNumberOrRRN,
                    ["TraceNumber"] = request.TraceNumber
                });

            _logger.LogError(
                ex,
                "POS inquiry failed with unexpected manager exception. ProviderType={ProviderType}, RRN={RRN}, Trace={Trace}",
                CurrentConfig.POSProviderType,
                request.RefNumberOrRRN,
                request.TraceNumber);

            return CreateInternalFailureResponse(
                "Internal inquiry error.",
                "خطای داخلی در استعلام پرداخت.");
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// isSuccess true finalizes and false reverses the same reference. With no provider it returns
    /// silently after logging. Provider exceptions are logged as an uncertain outcome and rethrown.
    /// </summary>
    public async Task FinalizePaymentAsync(
        string referenceNumber,
        bool isSuccess,
        CancellationToken token = default)
    {
        ThrowIfDisposed();

        // Checked before the lock wait, so a blank reference fails at once without queuing behind
        // another operation.
        if (string.IsNullOrWhiteSpace(referenceNumber))
        {
            throw new ArgumentException(
                "Reference number is required for POS finalize/reverse.",
                nameof(referenceNumber));
        }

        await _operationLock.WaitAsync(token).ConfigureAwait(false);

        // These values are computed after the lock is taken but outside the try block. They are
        // simple selections that do not throw, so the slot cannot be left unreleased.
        var operationType = isSuccess
            ? PaymentOperationType.Finalize
            : PaymentOperationType.Reverse;

        // Different success state per direction: Finalized for finalize, Reversed for reversal.
        var successState = isSuccess
            ? PaymentTransactionState.Finalized
            : PaymentTransactionState.Reversed;

        // Used for both the not-configured and the exception outcomes, so a failed finalize
        // records FinalizeRequired and a failed reverse records ReversalRequired.
        var failureState = isSuccess
            ? PaymentTransactionState.FinalizeRequired
            : PaymentTransactionState.ReversalRequired;

        // Used only in the exception outcome. The not-configured path uses ProviderNotConfigured
        // instead.
        var failureCategory = isSuccess
            ? PaymentFailureCategory.RequiresFinalize
            : PaymentFailureCategory.RequiresReversal;

        var stopwatch = Stopwatch.StartNew();

        try
        {
            // This path returns without an exception, so the caller sees the same completion as a
            // successful finalize. Only the log records that nothing was sent.
            if (_activePosService is null)
            {
                LogPaymentOutcome(
                    PaymentOperationOutcome.Failed(
                        operationType: operationType,
                        state: failureState,
                        failureCategory: PaymentFailureCategory.ProviderNotConfigured,
                        providerName: GetProviderName(),
                        providerResponseCode: null,
                        providerMessage: null,
                        developerMessage: "POS finalize/reverse skipped because no provider is configured.") with
                    {
                        Elapsed = stopwatch.Elapsed,
                        IsFinal = false,
                        RequiresInquiry = true
                    },
                    stopwatch.Elapsed,
                    new Dictionary<string, object?>
                    {
                        ["Rrn"] = referenceNumber,
                        ["IsSuccess"] = isSuccess
                    });

                _logger.LogWarning("POS finalize skipped because no provider is configured.");

                return;
            }

            // The scope records Finalizing or Reversing as the state in progress, with the
            // reference number as the RRN.
            using var paymentScope = BeginPaymentScope(
                operationType: operationType,
                transactionState: isSuccess
                    ? PaymentTransactionState.Finalizing
                    : PaymentTransactionState.Reversing,
                failureCategory: PaymentFailureCategory.None,
                rrn: referenceNumber);

            _logger.LogInformation(
                "POS finalize/reverse started. ProviderType={ProviderType}, ReferenceNumber={ReferenceNumber}, IsSuccess={IsSuccess}, OperationType={OperationType}",
                CurrentConfig.POSProviderType,
                referenceNumber,
                isSuccess,
                operationType);

            // Any exception from the provider is caught below, logged and rethrown.
            await _activePosService
                .FinalizePaymentAsync(referenceNumber, isSuccess, token)
                .ConfigureAwait(false);

            stopwatch.Stop();

            // Success records Finalized or Reversed, chosen by isSuccess, with the reference
            // number as the Rrn.
            LogPaymentOutcome(
                PaymentOperationOutcome.Success(
                    operationType,
                    successState,
                    GetProviderName()) with
                {
                    Elapsed = stopwatch.Elapsed,
                    Rrn = referenceNumber,
                    DeveloperMessage = isSuccess
                        ? "POS two-step payment finalized."
                        : "POS two-step payment reversed."
                },
                stopwatch.Elapsed,
                new Dictionary<string, object?>
                {
                    ["Rrn"] = referenceNumber,
                    ["IsSuccess"] = isSuccess
                });

            _logger.LogInformation(
                "POS finalize/reverse completed. ProviderType={ProviderType}, ReferenceNumber={ReferenceNumber}, IsSuccess={IsSuccess}, OperationType={OperationType}, State={State}, ElapsedMs={ElapsedMs}",
                CurrentConfig.POSProviderType,
                referenceNumber,
                isSuccess,
                operationType,
                successState,
                stopwatch.Elapsed.TotalMilliseconds);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            // The flags follow the direction. For example, a reverse that throws records State
            // ReversalRequired, RequiresReversal true, RequiresFinalize false and RequiresInquiry
            // true.
            LogPaymentOutcome(
                PaymentOperationOutcome.Uncertain(
                    operationType: operationType,
                    failureCategory: failureCategory,
                    providerName: GetProviderName(),
                    developerMessage: ex.Message) with
                {
                    State = failureState,
                    Elapsed = stopwatch.Elapsed,
                    Rrn = referenceNumber,
                    RequiresInquiry = true,
                    RequiresFinalize = isSuccess,
                    RequiresReversal = !isSuccess
                },
                stopwatch.Elapsed,
                new Dictionary<string, object?>
                {
                    ["Rrn"] = referenceNumber,
                    ["IsSuccess"] = isSuccess
                });

            _logger.LogError(
                ex,
                "POS finalize/reverse failed. ProviderType={ProviderType}, ReferenceNumber={ReferenceNumber}, IsSuccess={IsSuccess}, OperationType={OperationType}, ElapsedMs={ElapsedMs}",
                CurrentConfig.POSProviderType,
                referenceNumber,
                isSuccess,
                operationType,
                stopwatch.Elapsed.TotalMilliseconds);

            throw;
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Takes no lock, so it can run while DoPaymentAsync holds _operationLock and waits on the
    /// provider. It proceeds only at WaitingForCard and with a provider that implements
    /// ICancelablePosService. It returns false on refusal or on exception and never rethrows.
    /// </summary>
    public async Task<bool> CancelCurrentOperationAsync(
        PaymentCancelReason reason,
        CancellationToken token = default)
    {
        ThrowIfDisposed();

        // The stopwatch covers both rejection checks and the provider call.
        var stopwatch = Stopwatch.StartNew();

        _logger.LogWarning(
            "POS manager cancel requested. Stage={Stage}, Reason={Reason}, ProviderType={ProviderType}, ServiceType={ServiceType}",
            _currentStage,
            reason,
            CurrentConfig.POSProviderType,
            _activePosService?.GetType().FullName);

        // The stage is read without the lock, so it reflects whatever PublishStage last stored,
        // whether set by this manager or forwarded from a provider event.
        if (_currentStage != PosOperationStage.WaitingForCard)
        {
            stopwatch.Stop();

            LogPaymentOutcome(
                PaymentOperationOutcome.Failed(
                    operationType: PaymentOperationType.Cancel,
                    state: PaymentTransactionState.Failed,
                    failureCategory: PaymentFailureCategory.OperationCanceled,
                    providerName: GetProviderName(),
                    providerResponseCode: null,
                    providerMessage: null,
                    developerMessage: "POS cancel rejected because current stage is not cancellable.") with
                {
                    Elapsed = stopwatch.Elapsed
                },
                stopwatch.Elapsed,
                new Dictionary<string, object?>
                {
                    ["CancelReason"] = reason,
                    ["CurrentStage"] = _currentStage
                });

            _logger.LogWarning(
                "POS cancel rejected because current stage is not cancellable. Stage={Stage}, Reason={Reason}",
                _currentStage,
                reason);

            return false;
        }

        // The as cast yields null both when no provider exists and when the provider lacks cancel
        // support. Both cases take the rejection below.
        var cancellableService = _activePosService as ICancelablePosService;

        if (cancellableService is null)
        {
            stopwatch.Stop();

            LogPaymentOutcome(
                PaymentOperationOutcome.Failed(
                    operationType: PaymentOperationType.Cancel,
                    state: PaymentTransactionState.Failed,
                    failureCategory: PaymentFailureCategory.OperationCanceled,
                    providerName: GetProviderName(),
                    providerResponseCode: null,
                    providerMessage: null,
                    developerMessage: "POS cancel rejected because active provider does not support cancellation.") with
                {
                    Elapsed = stopwatch.Elapsed
                },
                stopwatch.Elapsed,
                new Dictionary<string, object?>
                {
                    ["CancelReason"] = reason,
                    ["CurrentStage"] = _currentStage,
                    ["ServiceType"] = _activePosService?.GetType().FullName
                });

            _logger.LogWarning(
                "POS cancel rejected because active provider does not support cancellation. ProviderType={ProviderType}, ServiceType={ServiceType}",
                CurrentConfig.POSProviderType,
                _activePosService?.GetType().FullName);

            return false;
        }

        try
        {
            // The provider runs this at the same time as the sale call that may be holding the
            // lock.
            var cancelled = await cancellableService
                .CancelCurrentOperationAsync(reason, token)
                .ConfigureAwait(false);

            stopwatch.Stop();

            // Publishing Cancelled or Failed moves the stage off WaitingForCard, so a second
            // cancel request after this one is rejected by the stage check.
            PublishStage(
                cancelled
                    ? PosOperationStage.Cancelled
                    : PosOperationStage.Failed,
                cancelled
                    ? "POS operation cancelled before card swipe."
                    : "POS cancellation was not completed.");

            // A false result is logged as Reconciling, not final and requiring inquiry, so it
            // falls in the "uncertain" branch. CurrentStage in the extra fields is read after
            // PublishStage, so it shows the stage just published unless a provider event changed
            // it since.
            LogPaymentOutcome(
                new PaymentOperationOutcome
                {
                    OperationType = PaymentOperationType.Cancel,
                    State = cancelled
                        ? PaymentTransactionState.Cancelled
                        : PaymentTransactionState.Reconciling,
                    FailureCategory = cancelled
                        ? PaymentFailureCategory.CancelCompleted
                        : PaymentFailureCategory.OperationNotCompleted,
                    ProviderName = GetProviderName(),
                    IsSuccessful = cancelled,
                    IsFinal = cancelled,
                    RequiresInquiry = !cancelled,
                    Elapsed = stopwatch.Elapsed,
                    DeveloperMessage = cancelled
                        ? "POS payment cancelled before card swipe."
                        : "POS cancellation did not complete cleanly."
                },
                stopwatch.Elapsed,
                new Dictionary<string, object?>
                {
                    ["CancelReason"] = reason,
                    ["CurrentStage"] = _currentStage
                });

            return cancelled;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            // An exception also publishes Failed, and the same stage gate then blocks further
            // cancel requests.
            PublishStage(
                PosOperationStage.Failed,
                "POS cancellation failed.");

            LogPaymentOutcome(
                PaymentOperationOutcome.Uncertain(
                    operationType: PaymentOperationType.Cancel,
                    failureCategory: PaymentFailureCategory.Unknown,
                    providerName: GetProviderName(),
                    developerMessage: ex.Message) with
                {
                    Elapsed = stopwatch.Elapsed
                },
                stopwatch.Elapsed,
                new Dictionary<string, object?>
                {
                    ["CancelReason"] = reason,
                    ["CurrentStage"] = _currentStage
                });

            _logger.LogError(
                ex,
                "POS cancel failed. ProviderType={ProviderType}, Reason={Reason}",
                CurrentConfig.POSProviderType,
                reason);

            // Returns false rather than rethrowing, the same as the refusal paths.
            return false;
        }
    }

    /// <summary>
    /// Takes no lock, like cancel. With no provider it publishes Idle and returns false. With a
    /// provider lacking IResettablePosService it returns false. Otherwise it publishes Idle or
    /// Failed from the result, and on exception it publishes Failed and returns false.
    /// </summary>
    public async Task<bool> ResetProviderStateAsync(
        PosResetReason reason,
        CancellationToken token = default)
    {
        ThrowIfDisposed();

        var stopwatch = Stopwatch.StartNew();

        // A local copy, so every later check, call and log in this method refers to one instance
        // even if UpdateSettingsAsync replaces the field meanwhile.
        var service = _activePosService;

        if (service is null)
        {
            stopwatch.Stop();

            _logger.LogWarning(
                "POS clean-slate reset rejected because no provider is configured. Reason={Reason}",
                reason);

            // Idle is published even though nothing was reset, which clears a stale stage when no
            // provider exists.
            PublishStage(
                PosOperationStage.Idle,
                "POS clean-slate reset skipped because no provider is configured.");

            LogPaymentOutcome(
                PaymentOperationOutcome.Failed(
                    operationType: PaymentOperationType.ResetProviderState,
                    state: PaymentTransactionState.Failed,
                    failureCategory: PaymentFailureCategory.ProviderNotConfigured,
                    providerName: GetProviderName(),
                    providerResponseCode: null,
                    providerMessage: null,
                    developerMessage: "POS clean-slate reset rejected because no provider is configured.") with
                {
                    Elapsed = stopwatch.Elapsed
                },
                stopwatch.Elapsed,
                new Dictionary<string, object?>
                {
                    ["ResetReason"] = reason,
                    ["CurrentStage"] = _currentStage
                });

            return false;
        }

        // The pattern match both tests the interface and binds resettableService for the call
        // below.
        if (service is not IResettablePosService resettableService)
        {
            stopwatch.Stop();

            _logger.LogWarning(
                "POS clean-slate reset rejected because active provider does not support reset. ProviderType={ProviderType}, Reason={Reason}",
                CurrentConfig.POSProviderType,
                reason);

            // Lack of reset support is categorised as OperationCanceled, the same category cancel
            // uses when it is refused.
            LogPaymentOutcome(
                PaymentOperationOutcome.Failed(
                    operationType: PaymentOperationType.ResetProviderState,
                    state: PaymentTransactionState.Failed,
                    failureCategory: PaymentFailureCategory.OperationCanceled,
                    providerName: GetProviderName(),
                    providerResponseCode: null,
                    providerMessage: null,
                    developerMessage: "Active POS provider does not support clean-slate reset.") with
                {
                    Elapsed = stopwatch.Elapsed
                },
                stopwatch.Elapsed,
                new Dictionary<string, object?>
                {
                    ["ResetReason"] = reason,
                    ["CurrentStage"] = _currentStage,
                    ["ServiceType"] = service.GetType().FullName
                });

            return false;
        }

        _logger.LogWarning(
            "POS clean-slate reset requested. ProviderType={ProviderType}, Stage={Stage}, Reason={Reason}, ServiceType={ServiceType}",
            CurrentConfig.POSProviderType,
            _currentStage,
            reason,
            service.GetType().FullName);

        try
        {
            // The token goes only to the provider. There is no lock wait here that could be
            // cancelled.
            var reset = await resettableService
                .ResetProviderStateAsync(reason, token)
                .ConfigureAwait(false);

            stopwatch.Stop();

            // Success publishes Idle, which also makes the next stage check in cancel start from
            // Idle.
            PublishStage(
                reset
                    ? PosOperationStage.Idle
                    : PosOperationStage.Failed,
                reset
                    ? "POS clean-slate reset completed."
                    : "POS clean-slate reset did not complete cleanly.");

            // A false result is logged as Reconciling and not final with RequiresInquiry, which is
            // the same mapping cancel uses.
            LogPaymentOutcome(
                new PaymentOperationOutcome
                {
                    OperationType = PaymentOperationType.ResetProviderState,
                    State = reset
                        ? PaymentTransactionState.Idle
                        : PaymentTransactionState.Reconciling,
                    FailureCategory = reset
                        ? PaymentFailureCategory.None
                        : PaymentFailureCategory.OperationNotCompleted,
                    ProviderName = GetProviderName(),
                    IsSuccessful = reset,
                    IsFinal = reset,
                    RequiresInquiry = !reset,
                    Elapsed = stopwatch.Elapsed,
                    DeveloperMessage = reset
                        ? "POS clean-slate reset completed."
                        : "POS clean-slate reset did not complete cleanly."
                },
                stopwatch.Elapsed,
                new Dictionary<string, object?>
                {
                    ["ResetReason"] = reason,
                    ["CurrentStage"] = _currentStage,
                    ["ServiceType"] = service.GetType().FullName
                });

            _logger.LogWarning(
                "POS clean-slate reset completed. ProviderType={ProviderType}, Reason={Reason}, Success={Success}, ElapsedMs={ElapsedMs}",
                CurrentConfig.POSProviderType,
                reason,
                reset,
                stopwatch.Elapsed.TotalMilliseconds);

            return reset;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            PublishStage(
                PosOperationStage.Failed,
                "POS clean-slate reset failed.");

            LogPaymentOutcome(
                PaymentOperationOutcome.Uncertain(
                    operationType: PaymentOperationType.ResetProviderState,
                    failureCategory: PaymentFailureCategory.Unknown,
                    providerName: GetProviderName(),
                    developerMessage: ex.Message) with
                {
                    Elapsed = stopwatch.Elapsed
                },
                stopwatch.Elapsed,
                new Dictionary<string, object?>
                {
                    ["ResetReason"] = reason,
                    ["CurrentStage"] = _currentStage,
                    ["ServiceType"] = service.GetType().FullName
                });

            _logger.LogError(
                ex,
                "POS clean-slate reset failed. ProviderType={ProviderType}, Reason={Reason}",
                CurrentConfig.POSProviderType,
                reason);

            return false;
        }
    }

    /// <summary>
    /// With no provider it returns false without logging any outcome. Otherwise the result and any
    /// provider exception are logged as Connected or ConnectionFailed outcomes, and an exception
    /// also returns false.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken token = default)
    {
        ThrowIfDisposed();

        await _operationLock.WaitAsync(token).ConfigureAwait(false);

        var stopwatch = Stopwatch.StartNew();

        try
        {
            if (_activePosService is null)
            {
                return false;
            }

            var result = await _activePosService.PingAsync(token).ConfigureAwait(false);

            stopwatch.Stop();

            // IsFinal is true in both cases, so a failed ping is logged as "failed" rather than
            // "uncertain".
            LogPaymentOutcome(
                new PaymentOperationOutcome
                {
                    OperationType = PaymentOperationType.Ping,
                    State = result
                        ? PaymentTransactionState.Connected
                        : PaymentTransactionState.ConnectionFailed,
                    FailureCategory = result
                        ? PaymentFailureCategory.None
                        : PaymentFailureCategory.Connection,
                    ProviderName = GetProviderName(),
                    IsSuccessful = result,
                    IsFinal = true,
                    Elapsed = stopwatch.Elapsed,
                    DeveloperMessage = result
                        ? "POS ping succeeded."
                        : "POS ping failed."
                },
                stopwatch.Elapsed);

            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            LogPaymentOutcome(
                PaymentOperationOutcome.Failed(
                    operationType: PaymentOperationType.Ping,
                    state: PaymentTransactionState.ConnectionFailed,
                    failureCategory: PaymentFailureCategory.Connection,
                    providerName: GetProviderName(),
                    providerResponseCode: null,
                    providerMessage: null,
                    developerMessage: ex.Message) with
                {
                    Elapsed = stopwatch.Elapsed
                },
                stopwatch.Elapsed);

            _logger.LogError(
                ex,
                "POS ping failed. ProviderType={ProviderType}",
                CurrentConfig.POSProviderType);

            return false;
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Does not wait on _operationLock. The flag is set first, so later calls return at once and
    /// public methods entered afterwards throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Detaching first means stage events the provider raises while being disposed no longer
        // reach PublishStage.
        UnsubscribeFromProviderStages();

        try
        {
            // Exceptions from the provider's Dispose are swallowed so that disposing the manager
            // still completes.
            _activePosService?.Dispose();
        }
        catch
        {
            // Disposal must not hide the actual caller flow.
        }

        _activePosService = null;
        // Disposing the semaphore comes last, after the provider reference is cleared.
        _operationLock.Dispose();
    }

    /// <summary>
    /// Replaces the provider in a fixed order: detach stage events, dispose the old instance,
    /// create a new one from CurrentConfig, subscribe, then publish Idle. The caller must hold the
    /// lock. Failures are logged and leave the field null with stage Faulted instead of throwing.
    /// </summary>
    private void CreateServiceInstance()
    {
        // Detaching before disposal keeps the old provider's events from updating _currentStage
        // once it is being replaced.
        UnsubscribeFromProviderStages();

        // The name is captured before disposal so the replacement log can still name the old type.
        var oldServiceName = _activePosService?.GetType().Name;

        try
        {
            _activePosService?.Dispose();
        }
        catch (Exception ex)
        {
            // A failed dispose is logged only at Debug level, and creation of the new provider
            // continues.
            _logger.LogDebug(
                ex,
                "Previous POS provider dispose failed during replacement.");
        }

        try
        {
            _activePosService = _factory.Create(CurrentConfig);

            // A null from the factory is thrown and caught just below, so it takes the same path
            // as a factory exception.
            if (_activePosService is null)
            {
                throw new InvalidOperationException(
                    $"POS factory returned null for provider type {CurrentConfig.POSProviderType}.");
            }

            // Subscribing comes before publishing Idle, so later provider stages are forwarded
            // from the first moment the new instance is active.
            SubscribeToProviderStages(_activePosService);
            PublishStage(PosOperationStage.Idle);

            _logger.LogInformation(
                "POS provider replaced. OldProvider={OldProvider}, NewProvider={NewProvider}, ServiceType={ServiceType}",
                oldServiceName,
                CurrentConfig.POSProviderType,
                _activePosService.GetType().Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "POS provider creation failed. ProviderType={ProviderType}",
                CurrentConfig.POSProviderType);

            // Clearing the field sends every later operation down its not-configured path until a
            // later configuration change succeeds.
            _activePosService = null;
            PublishStage(PosOperationStage.Faulted, "POS provider creation failed.");
        }
    }

    /// <summary>
    /// Called with the lock already held by InitializeAsync's sibling UpdateSettingsAsync or by
    /// DisconnectAsync. Idle is published only after the provider's DisconnectAsync returns, so an
    /// exception leaves the current stage unchanged.
    /// </summary>
    private async Task DisconnectCoreAsync()
    {
        if (_activePosService is null)
        {
            PublishStage(PosOperationStage.Idle);
            return;
        }

        await _activePosService
            .DisconnectAsync()
            .ConfigureAwait(false);

        PublishStage(PosOperationStage.Idle, "POS disconnected.");
    }

    /// <summary>
    /// A provider that does not implement IPosOperationStageSource leaves _activeStageSource null,
    /// and its stages then come only from this manager's own PublishStage calls.
    /// </summary>
    private void SubscribeToProviderStages(IPosService service)
    {
        if (service is not IPosOperationStageSource stageSource)
        {
            _activeStageSource = null;
            return;
        }

        _activeStageSource = stageSource;
        _activeStageSource.OperationStageChanged += OnProviderOperationStageChanged;
    }

    /// <summary>
    /// Safe to call repeatedly: the null check makes the second call a no-op.
    /// </summary>
    private void UnsubscribeFromProviderStages()
    {
        if (_activeStageSource is null)
        {
            return;
        }

        _activeStageSource.OperationStageChanged -= OnProviderOperationStageChanged;
        _activeStageSource = null;
    }

    /// <summary>
    /// Routing provider stages through PublishStage keeps _currentStage in step with them, which
    /// the cancel stage check depends on.
    /// </summary>
    private void OnProviderOperationStageChanged(
        object? sender,
        PosOperationStageChangedEventArgs e)
    {
        PublishStage(e.Stage, e.Message);
    }

    /// <summary>
    /// The stage is stored before the event is raised, so handlers that read state see the new
    /// stage. Handler exceptions propagate to whoever called PublishStage.
    /// </summary>
    private void PublishStage(
        PosOperationStage stage,
        string? message = null)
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

    /// <summary>
    /// Copies the interpretation's state, category and flags, and takes identifiers and the card
    /// number from the response as they are. The amount is the validated total passed in, not a
    /// value read from the response.
    /// </summary>
    private PaymentOperationOutcome CreateSaleOutcome(
        POSResponse response,
        PaymentResultInterpretation interpretation,
        long amount,
        TimeSpan elapsed)
    {
        return new PaymentOperationOutcome
        {
            OperationType = PaymentOperationType.Sale,
            State = interpretation.TransactionState,
            FailureCategory = interpretation.FailureCategory,
            IsSuccessful = interpretation.IsProviderSuccess,
            IsFinal = interpretation.IsFinal,
            RequiresInquiry = interpretation.RequiresInquiry,
            RequiresFinalize = interpretation.RequiresFinalize,
            RequiresReversal = interpretation.RequiresReversal,
            ProviderName = GetProviderName(),
            ProviderResponseCode = response.ResponseCode.ToString(CultureInfo.InvariantCulture),
            ProviderMessage = BuildProviderMessage(response),
            TerminalId = response.TerminalID,
            TraceNumber = response.ResNumberOrTraceNumber,
            Rrn = response.RefNumberOrRRN,
            MaskedCardNumber = response.CardNumber,
            Amount = amount,
            Elapsed = elapsed,
            DeveloperMessage = interpretation.DeveloperMessage
        };
    }

    /// <summary>
    /// Success is decided by IsProviderSuccess. A success outcome is final. Every non-success
    /// outcome is not final and requires inquiry, with the provider failure text as its developer
    /// message.
    /// </summary>
    private PaymentOperationOutcome CreateResponseOutcome(
        PaymentOperationType operationType,
        POSResponse response,
        PaymentTransactionState successState,
        PaymentTransactionState failureState,
        PaymentFailureCategory defaultFailureCategory,
        TimeSpan elapsed)
    {
        if (IsProviderSuccess(response))
        {
            return new PaymentOperationOutcome
            {
                OperationType = operationType,
                State = successState,
                FailureCategory = PaymentFailureCategory.None,
                ProviderName = GetProviderName(),
                ProviderResponseCode = response.ResponseCode.ToString(CultureInfo.InvariantCulture),
                ProviderMessage = BuildProviderMessage(response),
                TerminalId = response.TerminalID,
                TraceNumber = response.ResNumberOrTraceNumber,
                Rrn = response.RefNumberOrRRN,
                MaskedCardNumber = response.CardNumber,
                Amount = ReadResponseAmount(response),
                Elapsed = elapsed,
                IsSuccessful = true,
                IsFinal = true
            };
        }

        // Codes 68 and 99 become Timeout with state TimedOut. For example, ResponseCode 99 logs
        // TimedOut/Timeout, while any other non-success code logs failureState with
        // defaultFailureCategory.
        var failureCategory = response.ResponseCode is 68 or 99
            ? PaymentFailureCategory.Timeout
            : defaultFailureCategory;

        return new PaymentOperationOutcome
        {
            OperationType = operationType,
            State = failureCategory is PaymentFailureCategory.Timeout
                ? PaymentTransactionState.TimedOut
                : failureState,
            FailureCategory = failureCategory,
            ProviderName = GetProviderName(),
            ProviderResponseCode = response.ResponseCode.ToString(CultureInfo.InvariantCulture),
            ProviderMessage = BuildProviderMessage(response),
            TerminalId = response.TerminalID,
            TraceNumber = response.ResNumberOrTraceNumber,
            Rrn = response.RefNumberOrRRN,
            MaskedCardNumber = response.CardNumber,
            Amount = ReadResponseAmount(response),
            Elapsed = elapsed,
            IsSuccessful = false,
            IsFinal = false,
            RequiresInquiry = true,
            DeveloperMessage = BuildProviderFailureText(response)
        };
    }

    /// <summary>
    /// Opens the scope that wraps the provider call. It sets only the identifiers known before the
    /// call, and the nulls for the unknown ones are still written as keys.
    /// </summary>
    private IDisposable? BeginPaymentScope(
        PaymentOperationType operationType,
        PaymentTransactionState transactionState,
        PaymentFailureCategory failureCategory,
        long? amount = null,
        string? localTransactionId = null,
        string? rrn = null,
        string? traceNumber = null)
    {
        return _logger.BeginScope(new Dictionary<string, object?>
        {
            [LogTypeField] = "Transaction",
            [PaymentLogStreamField] = "Transaction",
            ["ProviderName"] = GetProviderName(),
            ["ProviderType"] = CurrentConfig.POSProviderType,
            ["OperationType"] = operationType,
            ["TransactionState"] = transactionState,
            ["FailureCategory"] = failureCategory,
            ["Amount"] = amount,
            ["LocalTransactionId"] = localTransactionId,
            ["Rrn"] = rrn,
            ["TraceNumber"] = traceNumber
        });
    }

    /// <summary>
    /// Chooses the log level from the outcome. Successful outcomes log at Information. Unsuccessful
    /// outcomes that are not final log the "uncertain" warning. Unsuccessful final outcomes log the
    /// "failed" warning. All three are written inside the outcome scope.
    /// </summary>
    private void LogPaymentOutcome(
        PaymentOperationOutcome outcome,
        TimeSpan elapsed,
        Dictionary<string, object?>? extraFields = null)
    {
        using var paymentScope = BeginPaymentOutcomeScope(
            outcome,
            elapsed,
            extraFields);

        if (outcome.IsSuccessful)
        {
            _logger.LogInformation(
                "POS operation outcome succeeded. Operation={OperationType}, State={State}, IsFinal={IsFinal}, RequiresFinalize={RequiresFinalize}, RequiresReversal={RequiresReversal}, RequiresInquiry={RequiresInquiry}",
                outcome.OperationType,
                outcome.State,
                outcome.IsFinal,
                outcome.RequiresFinalize,
                outcome.RequiresReversal,
                outcome.RequiresInquiry);

            return;
        }

        // A non-final failure is reported as uncertain, because the outcome still needs inquiry,
        // finalize or reversal.
        if (!outcome.IsFinal)
        {
            _logger.LogWarning(
                "POS operation outcome is uncertain. Operation={OperationType}, State={State}, FailureCategory={FailureCategory}, RequiresInquiry={RequiresInquiry}, DeveloperMessage={DeveloperMessage}",
                outcome.OperationType,
                outcome.State,
                outcome.FailureCategory,
                outcome.RequiresInquiry,
                outcome.DeveloperMessage);

            return;
        }

        _logger.LogWarning(
            "POS operation outcome failed. Operation={OperationType}, State={State}, FailureCategory={FailureCategory}, DeveloperMessage={DeveloperMessage}",
            outcome.OperationType,
            outcome.State,
            outcome.FailureCategory,
            outcome.DeveloperMessage);
    }

    /// <summary>
    /// Builds the outcome fields first and then copies extraFields over them. A key present in
    /// both, such as Rrn during inquiry, ends up with the extra value.
    /// </summary>
    private IDisposable? BeginPaymentOutcomeScope(
        PaymentOperationOutcome outcome,
        TimeSpan elapsed,
        Dictionary<string, object?>? extraFields)
    {
        var scopeFields = new Dictionary<string, object?>
        {
            [LogTypeField] = "Transaction",
            [PaymentLogStreamField] = "Transaction",
            ["ProviderName"] = outcome.ProviderName,
            ["ProviderType"] = CurrentConfig.POSProviderType,
            ["OperationType"] = outcome.OperationType,
            ["TransactionState"] = outcome.State,
            ["FailureCategory"] = outcome.FailureCategory,
            ["Amount"] = outcome.Amount,
            ["TerminalId"] = outcome.TerminalId,
            ["TraceNumber"] = outcome.TraceNumber,
            ["Rrn"] = outcome.Rrn,
            ["MaskedCardNumber"] = outcome.MaskedCardNumber,
            ["ProviderResponseCode"] = outcome.ProviderResponseCode,
            ["ProviderMessage"] = outcome.ProviderMessage,
            ["ElapsedMilliseconds"] = elapsed.TotalMilliseconds
        };

        if (extraFields is not null)
        {
            foreach (var field in extraFields)
            {
                // The indexer assignment overwrites existing keys instead of throwing, which lets
                // callers replace base fields.
                scopeFields[field.Key] = field.Value;
            }
        }

        return _logger.BeginScope(scopeFields);
    }

    private bool IsProviderSuccess(POSResponse response)
    {
        // The success code comes from the provider's metadata. With no metadata, response code 0
        // counts as success.
        var successCode = Metadata?.ResponseCodes.Success ?? 0;

        return response.ResponseCode == successCode;
    }

    private string GetProviderName()
    {
        // The provider name is the configured provider type's enum name, so it changes only when
        // CurrentConfig is replaced.
        return CurrentConfig.POSProviderType.ToString();
    }

    private static long? ReadResponseAmount(POSResponse response)
    {
        // AffectedPrice is preferred over Price. For example, a null AffectedPrice with Price
        // 120000 yields 120000, and when both are null the result is null.
        var amount = response.AffectedPrice ?? response.Price;

        return amount.HasValue
            ? (long)amount.Value
            : null;
    }

    private static string? BuildProviderMessage(POSResponse response)
    {
        // English text is preferred over Persian. The result is null only when both are null.
        return response.ResponseEnglish ?? response.ResponsePersian;
    }

    private static string BuildProviderFailureText(POSResponse response)
    {
        // Null parts interpolate as empty text. For example, code 99 with no message, RRN or trace
        // gives "Code=99; Message=; RRN=; Trace=".
        return $"Code={response.ResponseCode}; " +
               $"Message={BuildProviderMessage(response)}; " +
               $"RRN={response.RefNumberOrRRN}; " +
               $"Trace={response.ResNumberOrTraceNumber}";
    }

    private static POSResponse CreateValidationFailureResponse(
        PaymentValidationResult validation)
    {
        // Code -10 marks a validation rejection. Price follows the same rule as the logged amount:
        // it is null when the total is zero or negative.
        return new POSResponse
        {
            ResponseCode = -10,
            ResponseEnglish = BuildValidationErrorText(validation),
            ResponsePersian = "درخواست پرداخت نامعتبر است.",
            Price = validation.TotalAmount <= 0L
                ? null
                : validation.TotalAmount
        };
    }

    private static string BuildValidationErrorText(PaymentValidationResult validation)
    {
        // Errors are joined with " | ", and the field name is added only when present. For
        // example, two errors give "C1 [Amount]: msg | C2: msg". An empty error list gives an
        // empty string.
        return string.Join(
            " | ",
            validation.Errors.Select(error =>
                string.IsNullOrWhiteSpace(error.FieldName)
                    ? $"{error.Code}: {error.Message}"
                    : $"{error.Code} [{error.FieldName}]: {error.Message}"));
    }

    private static POSResponse CreateNotConfiguredResponse()
    {
        // Code -1 is also used by CreateInternalFailureResponse, so the message texts are what
        // separate "not configured" from an internal exception.
        return new POSResponse
        {
            ResponseCode = -1,
            ResponseEnglish = "POS Not Configured",
            ResponsePersian = "پوز تنظیم نشده است."
        };
    }

    private static POSResponse CreateInternalFailureResponse(
        string englishMessage,
        string persianMessage)
    {
        // The English and Persian texts come from the caller, so the sale and inquiry failures
        // differ only in their messages.
        return new POSResponse
        {
            ResponseCode = -1,
            ResponseEnglish = englishMessage,
            ResponsePersian = persianMessage
        };
    }

    private void ThrowIfDisposed()
    {
        // Throws once Dispose has run, before any lock wait or provider access.
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
