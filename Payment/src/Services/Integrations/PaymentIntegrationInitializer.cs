using Valtetec.Kiosk.Common.Contracts.Integrations.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;

namespace Payment.Services.Integrations;

/// <summary>
/// Starts the integration provider once, then pushes settings again only when they differ from what
/// the provider currently holds; re-creating the provider would drop what it cached from a fetch.
/// </summary>
public sealed class PaymentIntegrationInitializer : IPaymentIntegrationInitializer
{
    private readonly IPaymentIntegrationConfigurationProvider _configurationProvider;
    private readonly IIntegrationServiceManager _integrationServiceManager;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private bool _initialized;

    public PaymentIntegrationInitializer(
        IPaymentIntegrationConfigurationProvider configurationProvider,
        IIntegrationServiceManager integrationServiceManager)
    {
        _configurationProvider = configurationProvider;
        _integrationServiceManager = integrationServiceManager;
    }

    public async Task EnsureInitializedAsync()
    {
        // Serialises the splash and a scan, so the provider is never created twice at once.
        await _lock.WaitAsync();
        try
        {
            // Read on every call so changed settings apply before the next fetch; invalid settings
            // throw here and leave the current provider in place.
            var config = _configurationProvider.GetConfiguration();

            if (!_initialized)
            {
                await _integrationServiceManager.InitializeAsync(config);
                // Set only after InitializeAsync completes, so a failed start is retried next call.
                _initialized = true;
                return;
            }

            if (!IsSameConfiguration(_integrationServiceManager.CurrentConfig, config))
                await _integrationServiceManager.UpdateSettingsAsync(config);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Field-by-field comparison, AdditionalSettings by content; the address compares
    /// case-insensitively.
    /// </summary>
    private static bool IsSameConfiguration(IntegrationConfigurations current, IntegrationConfigurations next)
        => current.ProviderType == next.ProviderType &&
           string.Equals(current.ApiBaseUrl, next.ApiBaseUrl, StringComparison.OrdinalIgnoreCase) &&
           current.ApiPort == next.ApiPort &&
           current.ApiUsername == next.ApiUsername &&
           current.ApiPassword == next.ApiPassword &&
           current.DatabaseConnectionString == next.DatabaseConnectionString &&
           current.AdditionalSettings.Count == next.AdditionalSettings.Count &&
           current.AdditionalSettings.All(item =>
               next.AdditionalSettings.TryGetValue(item.Key, out var value) && value == item.Value);
}
