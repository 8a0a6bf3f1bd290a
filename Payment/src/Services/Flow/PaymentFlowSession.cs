/*
 * Each capture method moves the session to one state and stores that step's data.
 * StartBarcodeScanning, CaptureBarcode and Reset first wipe all data, while CaptureFetchedOrder,
 * CapturePosResponse and SetReceiptDecision overwrite only their own fields and keep the rest. No
 * method checks the current state, so steps take effect in whatever order callers make them. Each
 * getter reads a single field under the lock, so two successive reads can see values written by
 * different steps.
 */
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models.Print;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Payment.Services.Flow;

/// <summary>
/// One customer's scan-to-receipt data. Every read and write takes the same lock, because scans
/// arrive on thread-pool threads while pages read on the main thread.
/// </summary>
public sealed class PaymentFlowSession : IPaymentFlowSession
{
    /// <summary>
    /// Guards every field below; ClearAll relies on its callers already holding it.
    /// </summary>
    private readonly object _sync = new();
    private IPaymentFlowState _currentState = PaymentFlowState.Idle;
    private string? _barcode;
    private OrderDto? _currentOrder;
    private decimal? _payableAmount;
    private ReceiptDataDTO? _printableData;
    private POSResponse? _posResponse;
    private bool? _isPosPaymentSuccessful;
    private PaymentReceiptKind _receiptKind;
    private string? _cashierReason;

    public IPaymentFlowState CurrentState { get { lock (_sync) return _currentState; } }
    public string? Barcode { get { lock (_sync) return _barcode; } }
    public OrderDto? CurrentOrder { get { lock (_sync) return _currentOrder; } }
    public decimal? PayableAmount { get { lock (_sync) return _payableAmount; } }
    public ReceiptDataDTO? PrintableData { get { lock (_sync) return _printableData; } }
    public POSResponse? PosResponse { get { lock (_sync) return _posResponse; } }
    public bool? IsPosPaymentSuccessful { get { lock (_sync) return _isPosPaymentSuccessful; } }
    public PaymentReceiptKind ReceiptKind { get { lock (_sync) return _receiptKind; } }
    public string? CashierReason { get { lock (_sync) return _cashierReason; } }

    /// <summary>
    /// A new visit starts with nothing from the previous one.
    /// </summary>
    public void StartBarcodeScanning()
    {
        lock (_sync)
        {
            ClearAll();
            _currentState = PaymentFlowState.Scanning;
        }
    }

    /// <summary>
    /// A new scan drops the order of any earlier scan.
    /// </summary>
    public void CaptureBarcode(string barcode)
    {
        lock (_sync)
        {
            ClearAll();
            _barcode = barcode;
            _currentState = PaymentFlowState.BarcodeCaptured;
        }
    }

    /// <summary>
    /// A payable amount of zero or less is kept as null, so the order's own amount is used.
    /// </summary>
    public void CaptureFetchedOrder(string barcode, IntegrationFetchResult fetchResult)
    {
        // Nothing is cleared here, so a POS response or receipt decision set earlier survives a
        // new fetch.
        lock (_sync)
        {
            _barcode = barcode;
            _currentOrder = fetchResult.OrderDetails;
            _printableData = fetchResult.PrintableData;
            // For example, 250,000 is kept as is, while 0 or -5 become null.
            _payableAmount = fetchResult.PayableAmount > 0 ? fetchResult.PayableAmount : null;
            _currentState = PaymentFlowState.OrderFetched;
        }
    }

    public void CapturePosResponse(POSResponse response, bool isSuccessful)
    {
        lock (_sync)
        {
            _posResponse = response;
            _isPosPaymentSuccessful = isSuccessful;
            _currentState = PaymentFlowState.PosCompleted;
        }
    }

    public void SetReceiptDecision(PaymentReceiptKind receiptKind, string? cashierReason = null)
    {
        lock (_sync)
        {
            _receiptKind = receiptKind;
            // The reason is kept only for CashierRequired; any other kind drops a reason even when
            // one is passed.
            _cashierReason = receiptKind == PaymentReceiptKind.CashierRequired ? cashierReason : null;
            _currentState = PaymentFlowState.ReceiptDecided;
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            ClearAll();
            _currentState = PaymentFlowState.Idle;
        }
    }

    /// <summary>
    /// Resets the data fields only; each caller sets the state itself right after.
    /// </summary>
    private void ClearAll()
    {
        _barcode = null;
        _currentOrder = null;
        _payableAmount = null;
        _printableData = null;
        _posResponse = null;
        _isPosPaymentSuccessful = null;
        _receiptKind = PaymentReceiptKind.None;
        _cashierReason = null;
    }

    /// <summary>
    /// Record equality compares Name, so states compare by value; the six static instances are the
    /// only ones created.
    /// </summary>
    private sealed record PaymentFlowState(string Name) : IPaymentFlowState
    {
        public static readonly PaymentFlowState Idle = new(nameof(Idle));
        public static readonly PaymentFlowState Scanning = new(nameof(Scanning));
        public static readonly PaymentFlowState BarcodeCaptured = new(nameof(BarcodeCaptured));
        public static readonly PaymentFlowState OrderFetched = new(nameof(OrderFetched));
        public static readonly PaymentFlowState PosCompleted = new(nameof(PosCompleted));
        public static readonly PaymentFlowState ReceiptDecided = new(nameof(ReceiptDecided));
    }
}
