/*
 * Builds a new printer configuration from the command's fields, stores it in the application
 * settings, saves it, and reloads the option service. The Enabled flag is never stored on its own;
 * it is folded into the provider type.
 */
using Valtetec.Kiosk.Application.Contracts;
using MediatR;
using Mapster;
using Valtetec.Kiosk.Application.Extensions;
using Valtetec.Kiosk.Common.Contracts.Print.Enums;
using Valtetec.Kiosk.Common.Contracts.Print.Models;

namespace Valtetec.Kiosk.Application.Settings.SetPrinterSettingsCommand;

public record SetPrinterSettingsCommand(bool Enabled, PrinterProviderType ProviderType,
    PrinterConnectionType ConnectionType, string IPAddress, int Port, string PrinterName, int PaperWidth, bool HasAutoCut) : IRequest;

internal sealed class SetPrinterSettingsCommandHandler : IRequestHandler<SetPrinterSettingsCommand>
{
    private IApplicationDbContext _context;
    private IOptionService _optionService;

    public SetPrinterSettingsCommandHandler(IApplicationDbContext context, IOptionService optionService)
    {
        _context = context;
        _optionService = optionService;
    }

    public async Task Handle(SetPrinterSettingsCommand request, CancellationToken cancellationToken)
    {
        var settings = await _context.Settings.GetApplicationSettings(cancellationToken);

        // A new object replaces the previous printer configuration entirely, so each call must
        // supply every field, not just the ones that changed.
        settings.Values.PrinterSettings = new PrinterConfigurations
        {
            ProviderType = request.Enabled ? request.ProviderType : PrinterProviderType.None,
            ConnectionType = request.ConnectionType,
            IPAddress = request.IPAddress,
            Port = request.Port,
            PrinterName = request.PrinterName,
            PaperWidth = request.PaperWidth,
            HasAutoCut = request.HasAutoCut
        };

        _context.Settings.Update(settings);
        await _context.SaveChangesAsync(cancellationToken);
        await _optionService.ReloadAsync(cancellationToken);
    }
}
