/*
 * Settings starts as an empty SettingDto and is replaced only when ReloadAsync finds the row, so
 * readers see defaults until a reload succeeds.
 */
using Mapster;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.DTOs.Settings;
using Valtetec.Kiosk.Application.Extensions;

namespace Valtetec.Kiosk.Infrastructure.Services;

/// <summary>
/// Holds the settings row in memory; ReloadAsync reads it again from the database.
/// </summary>
internal sealed class OptionService(IServiceScopeFactory scopeFactory) : IOptionService
{
    public SettingDto Settings { get; private set; } = new();

    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        // The service is a singleton, so each reload resolves a fresh context in its own scope,
        // which is disposed when the read ends.
        using var scope = scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
        var setting = await context.Settings.AsNoTracking().GetApplicationSettings(cancellationToken);
        if (setting != null)
            Settings = setting.Values.Adapt<SettingDto>();
    }
}
