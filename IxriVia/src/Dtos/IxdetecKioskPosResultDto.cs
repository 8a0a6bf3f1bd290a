using IxriVia.Extensions;

namespace IxriVia.Dtos;

/// <summary>
/// String fields default to "", so fields a terminal leaves unfilled read as empty, never null.
/// LogDate is not stored: it is worked out from the current clock on every read.
/// </summary>
public class IxdetecKioskPosResultDto
{
    /// <summary>
    /// شماره ارسال شده در تابع فوق نمایش می دهد ID سند صندوق استاندارد بانک فراهم شده 
    /// </summary>
    public long CashDetailID { get; set; }
    /// <summary>
    /// تاریخ 
    /// </summary>
    public string LogDate => DateTime.Now.ToPersianDate();

    // Success return 
    /// <summary>
    /// شماره پایانه فروشگاهی
    /// </summary>
    public string TerminalNo { get; set; } = "";
    /// <summary>
    /// شماره پی گیری
    /// </summary>
    public string TraceNumber { get; set; } = "";
    /// <summary>
    /// تاریخ تراکنش
    /// </summary>
    public string TransactionDate { get; set; } = "";
    /// <summary>
    /// زمان تراکنش
    /// </summary>
    public string TransactionTime { get; set; } = "";
    /// <summary>
    /// شماره کارت پذیرنده
    /// </summary>
    public string AccountNo { get; set; } = "";
    /// <summary>
    /// شماره کارت دارنده
    /// </summary>
    public string PAN { get; set; } = "";
    /// <summary>
    /// شماره RRN
    /// </summary>
    public string SerialTransaction { get; set; } = "";
    /// <summary>
    /// شماره مشتری کارت
    /// </summary>
    public string BIN { get; set; } = "";
}
