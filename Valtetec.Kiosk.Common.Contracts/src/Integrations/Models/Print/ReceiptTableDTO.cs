/*
 * Receipt table; nothing ties the cell count of each row to the number of Headers.
 */
using System.Collections.Generic;

namespace Valtetec.Kiosk.Common.Contracts.Integrations.Models.Print;

public class ReceiptTableDTO
{
    public List<string> Headers { get; set; } = new();
    public List<List<string>> Rows { get; set; } = new();
}
