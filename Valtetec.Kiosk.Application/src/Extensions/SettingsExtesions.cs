/*
 * Extension methods that load the first settings row whose key equals the constant key, either
 * from a DbSet or from any IQueryable of settings. FirstOrDefaultAsync yields null when no row
 * matches, so callers must handle a missing settings row.
 */
using Microsoft.EntityFrameworkCore;
using Valtetec.Kiosk.Domain.Entities.Settings;

namespace Valtetec.Kiosk.Application.Extensions;

public static class SettingsExtesions
{
    public const string SETTING_KEY = "donation-settings";

    public static async Task<Setting> GetApplicationSettings(
        this DbSet<Setting> Settings,
        CancellationToken cancellationToken)
        => await Settings.FirstOrDefaultAsync(x => x.Key == SETTING_KEY, cancellationToken);

    /// <summary>
    /// This overload lets callers apply their own query operators before the key lookup runs.
    /// </summary>
    public static async Task<Setting> GetApplicationSettings(
        this IQueryable<Setting> Settings,
        CancellationToken cancellationToken)
        => await Settings.FirstOrDefaultAsync(x => x.Key == SETTING_KEY, cancellationToken);
}
