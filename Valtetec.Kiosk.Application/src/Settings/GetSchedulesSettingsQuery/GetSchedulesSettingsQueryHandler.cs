/*
 * Reads the stored application settings and returns their schedule section as a flat response. The
 * handler awaits GetApplicationSettings on the Settings set, then Mapster copies the
 * SchedulesSettings values into the response record. Nothing is modified or saved.
 */
using Mapster;

using MediatR;

using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.Extensions;
using Valtetec.Kiosk.Domain.Entities.Settings;

namespace Valtetec.Kiosk.Application.Settings.GetSchedulesSettingsQuery;
public class GetSchedulesSettingsQueryHandler : IRequestHandler<GetSchedulesSettingsQuery, GetSchedulesSettingsQueryResponse>
{
    private IApplicationDbContext _context;

    public GetSchedulesSettingsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<GetSchedulesSettingsQueryResponse> Handle(GetSchedulesSettingsQuery request, CancellationToken cancellationToken)
    {
        Setting setting = await _context.Settings.GetApplicationSettings(cancellationToken);
        return setting.Values.SchedulesSettings.Adapt<GetSchedulesSettingsQueryResponse>();
    }
}
