using Microsoft.Extensions.DependencyInjection;
using Valtetec.Kiosk.Integrations.Pharmaceuticals.Services;
using Valtetec.Kiosk.Common.Contracts.Integrations.Interfaces;
namespace Valtetec.Kiosk.Integrations.Pharmaceuticals.Extensions;

/// <summary>
/// Extension methods for registering Valtetec.Kiosk.Integrations services with the DI container.
/// </summary>
public static class IntegrationsDependencyInjection
{
    /// <summary>
    /// Registers all integration factories, strategies, and services.
    /// </summary>
    public static IServiceCollection AddValtetecIntegrations(
        this IServiceCollection services)
    {
        // Throws ArgumentNullException before anything is registered, rather than failing part way
        // through.
        ArgumentNullException.ThrowIfNull(services);

        // Register factories
        services.AddSingleton<IIntegrationStrategyFactory, UnifiedIntegrationFactory>();

        // Register service manager
        services.AddSingleton<IIntegrationServiceManager, IntegrationServiceManager>();

        // Register named HttpClients
        services.AddHttpClient("api_thirdparty");

        // Returns the same collection so registration calls can be chained.
        return services;
    }
}
