/*
 * Builds the manager settings response in one pass. Handle loads the application settings without
 * change tracking and takes their ManagerSettings part. It passes each of the three image fields
 * through ProcessImage to turn stored values into paths from IFileStorage. Every other field is
 * copied into the response record unchanged.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.Extensions;

namespace Valtetec.Kiosk.Application.Settings.GetManagerSettingsQuery;

internal class GetManagerSettingsQueryHandler : IRequestHandler<GetManagerSettingsQuery, GetManagerSettingsQueryResponse>
{
    private IApplicationDbContext _context;
    private IFileStorage _storage;
    public GetManagerSettingsQueryHandler(IApplicationDbContext context, IFileStorage storage)
    {
        _context = context;
        _storage = storage;
    }

    /// <summary>
    /// A null or empty stored value yields null, so storage is never asked to resolve an empty key;
    /// for example, an empty BackgroundImage reaches the response as null.
    /// </summary>
    private string? ProcessImage(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        // مستقیم از فایل استوریج مسیر فایل را درخواست می‌کنیم
        return _storage.GetPath(path);

    }

    /// <summary>
    /// AsNoTracking keeps EF Core from tracking the loaded settings entity, since this handler only
    /// reads and maps it.
    /// </summary>
    public async Task<GetManagerSettingsQueryResponse> Handle(GetManagerSettingsQuery request, CancellationToken cancellationToken)
    {
        // دریافت تنظیمات کلی سیستم
        var setting = await _context.Settings
            .AsNoTracking()
            .GetApplicationSettings(cancellationToken);

        // The response constructor below is positional, so its argument order must match the
        // record, with the three resolved paths in the ScreenSaverImage, StartPageImage and
        // BackgroundImage slots.
        var managerSettings = setting.Values.ManagerSettings;


        // تبدیل تصاویر به مسیرهای قابل دسترس
        var screenSavePath = ProcessImage(managerSettings.ScreenSaverImage);
        var startPagePath = ProcessImage(managerSettings.StartPageImage);
        var backgroundPath = ProcessImage(managerSettings.BackgroundImage);


        // ایجاد و برگرداندن پاسخ
        return new GetManagerSettingsQueryResponse(
                managerSettings.CashPayment,
                managerSettings.KioskName,
                managerSettings.SMSPanel,
                managerSettings.StartPage,
                managerSettings.SyncTime,
                managerSettings.TemplateColor,
                screenSavePath,
                startPagePath,
                backgroundPath,
                managerSettings.Language,
                managerSettings.PriceUnit,
                managerSettings.PrintReceiptMode);

    }
}
