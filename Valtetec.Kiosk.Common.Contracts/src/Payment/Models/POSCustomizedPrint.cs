/*
 * One title-value line for a customized POS print.
 */
namespace Valtetec.Kiosk.Common.Contracts.Payment.Models;

public class POSCustomizedPrint
{
    public string? PrintTitle { get; set; }
    public string? PrintValue { get; set; }
}
