/*
 * Handles a command that switches the manager SMS panel setting. The handler loads the stored
 * application settings, lets the manager settings object apply the new flag through its own update
 * method, then marks the settings entity modified and saves it.
 */
using Valtetec.Kiosk.Application.Contracts;
using MediatR;
using Mapster;
using Valtetec.Kiosk.Application.Extensions;
using Valtetec.Kiosk.Domain.Entities.Settings;

namespace Valtetec.Kiosk.Application.Settings.SetManagerSMSPanelSettingsCommand;

public record SetManagerSMSPanelSettingsCommand(bool SmsPanel) : IRequest;

internal class SetManagerSMSPanelSettingsCommandHandler : IRequestHandler<SetManagerSMSPanelSettingsCommand>
{
    private IApplicationDbContext _context;

    public SetManagerSMSPanelSettingsCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task Handle(SetManagerSMSPanelSettingsCommand request, CancellationToken cancellationToken)
    {
        var settings = await _context.Settings.GetApplicationSettings(cancellationToken);

        settings.Values.ManagerSettings.UpdateSMSPanelSettings(request.SmsPanel);

        // Update marks the settings entity modified before SaveChangesAsync writes it. Unlike the
        // printer and POS handlers, no option reload follows here.
        _context.Settings.Update(settings);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
