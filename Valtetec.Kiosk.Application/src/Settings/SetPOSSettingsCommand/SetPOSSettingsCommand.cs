/*
 * Replaces the stored POS configuration with the one carried by the command, saves the application
 * settings, and then asks the option service to reload.
 */
using MediatR;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Application.Extensions;

namespace Valtetec.Kiosk.Application.Settings.SetPOSSettingsCommand;


public record SetPOSSettingsCommand(POSConfigurations Configurations) : IRequest;

internal sealed class SetPOSSettingsCommandHandler : IRequestHandler<SetPOSSettingsCommand>
{
    private Contracts.IApplicationDbContext _context;
    private Contracts.IOptionService _optionService;

    public SetPOSSettingsCommandHandler(Contracts.IApplicationDbContext context, Contracts.IOptionService optionService)
    {
        _context = context;
        _optionService = optionService;
    }

    public async Task Handle(SetPOSSettingsCommand request, CancellationToken cancellationToken)
    {
        var settings = await _context.Settings.GetApplicationSettings(cancellationToken);

        // The whole POSSettings object is swapped rather than merged, so any field the caller
        // leaves unset replaces the stored value.
        settings.Values.POSSettings = request.Configurations;

        _context.Settings.Update(settings);
        await _context.SaveChangesAsync(cancellationToken);
        // The reload is awaited only after the save completes. If SaveChangesAsync throws, the
        // reload is skipped.
        await _optionService.ReloadAsync(cancellationToken);
    }
}
