/*
 * Immutable schedule timings whose defaults equal the fallbacks used when loading.
 */
namespace Valtetec.Kiosk.Common.MAUI.SettingsStorage;

public sealed record SchedulesSettingsSnapshot(
    int PopupTime = 6,
    int ReturnTime = 10,
    int ScreenSaverStartTime = 20,
    int RestartTime = 15
);
