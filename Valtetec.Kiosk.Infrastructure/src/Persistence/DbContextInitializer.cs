using Microsoft.EntityFrameworkCore;
using Valtetec.Kiosk.Application.Extensions;
using Valtetec.Kiosk.Domain.Entities.Settings;

namespace Valtetec.Kiosk.Infrastructure.Persistence;

/// <summary>
/// Creates the database and seeds the single settings row that every handler reads.
/// </summary>
internal sealed class DbContextInitializer(ApplicationDbContext context) : Application.Contracts.IDbContextInitializer
{
    public async Task InitializeAsync()
    {
        await context.Database.EnsureCreatedAsync();
        if (await context.Settings.AnyAsync(x => x.Key == SettingsExtesions.SETTING_KEY))
            return;
        context.Add(new Setting(SettingsExtesions.SETTING_KEY));
        await context.SaveChangesAsync();
    }
}
