/*
 * Outcome of looking up an order by barcode: success and already-paid flags, the amount due, the
 * order and optional receipt content.
 */
using Valtetec.Kiosk.Common.Contracts.Integrations.Models.Print;

namespace Valtetec.Kiosk.Common.Contracts.Integrations.Models;

public class IntegrationFetchResult
{
    public bool IsSuccess { get; set; }          
    public bool IsAlreadyPaid { get; set; }
    public string? ErrorMessage { get; set; }

    public decimal PayableAmount { get; set; }

    public OrderDto? OrderDetails { get; set; }

    public ReceiptDataDTO? PrintableData { get; set; }
}
