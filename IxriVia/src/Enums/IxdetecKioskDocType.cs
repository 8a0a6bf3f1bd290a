namespace IxriVia.Enums;

/// <summary>
/// Implicit values are Receive = 0 and Payback = 1. Reordering the members changes these numbers.
/// </summary>
public enum IxdetecKioskDocType
{
    /// <summary>
    /// رسید
    /// </summary>
    Receive,
    /// <summary>
    /// برگشت
    /// </summary>
    Payback
}
