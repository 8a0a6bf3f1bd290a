/*
 * Byte-coded states a payment transaction passes through, banded by tens so each phase has its own
 * range: start-up 1–12, connection 20–22, request exchange 30–33, outcomes 40–45, then finalize in
 * the 50s, inquiry in the 60s, reversal in the 70s, reconciling at 80, and Failed or Uncertain at
 * 90–91.
 */
namespace Valtetec.Kiosk.Common.Contracts.POS.Enums;

public enum PaymentTransactionState : byte
{
    Unknown = 0,

    NotStarted = 1,
    Idle = 2,
    Started = 10,
    RequestValidated = 11,
    ProviderSelected = 12,

    Connecting = 20,
    Connected = 21,
    ConnectionFailed = 22,

    RequestBuilt = 30,
    RequestSent = 31,
    WaitingForResponse = 32,
    ResponseReceived = 33,

    Approved = 40,
    Declined = 41,
    CancelledByUser = 42,
    TimedOut = 43,
    ApprovedFinalized = 44,
    Cancelled = 45,

    FinalizeRequired = 50,
    Finalizing = 51,
    Finalized = 52,
    FinalizeFailed = 53,

    InquiryRequired = 60,
    Inquiring = 61,
    InquirySucceeded = 62,
    InquiryFailed = 63,
    TimeoutInquiryRequired = 64,

    ReversalRequired = 70,
    Reversing = 71,
    Reversed = 72,
    ReverseFailed = 73,

    Reconciling = 80,

    Failed = 90,
    Uncertain = 91
}
