/*
 * Collects provider registrations through a fluent AddProvider call. The call checks its arguments
 * and rejects a second registration for the same provider type. The result is exposed as a
 * read-only list, which AddValtetecPaymentServices reads after the configuration callback returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Payment.Services.Factories;

/// <summary>
/// Explicit payment provider registration list.
/// This intentionally avoids assembly scanning, reflection discovery, and database-driven plugin loading.
/// </summary>
public sealed class ValtetecPaymentProviderOptions
{
    private readonly List<PosProviderRegistration> _providers = [];

    public IReadOnlyList<PosProviderRegistration> Providers => _providers;

    public ValtetecPaymentProviderOptions AddProvider(
        POSProviderTypes providerType,
        string providerName,
        Func<IServiceProvider, POSConfigurations, IPosService> createService)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerName);
        ArgumentNullException.ThrowIfNull(createService);

        // Keeps each provider type unique within this options instance, which the factory's
        // dictionary relies on; provider names may repeat.
        if (_providers.Any(provider => provider.ProviderType == providerType))
        {
            throw new InvalidOperationException(
                $"A POS provider registration already exists for provider type '{providerType}'.");
        }

        _providers.Add(new PosProviderRegistration
        {
            ProviderType = providerType,
            ProviderName = providerName,
            CreateService = createService
        });

        return this;
    }
}
