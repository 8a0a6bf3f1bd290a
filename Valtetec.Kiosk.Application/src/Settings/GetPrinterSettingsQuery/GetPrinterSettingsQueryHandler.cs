/*
 * Answers the printer settings query by loading the application settings, reading their
 * PrinterSettings and copying its fields into a GetPrinterSettingsQueryResponse, adding one
 * derived Enabled flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.Extensions;
using Valtetec.Kiosk.Common.Contracts.Print.Enums;

namespace Valtetec.Kiosk.Application.Settings.GetPrinterSettingsQuery;

internal sealed class GetPrinterSettingsQueryHandler : IRequestHandler<GetPrinterSettingsQuery, GetPrinterSettingsQueryResponse>
{
    private IApplicationDbContext _context;
    public GetPrinterSettingsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }
    public async Task<GetPrinterSettingsQueryResponse> Handle(GetPrinterSettingsQuery request, CancellationToken cancellationToken)
    {
        var setting = await _context.Settings.GetApplicationSettings(cancellationToken);
        // Enabled is not stored: it is true for any ProviderType except PrinterProviderType.None.
        // A printer set to None is reported as disabled while its connection, port and paper
        // fields are still returned.
        var configurations = setting.Values.PrinterSettings;
        // بازگشت پاسخ
        return new GetPrinterSettingsQueryResponse(
            configurations.ProviderType != PrinterProviderType.None,
            configurations.ProviderType,
            configurations.ConnectionType,
            configurations.IPAddress,
            configurations.Port,
            configurations.PrinterName,
            configurations.PaperWidth,
            configurations.HasAutoCut
        );
    }
}
