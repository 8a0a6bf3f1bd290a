using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Infrastructure.Persistence;
using Valtetec.Kiosk.Infrastructure.Services;

namespace Valtetec.Kiosk.Infrastructure;

public static class ConfigureServices
{
    /// <summary>
    /// Database file name under the folder that IPathProvider names.
    /// </summary>
    public const string DatabaseFileName = "kiosk.db";

    /// <summary>
    /// Registers the settings store, the options and the back-office client. IPathProvider and
    /// IFileStorage come from the host (RegisterValtetecMauiCommon) and are not registered here.
    /// </summary>
    public static IServiceCollection RegisterInfrastructureServices(this IServiceCollection services)
    {
        // Transient: handlers resolved from the root provider must not share one context.
        services.AddDbContext<ApplicationDbContext>((sp, o) =>
            o.UseSqlite("Data Source=" + sp.GetRequiredService<IPathProvider>().GetSafePath(DatabaseFileName)),
            ServiceLifetime.Transient, ServiceLifetime.Singleton);
        services.AddTransient<IApplicationDbContext>(sp => sp.GetRequiredService<ApplicationDbContext>());
        services.AddTransient<IDbContextInitializer, DbContextInitializer>();
        services.AddSingleton<IOptionService, OptionService>();
        services.AddSingleton<ITotalSolutionApiImplementations, TotalSolutionApiImplementations>();
        return services;
    }
}
