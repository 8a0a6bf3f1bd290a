/*
 * Loads the application settings entity, overwrites three ManagerSettings fields with the
 * command's values, and saves it. Other manager fields keep their loaded values. Unlike the
 * integration and kiosk settings handlers, it does not reload the option service after saving.
 */
using MediatR;

using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.Extensions;

namespace Valtetec.Kiosk.Application.Settings.SetAppearanceSettingsCommand;

internal sealed class SetAppearanceSettingsCommandHandler : IRequestHandler<SetAppearanceSettingsCommand>
{
    private readonly IApplicationDbContext _context;

    public SetAppearanceSettingsCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task Handle(SetAppearanceSettingsCommand request, CancellationToken cancellationToken)
    {
        var settings = await _context.Settings.GetApplicationSettings(cancellationToken);
        settings.Values.ManagerSettings.KioskName = request.KioskName;
        settings.Values.ManagerSettings.StartPage = request.StartPage;
        settings.Values.ManagerSettings.PrintReceiptMode = request.PrintReceiptMode;

        _context.Settings.Update(settings);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
