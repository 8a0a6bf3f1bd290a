using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;

namespace Payment.Services.Integrations;

public sealed class DatabasePaymentIntegrationConfigurationProvider : IPaymentIntegrationConfigurationProvider
{
    private readonly IOptionService _optionService;

    public DatabasePaymentIntegrationConfigurationProvider(IOptionService optionService)
    {
        _optionService = optionService;
    }

    /// <summary>
    /// Returns the stored settings object itself after the same checks as the appsettings provider.
    /// A provider of None or a missing or malformed address throws InvalidOperationException, which
    /// startup treats as "integration unavailable" instead of failing.
    /// </summary>
    public IntegrationConfigurations GetConfiguration()
    {
        var config = _optionService.Settings.IntegrationSettings;
        AppSettingsPaymentIntegrationConfigurationProvider.Validate(config);
        return config;
    }
}
