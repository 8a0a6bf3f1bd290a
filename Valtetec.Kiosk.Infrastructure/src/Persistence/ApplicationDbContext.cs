using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Domain.Entities.Settings;

namespace Valtetec.Kiosk.Infrastructure.Persistence;

/// <summary>
/// SQLite settings store: one table of keyed rows, each row's sections kept as one JSON column.
/// </summary>
public class ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : DbContext(options), IApplicationDbContext
{
    private static readonly JsonSerializerOptions Json = new();

    public DbSet<Setting> Settings => Set<Setting>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        var setting = modelBuilder.Entity<Setting>();
        setting.ToTable("Settings");
        setting.HasKey(x => x.Id);
        setting.HasIndex(x => x.Key).IsUnique();
        // The comparer snapshots by serialising, so a change inside any section is seen on save.
        setting.Property(x => x.Values).HasConversion(
            v => JsonSerializer.Serialize(v, Json),
            s => JsonSerializer.Deserialize<SettingValues>(s, Json)!,
            new ValueComparer<SettingValues>(
                (a, b) => JsonSerializer.Serialize(a, Json) == JsonSerializer.Serialize(b, Json),
                v => JsonSerializer.Serialize(v, Json).GetHashCode(),
                v => JsonSerializer.Deserialize<SettingValues>(JsonSerializer.Serialize(v, Json), Json)!));
    }
}
