/*
 * Result a POS terminal reports for one operation: code, messages, amounts, identifiers, card and
 * timestamps.
 */
namespace Valtetec.Kiosk.Common.Contracts.Payment.Models;

public class POSResponse
{
    /// <summary>
    /// Same int type as the codes in IImportantResponses, so the two can be compared directly.
    /// </summary>
    public int ResponseCode { get; set; }
    public string? ResponsePersian { get; set; }
    public string? ResponseEnglish { get; set; }
    public decimal? Price { get; set; }
    public decimal? AffectedPrice { get; set; }
    public string? RefNumberOrRRN { get; set; }
    public string? ResNumberOrTraceNumber { get; set; }
    public string? SnumberOrSerialTransaction { get; set; }
    public string? TerminalID { get; set; }
    public string? CardNumber { get; set; }
    public string? CardNumberFull { get; set; }
    /// <summary>
    /// Dates and times stay as strings in both Jalali and Gregorian forms; nothing here parses
    /// them.
    /// </summary>
    public string? DateTimeJalali { get; set; }
    public string? DateTimeGregorian { get; set; }
    public string? DateJalai { get; set; }
    public string? DateGregorian { get; set; }
    public string? Time { get; set; }
}
