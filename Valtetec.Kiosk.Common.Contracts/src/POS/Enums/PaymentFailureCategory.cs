/*
 * Classifies why a payment operation failed, as a byte code in numbered bands: 1–7 for request and
 * cancellation problems, 10–13 for connection and transport, 20–29 for provider declines, 30–33
 * for protocol and security, 40–48 for follow-up steps such as finalize, inquiry and reversal, and
 * 50–56 for device and vendor problems. 90 and 99 are catch-alls, and None (0) is what an unset
 * value reads as.
 */
namespace Valtetec.Kiosk.Common.Contracts.POS.Enums;

public enum PaymentFailureCategory : byte
{
    None = 0,

    Validation = 1,
    InvalidConfiguration = 2,
    CancelledByUser = 3,
    ProviderNotConfigured = 4,
    OperationCanceled = 5,
    CancelCompleted = 6,
    InvalidAmount = 7,

    Connection = 10,
    Timeout = 11,
    Transport = 12,
    ProviderDisconnectFailed = 13,

    ProviderRejected = 20,
    UserCancelled = 21,
    InsufficientFunds = 22,
    InvalidCard = 23,
    IncorrectPin = 24,
    ExpiredCard = 25,
    AmountLimitExceeded = 26,
    CancelledByTerminal = 27,
    ExchangeDeclined = 28,
    RequestRejected = 29,

    ProtocolBuildFailed = 30,
    ProtocolParseFailed = 31,
    SecurityMacFailed = 32,
    UnsupportedProviderFeature = 33,

    FinalizeFailed = 40,
    InquiryFailed = 41,
    ReverseFailed = 42,
    InquiryRequired = 43,
    RequiresFinalize = 44,
    RequiresReversal = 45,
    OperationNotCompleted = 46,
    TransactionNotFound = 47,
    InvalidAccount = 48,

    VendorServiceUnavailable = 50,
    VendorAppMissing = 51,
    AndroidServiceBindingFailed = 52,
    AndroidActivityResultMissing = 53,
    POSBusy = 54,
    HostIssue = 55,
    DeviceProblem = 56,

    InternalException = 90,
    Unknown = 99
}
