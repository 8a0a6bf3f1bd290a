/*
 * Builds an IIntegrationService from the provider and settings in one IntegrationConfigurations.
 */
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;

namespace Valtetec.Kiosk.Common.Contracts.Integrations.Interfaces
{
    public interface IIntegrationStrategyFactory
    {
        IIntegrationService Create(IntegrationConfigurations config);
    }
}
