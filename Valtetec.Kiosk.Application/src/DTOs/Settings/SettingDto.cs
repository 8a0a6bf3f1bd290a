using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.Contracts.Print.Models;

namespace Valtetec.Kiosk.Application.DTOs.Settings;

/// <summary>
/// The loaded settings sections that IOptionService hands out.
/// </summary>
public class SettingDto
{
    public KioskSettingsDto KioskSettings { get; set; } = new();
    public ManagerSettingsDto ManagerSettings { get; set; } = new();
    public POSConfigurations POSSettings { get; set; } = new();
    public PrinterConfigurations PrinterSettings { get; set; } = new();
    public IntegrationConfigurations IntegrationSettings { get; set; } = new();

    /// <summary>
    /// Replaces the kiosk settings in memory only; nothing is saved.
    /// </summary>
    public void UpdateKioskSetting(KioskSettingsDto kioskSettings) => KioskSettings = kioskSettings;
}
