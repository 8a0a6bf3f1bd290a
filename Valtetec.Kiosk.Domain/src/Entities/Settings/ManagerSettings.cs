/*
 * Holds manager-level kiosk options such as payment, start page, images, colour, language and
 * price unit. Two methods update subsets of these fields in place; every property is also publicly
 * settable.
 */
using Valtetec.Kiosk.Common.Contracts.Enums;

namespace Valtetec.Kiosk.Domain.Entities.Settings;

public class ManagerSettings
{
    public string KioskName { get; set; } = string.Empty;
    public bool CashPayment { get; set; }
    public bool SMSPanel { get; set; }
    public bool StartPage { get; set; }
    public PrintReceiptMode PrintReceiptMode { get; set; }
    public int SyncTime { get; set; }
    /// <summary>
    /// Unlike KioskName and TemplateColor, these three image strings have no initializer, so they
    /// are null on a new instance.
    /// </summary>
    public string ScreenSaverImage { get; set; }
    public string StartPageImage { get; set; }
    public string BackgroundImage { get; set; }
    public string TemplateColor { get; set; } = string.Empty;
    public LanguageType Language { get; set; }
    public PriceUnitType PriceUnit { get; set; }

    /// <summary>
    /// Overwrites exactly these five properties with the given values, with no validation, and
    /// leaves the other properties unchanged.
    /// </summary>
    public void UpdateGeneralSettings(bool cashPayment, string kioskName, int syncTime, PriceUnitType priceUnit, LanguageType language)
    {
        CashPayment = cashPayment;
        KioskName = kioskName;
        SyncTime = syncTime;
        PriceUnit = priceUnit;
        Language = language;
    }

    public void UpdateSMSPanelSettings(bool smsPanel)
    {
        SMSPanel = smsPanel;
    }
}
