/*
 * Replaces the stored integration configuration with the command's object, saves the settings
 * entity, and then reloads the option service. The reload comes after SaveChangesAsync, so the
 * options are rebuilt only once the new values are persisted. If saving throws, no reload happens.
 */
using MediatR;

using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.Extensions;

namespace Valtetec.Kiosk.Application.Settings.SetIntegrationSettingsCommand;

internal sealed class SetIntegrationSettingsCommandHandler : IRequestHandler<SetIntegrationSettingsCommand>
{
    private IApplicationDbContext _context;
    private IOptionService _optionService;
    public SetIntegrationSettingsCommandHandler(
        IApplicationDbContext context,
        IOptionService optionService)
    {
        _context = context;
        _optionService = optionService;
    }

    public async Task Handle(SetIntegrationSettingsCommand request, CancellationToken cancellationToken)
    {
        var settings = await _context.Settings.GetApplicationSettings(cancellationToken);
        // The section is replaced as one object, and nothing from the previous configuration is
        // merged in.
        settings.Values.IntegrationSettings = request.Configurations;
        _context.Settings.Update(settings);
        await _context.SaveChangesAsync(cancellationToken);
        await _optionService.ReloadAsync(cancellationToken);
    }

}
