/*
 * Payment request data for a POS terminal.
 */
using System.Collections.Generic;

namespace Valtetec.Kiosk.Common.Contracts.Payment.Models;

public class POSRequest
{
    /// <summary>
    /// Get-only and created empty, so callers can add IDs but cannot replace the list.
    /// </summary>
    public List<string> AccountIDs { get; } = [];
    /// <summary>
    /// Amounts are kept as strings, and nothing ties their count to AccountIDs.
    /// </summary>
    public List<string>? Amounts { get; set; }
    public List<POSCustomizedPrint>? CustomizedPrints { get; set; }
    public string? Barcode { get; set; }
    public List<string>? PurchaseIDs { get; set; }
    public List<string>? Shabas { get; set; }
    public string LocalTransactionId { get; init; }
}
