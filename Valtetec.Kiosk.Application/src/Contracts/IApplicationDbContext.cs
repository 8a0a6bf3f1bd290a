/*
 * Exposes the persistence surface the application layer needs: the Settings set, a generic Add for
 * any class entity, and an asynchronous save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Valtetec.Kiosk.Domain.Entities.Settings;

namespace Valtetec.Kiosk.Application.Contracts;

public interface IApplicationDbContext
{
    DbSet<Setting> Settings { get; }
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    EntityEntry<TEntity> Add<TEntity>(TEntity entity) where TEntity : class;
}
