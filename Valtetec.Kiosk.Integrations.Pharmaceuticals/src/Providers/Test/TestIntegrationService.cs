/*
 * Simulates an external integration in-process so that the kiosk's fetch, payment and health flows
 * can run without a remote service. Each call reads up to three AdditionalSettings entries. A
 * scenario name picks success or a specific failure. A delay in milliseconds runs before fetch and
 * post decide their outcome. A payable amount is used for successful fetches. Failure scenarios
 * come back as unsuccessful result objects rather than exceptions, while cancellation during the
 * delay and a null order are thrown.
 */
using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Common.Contracts.Integrations.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models.Print;
using Valtetec.Kiosk.Integrations.Pharmaceuticals.Internal;
using System.Diagnostics;
using System.Globalization;

namespace Valtetec.Kiosk.Integrations.Pharmaceuticals.Providers.Test;

/// <summary>
/// A deterministic service for validating Kiosk workflows without an external HTTP dependency.
/// Scenario-specific behavior is configured through AdditionalSettings.
/// </summary>
public sealed class TestIntegrationService : IIntegrationService
{
    /// <summary>
    /// Keys looked up in the configuration's AdditionalSettings. When a key is missing,
    /// GetScenario, ApplyConfiguredDelayAsync and GetPayableAmount each fall back to their own
    /// default.
    /// </summary>
    private const string ScenarioKey = "TestScenario";
    private const string DelayMillisecondsKey = "TestDelayMilliseconds";
    private const string PayableAmountKey = "TestPayableAmount";

    private readonly IntegrationConfigurations _config;
    private readonly ILogger<TestIntegrationService> _logger;

    public TestIntegrationService(
        IntegrationConfigurations config,
        ILogger<TestIntegrationService> logger)
    {
        // The config is required because every method reads AdditionalSettings from it. The logger
        // is stored without a check.
        ArgumentNullException.ThrowIfNull(config);

        _config = config;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<bool> HealthCheckAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();

        // Only the Unhealthy scenario reports false. Fetch and post ignore it and still succeed,
        // so health and transaction outcomes can be tested separately.
        var isHealthy = !ScenarioEquals("Unhealthy");

        _logger.Log(
            isHealthy ? LogLevel.Information : LogLevel.Warning,
            "Test integration health check completed. Scenario: {TestScenario}; Healthy: {IsHealthy}",
            GetScenario(),
            isHealthy);

        return Task.FromResult(isHealthy);
    }

    /// <inheritdoc />
    public async Task<IntegrationFetchResult> FetchDataAsync(
        string barcode,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();

        var stopwatch = Stopwatch.StartNew();
        var scenario = GetScenario();

        _logger.LogInformation(
            "Test integration fetch started. Scenario: {TestScenario}; Barcode: {Barcode}",
            scenario,
            IntegrationLogSanitizer.MaskIdentifier(barcode));

        // The delay runs before any scenario check, so failures are delayed too. Cancelling the
        // token during the wait ends the fetch with an OperationCanceledException before any
        // result is built.
        await ApplyConfiguredDelayAsync(token).ConfigureAwait(false);

        // Matching is trimmed and case-insensitive, so " orderNOTfound " selects the OrderNotFound
        // branch. Any unrecognised name, such as a typo, falls through to the success path.
        if (ScenarioEquals("FetchFailure"))
        {
            _logger.LogWarning("Test integration fetch returned the configured failure. DurationMs: {ElapsedMilliseconds}", stopwatch.ElapsedMilliseconds);
            return FetchFailure("خطای آزمایشی دریافت اطلاعات");
        }

        if (ScenarioEquals("OrderNotFound"))
        {
            _logger.LogWarning(
                "Test integration fetch returned order-not-found. Barcode: {Barcode}; DurationMs: {ElapsedMilliseconds}",
                IntegrationLogSanitizer.MaskIdentifier(barcode),
                stopwatch.ElapsedMilliseconds);

            return FetchFailure("سفارش آزمایشی یافت نشد");
        }

        // This branch differs from the other failures by setting IsAlreadyPaid, which lets callers
        // tell a paid barcode apart from a generic error.
        if (ScenarioEquals("AlreadyPaid"))
        {
            _logger.LogWarning(
                "Test integration fetch returned already-paid. Barcode: {Barcode}; DurationMs: {ElapsedMilliseconds}",
                IntegrationLogSanitizer.MaskIdentifier(barcode),
                stopwatch.ElapsedMilliseconds);

            return AlreadyPaidFailure();
        }

        var amount = GetPayableAmount();
        // A blank or whitespace barcode becomes the fixed test id, and any other barcode is
        // trimmed, so " 12345 " is returned as "12345". OrderId stays TEST-ORDER-001 whatever
        // barcode is supplied.
        var normalizedBarcode = string.IsNullOrWhiteSpace(barcode) ? "TEST-ORDER-001" : barcode.Trim();

        _logger.LogInformation(
            "Test integration fetch succeeded. Barcode: {Barcode}; Amount: {PayableAmount}; DurationMs: {ElapsedMilliseconds}",
            IntegrationLogSanitizer.MaskIdentifier(normalizedBarcode),
            amount,
            stopwatch.ElapsedMilliseconds);

        // TotalPrice and PayableAmount carry the same configured value, so the two never differ
        // here.
        return new IntegrationFetchResult
        {
            IsSuccess = true,
            PayableAmount = amount,
            OrderDetails = new OrderDto
            {
                OrderId = "TEST-ORDER-001",
                Barcode = normalizedBarcode,
                TotalPrice = amount,
                PayableAmount = amount
            },
            PrintableData = new ReceiptDataDTO
            {
                Title = string.Empty,
                BarcodeToPrint = normalizedBarcode,
                HeaderFields =
                [
                    new("سیستم", "آزمایشی"),
                    new("شماره سفارش", "TEST-ORDER-001")
                ]
            }
        };
    }

    /// <inheritdoc />
    public async Task<IntegrationPostResult> PostPaymentAsync(
        OrderDto order,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(order);
        token.ThrowIfCancellationRequested();

        var stopwatch = Stopwatch.StartNew();
        var scenario = GetScenario();

        _logger.LogInformation(
            "Test integration payment post started. Scenario: {TestScenario}; OrderId: {OrderId}",
            scenario,
            IntegrationLogSanitizer.MaskIdentifier(order.OrderId));

        await ApplyConfiguredDelayAsync(token).ConfigureAwait(false);

        // Post scenarios are independent of fetch scenarios. With PaymentRejected a fetch succeeds
        // and only the following post fails, so a fetch-then-pay flow reaches the payment stage
        // before failing.
        if (ScenarioEquals("PaymentRejected"))
        {
            _logger.LogWarning("Test integration payment post returned the configured rejection. OrderId: {OrderId}; DurationMs: {ElapsedMilliseconds}", IntegrationLogSanitizer.MaskIdentifier(order.OrderId), stopwatch.ElapsedMilliseconds);
            return PostFailure("پرداخت آزمایشی رد شد");
        }

        if (ScenarioEquals("PostFailure"))
        {
            _logger.LogWarning("Test integration payment post returned the configured failure. OrderId: {OrderId}; DurationMs: {ElapsedMilliseconds}", IntegrationLogSanitizer.MaskIdentifier(order.OrderId), stopwatch.ElapsedMilliseconds);
            return PostFailure("خطای آزمایشی ثبت پرداخت");
        }

        _logger.LogInformation(
            "Test integration payment post succeeded. OrderId: {OrderId}; DurationMs: {ElapsedMilliseconds}",
            order.OrderId,
            stopwatch.ElapsedMilliseconds);

        return new IntegrationPostResult { IsSuccess = true };
    }

    private async Task ApplyConfiguredDelayAsync(CancellationToken token)
    {
        // Non-numeric, zero or negative values mean no delay. "250" waits 250 ms, while "abc" or
        // "-5" return at once.
        var value = _config.AdditionalSettings.GetValueOrDefault(DelayMillisecondsKey, "0");

        if (int.TryParse(value, out var milliseconds) && milliseconds > 0)
        {
            await Task.Delay(milliseconds, token).ConfigureAwait(false);
        }
    }

    private decimal GetPayableAmount()
    {
        // The value is parsed with the invariant culture and NumberStyles.Number, so "1,250.50"
        // yields 1250.50. Unparsable, zero or negative values fall back to 100000.
        var value = _config.AdditionalSettings.GetValueOrDefault(PayableAmountKey, "100000");

        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) && amount > 0
            ? amount
            : 100_000m;
    }

    /// <summary>
    /// The setting is read fresh on every call rather than cached, so each ScenarioEquals check
    /// looks it up again.
    /// </summary>
    private string GetScenario()
        => _config.AdditionalSettings.GetValueOrDefault(ScenarioKey, "Success").Trim();

    private bool ScenarioEquals(string scenario)
        => string.Equals(GetScenario(), scenario, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Failure results carry only the flag and message, with no order details or printable data.
    /// </summary>
    private static IntegrationFetchResult FetchFailure(string message)
        => new() { IsSuccess = false, ErrorMessage = message };

    private static IntegrationFetchResult AlreadyPaidFailure()
        => new() { IsSuccess = false, IsAlreadyPaid = true, ErrorMessage = "بارکد پرداخت شده است." };

    private static IntegrationPostResult PostFailure(string message)
        => new() { IsSuccess = false, ErrorMessage = message };
}
