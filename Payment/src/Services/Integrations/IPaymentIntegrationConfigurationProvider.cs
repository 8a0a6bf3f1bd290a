/*
 * Contract for obtaining the current integration settings as an IntegrationConfigurations value.
 */
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Common.Settings.MAUI;

namespace Payment.Services.Integrations;

public interface IPaymentIntegrationConfigurationProvider
{
    IntegrationConfigurations GetConfiguration();
}
