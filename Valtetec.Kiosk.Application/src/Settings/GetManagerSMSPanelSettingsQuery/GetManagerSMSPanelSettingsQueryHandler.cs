/*
 * Answers the SMS panel query by loading the application settings through the
 * GetApplicationSettings extension on the Settings set and returning only the SMSPanel flag from
 * their manager settings part.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.Extensions;

namespace Valtetec.Kiosk.Application.Settings.GetManagerSMSPanelSettingsQuery;


internal class GetManagerSMSPanelSettingsQueryHandler : IRequestHandler<GetManagerSMSPanelSettingsQuery, GetManagerSMSPanelSettingsQueryResponse>
{
    /// <summary>
    /// Context supplied through the constructor; the handler only reads Settings from it and saves
    /// nothing.
    /// </summary>
    private IApplicationDbContext _context;
    public GetManagerSMSPanelSettingsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<GetManagerSMSPanelSettingsQueryResponse> Handle(GetManagerSMSPanelSettingsQuery request, CancellationToken cancellationToken)
    {

        // دریافت تنظیمات کلی سیستم
        var setting = await _context.Settings.GetApplicationSettings(cancellationToken);

        // ایجاد و برگرداندن پاسخ  
        return new GetManagerSMSPanelSettingsQueryResponse(setting.Values.ManagerSettings.SMSPanel);
    }
}
