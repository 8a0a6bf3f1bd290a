/*
 * Order amounts together with the card-terminal fields that go with a payment.
 */
namespace Valtetec.Kiosk.Common.Contracts.Integrations.Models;

public class OrderDto
{
    /// <summary>
    /// Has no initializer, so it stays null until assigned.
    /// </summary>
    public string Barcode { get; set; }   
    public string OrderId { get; set; } = string.Empty;
    public decimal TotalPrice { get; set; }
    public decimal PayableAmount { get; set; }
    public string? RRN { get; set; }
    public string? TraceNumber { get; set; }
    public string? TerminalId { get; set; }
    public string? CardNumber { get; set; }
    public bool IsPaymentSuccessful { get; set; }
}
