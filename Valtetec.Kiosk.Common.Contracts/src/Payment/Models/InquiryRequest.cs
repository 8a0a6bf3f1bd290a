/*
 * Lookup request for a past transaction; the reference number must be set at creation.
 */
namespace Valtetec.Kiosk.Common.Contracts.Payment.Models;

public class InquiryRequest
{
    public required string RefNumberOrRRN { get; set; }
    public string? TraceNumber { get; set; }
}
