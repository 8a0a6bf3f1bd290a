namespace Valtetec.Kiosk.Common.Contracts.Enums;

/// <summary>
/// Distinguishes between different kiosk hardware configurations
/// A standing kiosk includes integrated hardwares such as printers and etc
/// while a wall kiosk excludes some of them (such as printer) 
/// </summary>
public enum KioskType
{
    /// <summary>
    /// Micro is not described by the type summary above.
    /// </summary>
    Micro,
    StandingKiosk,
    WallKiosk
}
