/*
 * Connects the kiosk's integration contract to a prescription pricing service, which it reaches
 * through a database connection string and a terminal number read from configuration. A fetch
 * turns a scanned barcode into a prescription id, asks the provider for price info and maps the
 * reply into a payable amount, an order and a printable receipt. A later payment post parses that
 * order's id back, repeats the price lookup and then records the card transaction. Every public
 * method runs synchronously, wraps its result in a completed task and builds a fresh provider
 * service per call, so no provider state is kept between calls.
 */
using IxriVia;
using IxriVia.Dtos;
using IxriVia.Services;
using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Common.Contracts.Integrations.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models.Print;
using Valtetec.Kiosk.Integrations.Pharmaceuticals.Internal;
using System.Diagnostics;

namespace Valtetec.Kiosk.Integrations.Pharmaceuticals.Providers.Alrolia;

public sealed class AlroliaIntegrationService : IIntegrationService
{
    /// <summary>
    /// Supplies both the connection string and the AdditionalSettings dictionary holding
    /// TerminalNo, and is read again on every call rather than cached.
    /// </summary>
    private readonly IntegrationConfigurations _config;
    private readonly ILogger<AlroliaIntegrationService> _logger;

    public AlroliaIntegrationService(IntegrationConfigurations config, ILogger<AlroliaIntegrationService> logger)
    {
        // Only config is null-checked, since every public method dereferences it through
        // TryGetTerminalNumber.
        ArgumentNullException.ThrowIfNull(config);
        _config = config;
        _logger = logger;
    }

    public Task<bool> HealthCheckAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();

        // Health is decided from configuration alone and no database call is made, so this returns
        // true even when the database can't be reached.
        var isHealthy = TryGetTerminalNumber(out _);

        _logger.Log(
            isHealthy ? LogLevel.Information : LogLevel.Warning,
            "Alrolia configuration health check completed. Healthy: {IsHealthy}",
            isHealthy);

        return Task.FromResult(isHealthy);
    }

    public Task<IntegrationFetchResult> FetchDataAsync(string barcode, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();

        // Null becomes empty text and surrounding whitespace is dropped, e.g. " 1234 " becomes
        // "1234". The trimmed text is also what gets printed and stored as the order barcode.
        var normalizedBarcode = (barcode ?? string.Empty).Trim();
        // Configuration is checked before the barcode, so when both are bad the configuration
        // error is the one returned.
        if (!TryGetTerminalNumber(out var terminalNo))
        {
            _logger.LogError("Alrolia fetch rejected because required configuration is missing");
            return Task.FromResult(FetchFailure("تنظیمات اتصال به تبیان کامل نیست"));
        }

        // Only positive values that fit an int pass. "0", "-7", "12a", empty text or anything
        // above 2147483647 are rejected without touching the database.
        if (!int.TryParse(normalizedBarcode, out var prescriptionId) || prescriptionId <= 0)
        {
            _logger.LogWarning(
                "Alrolia fetch rejected because barcode is invalid. Barcode: {Barcode}",
                IntegrationLogSanitizer.MaskIdentifier(normalizedBarcode));
            return Task.FromResult(FetchFailure("فرمت بارکد برای سیستم تبیان نامعتبر است"));
        }

        var stopwatch = Stopwatch.StartNew();
        _logger.LogInformation(
            "Alrolia fetch started. PrescriptionId: {PrescriptionId}; TerminalNo: {TerminalNo}",
            IntegrationLogSanitizer.MaskIdentifier(prescriptionId.ToString()),
            terminalNo);

        try
        {
            // GetPriceInfo doesn't take the token, so a cancellation is only noticed after it
            // returns, at the check that follows.
            var service = new IxdetecKioskMainService(_config.DatabaseConnectionString, terminalNo);
            var response = service.GetPriceInfo(prescriptionId, true);
            token.ThrowIfCancellationRequested();

            // A failed or empty response becomes an already-paid result when the provider message
            // matches IsAlreadyPaidMessage. Otherwise the provider message is passed through, with
            // a fixed fallback when it is null.
            if (!response.IsSuccess || response.Data == null)
            {
                _logger.LogWarning(
                    "Alrolia fetch failed. PrescriptionId: {PrescriptionId}; ProviderMessage: {ProviderMessage}; DurationMs: {ElapsedMilliseconds}",
                    IntegrationLogSanitizer.MaskIdentifier(prescriptionId.ToString()),
                    response.Message,
                    stopwatch.ElapsedMilliseconds);

                return Task.FromResult(
                    IsAlreadyPaidMessage(response.Message)
                        ? AlreadyPaidFailure()
                        : FetchFailure(response.Message ?? "نسخه در سیستم تبیان یافت نشد"));
            }

            var priceInfo = response.Data;
            // Zero or negative amounts are turned into failures, so a successful result always
            // carries a positive PayableAmount.
            if (priceInfo.CurrentPayablePrice <= 0)
            {
                _logger.LogWarning(
                    "Alrolia fetch returned a non-positive amount. PrescriptionId: {PrescriptionId}; Amount: {PayableAmount}",
                    IntegrationLogSanitizer.MaskIdentifier(prescriptionId.ToString()),
                    priceInfo.CurrentPayablePrice);
                return Task.FromResult(FetchFailure("مبلغ قابل پرداخت نسخه معتبر نیست"));
            }

            // Rows follow PrDetails order, one row per item with name, quantity and unit price. A
            // null PrDetails gives an empty table and a null drug name a fixed placeholder. "N0"
            // rounds to whole units with the current culture's group separator, e.g. 125000 prints
            // as 125,000 under en-US.
            var printableData = new ReceiptDataDTO
            {
                Title = string.Empty,
                HeaderFields = new()
                {
                    new("سیستم", "تبیان"),
                    new("شماره نسخه", priceInfo.PrescriptionId.ToString()),
                    new("نام بیمار", priceInfo.PrescriptionPatientName ?? string.Empty),
                    new("بیمه", priceInfo.InsurePrescriptionTypeStr ?? string.Empty)
                },
                BarcodeToPrint = normalizedBarcode,
                Table = new ReceiptTableDTO
                {
                    Headers = new() { "نام دارو", "تعداد", "قیمت (ریال)" },
                    Rows = priceInfo.PrDetails?.Select(item => new List<string>
                    {
                        item.DrugName ?? "نامشخص",
                        item.PresentQnt.ToString(),
                        item.UnitPrice.ToString("N0")
                    }).ToList() ?? []
                }
            };

            // The discount footer is added only for a positive discount. FooterFields isn't
            // assigned here, so Add works on the list the DTO provides.
            if (priceInfo.TotalDiscountPrice > 0)
            {
                printableData.FooterFields.Add(new("مجموع تخفیف", priceInfo.TotalDiscountPrice.ToString("N0")));
            }

            _logger.LogInformation(
                "Alrolia fetch succeeded. PrescriptionId: {PrescriptionId}; Amount: {PayableAmount}; DurationMs: {ElapsedMilliseconds}",
                IntegrationLogSanitizer.MaskIdentifier(prescriptionId.ToString()),
                priceInfo.CurrentPayablePrice,
                stopwatch.ElapsedMilliseconds);

            // OrderId is the provider's prescription id as text, and PostPaymentAsync parses it
            // back, so it has to stay a positive int string. TotalPrice holds the main price,
            // while both PayableAmount fields hold the current payable price.
            return Task.FromResult(new IntegrationFetchResult
            {
                IsSuccess = true,
                PayableAmount = priceInfo.CurrentPayablePrice,
                OrderDetails = new OrderDto
                {
                    OrderId = priceInfo.PrescriptionId.ToString(),
                    TotalPrice = priceInfo.PrescriptionMainPrice,
                    PayableAmount = priceInfo.CurrentPayablePrice,
                    Barcode = normalizedBarcode
                },
                PrintableData = printableData
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The filter lets a cancellation through only when this caller's token is cancelled,
            // and then rethrows it. Any other exception, including a cancellation raised from
            // another source, reaches the general catch and becomes a failure result.
            _logger.LogInformation(
                "Alrolia fetch cancelled. PrescriptionId: {PrescriptionId}; DurationMs: {ElapsedMilliseconds}",
                IntegrationLogSanitizer.MaskIdentifier(prescriptionId.ToString()),
                stopwatch.ElapsedMilliseconds);
            throw;
        }
        catch (Exception exception)
        {
            // The exception is logged but the caller gets a fixed failure message, so provider and
            // database exceptions don't escape this method.
            _logger.LogError(
                exception,
                "Alrolia fetch failed. PrescriptionId: {PrescriptionId}; DurationMs: {ElapsedMilliseconds}",
                IntegrationLogSanitizer.MaskIdentifier(prescriptionId.ToString()),
                stopwatch.ElapsedMilliseconds);
            return Task.FromResult(FetchFailure("خطای ارتباط با دیتابیس تبیان"));
        }
    }

    public Task<IntegrationPostResult> PostPaymentAsync(OrderDto order, CancellationToken token = default)
    {
        // A null order throws instead of returning a failure result. The checks that follow return
        // failures in this order: configuration, OrderId, then amount.
        ArgumentNullException.ThrowIfNull(order);
        token.ThrowIfCancellationRequested();

        if (!TryGetTerminalNumber(out var terminalNo))
        {
            _logger.LogError("Alrolia payment post rejected because required configuration is missing");
            return Task.FromResult(PostFailure("تنظیمات اتصال به تبیان کامل نیست"));
        }

        if (!int.TryParse(order.OrderId, out var prescriptionId) || prescriptionId <= 0)
        {
            _logger.LogWarning(
                "Alrolia payment post rejected because OrderId is invalid. OrderId: {OrderId}",
                IntegrationLogSanitizer.MaskIdentifier(order.OrderId));
            return Task.FromResult(PostFailure("شناسه نسخه برای ثبت پرداخت معتبر نیست"));
        }

        // The amount sent to the provider is the caller's PayableAmount, not a value re-read from
        // the provider.
        if (order.PayableAmount <= 0)
        {
            _logger.LogWarning(
                "Alrolia payment post rejected because amount is invalid. PrescriptionId: {PrescriptionId}; Amount: {PayableAmount}",
                IntegrationLogSanitizer.MaskIdentifier(prescriptionId.ToString()),
                order.PayableAmount);
            return Task.FromResult(PostFailure("مبلغ پرداخت معتبر نیست"));
        }

        var stopwatch = Stopwatch.StartNew();
        _logger.LogInformation(
            "Alrolia payment post started. PrescriptionId: {PrescriptionId}; TerminalNo: {TerminalNo}; Amount: {PayableAmount}",
            IntegrationLogSanitizer.MaskIdentifier(prescriptionId.ToString()),
            terminalNo,
            order.PayableAmount);

        try
        {
            var service = new IxdetecKioskMainService(_config.DatabaseConnectionString, terminalNo);
            // The lookup on the same service instance must succeed before the update is tried.
            // Only its IsSuccess is checked, and its Data is not read here.
            var priceResponse = service.GetPriceInfo(prescriptionId, false);
            if (!priceResponse.IsSuccess)
            {
                _logger.LogWarning(
                    "Alrolia payment post stopped because GetPriceInfo failed. PrescriptionId: {PrescriptionId}; ProviderMessage: {ProviderMessage}; DurationMs: {ElapsedMilliseconds}",
                    IntegrationLogSanitizer.MaskIdentifier(prescriptionId.ToString()),
                    priceResponse.Message,
                    stopwatch.ElapsedMilliseconds);
                return Task.FromResult(PostFailure(priceResponse.Message ?? "اطلاعات نسخه برای ثبت پرداخت بارگذاری نشد"));
            }

            // This is the last cancellation point. Once it passes, UpdateByPriceInfo runs without
            // the token, which is why the cancellation log says the update hadn't started.
            token.ThrowIfCancellationRequested();
            // Local time is used with the current culture. In custom formats "/" and ":" are the
            // culture's separators and the culture's calendar applies, so the stored text differs
            // between cultures. Missing card fields are sent as empty strings.
            var now = DateTime.Now;
            var posResult = new IxdetecKioskPosResultDto
            {
                TerminalNo = terminalNo,
                TraceNumber = order.TraceNumber ?? string.Empty,
                PAN = order.CardNumber ?? string.Empty,
                SerialTransaction = order.RRN ?? string.Empty,
                TransactionDate = now.ToString("yyyy/MM/dd"),
                TransactionTime = now.ToString("HH:mm:ss")
            };

            var updateResult = service.UpdateByPriceInfo(posResult, order.PayableAmount);
            if (!updateResult.IsSuccess)
            {
                _logger.LogWarning(
                    "Alrolia payment post was rejected. PrescriptionId: {PrescriptionId}; ProviderMessage: {ProviderMessage}; DurationMs: {ElapsedMilliseconds}",
                    IntegrationLogSanitizer.MaskIdentifier(prescriptionId.ToString()),
                    updateResult.Message,
                    stopwatch.ElapsedMilliseconds);
                return Task.FromResult(PostFailure(updateResult.Message ?? "خطا در ثبت پرداخت در سیستم تبیان"));
            }

            _logger.LogInformation(
                "Alrolia payment post succeeded. PrescriptionId: {PrescriptionId}; DurationMs: {ElapsedMilliseconds}",
                IntegrationLogSanitizer.MaskIdentifier(prescriptionId.ToString()),
                stopwatch.ElapsedMilliseconds);
            return Task.FromResult(new IntegrationPostResult { IsSuccess = true });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            _logger.LogInformation(
                "Alrolia payment post cancelled before the database update. PrescriptionId: {PrescriptionId}; DurationMs: {ElapsedMilliseconds}",
                IntegrationLogSanitizer.MaskIdentifier(prescriptionId.ToString()),
                stopwatch.ElapsedMilliseconds);
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Alrolia payment post failed. PrescriptionId: {PrescriptionId}; DurationMs: {ElapsedMilliseconds}",
                IntegrationLogSanitizer.MaskIdentifier(prescriptionId.ToString()),
                stopwatch.ElapsedMilliseconds);
            return Task.FromResult(PostFailure("خطای ارتباط با دیتابیس تبیان هنگام ثبت تراکنش"));
        }
    }

    private bool TryGetTerminalNumber(out string terminalNumber)
    {
        // A missing TerminalNo key yields empty text, and the value is trimmed, e.g. " 12 "
        // becomes "12". The out value is set even when the method returns false, and both the
        // connection string and the terminal number must be non-blank for true.
        terminalNumber = _config.AdditionalSettings.GetValueOrDefault("TerminalNo", string.Empty).Trim();
        return !string.IsNullOrWhiteSpace(_config.DatabaseConnectionString)
               && !string.IsNullOrWhiteSpace(terminalNumber);
    }

    /// <summary>
    /// Sets only the message, so IsAlreadyPaid keeps its default.
    /// </summary>
    private static IntegrationFetchResult FetchFailure(string message)
        => new()
        {
            IsSuccess = false,
            ErrorMessage = message
        };

    /// <summary>
    /// Uses a fixed message instead of the provider text. This is the only place in the class that
    /// sets IsAlreadyPaid.
    /// </summary>
    private static IntegrationFetchResult AlreadyPaidFailure()
        => new()
        {
            IsSuccess = false,
            IsAlreadyPaid = true,
            ErrorMessage = "بارکد پرداخت شده است."
        };

    /// <summary>
    /// Matches when the message contains the first keyword together with at least one of the other
    /// three, and null or blank messages never match. Because the test is by substring, any
    /// provider failure message sharing those words is classed as already paid.
    /// </summary>
    private static bool IsAlreadyPaidMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return message.Contains("پرداخت", StringComparison.OrdinalIgnoreCase)
               && (message.Contains("شده", StringComparison.OrdinalIgnoreCase)
                   || message.Contains("قبلا", StringComparison.OrdinalIgnoreCase)
                   || message.Contains("قبلاً", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Mirrors FetchFailure for payment posts and carries only the message.
    /// </summary>
    private static IntegrationPostResult PostFailure(string message)
        => new()
        {
            IsSuccess = false,
            ErrorMessage = message
        };
}
