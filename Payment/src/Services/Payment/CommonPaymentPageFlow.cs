/*
 * Runs one kiosk card payment: it checks the order and amount, makes sure the terminal is
 * initialized, and runs the sale. It then saves the order through the integration and, in the
 * two-step capture modes, confirms or reverses the sale based on that save. Most outcomes after
 * the sale record a receipt decision in the shared flow session, which also keeps the raw terminal
 * response. When a charge may still stand but the save or finalize went wrong, the page returns
 * success with a CashierRequired receipt.
 */
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Common.Contracts.Integrations.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.Payment.MAUI.Services;
using Payment.Services.Flow;

namespace Payment.Services.Payment;

public sealed class CommonPaymentPageFlow : IPaymentPageFlow
{
    private const string PaidButNotRegisteredMessage = "سفارش شما پرداخت شد، اما ثبت نشد، به صندوق مراجعه کنید.";
    /// <summary>
    /// Bounds each order save. SaveOrderAsync links it to the page token, so whichever comes first
    /// stops the save, and only the timer's expiry is reported as a timeout.
    /// </summary>
    private static readonly TimeSpan SaveOrderTimeout = TimeSpan.FromSeconds(20);

    private readonly IPaymentFlowSession _paymentFlowSession;
    private readonly IPaymentPosInitializer _posInitializer;
    private readonly IPosServiceManager _posServiceManager;
    private readonly IIntegrationServiceManager _integrationServiceManager;
    private readonly IOptionService _optionService;

    public CommonPaymentPageFlow(
        IPaymentFlowSession paymentFlowSession,
        IPaymentPosInitializer posInitializer,
        IPosServiceManager posServiceManager,
        IIntegrationServiceManager integrationServiceManager,
        IOptionService optionService)
    {
        _paymentFlowSession = paymentFlowSession;
        _posInitializer = posInitializer;
        _posServiceManager = posServiceManager;
        _integrationServiceManager = integrationServiceManager;
        _optionService = optionService;
    }

    /// <summary>
    /// Formats the amount that GetAmount returns, with N0 digit grouping and a unit word chosen by
    /// the PriceUnit setting; a zero or negative amount shows as a dash.
    /// </summary>
    public string DisplayAmount
    {
        get
        {
            var amount = GetAmount();
            return amount > 0 ? $"{amount:N0} {(_optionService.Settings.ManagerSettings.PriceUnit == PriceUnitType.TOMAN ? "تومان" : "ریال")}" : "-";
        }
    }

    public async Task<PaymentPageFlowResult> ExecutePaymentAsync(CancellationToken token)
    {
        var order = _paymentFlowSession.CurrentOrder;
        var amount = GetAmount();

        // Returns before touching the terminal and without a receipt decision, so nothing is
        // charged for a missing order or a non-positive amount.
        if (order is null || amount <= 0)
            return PaymentPageFlowResult.Failure("اطلاعات پرداخت معتبر نیست.");

        // The terminal is initialized or re-synced before CurrentConfig is read, so the capture
        // mode used below matches the settings the sale runs under.
        await _posInitializer.EnsureInitializedAsync();
        var posConfig = _posServiceManager.CurrentConfig;

        var posRequest = CreatePosRequest(amount);
        // The page's token cancels the sale on the terminal, which accepts that only while it waits
        // for the card; a dropped wait would leave the terminal waiting for the card.
        POSResponse posResponse;
        using (token.Register(() => _ = CancelAsync(CancellationToken.None)))
            posResponse = await _posServiceManager.DoPaymentAsync(posRequest, CancellationToken.None);
        var posSuccess = IsPosSuccess(posResponse);
        _paymentFlowSession.CapturePosResponse(posResponse, posSuccess);

        if (!posSuccess)
        {
            // The terminal manager answers a sale the kiosk cancelled with a failure code; the page
            // that cancelled it resets, so no failure page may follow.
            token.ThrowIfCancellationRequested();
            _paymentFlowSession.SetReceiptDecision(PaymentReceiptKind.None);
            return PaymentPageFlowResult.Failure("پرداخت ناموفق بود.");
        }

        ApplyPosResponseToOrder(order, posResponse, true);

        // Both two-step modes share one handler; which of them is set matters only when the save
        // times out, through CanAutoConfirm. Any other mode returns a failure without setting a
        // receipt decision.
        return posConfig.CaptureMode switch
        {
            PaymentCaptureMode.OneStepImmediateCapture => await HandleOneStepAsync(order, token),
            PaymentCaptureMode.TwoStepExplicitConfirm or PaymentCaptureMode.TwoStepAutoConfirm =>
                await HandleTwoStepAsync(order, posResponse, posConfig, token),
            _ => PaymentPageFlowResult.Failure("نوع تراکنش پشتیبانی نمی‌شود.")
        };
    }

    public async Task CancelAsync(CancellationToken token)
    {
        await _posServiceManager.CancelCurrentOperationAsync(PaymentCancelReason.UserPressedBackBeforeCardSwipe, token);
    }

    /// <summary>
    /// In one-step mode there is no later confirm or reverse step, so a failed or timed-out save
    /// still returns success with a CashierRequired receipt.
    /// </summary>
    private async Task<PaymentPageFlowResult> HandleOneStepAsync(OrderDto order, CancellationToken token)
    {
        var saveResult = await SaveOrderAsync(order, token);
        if (saveResult.IsSuccess)
        {
            _paymentFlowSession.SetReceiptDecision(PaymentReceiptKind.Normal);
            return PaymentPageFlowResult.Success("پرداخت و ثبت سفارش موفق بود.");
        }

        _paymentFlowSession.SetReceiptDecision(PaymentReceiptKind.CashierRequired, PaidButNotRegisteredMessage);
        return PaymentPageFlowResult.Success("پرداخت انجام شد اما سفارش نیاز به بررسی صندوق دارد.");
    }

    private async Task<PaymentPageFlowResult> HandleTwoStepAsync(
        OrderDto order,
        POSResponse posResponse,
        POSConfigurations posConfig,
        CancellationToken token)
    {
        var referenceNumber = posResponse.RefNumberOrRRN;
        // FinalizePaymentAsync needs the reference number, so without one the handler neither
        // saves the order nor finalizes the sale, and sends the customer to the cashier.
        if (string.IsNullOrWhiteSpace(referenceNumber))
        {
            _paymentFlowSession.SetReceiptDecision(
                PaymentReceiptKind.CashierRequired,
                "پرداخت مرحله اول تایید شد اما شماره مرجع برای تایید نهایی دریافت نشد.");
            return PaymentPageFlowResult.Success("وضعیت پرداخت نیاز به بررسی صندوق دارد.");
        }

        var saveResult = await SaveOrderAsync(order, token);
        if (saveResult.IsSuccess)
        {
            try
            {
                // Confirms the sale only after the order is saved. If confirming throws, the order
                // exists but the charge state is unknown, so the cashier is sent for.
                await _posServiceManager.FinalizePaymentAsync(referenceNumber, true, token);
                _paymentFlowSession.SetReceiptDecision(PaymentReceiptKind.Normal);
                return PaymentPageFlowResult.Success("پرداخت تایید و سفارش ثبت شد.");
            }
            catch
            {
                _paymentFlowSession.SetReceiptDecision(
                    PaymentReceiptKind.CashierRequired,
                    "سفارش ثبت شد اما تایید نهایی پرداخت نامطمئن است.");
                return PaymentPageFlowResult.Success("وضعیت تایید نهایی نیاز به بررسی صندوق دارد.");
            }
        }

        // A timed-out save with CanAutoConfirm true stops here without a reversal. An ordinary
        // failure, or a timeout without auto-confirm, falls through to the reversal below.
        // Example: TwoStepExplicitConfirm with AutoConfirmAfterTimeout true stops here; with it
        // false, the sale is finalized with false.
        if (saveResult.IsTimeout && CanAutoConfirm(posConfig))
        {
            _paymentFlowSession.SetReceiptDecision(PaymentReceiptKind.CashierRequired, PaidButNotRegisteredMessage);
            return PaymentPageFlowResult.Success("وضعیت پرداخت نیاز به بررسی صندوق دارد.");
        }

        try
        {
            // Finalizes with false after a failed save. The page reports a failure with no receipt
            // only if that call completes; if it throws, the charge may stand, so the cashier is
            // sent for.
            await _posServiceManager.FinalizePaymentAsync(referenceNumber, false, token);
            _paymentFlowSession.SetReceiptDecision(PaymentReceiptKind.None);
            return PaymentPageFlowResult.Failure("ثبت سفارش ناموفق بود و پرداخت برگشت داده شد.");
        }
        catch
        {
            _paymentFlowSession.SetReceiptDecision(PaymentReceiptKind.CashierRequired, PaidButNotRegisteredMessage);
            return PaymentPageFlowResult.Success("وضعیت پرداخت نیاز به بررسی صندوق دارد.");
        }
    }

    private async Task<SaveOrderResult> SaveOrderAsync(OrderDto order, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(SaveOrderTimeout);

        try
        {
            var result = await _integrationServiceManager.PostPaymentAsync(order, timeout.Token);
            return result.IsSuccess
                ? SaveOrderResult.Success()
                : SaveOrderResult.Failure(result.ErrorMessage ?? "ثبت سفارش ناموفق بود.");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // The filter separates the timer from the page. A cancel from the page token fails the
            // filter and falls to the general catch below, so it is reported as a plain failure,
            // as is any other exception, and never escapes the save.
            return SaveOrderResult.Timeout("مهلت ثبت سفارش به پایان رسید.");
        }
        catch (Exception ex)
        {
            return SaveOrderResult.Failure(ex.Message);
        }
    }

    private POSRequest CreatePosRequest(decimal amount) => new()
    {
        Amounts =
        [
            ConvertAmountToPosAmount(amount)
        ],
        LocalTransactionId = Guid.NewGuid().ToString("N")
    };

    /// <summary>
    /// Prefers the session's own payable amount, falls back to the current order's, and yields 0
    /// when neither exists, which callers treat as invalid.
    /// </summary>
    private decimal GetAmount()
        => _paymentFlowSession.PayableAmount ?? _paymentFlowSession.CurrentOrder?.PayableAmount ?? 0;

    private bool IsPosSuccess(POSResponse response)
    {
        // With no terminal metadata the expected code is 0, so a response code of 0 then counts as
        // success.
        var expectedSuccessCode = _posServiceManager.Metadata?.ResponseCodes.Success ?? 0;
        return response.ResponseCode == expectedSuccessCode;
    }

    private static void ApplyPosResponseToOrder(OrderDto order, POSResponse response, bool isSuccessful)
    {
        order.RRN = response.RefNumberOrRRN;
        order.TraceNumber = response.ResNumberOrTraceNumber;
        order.TerminalId = response.TerminalID;
        order.CardNumber = response.CardNumber;
        order.IsPaymentSuccessful = isSuccessful;
    }

    private static bool CanAutoConfirm(POSConfigurations config)
        => config.CaptureMode == PaymentCaptureMode.TwoStepAutoConfirm ||
           config.AutoConfirmAfterTimeout;

    /// <summary>
    /// Rounds to a whole number with halves away from zero, then casts to long, which throws
    /// OverflowException beyond long's range. Example: 12500.5 becomes "12501" and 12500.4 becomes
    /// "12500".
    /// </summary>
    private static string ConvertAmountToPosAmount(decimal amount)
        => ((long)decimal.Round(amount, 0, MidpointRounding.AwayFromZero)).ToString();

    private sealed record SaveOrderResult(bool IsSuccess, bool IsTimeout, string? ErrorMessage)
    {
        public static SaveOrderResult Success() => new(true, false, null);
        public static SaveOrderResult Failure(string message) => new(false, false, message);
        public static SaveOrderResult Timeout(string message) => new(false, true, message);
    }
}
