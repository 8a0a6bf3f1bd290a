/*
 * Forwards kiosk fetch, payment and health calls to the integration service that the strategy
 * factory built from the latest configuration. It adds timing logs and turns provider exceptions
 * into failure results. Initialization and settings updates build a new service and publish it,
 * together with its configuration, as one immutable snapshot through Volatile.Write. Each call
 * takes its own Volatile.Read copy at the start, so a reconfiguration running at the same time
 * cannot mix one provider with another's config within a call. Until initialization succeeds,
 * fetch and post return a not-initialized failure and the health check returns false.
 */
using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Common.Contracts.Integrations.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Integrations.Pharmaceuticals.Internal;
using System.Diagnostics;

namespace Valtetec.Kiosk.Integrations.Pharmaceuticals.Services;

/// <summary>
/// Orchestrates the lifecycle of the behaviour modules (Adapters/Providers).
/// Implements Clean Architecture by being decoupled from specific HTTP transport logic.
/// Provides a unified API layer for the Kiosk to communicate with the active External Service connector.
/// </summary>
public sealed class IntegrationServiceManager : IIntegrationServiceManager
{
    private readonly IIntegrationStrategyFactory _factory;
    private readonly ILogger<IntegrationServiceManager> _logger;
    /// <summary>
    /// Null until the first successful InitializeAsync. It is replaced as a whole and never
    /// mutated, which keeps reads without locks consistent.
    /// </summary>
    private IntegrationServiceManager.RuntimeSnapshot? _runtime;
    /// <summary>
    /// CurrentConfig returns this before initialization so callers never get null. The same empty
    /// instance is handed out each time.
    /// </summary>
    private readonly IntegrationConfigurations _emptyConfig = new();

    public IntegrationServiceManager(
        IIntegrationStrategyFactory factory,
        ILogger<IntegrationServiceManager> logger)
    {
        _factory = factory;
        _logger = logger;
    }

    public IntegrationConfigurations CurrentConfig => Volatile.Read(ref _runtime)?.Config ?? _emptyConfig;

    /// <inheritdoc />
    public Task InitializeAsync(IntegrationConfigurations config)
    {
        // Because the method is not async, a null config throws straight to the caller, before
        // anything is logged.
        ArgumentNullException.ThrowIfNull(config);

        var stopwatch = Stopwatch.StartNew();

        _logger.LogInformation(
            "Initializing integration provider {IntegrationProvider}",
            config.ProviderType);

        try
        {
            // Create runs before the write. If the factory throws, for example for an unsupported
            // provider type, the previous snapshot stays active and the exception is rethrown
            // after logging.
            var service = _factory.Create(config);
            Volatile.Write(ref _runtime, new RuntimeSnapshot(config, service));

            _logger.LogInformation(
                "Integration provider {IntegrationProvider} initialized in {ElapsedMilliseconds} ms",
                config.ProviderType,
                stopwatch.ElapsedMilliseconds);

            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to initialize integration provider {IntegrationProvider} after {ElapsedMilliseconds} ms",
                config.ProviderType,
                stopwatch.ElapsedMilliseconds);

            throw;
        }
    }

    /// <inheritdoc />
    public Task UpdateSettingsAsync(IntegrationConfigurations newConfig)
        => InitializeAsync(newConfig);

    /// <inheritdoc />
    public async Task<IntegrationFetchResult> FetchDataAsync(
        string barcode,
        CancellationToken token = default)
    {
        // Read once into a local so that logging and the provider call use the same snapshot, even
        // if settings are updated meanwhile.
        var runtime = Volatile.Read(ref _runtime);
        if (runtime is null)
        {
            _logger.LogWarning("Integration fetch rejected because the integration service is not initialized");
            return new IntegrationFetchResult
            {
                IsSuccess = false,
                ErrorMessage = "Integration service is not initialized."
            };
        }

        var stopwatch = Stopwatch.StartNew();

        _logger.LogInformation(
            "Integration fetch started. Provider: {IntegrationProvider}; Barcode: {Barcode}",
            runtime.Config.ProviderType,
            IntegrationLogSanitizer.MaskIdentifier(barcode));

        try
        {
            var result = await runtime.Service.FetchDataAsync(barcode, token).ConfigureAwait(false);

            _logger.LogInformation(
                "Integration fetch completed. Provider: {IntegrationProvider}; Barcode: {Barcode}; Success: {IsSuccess}; DurationMs: {ElapsedMilliseconds}",
                runtime.Config.ProviderType,
                IntegrationLogSanitizer.MaskIdentifier(barcode),
                result.IsSuccess,
                stopwatch.ElapsedMilliseconds);

            return result;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Reached only when the caller's own token was cancelled. The exception is rethrown so
            // the caller sees the cancellation as such.
            _logger.LogInformation(
                "Integration fetch cancelled. Provider: {IntegrationProvider}; Barcode: {Barcode}; DurationMs: {ElapsedMilliseconds}",
                runtime.Config.ProviderType,
                IntegrationLogSanitizer.MaskIdentifier(barcode),
                stopwatch.ElapsedMilliseconds);

            throw;
        }
        catch (OperationCanceledException ex)
        {
            // Any other OperationCanceledException, raised while the caller's token is not
            // cancelled, is treated as a timeout inside the provider. It is returned as a failure
            // result instead of propagating.
            _logger.LogWarning(
                ex,
                "Integration fetch timed out. Provider: {IntegrationProvider}; Barcode: {Barcode}; DurationMs: {ElapsedMilliseconds}",
                runtime.Config.ProviderType,
                IntegrationLogSanitizer.MaskIdentifier(barcode),
                stopwatch.ElapsedMilliseconds);

            return new IntegrationFetchResult
            {
                IsSuccess = false,
                ErrorMessage = "مهلت ارتباط با سرویس به پایان رسید"
            };
        }
        catch (Exception ex)
        {
            // Every remaining exception is logged with its details and converted into a failure,
            // so provider errors reach the caller as IsSuccess false rather than as exceptions.
            _logger.LogError(
                ex,
                "Unhandled integration fetch failure. Provider: {IntegrationProvider}; Barcode: {Barcode}; DurationMs: {ElapsedMilliseconds}",
                runtime.Config.ProviderType,
                IntegrationLogSanitizer.MaskIdentifier(barcode),
                stopwatch.ElapsedMilliseconds);

            return new IntegrationFetchResult
            {
                IsSuccess = false,
                ErrorMessage = "خطای غیرمنتظره در سرویس یکپارچه‌سازی"
            };
        }
    }

    /// <inheritdoc />
    public async Task<IntegrationPostResult> PostPaymentAsync(
        OrderDto order,
        CancellationToken token = default)
    {
        // A null order throws before the initialization check, so it surfaces even when no
        // provider is configured.
        ArgumentNullException.ThrowIfNull(order);

        var runtime = Volatile.Read(ref _runtime);
        if (runtime is null)
        {
            _logger.LogWarning("Integration payment post rejected because the integration service is not initialized");
            return new IntegrationPostResult
            {
                IsSuccess = false,
                ErrorMessage = "Integration service is not initialized."
            };
        }

        var stopwatch = Stopwatch.StartNew();

        _logger.LogInformation(
            "Integration payment post started. Provider: {IntegrationProvider}; OrderId: {OrderId}; TerminalId: {TerminalId}",
            runtime.Config.ProviderType,
            IntegrationLogSanitizer.MaskIdentifier(order.OrderId),
            order.TerminalId);

        try
        {
            var result = await runtime.Service.PostPaymentAsync(order, token).ConfigureAwait(false);

            _logger.LogInformation(
                "Integration payment post completed. Provider: {IntegrationProvider}; OrderId: {OrderId}; Success: {IsSuccess}; DurationMs: {ElapsedMilliseconds}",
                runtime.Config.ProviderType,
                IntegrationLogSanitizer.MaskIdentifier(order.OrderId),
                result.IsSuccess,
                stopwatch.ElapsedMilliseconds);

            return result;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            _logger.LogInformation(
                "Integration payment post cancelled before completion. Provider: {IntegrationProvider}; OrderId: {OrderId}; DurationMs: {ElapsedMilliseconds}",
                runtime.Config.ProviderType,
                IntegrationLogSanitizer.MaskIdentifier(order.OrderId),
                stopwatch.ElapsedMilliseconds);

            throw;
        }
        catch (OperationCanceledException ex)
        {
            // The provider call was interrupted, so this failure result does not establish whether
            // the remote side recorded the payment.
            _logger.LogWarning(
                ex,
                "Integration payment post timed out. Provider: {IntegrationProvider}; OrderId: {OrderId}; DurationMs: {ElapsedMilliseconds}",
                runtime.Config.ProviderType,
                IntegrationLogSanitizer.MaskIdentifier(order.OrderId),
                stopwatch.ElapsedMilliseconds);

            return new IntegrationPostResult
            {
                IsSuccess = false,
                ErrorMessage = "مهلت ثبت پرداخت در سرویس به پایان رسید؛ وضعیت تراکنش باید بررسی شود"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Unhandled integration payment post failure. Provider: {IntegrationProvider}; OrderId: {OrderId}; DurationMs: {ElapsedMilliseconds}",
                runtime.Config.ProviderType,
                IntegrationLogSanitizer.MaskIdentifier(order.OrderId),
                stopwatch.ElapsedMilliseconds);

            return new IntegrationPostResult
            {
                IsSuccess = false,
                ErrorMessage = "خطای غیرمنتظره هنگام ثبت پرداخت"
            };
        }
    }

    /// <inheritdoc />
    public async Task<bool> HealthCheckAsync(CancellationToken token = default)
    {
        // Unlike fetch and post, the health check has no separate timeout branch. Any exception
        // other than caller cancellation, including a provider-side OperationCanceledException,
        // yields false.
        var runtime = Volatile.Read(ref _runtime);
        if (runtime is null)
        {
            _logger.LogWarning("Integration health check returned unhealthy because the service is not initialized");
            return false;
        }

        var stopwatch = Stopwatch.StartNew();

        try
        {
            var isHealthy = await runtime.Service.HealthCheckAsync(token).ConfigureAwait(false);

            _logger.Log(
                isHealthy ? LogLevel.Information : LogLevel.Warning,
                "Integration health check completed. Provider: {IntegrationProvider}; Healthy: {IsHealthy}; DurationMs: {ElapsedMilliseconds}",
                runtime.Config.ProviderType,
                isHealthy,
                stopwatch.ElapsedMilliseconds);

            return isHealthy;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            _logger.LogInformation(
                "Integration health check cancelled. Provider: {IntegrationProvider}; DurationMs: {ElapsedMilliseconds}",
                runtime.Config.ProviderType,
                stopwatch.ElapsedMilliseconds);

            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Integration health check failed. Provider: {IntegrationProvider}; DurationMs: {ElapsedMilliseconds}",
                runtime.Config.ProviderType,
                stopwatch.ElapsedMilliseconds);

            return false;
        }
    }

    /// <summary>
    /// Pairs a configuration with the service created from it. Swapping the whole object keeps the
    /// two in step for concurrent readers.
    /// </summary>
    private sealed class RuntimeSnapshot
    {
        public RuntimeSnapshot(IntegrationConfigurations config, IIntegrationService service)
        {
            Config = config;
            Service = service;
        }

        public IntegrationConfigurations Config { get; }

        public IIntegrationService Service { get; }
    }
}
