/*
 * Declares which POS operations and protocol behaviors a provider supports, as immutable flags,
 * delays in seconds and an optional item limit.
 */
namespace Valtetec.Kiosk.Common.Contracts.Payment.Models;

public sealed record PosProviderCapabilities
{
    /// <summary>
    /// A single shared instance with every flag false, both delays 0 and no item limit; derive
    /// variants with a with expression.
    /// </summary>
    public static PosProviderCapabilities Unknown { get; } = new();

    /// <summary>
    /// Because this is a record, two instances holding the same values compare equal.
    /// </summary>
    public bool SupportsBackButtonBeforeCardSwipe { get; init; }
    public bool SupportsCancelBeforeCardSwipe { get; init; }
    public bool SupportsCustomizedPrint { get; init; }
    public bool SupportsCustomBarcodeOnPrint { get; init; }
    public bool SupportsOneStepPayment { get; init; }
    public bool SupportsTwoStepExplicitConfirm { get; init; }
    public bool SupportsTwoStepAutoConfirm { get; init; }
    public bool SupportsInquiry { get; init; }
    public bool SupportsReverse { get; init; }
    public bool RequiresFreshConnectionPerTransaction { get; init; }
    public bool RequiresDefaultPrintBlock { get; init; }
    public bool RequiresProtocolCompletionPacket { get; init; }
    public int ReadyDelayAfterSuccessfulOperationSeconds { get; init; }
    public int ReadyDelayAfterFailedOperationSeconds { get; init; }
    /// <summary>
    /// POSConfigurations has its own nullable MaxAccountItems as well.
    /// </summary>
    public int? MaxAccountItems { get; init; }
}
