/*
 * Replaces the schedule settings with values mapped from the command, then saves the application
 * settings. No option reload follows the save.
 */
using Valtetec.Kiosk.Application.Contracts;
using MediatR;
using Mapster;
using Valtetec.Kiosk.Domain.Entities.Settings;
using Valtetec.Kiosk.Application.Extensions;
using Microsoft.EntityFrameworkCore;

namespace Valtetec.Kiosk.Application.Settings.SetSchedulesSettingsCommand;

/// <summary>
/// Every time parameter defaults to 0, so an omitted value is saved as 0 rather than keeping the
/// previously stored setting.
/// </summary>
public record SetSchedulesSettingsCommand(int PopupTime = 0, int ReturnTime = 0, int ScreenSaverStartTime = 0, int RestartTime = 0) : IRequest;

internal class SetSchedulesSettingsCommandHandler : IRequestHandler<SetSchedulesSettingsCommand>
{
    private IApplicationDbContext _context;

    public SetSchedulesSettingsCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task Handle(SetSchedulesSettingsCommand request, CancellationToken cancellationToken)
    {
        var settings = await _context.Settings.GetApplicationSettings(cancellationToken);
        // Adapt maps the command's properties onto a new SchedulesSettings instance. Any custom
        // mapping picked up by the startup assembly scan applies here.
        var schedules = request.Adapt<SchedulesSettings>();
        settings.Values.SchedulesSettings = schedules;

        _context.Settings.Update(settings);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
