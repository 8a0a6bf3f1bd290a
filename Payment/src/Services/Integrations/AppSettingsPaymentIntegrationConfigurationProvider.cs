/*
 * Reads the App:Integration configuration section into an IntegrationConfigurations object and
 * refuses it if the chosen provider type lacks the settings it needs. GetConfiguration parses the
 * provider type, copies the string settings with empty strings for missing keys, and gathers
 * AdditionalSettings into a dictionary. It then calls Validate, so a caller gets either a checked
 * configuration or an InvalidOperationException.
 */
using Microsoft.Extensions.Configuration;
using Valtetec.Kiosk.Common.Contracts.Integrations.Enums;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;

namespace Payment.Services.Integrations;

public sealed class AppSettingsPaymentIntegrationConfigurationProvider : IPaymentIntegrationConfigurationProvider
{
    private readonly IConfiguration _configuration;

    public AppSettingsPaymentIntegrationConfigurationProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public IntegrationConfigurations GetConfiguration()
    {
        var section = _configuration.GetSection("App:Integration");
        // A missing ProviderType becomes None, which parses but is then refused by Validate, so an
        // absent setting and an explicit None fail the same way.
        var providerText = section["ProviderType"] ?? IntegrationProviderType.None.ToString();

        if (!Enum.TryParse<IntegrationProviderType>(providerText, ignoreCase: true, out var providerType))
            throw new InvalidOperationException($"Invalid integration provider type: '{providerText}'.");

        // Keys are matched case-insensitively, so Validate finds BankId or TerminalNo whatever
        // their casing; children with no value are stored as empty strings, which Validate treats
        // as missing.
        var additionalSettings = section.GetSection("AdditionalSettings")
            .GetChildren()
            .ToDictionary(
                item => item.Key,
                item => item.Value ?? string.Empty,
                StringComparer.OrdinalIgnoreCase);

        var config = new IntegrationConfigurations
        {
            ProviderType = providerType,
            ApiBaseUrl = section["ApiBaseUrl"] ?? string.Empty,
            ApiUsername = section["ApiUsername"] ?? string.Empty,
            ApiPassword = section["ApiPassword"] ?? string.Empty,
            DatabaseConnectionString = section["DatabaseConnectionString"] ?? string.Empty,
            AdditionalSettings = additionalSettings
        };

        Validate(config);
        return config;
    }

    /// <summary>
    /// Checks run in order and the first unmet one throws; provider types with no branch below pass
    /// with no checks. Ralvivel must pass the URL and credential checks before its BankId is looked
    /// at.
    /// </summary>
    internal static void Validate(IntegrationConfigurations config)
    {
        if (config.ProviderType == IntegrationProviderType.None)
            throw new InvalidOperationException("Payment integration provider is not configured.");

        if (config.ProviderType is IntegrationProviderType.Ralvivel or IntegrationProviderType.Garbevio)
        {
            // Only an absolute URI passes, so a relative path or an empty string is refused.
            if (!Uri.TryCreate(config.ApiBaseUrl, UriKind.Absolute, out _))
                throw new InvalidOperationException(
                    $"{config.ProviderType} integration requires a valid ApiBaseUrl.");

            if (string.IsNullOrWhiteSpace(config.ApiUsername) || string.IsNullOrWhiteSpace(config.ApiPassword))
                throw new InvalidOperationException(
                    $"{config.ProviderType} integration requires ApiUsername and ApiPassword.");
        }

        if (config.ProviderType == IntegrationProviderType.Ralvivel
            && string.IsNullOrWhiteSpace(config.AdditionalSettings.GetValueOrDefault("BankId")))
        {
            throw new InvalidOperationException("Ralvivel integration requires AdditionalSettings:BankId.");
        }

        if (config.ProviderType == IntegrationProviderType.Alrolia)
        {
            if (string.IsNullOrWhiteSpace(config.DatabaseConnectionString))
                throw new InvalidOperationException("Alrolia integration requires DatabaseConnectionString.");
            if (string.IsNullOrWhiteSpace(config.AdditionalSettings.GetValueOrDefault("TerminalNo")))
                throw new InvalidOperationException("Alrolia integration requires AdditionalSettings:TerminalNo.");
        }
    }
}
