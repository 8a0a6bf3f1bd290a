namespace Valtetec.Kiosk.Common.Contracts.Enums;

/// <summary>
/// Price unit for the entire application
/// </summary>
public enum PriceUnitType
{
    /// <summary>
    /// Values keep their declared order: RIAL is 0 and TOMAN is 1.
    /// </summary>
    RIAL, TOMAN
}
