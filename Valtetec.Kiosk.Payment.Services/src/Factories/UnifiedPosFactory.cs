/*
 * Resolves a POS configuration to a concrete IPosService. It looks up the configuration's provider
 * type in a dictionary built once from every PosProviderRegistration in the container, then
 * invokes that registration's delegate. A lookup miss throws NotSupportedException listing the
 * registered types. Delegate failures and null results are logged and rethrown unchanged, so
 * callers see the original exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Payment.Services.Factories;

/// <summary>
/// Creates an <see cref="IPosService"/> adapter from explicit provider registrations.
/// No runtime type inference, reflection, or database-driven plugin loading is performed.
/// </summary>
public sealed class UnifiedPosFactory : IPosStrategyFactory
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IReadOnlyDictionary<POSProviderTypes, PosProviderRegistration> _providers;
    private readonly ILogger<UnifiedPosFactory> _logger;

    public UnifiedPosFactory(
        IServiceProvider serviceProvider,
        IEnumerable<PosProviderRegistration> providers,
        ILogger<UnifiedPosFactory> logger)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentNullException.ThrowIfNull(providers);

        // ToDictionary throws ArgumentException if two registrations share a ProviderType. This
        // can happen when AddValtetecPaymentServices is called more than once, since each call
        // adds its providers again.
        _providers = providers.ToDictionary(provider => provider.ProviderType, provider => provider);
    }

    public IPosService Create(POSConfigurations config)
    {
        ArgumentNullException.ThrowIfNull(config);

        if (!_providers.TryGetValue(config.POSProviderType, out var registration))
        {
            var registeredProviderNames = _providers.Count == 0
                ? "<none>"
                : string.Join(", ", _providers.Keys);

            throw new NotSupportedException(
                $"POS provider '{config.POSProviderType}' is not registered. Registered providers: {registeredProviderNames}.");
        }

        try
        {
            _logger.LogInformation(
                "Creating POS provider. ProviderType={ProviderType}, ProviderName={ProviderName}",
                registration.ProviderType,
                registration.ProviderName);

            // On every call the delegate receives the same IServiceProvider this factory was
            // constructed with.
            var service = registration.CreateService(_serviceProvider, config);

            if (service is null)
            {
                throw new InvalidOperationException(
                    $"POS provider registration '{registration.ProviderName}' returned null.");
            }

            _logger.LogInformation(
                "POS provider created. ProviderType={ProviderType}, ProviderName={ProviderName}, ServiceType={ServiceType}",
                registration.ProviderType,
                registration.ProviderName,
                service.GetType().FullName);

            return service;
        }
        catch (Exception ex)
        {
            // The null-result InvalidOperationException above is also caught here, so it gets
            // logged before the bare throw rethrows it with its stack trace intact.
            _logger.LogError(
                ex,
                "Failed to create POS provider. ProviderType={ProviderType}, ProviderName={ProviderName}",
                registration.ProviderType,
                registration.ProviderName);

            throw;
        }
    }
}
