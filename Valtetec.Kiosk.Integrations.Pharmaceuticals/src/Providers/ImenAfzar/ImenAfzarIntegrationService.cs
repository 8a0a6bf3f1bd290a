/*
 * Connects the kiosk to one pharmacy back end. The constructor validates the base URL and port and
 * fixes the address and Basic credentials on a named HttpClient; each call then checks that a
 * username and password are set and runs under a five-second timeout linked to the caller's token.
 * FetchDataAsync checks the barcode, reads the order, refuses paid or zero-due orders and builds
 * the order and receipt data, while PostPaymentAsync reports the terminal's payment for that order
 * number. Both pass the response through ReadAnswerAsync, and request errors become result
 * objects, except a cancellation the caller asked for.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Common.Contracts.Integrations.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models.Print;
using Valtetec.Kiosk.Integrations.Pharmaceuticals.Internal;

namespace Valtetec.Kiosk.Integrations.Pharmaceuticals.Providers.ImenAfzar;

/// <summary>
/// ImenAfzar pharmacy API over HTTP/JSON at ApiBaseUrl (+ApiPort), with HTTP Basic authentication
/// from ApiUsername/ApiPassword: GET health, GET order/{barcode} (an ExteraInfoOut whose first
/// result carries the order's details), POST payment (an ExtraInInfo, answered by an ExteraInfoOut).
/// </summary>
public sealed class ImenAfzarIntegrationService : IIntegrationService
{
  /// <summary>
  /// Applies per call from the moment the linked source is created, so it also covers reading the
  /// body.
  /// </summary>
  private static readonly TimeSpan ProviderTimeout = TimeSpan.FromSeconds(5);

  private readonly HttpClient _httpClient;
  private readonly IntegrationConfigurations _config;
  private readonly ILogger<ImenAfzarIntegrationService> _logger;

  public ImenAfzarIntegrationService(IntegrationConfigurations config, ILogger<ImenAfzarIntegrationService> logger, IHttpClientFactory httpClientFactory)
  {
    ArgumentNullException.ThrowIfNull(config);
    ArgumentNullException.ThrowIfNull(httpClientFactory);

    _config = config;
    _logger = logger;
    _httpClient = httpClientFactory.CreateClient("api_thirdparty");

    var baseUrl = config.ApiBaseUrl?.TrimEnd('/');
    // A null or relative ApiBaseUrl fails TryCreate; ApiPort may be null or 1 to 65535, so 0, -1
    // or 70000 throw here.
    if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || config.ApiPort is not (null or (> 0 and <= 65535)))
    {
      throw new ArgumentException("ImenAfzar ApiBaseUrl must be an absolute URL and ApiPort 1..65535.", nameof(config));
    }

    // The path gets one trailing slash so relative paths append: a base ending in /pharmacy
    // resolves health to /pharmacy/health, while without the slash health would replace the last
    // segment and give /health.
    var builder = new UriBuilder(uri) { Path = uri.AbsolutePath.TrimEnd('/') + "/" };
    if (config.ApiPort is { } port)
    {
      builder.Port = port;
    }

    _httpClient.BaseAddress = builder.Uri;
    // The header is fixed once per instance; empty credentials still build a header, but
    // HasRequiredConfiguration stops every call before it is sent.
    _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
        "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{config.ApiUsername}:{config.ApiPassword}")));
  }

  public async Task<bool> HealthCheckAsync(CancellationToken token = default)
  {
    if (!HasRequiredConfiguration())
    {
      _logger.LogWarning("ImenAfzar health check failed because required configuration is missing");
      return false;
    }

    try
    {
      using var timeout = Timeout(token);
      using var response = await _httpClient.GetAsync("health", timeout.Token).ConfigureAwait(false);
      _logger.LogInformation("ImenAfzar health check answered {HttpStatusCode}", (int)response.StatusCode);
      return response.IsSuccessStatusCode;
    }
    catch (OperationCanceledException) when (token.IsCancellationRequested)
    {
      // Only the caller's cancellation is rethrown; a cancellation caused by the internal timeout
      // falls to the next catch and reports unhealthy.
      throw;
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "ImenAfzar health check failed");
      return false;
    }
  }

  public async Task<IntegrationFetchResult> FetchDataAsync(string barcode, CancellationToken token = default)
  {
    // The barcode is the order's number: digits only.
    var barcodeValue = (barcode ?? string.Empty).Trim();
    // Only ASCII digits pass: 00123 is accepted, while 12a, digits of other scripts or a blank
    // barcode are refused before any request.
    if (barcodeValue.Length == 0 || !barcodeValue.All(char.IsAsciiDigit))
    {
      _logger.LogWarning("ImenAfzar fetch rejected invalid barcode. Barcode: {Barcode}", IntegrationLogSanitizer.MaskIdentifier(barcodeValue));
      return FetchFailure("بارکد نامعتبر است");
    }

    if (!HasRequiredConfiguration())
    {
      _logger.LogError("ImenAfzar fetch rejected because required configuration is missing");
      return FetchFailure("تنظیمات سرویس ایمن افزار کامل نیست");
    }

    try
    {
      using var timeout = Timeout(token);
      using var response = await _httpClient.GetAsync($"order/{Uri.EscapeDataString(barcodeValue)}", timeout.Token).ConfigureAwait(false);
      var (answer, failure) = await ReadAnswerAsync(response, timeout.Token).ConfigureAwait(false);
      // Only the first result is used; an empty body gives a null answer and so the not-found
      // message, unless the status already produced a failure.
      var result = answer?.Result?.FirstOrDefault();
      var document = result?.Details?.DocumentInfo;
      if (failure != null || result == null || document == null)
      {
        _logger.LogWarning("ImenAfzar fetch failed. Barcode: {Barcode}; HttpStatusCode: {HttpStatusCode}; Message: {Message}",
            IntegrationLogSanitizer.MaskIdentifier(barcodeValue), (int)response.StatusCode, failure);
        return FetchFailure(failure ?? "سفارش یافت نشد");
      }

      // For example, a payable price of 500000 with 200000 already paid leaves 300000 due.
      var payableAmount = document.PayablePrice - document.PaidPrice;
      // A fully paid order, or a partly paid one with nothing left (500000 paid of 500000), is
      // flagged IsAlreadyPaid rather than given a plain failure.
      if (result.PaidCompletely || (document.PaidPrice > 0 && payableAmount <= 0))
      {
        return new IntegrationFetchResult { IsSuccess = false, IsAlreadyPaid = true, ErrorMessage = "بارکد پرداخت شده است." };
      }

      // Reached only when PaidPrice is zero or below and nothing is due, as with an order of 0
      // payable and 0 paid.
      if (payableAmount <= 0)
      {
        return FetchFailure("مبلغ قابل پرداخت سفارش معتبر نیست");
      }

      // A blank OrderNo falls back to the digit barcode, which PostPaymentAsync can later parse as
      // the order number.
      var orderId = string.IsNullOrWhiteSpace(result.OrderNo) ? barcodeValue : result.OrderNo;
      _logger.LogInformation("ImenAfzar fetch succeeded. Barcode: {Barcode}; Amount: {Amount}",
          IntegrationLogSanitizer.MaskIdentifier(barcodeValue), payableAmount);

      return new IntegrationFetchResult
      {
        IsSuccess = true,
        PayableAmount = payableAmount,
        OrderDetails = new OrderDto
        {
          OrderId = orderId,
          Barcode = barcodeValue,
          TotalPrice = document.TotalPrice > 0 ? document.TotalPrice : document.PayablePrice,
          PayableAmount = payableAmount
        },
        PrintableData = new ReceiptDataDTO
        {
          Title = string.Empty,
          HeaderFields =
          [
            new("سیستم", "ایمن افزار"),
            new("شماره سفارش", orderId),
            new("نام بیمار", result.Details?.PatientInfo?.PatientFullName ?? string.Empty),
            new("پزشک", result.Details?.DoctorInfo?.DoctorFullName ?? string.Empty)
          ],
          BarcodeToPrint = barcodeValue,
          Table = new ReceiptTableDTO
          {
            Headers = ["نام دارو", "تعداد", "قیمت (ریال)"],
            Rows = document.DetailInfo?.Select(item => new List<string>
            {
              item.PersianName ?? item.Name ?? "نامشخص",
              item.Quantity.ToString(CultureInfo.InvariantCulture),
              item.DrugTotalPrice.ToString("N0")
            }).ToList() ?? []
          }
        }
      };
    }
    catch (OperationCanceledException) when (token.IsCancellationRequested)
    {
      throw;
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "ImenAfzar fetch failed. Barcode: {Barcode}", IntegrationLogSanitizer.MaskIdentifier(barcodeValue));
      return FetchFailure("خطای ارتباط با سرور ایمن افزار");
    }
  }

  public async Task<IntegrationPostResult> PostPaymentAsync(OrderDto order, CancellationToken token = default)
  {
    ArgumentNullException.ThrowIfNull(order);

    if (!HasRequiredConfiguration())
    {
      return PostFailure("تنظیمات سرویس ایمن افزار کامل نیست");
    }

    // OrderId must parse to a positive long, so 0042 becomes 42 and a non-numeric or overflowing
    // id is refused; the amount must be above zero.
    if (!long.TryParse(order.OrderId, out var orderNo) || orderNo <= 0 || order.PayableAmount <= 0)
    {
      _logger.LogWarning("ImenAfzar payment post rejected invalid order. OrderId: {OrderId}; Amount: {Amount}",
          IntegrationLogSanitizer.MaskIdentifier(order.OrderId), order.PayableAmount);
      return PostFailure("اطلاعات سفارش برای ثبت پرداخت معتبر نیست");
    }

    try
    {
      var request = new ExtraInInfo
      {
        RNN = order.RRN,
        OrderNos = [orderNo],
        PaidPrice = decimal.ToInt64(decimal.Round(order.PayableAmount)),
        CardNumber = order.CardNumber,
        TerminalId = order.TerminalId,
        TrackingCode = order.TraceNumber
      };

      using var timeout = Timeout(token);
      using var response = await _httpClient.PostAsJsonAsync("payment", request, timeout.Token).ConfigureAwait(false);
      var (answer, failure) = await ReadAnswerAsync(response, timeout.Token).ConfigureAwait(false);
      // A 2xx answer is still a failure unless TransactionDone is true.
      if (failure != null || answer is not { TransactionDone: true })
      {
        _logger.LogWarning("ImenAfzar payment post failed. OrderId: {OrderId}; HttpStatusCode: {HttpStatusCode}; Message: {Message}",
            IntegrationLogSanitizer.MaskIdentifier(order.OrderId), (int)response.StatusCode, failure);
        // The message prefers the status or error text, then the first result's message, then a
        // fixed fallback.
        return PostFailure(failure ?? answer?.Result?.FirstOrDefault()?.Message ?? "ثبت پرداخت در سیستم ایمن افزار ناموفق بود");
      }

      _logger.LogInformation("ImenAfzar payment post succeeded. OrderId: {OrderId}", IntegrationLogSanitizer.MaskIdentifier(order.OrderId));
      return new IntegrationPostResult { IsSuccess = true };
    }
    catch (OperationCanceledException) when (token.IsCancellationRequested)
    {
      throw;
    }
    catch (OperationCanceledException)
    {
      // Reached when the internal timeout fires; it gets its own message because the request may
      // already have reached the server and its outcome is unknown.
      return PostFailure("مهلت ثبت پرداخت در ایمن افزار به پایان رسید؛ وضعیت تراکنش باید بررسی شود");
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "ImenAfzar payment post failed. OrderId: {OrderId}", IntegrationLogSanitizer.MaskIdentifier(order.OrderId));
      return PostFailure("خطای ارتباط با سرور هنگام ثبت پرداخت");
    }
  }

  /// <summary>
  /// Reads an ExteraInfoOut by its exact (case-sensitive) names, as "message" and "Message" are two
  /// fields; the failure text is set for a non-2xx status or an answer with Error.
  /// </summary>
  private static async Task<(ExteraInfoOut? Answer, string? Failure)> ReadAnswerAsync(HttpResponseMessage response, CancellationToken token)
  {
    // The body is read for every status so the server's own error text can be shown.
    var content = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
    // Malformed JSON throws here, and the callers turn it into their connection-error result.
    var answer = string.IsNullOrWhiteSpace(content) ? null : JsonSerializer.Deserialize<ExteraInfoOut>(content);
    // Checked before the general status test, so a 401 always gets the credentials message
    // whatever the body says.
    if (response.StatusCode == HttpStatusCode.Unauthorized)
    {
      return (answer, "نام کاربری یا رمز عبور ایمن افزار نادرست است");
    }

    // A 2xx answer with Error false or missing counts as success here; callers apply their own
    // content checks.
    if (!response.IsSuccessStatusCode || answer?.Error == true)
    {
      return (answer, answer?.GetMessage() ?? "خطا در ارتباط با سرور ایمن افزار");
    }

    return (answer, null);
  }

  /// <summary>
  /// Only the credentials are checked at call time; the address was already validated in the
  /// constructor.
  /// </summary>
  private bool HasRequiredConfiguration()
    => !string.IsNullOrWhiteSpace(_config.ApiUsername) && !string.IsNullOrWhiteSpace(_config.ApiPassword);

  private static CancellationTokenSource Timeout(CancellationToken token)
  {
    var source = CancellationTokenSource.CreateLinkedTokenSource(token);
    source.CancelAfter(ProviderTimeout);
    return source;
  }

  private static IntegrationFetchResult FetchFailure(string message)
    => new() { IsSuccess = false, ErrorMessage = message };

  private static IntegrationPostResult PostFailure(string message)
    => new() { IsSuccess = false, ErrorMessage = message };
}
