/*
 * Registers the payment stack in a dependency injection container. The caller's callback fills a
 * fresh options object once, right away, so all providers must be added inside it. Each collected
 * registration becomes a singleton, and the factory and service manager are added only if not
 * already registered.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Payment.Services.Factories;

namespace Valtetec.Kiosk.Payment.Services.Extensions;

public static class ValtetecPaymentServiceCollectionExtensions
{
    public static IServiceCollection AddValtetecPaymentServices(
        this IServiceCollection services,
        Action<ValtetecPaymentProviderOptions> configureProviders)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configureProviders);

        var options = new ValtetecPaymentProviderOptions();
        configureProviders(options);

        // Fails at startup, before any payment is attempted, when the callback added nothing.
        if (options.Providers.Count == 0)
            throw new InvalidOperationException("No POS providers were registered. Use options.AddProvider(...) when calling AddValtetecPaymentServices.");
        
        foreach (var provider in options.Providers)
        {
            services.AddSingleton(provider);
        }

        services.TryAddSingleton<IPosStrategyFactory, UnifiedPosFactory>();
        services.TryAddSingleton<IPosServiceManager, PosServiceManager>();

        return services;
    }
}
