/*
 * Four integer timing values for kiosk schedules; their units are not defined here.
 */
namespace Valtetec.Kiosk.Domain.Entities.Settings;

public class SchedulesSettings
{
    public int PopupTime { get; set; }
    public int ReturnTime { get; set; }
    public int ScreenSaverStartTime { get; set; }
    public int RestartTime { get; set; }
}
