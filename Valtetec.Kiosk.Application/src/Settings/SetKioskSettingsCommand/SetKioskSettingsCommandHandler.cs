/*
 * Replaces the stored kiosk settings with values mapped from the command while keeping the
 * existing token, then saves and reloads the options. If RegisterKiosk is set, it also registers
 * through the router's current service using the supplied credentials. The returned token is then
 * saved in a second SaveChangesAsync and the options are reloaded again.
 */
using MediatR;

using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.Extensions;
using Valtetec.Kiosk.Domain.Entities.Settings;

using Mapster;

using KioskSettings = Valtetec.Kiosk.Domain.Entities.Settings.KioskSettings;

namespace Valtetec.Kiosk.Application.Settings.SetKioskSettingsCommand;
internal record SetKioskSettingsCommandHandler(IOptionService options, IApplicationDbContext context, IApplicationServiceRouter router) : IRequestHandler<SetKioskSettingsCommand>
{
    public async Task Handle(SetKioskSettingsCommand request, CancellationToken cancellationToken)
    {
        var setting = await context.Settings.GetApplicationSettings(cancellationToken);
        // Kept so that the mapped replacement on the next line does not overwrite the existing
        // token; it is written back right after the mapping.
        TokenValues? tokenBackup = setting.Values.KioskSettings.Token;
        setting.Values.KioskSettings = request.Adapt<KioskSettings>();
        setting.Values.KioskSettings.Token = tokenBackup;

        context.Settings.Update(setting);
        await context.SaveChangesAsync(cancellationToken);
        await options.ReloadAsync();
        if (!request.RegisterKiosk)
            return;

        // If registration throws, the first save stands with the previous token.
        var token = await router.Current.RegisterKiosk(request.UserName, request.Password);
        setting.Values.KioskSettings.Token = token;
        await context.SaveChangesAsync(cancellationToken);
        // Reload again so the options see the saved token.
        await options.ReloadAsync();
    }


}
