/*
 * Answers the POS settings query by loading the application settings through
 * GetApplicationSettings and returning their POSSettings part as is, with no separate response
 * type or mapping.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.Extensions;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Application.Settings.GetPOSSettingsQuery;

internal sealed class GetPOSSettingsQueryHandler : IRequestHandler<GetPOSSettingsQuery, POSConfigurations>
{
    private IApplicationDbContext _context;
    public GetPOSSettingsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<POSConfigurations> Handle(GetPOSSettingsQuery request, CancellationToken cancellationToken)
    {
        var setting = await _context.Settings.GetApplicationSettings(cancellationToken);
        // No defaults or checks are added here, so the caller gets whatever the stored settings
        // hold.
        return setting.Values.POSSettings;
    }
}
