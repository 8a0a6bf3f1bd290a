/*
 * Answers a MediatR query for the kiosk's integration configuration. The handler loads the stored
 * application settings through the GetApplicationSettings extension and returns their
 * IntegrationSettings section as it is, without mapping.
 */
using MediatR;
using Valtetec.Kiosk.Application.Extensions;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Application.Contracts;

namespace Valtetec.Kiosk.Application.Settings.GetIntegrationSettingsQuery
{
    /// <summary>
    /// The query carries no parameters, so every send reads the whole stored settings record.
    /// </summary>
    public record GetIntegrationSettingsQuery : IRequest<IntegrationConfigurations>;

    internal sealed class GetIntegrationSettingsQueryHandler(IApplicationDbContext context)
        : IRequestHandler<GetIntegrationSettingsQuery, IntegrationConfigurations>
    {
        public async Task<IntegrationConfigurations> Handle(GetIntegrationSettingsQuery request, CancellationToken cancellationToken)
        {
            var settings = await context.Settings.GetApplicationSettings(cancellationToken);
            return settings.Values.IntegrationSettings;
        }
    }
}
