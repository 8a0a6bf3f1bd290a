/*
 * Holds a payment-and-order payload as JSON, with each property bound to a key of the same
 * PascalCase name; it only carries data for the serializer to fill or write.
 */
using System.Text.Json.Serialization;
namespace Valtetec.Kiosk.Integrations.Pharmaceuticals.Providers.ImenAfzar;
public sealed class ExtraInInfo
{
    [JsonPropertyName("RNN")]
    public string? RNN { get; set; }

    /// <summary>
    /// Starts as an empty array, so an instance whose orders were never set serializes OrderNos as
    /// [] rather than null.
    /// </summary>
    [JsonPropertyName("OrderNos")]
    public long[] OrderNos { get; set; } = Array.Empty<long>();

    [JsonPropertyName("PaidPrice")]
    public long PaidPrice { get; set; }

    [JsonPropertyName("CardNumber")]
    public string? CardNumber { get; set; }

    [JsonPropertyName("ReceiptNumber")]
    public string? ReceiptNumber { get; set; }

    [JsonPropertyName("ReturnFullDetails")]
    public bool ReturnFullDetails { get; set; }

    [JsonPropertyName("TerminalId")]
    public string? TerminalId { get; set; }

    [JsonPropertyName("TrackingCode")]
    public string? TrackingCode { get; set; }

    [JsonPropertyName("ZeroInvPayments")]
    public bool ZeroInvPayments { get; set; }
}
