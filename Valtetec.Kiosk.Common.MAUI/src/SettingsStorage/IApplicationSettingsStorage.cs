using Valtetec.Kiosk.Common.MAUI.ViewModels;

namespace Valtetec.Kiosk.Common.MAUI.SettingsStorage;

#pragma warning disable S101
/// <summary>
/// Settings cached in memory after loading from the local database.
/// </summary>
public interface IApplicationSettingsStorage
#pragma warning restore S101
{
    /// <summary>
    /// Snapshot of schedule settings as last loaded.
    /// </summary>
    SchedulesSettingsSnapshot Schedules { get; }

    /// <summary>
    /// Load all settings from the local database.
    /// </summary>
    Task LoadSettingsFromLocalDbAsync(CancellationToken cancellationToken = default);
}
