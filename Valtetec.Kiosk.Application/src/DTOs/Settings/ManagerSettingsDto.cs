/*
 * Carries the kiosk manager settings: feature flags, a sync time, three image references,
 * language, price unit, name and template color.
 */
using Valtetec.Kiosk.Common.Contracts.Enums;

namespace Valtetec.Kiosk.Application.DTOs.Settings;

public class ManagerSettingsDto
{
    public bool CashPayment { get; private set; }
    public bool SMSPanel { get; private set; }
    public bool StartPage { get; private set; }
    public int SyncTime { get; private set; }
    /// <summary>
    /// These three image strings have no initializer, so they start as null, unlike KioskName and
    /// TemplateColor below, which start empty.
    /// </summary>
    public string ScreenSaverImage { get; private set; }
    public string StartPageImage { get; private set; }
    public string BackgroundImage { get; private set; }
    public LanguageType Language { get; private set; }
    public PriceUnitType PriceUnit { get; private set; }
    public string KioskName { get; private set; } = string.Empty;
    public string TemplateColor { get; private set; } = string.Empty;

    /// <summary>
    /// Because every setter is private and this is the only constructor, code outside the class
    /// cannot assign the values by ordinary property assignment.
    /// </summary>
    public ManagerSettingsDto()
    {
    }
}
