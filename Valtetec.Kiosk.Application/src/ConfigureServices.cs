/*
 * Registers the application layer in the DI container. Mapster mapping configurations in this
 * assembly are scanned into the global settings, three application services are added as
 * singletons, and MediatR handlers are discovered from the same assembly.
 */
using Mapster;
using Microsoft.Extensions.DependencyInjection;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.Services;
using System.Reflection;

namespace Valtetec.Kiosk.Application;

public static class ConfigureServices
{
    public static IServiceCollection RegisterApplicationServices(this IServiceCollection services)
    {
        // Scanning fills the global Mapster settings, so it must run before handlers call Adapt
        // with custom mappings.
        TypeAdapterConfig.GlobalSettings.Scan(Assembly.GetExecutingAssembly());

        services
            .AddSingleton<ITotalSolutionApplicationService, TotalSolutionApplicationService>()
            .AddSingleton<IManagerApplicationService, ManagerApplicationService>()
            .AddSingleton<IApplicationServiceRouter, ApplicationServiceRouter>();

        services.AddMediatR(config => { config.RegisterServicesFromAssemblies(Assembly.GetExecutingAssembly()); });

        return services;
    }
}
