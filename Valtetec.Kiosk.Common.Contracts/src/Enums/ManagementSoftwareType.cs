namespace Valtetec.Kiosk.Common.Contracts.Enums;

public enum ManagementSoftwareType
{
    None,
    /// <summary>
    /// Internal development in ASP.NET Core
    /// </summary>
    Manager,
    /// <summary>
    /// Internal legacy development in Windows Forms (.NET Framework)
    /// </summary>
    Ts
}
