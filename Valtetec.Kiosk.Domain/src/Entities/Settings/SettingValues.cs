/*
 * Aggregates all setting sections into one object. Each section is created with new(), so a fresh
 * instance has no null sections; a caller can still replace any section through its public setter.
 */
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.Contracts.Print.Models;

namespace Valtetec.Kiosk.Domain.Entities.Settings;

public class SettingValues
{
    public KioskSettings KioskSettings { get; set; } = new();
    public SchedulesSettings SchedulesSettings { get; set; } = new();
    public ManagerSettings ManagerSettings { get; set; } = new();
    public POSConfigurations POSSettings { get; set; } = new();
    public PrinterConfigurations PrinterSettings { get; set; } = new();
    public IntegrationConfigurations IntegrationSettings { get; set; } = new();
}
