/*
 * Builds the concrete integration service for a configuration's provider type, creating a new
 * instance on every call. ActivatorUtilities.CreateInstance passes the configuration as an
 * explicit constructor argument and resolves the remaining parameters, such as loggers, from the
 * service provider.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Common.Contracts.Integrations.Enums;
using Valtetec.Kiosk.Common.Contracts.Integrations.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Integrations.Pharmaceuticals.Providers.ImenAfzar;
using Valtetec.Kiosk.Integrations.Pharmaceuticals.Providers.Ralvivel;
using Valtetec.Kiosk.Integrations.Pharmaceuticals.Providers.Test;
using Valtetec.Kiosk.Integrations.Pharmaceuticals.Providers.Alrolia;

namespace Valtetec.Kiosk.Integrations.Pharmaceuticals.Services;

public sealed class UnifiedIntegrationFactory : IIntegrationStrategyFactory
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<UnifiedIntegrationFactory> _logger;

    public UnifiedIntegrationFactory(
        IServiceProvider serviceProvider,
        ILogger<UnifiedIntegrationFactory> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <inheritdoc />
    public IIntegrationService Create(IntegrationConfigurations config)
    {
        ArgumentNullException.ThrowIfNull(config);

        _logger.LogInformation(
            "Creating integration provider {IntegrationProvider}",
            config.ProviderType);

        // Any value without a case, such as an out-of-range IntegrationProviderType, throws
        // NotSupportedException. IntegrationServiceManager.InitializeAsync logs and rethrows it,
        // leaving the previous provider active.
        return config.ProviderType switch
        {
            IntegrationProviderType.Test => ActivatorUtilities.CreateInstance<TestIntegrationService>(_serviceProvider, config),
            IntegrationProviderType.Ralvivel => ActivatorUtilities.CreateInstance<RalvivelIntegrationService>(_serviceProvider, config),
            IntegrationProviderType.ImenAfzar => ActivatorUtilities.CreateInstance<ImenAfzarIntegrationService>(_serviceProvider, config),
            IntegrationProviderType.Alrolia => ActivatorUtilities.CreateInstance<AlroliaIntegrationService>(_serviceProvider, config),
            _ => throw new NotSupportedException($"Integration provider '{config.ProviderType}' is not implemented.")
        };
    }
}
