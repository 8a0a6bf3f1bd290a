/*
 * Contracts for a payment session: the receipt outcome, a named flow state, and the session that
 * holds the scanned barcode, fetched order, payable amount, POS result and receipt decision.
 */
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models.Print;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Payment.Services.Flow;

public enum PaymentReceiptKind
{
    None,
    Normal,
    CashierRequired
}

public interface IPaymentFlowState
{
    string Name { get; }
}

public interface IPaymentFlowSession
{
    IPaymentFlowState CurrentState { get; }
    string? Barcode { get; }
    OrderDto? CurrentOrder { get; }
    decimal? PayableAmount { get; }
    ReceiptDataDTO? PrintableData { get; }
    POSResponse? PosResponse { get; }
    bool? IsPosPaymentSuccessful { get; }
    PaymentReceiptKind ReceiptKind { get; }
    string? CashierReason { get; }

    void StartBarcodeScanning();
    void CaptureBarcode(string barcode);
    void CaptureFetchedOrder(string barcode, IntegrationFetchResult fetchResult);
    void CapturePosResponse(POSResponse response, bool isSuccessful);
    /// <summary>
    /// cashierReason is optional and is null when the caller omits it.
    /// </summary>
    void SetReceiptDecision(PaymentReceiptKind receiptKind, string? cashierReason = null);
    void Reset();
}
