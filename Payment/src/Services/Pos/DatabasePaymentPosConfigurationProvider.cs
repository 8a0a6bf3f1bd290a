/*
 * Returns the POS settings object held by the option service itself, after refusing it when the IP
 * is blank or the port is zero or negative; no other field is checked.
 */
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Payment.Services.Pos;

public sealed class DatabasePaymentPosConfigurationProvider : IPaymentPosConfigurationProvider
{
    private readonly IOptionService _optionService;

    public DatabasePaymentPosConfigurationProvider(IOptionService optionService)
    {
        _optionService = optionService;
    }

    public POSConfigurations GetConfiguration()
    {
        var config = _optionService.Settings.POSSettings;
        if (string.IsNullOrWhiteSpace(config.IP))
            throw new InvalidOperationException("POS IP is not configured in settings database.");

        if (config.Port <= 0)
            throw new InvalidOperationException("POS port is not configured in settings database.");

        return config;
    }
}
