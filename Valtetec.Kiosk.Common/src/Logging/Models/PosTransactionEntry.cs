/*
 * Carries the fields of one card-terminal log record on top of LogEntryBase; every field is a
 * nullable string except Amount.
 */
namespace Valtetec.Kiosk.Common.Logging.Models;

/// <summary>
/// One card-terminal operation, with the fields named by PaymentLogFields.
/// </summary>
public class PosTransactionEntry : LogEntryBase
{
    public string? CorrelationId { get; set; }
    public string? ProviderName { get; set; }
    public string? OperationType { get; set; }
    public string? TransactionState { get; set; }
    /// <summary>
    /// A long defaulting to 0, so an unset amount reads as zero.
    /// </summary>
    public long Amount { get; set; }
    public string? TerminalId { get; set; }
    public string? TraceNumber { get; set; }
    public string? Rrn { get; set; }
    public string? MaskedCardNumber { get; set; }
    public string? ProviderResponseCode { get; set; }
    public string? ProviderMessage { get; set; }
}
