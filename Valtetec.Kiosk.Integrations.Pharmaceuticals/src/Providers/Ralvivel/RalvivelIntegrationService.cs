/*
 * Connects the kiosk to the Ralvivel prescription service. It looks up a prescription by an
 * 8-character barcode and turns the provider's JSON into an order, a payable amount and a receipt
 * header. Later it posts a card payment back as a sale. FetchDataAsync keeps the raw prescription
 * item in two in-memory maps, and PostPaymentAsync must run after it on the same instance because
 * the sell request resends that item. Both calls go through SendAuthorizedAsync, which attaches a
 * cached bearer token, applies a 5-second limit and retries once after a 401. Most failures come
 * back as result objects carrying user-facing messages, while caller cancellation is rethrown.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Dynamic;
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

namespace Valtetec.Kiosk.Integrations.Pharmaceuticals.Providers.Ralvivel;

public sealed class RalvivelIntegrationService : IIntegrationService
{
  /// <summary>
  /// Fallback lifetime used when the token response gives no positive expiry; GetAccessTokenAsync
  /// still subtracts a safety margin from it.
  /// </summary>
  private const int DefaultTokenLifetimeSeconds = 300;
  /// <summary>
  /// Applied through linked cancellation sources, so a timeout surfaces as an
  /// OperationCanceledException while the caller's token is not cancelled. The public methods use
  /// that difference to tell a timeout apart from a real cancellation.
  /// </summary>
  private static readonly TimeSpan ProviderTimeout = TimeSpan.FromSeconds(5);

  private readonly HttpClient _httpClient;
  private readonly IntegrationConfigurations _config;
  private readonly ILogger<RalvivelIntegrationService> _logger;
  /// <summary>
  /// Lets only one token request run at a time, so concurrent callers with an expired token do not
  /// each log in.
  /// </summary>
  private readonly SemaphoreSlim _authenticationLock = new(1, 1);
  /// <summary>
  /// Raw prescription items from successful fetches, kept until a sale for that order succeeds;
  /// PostPaymentAsync sends the stored item back unchanged in the sell payload.
  /// </summary>
  private readonly ConcurrentDictionary<string, JsonElement> _fetchedItemsByOrderId = new(StringComparer.Ordinal);
  /// <summary>
  /// Second index of the same items keyed by barcode, used when the order reaching PostPaymentAsync
  /// has no matching order id.
  /// </summary>
  private readonly ConcurrentDictionary<string, JsonElement> _fetchedItemsByBarcode = new(StringComparer.Ordinal);

  /// <summary>
  /// An empty value means no usable token; together with the expiry ticks it is read without the
  /// lock, so it is written only through Volatile and Interlocked.
  /// </summary>
  private string _cachedToken = string.Empty;
  /// <summary>
  /// UTC ticks after which the cached token is treated as expired; zero forces a new login.
  /// </summary>
  private long _tokenExpiresAtUtcTicks;

  public RalvivelIntegrationService(IHttpClientFactory httpClientFactory, IntegrationConfigurations config, ILogger<RalvivelIntegrationService> logger)
  {
    ArgumentNullException.ThrowIfNull(httpClientFactory);
    ArgumentNullException.ThrowIfNull(config);

    _config = config;
    _logger = logger;
    // Uses the named client "api_thirdparty". The base address is set below, so relative paths
    // such as "sell" resolve against the configured URL.
    _httpClient = httpClientFactory.CreateClient("api_thirdparty");

    // Construction fails outright on a bad URL or an out-of-range port, so a misconfigured
    // instance is never created.
    if (!TryCreateBaseAddress(config, out var baseAddress))
    {
      throw new ArgumentException("Ralvivel ApiBaseUrl must be an absolute URL.", nameof(config));
    }

    _httpClient.BaseAddress = baseAddress;
  }

  public async Task<bool> HealthCheckAsync(CancellationToken token = default)
  {
    // Checks configuration first, so a missing setting reports false without making any network
    // call.
    if (!HasRequiredConfiguration())
    {
      _logger.LogWarning("Ralvivel health check failed because required configuration is missing");
      return false;
    }

    try
    {
      // Health is judged only by obtaining a token; a still-valid cached token returns true
      // without contacting the provider.
      await GetAccessTokenAsync(token).ConfigureAwait(false);
      _logger.LogInformation("Ralvivel authentication health check succeeded");
      return true;
    }
    catch (OperationCanceledException) when (token.IsCancellationRequested)
    {
      throw;
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "Ralvivel authentication health check failed");
      return false;
    }
  }

  public async Task<IntegrationFetchResult> FetchDataAsync(string barcode, CancellationToken token = default)
  {
    var barcodeValue = barcode ?? string.Empty;

    // Anything other than exactly 8 characters is rejected before any network call, and a null
    // barcode is logged as empty.
    if (string.IsNullOrEmpty(barcodeValue) || barcodeValue.Length != 8)
    {
      _logger.LogWarning("Ralvivel fetch rejected invalid barcode. Barcode: {Barcode}", barcodeValue);
      return FetchFailure("بارکد نامعتبر است");
    }

    if (!HasRequiredConfiguration())
    {
      _logger.LogError("Ralvivel fetch rejected because required configuration is missing");
      return FetchFailure("تنظیمات سرویس قانون کامل نیست");
    }

    var stopwatch = Stopwatch.StartNew();
    _logger.LogInformation("Ralvivel fetch started for barcode {Barcode}", barcodeValue);

    try
    {
      // Escaped because the barcode becomes a path segment of the relative URL.
      var escapedBarcode = Uri.EscapeDataString(barcodeValue);
      using var response = await SendAuthorizedAsync(
          () => new HttpRequestMessage(HttpMethod.Get, $"prescription/{escapedBarcode}"),
          token).ConfigureAwait(false);

      // The response is read with headers only, so the body is read here under the caller's token,
      // not the 5-second limit.
      var content = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
      if (!response.IsSuccessStatusCode)
      {
        var message = ExtractProviderMessage(content);
        _logger.LogWarning(
            "Ralvivel fetch failed. Barcode: {Barcode}; HttpStatusCode: {HttpStatusCode}; Content: {Content}; DurationMs: {DurationMs}",
            barcodeValue,
            (int)response.StatusCode,
            content,
            stopwatch.ElapsedMilliseconds);
        // Prefers the provider's own message text and falls back to a fixed message when none can
        // be extracted.
        return FetchFailure(string.IsNullOrWhiteSpace(message) ? "خطا در دریافت اطلاعات از سرور قانون" : message);
      }

      if (!TryParseFetchResponse(content, barcodeValue, out var order, out var payableAmount, out var printableData, out var rawItem, out var errorMessage, out var isAlreadyPaid))
      {
        // An already-paid prescription gets its own result with IsAlreadyPaid set, so the caller
        // can treat it differently from a plain lookup failure.
        return isAlreadyPaid
            ? AlreadyPaidFailure(errorMessage)
            : FetchFailure(errorMessage ?? "اطلاعات نسخه یافت نشد");
      }

      // OrderId can only be blank if the parsed item lacked both ids, which TryParseFetchResponse
      // already rejects; the check still keeps blank keys out of the map.
      if (!string.IsNullOrWhiteSpace(order.OrderId))
      {
        _fetchedItemsByOrderId[order.OrderId] = rawItem;
      }

      // A later fetch of the same barcode overwrites the earlier item, so the payment always uses
      // the latest fetched data.
      _fetchedItemsByBarcode[barcodeValue] = rawItem;
      _logger.LogInformation(
          "Ralvivel fetch succeeded. Barcode: {Barcode}; OrderId: {OrderId}; Amount: {Amount}; DurationMs: {DurationMs}",
          barcodeValue,
          order.OrderId,
          payableAmount,
          stopwatch.ElapsedMilliseconds);

      return new IntegrationFetchResult
      {
        IsSuccess = true,
        PayableAmount = payableAmount,
        OrderDetails = order,
        PrintableData = printableData
      };
    }
    catch (OperationCanceledException) when (token.IsCancellationRequested)
    {
      throw;
    }
    catch (OperationCanceledException ex)
    {
      _logger.LogWarning(ex, "Ralvivel fetch timed out. Barcode: {Barcode}; DurationMs: {DurationMs}", barcodeValue, stopwatch.ElapsedMilliseconds);
      return FetchFailure("مهلت ارتباط با سرور قانون به پایان رسید");
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Ralvivel fetch failed. Barcode: {Barcode}; DurationMs: {DurationMs}", barcodeValue, stopwatch.ElapsedMilliseconds);
      return FetchFailure("خطای ارتباط با سرور قانون");
    }
  }

  public async Task<IntegrationPostResult> PostPaymentAsync(OrderDto order, CancellationToken token = default)
  {
    ArgumentNullException.ThrowIfNull(order);

    if (!HasRequiredConfiguration())
    {
      _logger.LogError("Ralvivel payment post rejected because required configuration is missing");
      return PostFailure("تنظیمات سرویس قانون کامل نیست");
    }

    // The order is validated before the fetched item is looked up, so orders with no id or with a
    // non-positive amount never reach the cache or the network.
    if (string.IsNullOrWhiteSpace(order.OrderId) || order.PayableAmount <= 0)
    {
      _logger.LogWarning("Ralvivel payment post rejected invalid order. OrderId: {OrderId}; Amount: {Amount}", order.OrderId, order.PayableAmount);
      return PostFailure("اطلاعات سفارش برای ثبت پرداخت معتبر نیست");
    }

    // Without a stored item the sell request cannot be built, so a payment for a barcode that was
    // never fetched, or that was already sold, on this instance is refused and the user is asked
    // to scan again.
    if (!TryResolveFetchedItem(order, out var item))
    {
      _logger.LogWarning(
          "Ralvivel payment post rejected because fetched item payload was not found. OrderId: {OrderId}; Barcode: {Barcode}",
          order.OrderId,
          order.Barcode);
      return PostFailure("اطلاعات نسخه برای ثبت پرداخت یافت نشد. لطفا دوباره اسکن کنید.");
    }

    // Checked again here even though HasRequiredConfiguration already requires both values; the
    // values are needed for the payload.
    var userId = GetAdditionalSetting("UserId");
    var bankId = GetAdditionalSetting("BankId");
    if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(bankId))
    {
      _logger.LogError("Ralvivel payment post rejected because UserId or BankId is missing");
      return PostFailure("شناسه کاربر یا حساب قانون تنظیم نشده است");
    }

    var stopwatch = Stopwatch.StartNew();
    _logger.LogInformation("Ralvivel payment post started. OrderId: {OrderId}; TerminalId: {TerminalId}; Amount: {Amount}",
        order.OrderId,
        order.TerminalId,
        order.PayableAmount);

    try
    {
      // Builds the sell payload: the single fetched item, no discount, and one POS payment for the
      // order's full payable amount. The card, terminal, RRN and trace fields come from the order.
      var payload = new RalvivelSellRequest
      {
        Items = [item],
        Discount = 0,
        UserId = userId,
        Timestamp = Guid.NewGuid().ToString(),
        Payment =
        [
              new RalvivelPayment
                {
                    MoneyPool = bankId,
                    Mode = "pos",
                    Price = order.PayableAmount,
                    RRN = order.RRN,
                    TerminalId = order.TerminalId,
                    PAN = order.CardNumber,
                    Trandate = GetPersianDateTime(DateTimeOffset.Now),
                    TrackingCode = order.TraceNumber
                }
        ]
      };

      using var response = await SendAuthorizedAsync(
          () => new HttpRequestMessage(HttpMethod.Post, "sell") { Content = JsonContent.Create(payload) },
          token).ConfigureAwait(false);

      var content = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
      _logger.LogInformation(
          "Ralvivel payment post response. OrderId: {OrderId}; HttpStatusCode: {HttpStatusCode}; Content: {Content}",
          order.OrderId,
          (int)response.StatusCode,
          content);

      if (!response.IsSuccessStatusCode)
      {
        var message = ExtractProviderMessage(content);
        return PostFailure(string.IsNullOrWhiteSpace(message) ? "خطا در ثبت پرداخت در سیستم قانون" : message);
      }

      var sellResponse = Deserialize<RalvivelSellResponse>(content);
      // Both an HTTP success status and a Success flag in the body are required. Any other result
      // keeps the cached item, so the same order can be retried.
      if (sellResponse?.Success == true)
      {
        RemoveFetchedItem(order);
        _logger.LogInformation(
            "Ralvivel payment post succeeded. OrderId: {OrderId}; DurationMs: {DurationMs}",
            order.OrderId,
            stopwatch.ElapsedMilliseconds);
        return new IntegrationPostResult { IsSuccess = true };
      }

      // Falls back from the body's message to a generic extracted message and then to a fixed
      // text.
      var failureMessage = sellResponse?.EffectiveMessage ?? ExtractProviderMessage(content) ?? "ثبت پرداخت در سیستم قانون ناموفق بود";
      return PostFailure(failureMessage);
    }
    catch (OperationCanceledException) when (token.IsCancellationRequested)
    {
      throw;
    }
    catch (OperationCanceledException)
    {
      // The sell call may have completed on Ralvivel's side even though this kiosk timed out.
      return PostFailure("مهلت ثبت پرداخت در قانون به پایان رسید؛ وضعیت تراکنش باید بررسی شود");
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Ralvivel payment post failed. OrderId: {OrderId}", order.OrderId);
      return PostFailure("خطای ارتباط با سرور هنگام ثبت پرداخت");
    }
  }

  /// <summary>
  /// Sends one request with a bearer token, and the caller disposes the returned response. The
  /// 5-second limit covers the token fetch, the first send and the retry together. A 401 clears the
  /// cached token and the request is rebuilt once, since an HttpRequestMessage cannot be sent
  /// twice. A second 401 is returned to the caller as is.
  /// </summary>
  private async Task<HttpResponseMessage> SendAuthorizedAsync(Func<HttpRequestMessage> requestFactory, CancellationToken token)
  {
    using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token);
    timeoutSource.CancelAfter(ProviderTimeout);
    var effectiveToken = timeoutSource.Token;

    var accessToken = await GetAccessTokenAsync(effectiveToken).ConfigureAwait(false);

    using var firstRequest = requestFactory();
    firstRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

    // ResponseHeadersRead returns as soon as headers arrive, leaving the body for the caller to
    // read.
    var response = await _httpClient.SendAsync(firstRequest, HttpCompletionOption.ResponseHeadersRead, effectiveToken).ConfigureAwait(false);
    if (response.StatusCode != HttpStatusCode.Unauthorized)
    {
      return response;
    }

    // The 401 response is disposed before the retry because only the retry's response is returned.
    response.Dispose();
    // Clearing the token first means the next call cannot return the rejected token from cache.
    InvalidateToken();
    _logger.LogWarning("Ralvivel request returned 401. Refreshing authentication token and retrying once");

    accessToken = await GetAccessTokenAsync(effectiveToken).ConfigureAwait(false);
    using var retryRequest = requestFactory();
    retryRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    return await _httpClient.SendAsync(retryRequest, HttpCompletionOption.ResponseHeadersRead, effectiveToken).ConfigureAwait(false);
  }

  /// <summary>
  /// Returns the cached token while it is still valid, and otherwise logs in through auth/token.
  /// The check is repeated inside the lock so that callers who waited behind another login reuse
  /// its token. A failed login throws HttpRequestException carrying the status code, and a response
  /// without a token throws InvalidOperationException.
  /// </summary>
  private async Task<string> GetAccessTokenAsync(CancellationToken token)
  {
    var cachedToken = Volatile.Read(ref _cachedToken);
    // Interlocked.Read keeps the 64-bit tick value from being read half-written on 32-bit
    // platforms.
    var expiresAt = Interlocked.Read(ref _tokenExpiresAtUtcTicks);
    if (!string.IsNullOrWhiteSpace(cachedToken) && DateTime.UtcNow.Ticks < expiresAt)
    {
      return cachedToken;
    }

    await _authenticationLock.WaitAsync(token).ConfigureAwait(false);
    try
    {
      cachedToken = Volatile.Read(ref _cachedToken);
      expiresAt = Interlocked.Read(ref _tokenExpiresAtUtcTicks);
      if (!string.IsNullOrWhiteSpace(cachedToken) && DateTime.UtcNow.Ticks < expiresAt)
      {
        return cachedToken;
      }

      var request = new RalvivelTokenRequest
      {
        Username = _config.ApiUsername,
        Password = _config.ApiPassword
      };

      using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token);
      // The login gets its own 5-second limit, but it is also linked to the incoming token, so
      // inside SendAuthorizedAsync the tighter of the two limits applies.
      timeoutSource.CancelAfter(ProviderTimeout);

      using var response = await _httpClient.PostAsJsonAsync("auth/token", request, timeoutSource.Token).ConfigureAwait(false);
      var content = await response.Content.ReadAsStringAsync(timeoutSource.Token).ConfigureAwait(false);
      if (!response.IsSuccessStatusCode)
      {
        _logger.LogWarning(
            "Ralvivel authentication failed. HttpStatusCode: {HttpStatusCode}; Content: {Content}",
            (int)response.StatusCode,
            content);
        throw new HttpRequestException("Ralvivel authentication failed.", null, response.StatusCode);
      }

      var tokenResponse = Deserialize<RalvivelTokenResponse>(content);
      if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.EffectiveToken))
      {
        throw new InvalidOperationException("Ralvivel authentication response did not contain a token.");
      }

      // Tokens are treated as expiring early: the margin is a tenth of the lifetime, held between
      // 5 and 30 seconds, and at least 10 seconds remain. For example, 300 s gives a 30 s margin
      // and 270 s of use, 20 s gives a 5 s margin and 15 s, and 12 s gives 7 s, which is raised to
      // 10 s.
      var lifetimeSeconds = tokenResponse.ExpiresInSeconds > 0 ? tokenResponse.ExpiresInSeconds : DefaultTokenLifetimeSeconds;
      var safetyMargin = Math.Min(30, Math.Max(5, lifetimeSeconds / 10));
      var effectiveLifetimeSeconds = Math.Max(10, lifetimeSeconds - safetyMargin);

      // The token is written before the expiry, so a lock-free reader that sees the new expiry
      // also finds a non-empty token.
      Volatile.Write(ref _cachedToken, tokenResponse.EffectiveToken);
      Interlocked.Exchange(ref _tokenExpiresAtUtcTicks, DateTime.UtcNow.AddSeconds(effectiveLifetimeSeconds).Ticks);

      return tokenResponse.EffectiveToken;
    }
    finally
    {
      // Released in finally, so a failed or cancelled login does not block later callers.
      _authenticationLock.Release();
    }
  }

  /// <summary>
  /// UserId and BankId count as required here, so health checks and fetches fail early when payment
  /// settings are missing, even though only PostPaymentAsync uses them.
  /// </summary>
  private bool HasRequiredConfiguration()
  {
    return !string.IsNullOrWhiteSpace(_config.ApiBaseUrl)
        && !string.IsNullOrWhiteSpace(_config.ApiUsername)
        && !string.IsNullOrWhiteSpace(_config.ApiPassword)
        && !string.IsNullOrWhiteSpace(GetAdditionalSetting("UserId"))
        && !string.IsNullOrWhiteSpace(GetAdditionalSetting("BankId"));
  }

  private string GetAdditionalSetting(string key)
  {
    // A missing key yields an empty string, which callers treat the same as an unset value.
    return _config.AdditionalSettings.TryGetValue(key, out var value) ? value : string.Empty;
  }

  /// <summary>
  /// Looks up by order id first and falls back to the barcode, so an order rebuilt without its id
  /// can still match a fetched prescription.
  /// </summary>
  private bool TryResolveFetchedItem(OrderDto order, out JsonElement item)
  {
    if (!string.IsNullOrWhiteSpace(order.OrderId) && _fetchedItemsByOrderId.TryGetValue(order.OrderId, out item))
    {
      return true;
    }

    if (!string.IsNullOrWhiteSpace(order.Barcode) && _fetchedItemsByBarcode.TryGetValue(order.Barcode, out item))
    {
      return true;
    }

    item = default;
    return false;
  }

  /// <summary>
  /// Removes both index entries after a successful sale, so the same fetched item cannot be paid
  /// for twice through this instance.
  /// </summary>
  private void RemoveFetchedItem(OrderDto order)
  {
    if (!string.IsNullOrWhiteSpace(order.OrderId))
    {
      _fetchedItemsByOrderId.TryRemove(order.OrderId, out _);
    }

    if (!string.IsNullOrWhiteSpace(order.Barcode))
    {
      _fetchedItemsByBarcode.TryRemove(order.Barcode, out _);
    }
  }

  /// <summary>
  /// Outputs are initialized first, so on every false return the caller gets empty objects plus an
  /// error message. JSON syntax errors become a failure message instead of an exception.
  /// </summary>
  private static bool TryParseFetchResponse(
      string content,
      string barcode,
      out OrderDto order,
      out decimal payableAmount,
      out ReceiptDataDTO printableData,
      out JsonElement rawItem,
      out string? errorMessage,
      out bool isAlreadyPaid)
  {
    order = new OrderDto();
    payableAmount = 0;
    printableData = new ReceiptDataDTO();
    rawItem = default;
    errorMessage = null;
    isAlreadyPaid = false;

    if (string.IsNullOrWhiteSpace(content))
    {
      errorMessage = "پاسخ سرویس قانون خالی است";
      return false;
    }

    try
    {
      using var document = JsonDocument.Parse(content);
      // The "data" lookup is case-insensitive. A missing or null value passes along whatever
      // message the provider put in the body.
      if (!TryGetProperty(document.RootElement, "data", out var item) || item.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
      {
        errorMessage = ExtractProviderMessage(content) ?? "اطلاعات نسخه یافت نشد";
        return false;
      }

      // An item needs at least one of "_id" or "id"; "id" wins as the order id when both exist.
      var ralvivelId = TryGetString(item, "_id");
      var itemId = TryGetString(item, "id");
      if (string.IsNullOrWhiteSpace(ralvivelId) && string.IsNullOrWhiteSpace(itemId))
      {
        errorMessage = "اطلاعات نسخه یافت نشد";
        return false;
      }

      // The discounted price is preferred, and only a value of zero or less, or a missing or
      // unparsable one, falls back to payablePrice.
      payableAmount = TryGetDecimal(item, "discountedPayablePrice");
      if (payableAmount <= 0)
      {
        payableAmount = TryGetDecimal(item, "payablePrice");
      }

      if (payableAmount <= 0)
      {
        errorMessage = "مبلغ قابل پرداخت نسخه معتبر نیست";
        return false;
      }

      // Runs after the amount check, so an item with no positive amount is reported as invalid
      // rather than as already paid. For example, payablePrice 50000 with paidAmount 50000 counts
      // as paid, while paidAmount 20000 does not.
      var paidAmount = TryGetDecimal(item, "paidAmount");
      var payablePrice = TryGetDecimal(item, "payablePrice");
      if (paidAmount > 0 && payablePrice > 0 && paidAmount >= payablePrice)
      {
        isAlreadyPaid = true;
        errorMessage = "بارکد پرداخت شده است.";
        return false;
      }

      var executiveCode = TryGetString(item, "serial");
      var passedBy = TryGetString(item, "user");
      var createdBy = TryGetString(item, "createUser");

      order = new OrderDto
      {
        OrderId = string.IsNullOrWhiteSpace(itemId) ? ralvivelId ?? string.Empty : itemId,
        Barcode = barcode,
        TotalPrice = payablePrice > 0 ? payablePrice : payableAmount,
        PayableAmount = payableAmount
      };

      // Receipt header rows use "-" for missing serial, seller or creator values so that no row
      // prints blank.
      printableData = new ReceiptDataDTO
      {
        Title = string.Empty,
        HeaderFields =
        [
              new KeyValuePair<string, string>("سیستم", "قانون"),
                new KeyValuePair<string, string>("شماره سند", order.OrderId),
                new KeyValuePair<string, string>("سریال", string.IsNullOrWhiteSpace(executiveCode) ? "-" : executiveCode),
                new KeyValuePair<string, string>("فروشنده", string.IsNullOrWhiteSpace(passedBy) ? "-" : passedBy),
                new KeyValuePair<string, string>("ایجاد کننده", string.IsNullOrWhiteSpace(createdBy) ? "-" : createdBy)
        ],
        BarcodeToPrint = barcode
      };

      // Cloned because the JsonDocument is disposed when this method returns, which would
      // invalidate the original element stored in the maps.
      rawItem = item.Clone();
      return true;
    }
    catch (JsonException)
    {
      errorMessage = "پاسخ سرویس قانون معتبر نیست";
      return false;
    }
  }

  /// <summary>
  /// Builds the client base address. A port from 1 to 65535 replaces the URL's port, any other
  /// non-null port fails, and a null port keeps the URL as written. Trailing slashes are trimmed
  /// and then exactly one is added back.
  /// </summary>
  private static bool TryCreateBaseAddress(IntegrationConfigurations config, out Uri baseAddress)
  {
    baseAddress = null!;
    if (!Uri.TryCreate(config.ApiBaseUrl?.TrimEnd('/'), UriKind.Absolute, out var uri))
    {
      return false;
    }

    if (config.ApiPort is > 0 and <= 65535)
    {
      var builder = new UriBuilder(uri)
      {
        Port = config.ApiPort.Value
      };
      baseAddress = EnsureTrailingSlash(builder.Uri);
      return true;
    }

    if (config.ApiPort is not null)
    {
      return false;
    }

    baseAddress = EnsureTrailingSlash(uri);
    return true;
  }

  private static Uri EnsureTrailingSlash(Uri uri)
  {
    var value = uri.ToString();
    return value.EndsWith("/", StringComparison.Ordinal) ? uri : new Uri(value + "/", UriKind.Absolute);
  }

  /// <summary>
  /// The ticks are reset to zero along with the token, so the fast path in GetAccessTokenAsync
  /// fails and the next call logs in again.
  /// </summary>
  private void InvalidateToken()
  {
    Volatile.Write(ref _cachedToken, string.Empty);
    Interlocked.Exchange(ref _tokenExpiresAtUtcTicks, 0);
  }

  /// <summary>
  /// Formats a moment in local time as a four-digit Persian-calendar year, then two-digit month and
  /// day separated by slashes, followed by a 24-hour time. The invariant culture keeps the digits
  /// Latin whatever the thread culture is.
  /// </summary>
  private static string GetPersianDateTime(DateTimeOffset dateTime)
  {
    var persianCalendar = new PersianCalendar();
    var local = dateTime.LocalDateTime;

    return string.Create(
        CultureInfo.InvariantCulture,
        $"{persianCalendar.GetYear(local):0000}/{persianCalendar.GetMonth(local):00}/{persianCalendar.GetDayOfMonth(local):00} {local:HH:mm:ss}");
  }

  /// <summary>
  /// The first property whose name matches ignoring case wins; a non-object element always yields
  /// false.
  /// </summary>
  private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement value)
  {
    if (element.ValueKind == JsonValueKind.Object)
    {
      foreach (var property in element.EnumerateObject())
      {
        if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
        {
          value = property.Value;
          return true;
        }
      }
    }

    value = default;
    return false;
  }

  /// <summary>
  /// Numbers come back as their raw JSON text and booleans as "True" or "False", so ids stored as
  /// numbers still work as strings. A missing property yields null.
  /// </summary>
  private static string? TryGetString(JsonElement element, string propertyName)
  {
    if (!TryGetProperty(element, propertyName, out var value))
    {
      return null;
    }

    return value.ValueKind switch
    {
      JsonValueKind.String => value.GetString(),
      JsonValueKind.Number => value.ToString(),
      JsonValueKind.True => bool.TrueString,
      JsonValueKind.False => bool.FalseString,
      _ => value.ToString()
    };
  }

  /// <summary>
  /// Accepts JSON numbers or numeric strings. NumberStyles.Any with the invariant culture also
  /// accepts thousands separators, so "1,250,000" parses as 1250000. Anything else yields 0, which
  /// callers treat as absent.
  /// </summary>
  private static decimal TryGetDecimal(JsonElement element, string propertyName)
  {
    if (!TryGetProperty(element, propertyName, out var value))
    {
      return 0;
    }

    if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var numeric))
    {
      return numeric;
    }

    if (value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
    {
      return parsed;
    }

    return 0;
  }

  /// <summary>
  /// Blank content gives null, while malformed JSON throws JsonException to the caller. Property
  /// names are matched ignoring case.
  /// </summary>
  private static T? Deserialize<T>(string content)
  {
    if (string.IsNullOrWhiteSpace(content))
    {
      return default;
    }

    return JsonSerializer.Deserialize<T>(content, new JsonSerializerOptions
    {
      PropertyNameCaseInsensitive = true
    });
  }

  /// <summary>
  /// Returns the whole body when it is not JSON or not a JSON object. Otherwise it returns the
  /// first text found among the listed properties, or null when none exist. Because TryGetProperty
  /// ignores case, the lookups effectively try "message" and then "error".
  /// </summary>
  private static string? ExtractProviderMessage(string? content)
  {
    if (string.IsNullOrWhiteSpace(content))
    {
      return null;
    }

    try
    {
      using var document = JsonDocument.Parse(content);
      if (document.RootElement.ValueKind != JsonValueKind.Object)
      {
        return content;
      }

      return TryGetString(document.RootElement, "Message")
          ?? TryGetString(document.RootElement, "message")
          ?? TryGetString(document.RootElement, "error")
          ?? TryGetString(document.RootElement, "Error");
    }
    catch (JsonException)
    {
      return content;
    }
  }

  private static IntegrationFetchResult FetchFailure(string message)
  {
    return new IntegrationFetchResult { IsSuccess = false, ErrorMessage = message };
  }

  /// <summary>
  /// Falls back to a fixed already-paid text when no message is given.
  /// </summary>
  private static IntegrationFetchResult AlreadyPaidFailure(string? message = null)
  {
    return new IntegrationFetchResult
    {
      IsSuccess = false,
      IsAlreadyPaid = true,
      ErrorMessage = string.IsNullOrWhiteSpace(message) ? "بارکد پرداخت شده است." : message
    };
  }

  private static IntegrationPostResult PostFailure(string message)
  {
    return new IntegrationPostResult { IsSuccess = false, ErrorMessage = message };
  }
}
