/*
 * Receipt content: a title, ordered header and footer label-value pairs that may repeat a label,
 * an optional table and an optional barcode.
 */
using System.Collections.Generic;

namespace Valtetec.Kiosk.Common.Contracts.Integrations.Models.Print;

public class ReceiptDataDTO
{
    public string Title { get; set; } = string.Empty;
    public List<KeyValuePair<string, string>> HeaderFields { get; set; } = new();
    public ReceiptTableDTO? Table { get; set; }
    public List<KeyValuePair<string, string>> FooterFields { get; set; } = new();
    public string? BarcodeToPrint { get; set; }
}
