/*
 * Answers a MediatR query for the kiosk's connection settings. The handler loads the stored
 * application settings and maps their KioskSettings section into a flat response that holds the
 * kiosk type, management software type, base URL and credentials.
 */
using Mapster;
using MediatR;
using Valtetec.Kiosk.Application.Extensions;
using Valtetec.Kiosk.Common.Contracts.Enums;
using KioskType = Valtetec.Kiosk.Common.Contracts.Enums.KioskType;
using Valtetec.Kiosk.Application.Contracts;

namespace Valtetec.Kiosk.Application.Settings.GetKioskSettingsQuery
{
    public record GetKioskSettingsQueryResponse(
        KioskType KioskType,
        ManagementSoftwareType ManagementSoftwareType,
        string BaseUrl,
        string UserName,
        string Password
    );

    public record GetKioskSettingsQuery : IRequest<GetKioskSettingsQueryResponse>;


    internal record GetKioskSettingsQueryHandler(IApplicationDbContext Context) : IRequestHandler<GetKioskSettingsQuery, GetKioskSettingsQueryResponse>
    {
        public async Task<GetKioskSettingsQueryResponse> Handle(GetKioskSettingsQuery request, CancellationToken cancellationToken)
        {
            var settings = await Context.Settings.GetApplicationSettings(cancellationToken);
            // Mapster fills the response record's constructor parameters from KioskSettings
            // members of the same name, so renaming either side changes what gets copied.
            return settings.Values.KioskSettings.Adapt<GetKioskSettingsQueryResponse>();
        }
    }
}
