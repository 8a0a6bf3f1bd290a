/*
 * Settings for connecting to and driving one POS card terminal: provider, network endpoint,
 * purchase and capture modes, multi-account routing, print options and timeouts.
 */
namespace Valtetec.Kiosk.Common.Contracts.Payment.Models;

public class POSConfigurations
{
    public POSProviderTypes POSProviderType { get; init; }
    public string IP { get; init; } = "192.168.0.210";
    public int Port { get; init; } = 1197;
    /// <summary>
    /// The only flag in this class that defaults to true.
    /// </summary>
    public bool IsCancellableByKiosk { get; init; } = true;
    public bool HasSwipeGracePeriod { get; init; }
    public bool ShouldVerifyPayment { get; init; }
    public bool SupportsMultiAccount { get; init; }
    public POSPurchaseModes POSPurchaseMode { get; init; }
    public MultiAccountTypes? MultiAccountType { get; init; }
    public DynamicApportionTypes? DynamicApportionType { get; init; }
    public bool SupportsBarcode { get; init; }
    public bool SupportsCustomizedPrint { get; init; }

    /// <summary>
    /// These nullable settings stay null when not configured.
    /// </summary>
    public int? ConnectTimeoutSeconds { get; init; }
    public int? ReadTimeoutSeconds { get; init; }
    public int? WriteTimeoutSeconds { get; init; }
    public int? ReceiveBufferSize { get; init; }
    public int? MaxResponseBytes { get; init; }
    public bool? TcpNoDelay { get; init; }
    /// <summary>
    /// Defaults to one-step immediate capture, while POSPurchaseMode and IdentifierMode default to
    /// their first members, OneStepImmediate and Barcode.
    /// </summary>
    public PaymentCaptureMode CaptureMode { get; init; } = PaymentCaptureMode.OneStepImmediateCapture;
    public PaymentIdentifierMode IdentifierMode { get; init; }
    public AccountRoutingMode AccountRoutingMode { get; init; }
    public int? ConfirmationTimeoutSeconds { get; init; }
    public int? MaxAccountItems { get; init; }
    public bool AutoConfirmAfterTimeout { get; init; }
}
