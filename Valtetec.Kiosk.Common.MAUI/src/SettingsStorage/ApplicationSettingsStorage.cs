/*
 * Loads schedule timings from the first settings row in the local database and exposes them as an
 * immutable snapshot in Schedules. Schedules holds defaults until a load finishes. A semaphore
 * runs loads one at a time, and each load swaps in a whole new snapshot, so readers get either the
 * old values or the new ones, never a mix.
 */
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using Valtetec.Kiosk.Application.Contracts;

namespace Valtetec.Kiosk.Common.MAUI.SettingsStorage;

public sealed class ApplicationSettingsStorage : IApplicationSettingsStorage
{
    private readonly IServiceScopeFactory scopeFactory;

    private readonly SemaphoreSlim _loadLock = new(1, 1);

    public ApplicationSettingsStorage(IServiceScopeFactory scopeFactory)
    {
        this.scopeFactory = scopeFactory;

        Schedules = new SchedulesSettingsSnapshot();
    }

    public SchedulesSettingsSnapshot Schedules { get; private set; }

    public async Task LoadSettingsFromLocalDbAsync(CancellationToken cancellationToken = default)
    {
        await _loadLock.WaitAsync(cancellationToken);

        try
        {
            // A new scope for each load lets a scoped database context be resolved here and
            // disposed when the load ends, separate from this object's lifetime.
            using var scope = scopeFactory.CreateScope();
            var dbContext = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();

            var setting = await dbContext.Settings
                .AsNoTracking()
                .FirstOrDefaultAsync(cancellationToken);

            // If the row, its Values or its SchedulesSettings is missing, the default snapshot is
            // used.
            var schedules = setting?.Values?.SchedulesSettings;
            if (schedules is null)
            {
                Schedules = new SchedulesSettingsSnapshot();
                return;
            }

            Schedules = new SchedulesSettingsSnapshot(
                Normalize(schedules.PopupTime, 6),
                Normalize(schedules.ReturnTime, 10),
                Normalize(schedules.ScreenSaverStartTime, 20),
                Normalize(schedules.RestartTime, 15));
        }
        finally
        {
            _loadLock.Release();
        }
    }

    /// <summary>
    /// A stored value of zero or less becomes the fallback, e.g. PopupTime 0 becomes 6 while 12
    /// stays 12.
    /// </summary>
    private static int Normalize(int value, int fallback)
        => value <= 0 ? fallback : value;
}
