/*
 * Returns the printer settings held by the option service unchanged, but throws when their
 * provider type is None, which the settings use to mean the printer is disabled.
 */
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Common.Contracts.Print.Enums;
using Valtetec.Kiosk.Common.Contracts.Print.Models;

namespace Payment.Services.Printing;

public sealed class DatabasePaymentPrinterConfigurationProvider : IPaymentPrinterConfigurationProvider
{
    private readonly IOptionService _optionService;

    public DatabasePaymentPrinterConfigurationProvider(IOptionService optionService)
    {
        _optionService = optionService;
    }

    public PrinterConfigurations GetConfiguration()
    {
        // The settings are read from the option service on every call rather than copied into this
        // class.
        var configurations = _optionService.Settings.PrinterSettings;

        if (configurations.ProviderType == PrinterProviderType.None)
        {
            throw new InvalidOperationException("Printer is disabled in settings.");
        }

        return configurations;
    }
}
