/*
 * Checks connectivity with settings from the request: it applies them to the option service's
 * settings, then pings through the router's current service, and reloads the options in every
 * outcome.
 */
using MediatR;

using Valtetec.Kiosk.Application.Contracts;

namespace Valtetec.Kiosk.Application.Settings.PingQuery;
public record PingQueryHandler(IOptionService Options, IApplicationServiceRouter ServiceRouter) : IRequestHandler<PingQuery, bool>
{
    public async Task<bool> Handle(PingQuery request, CancellationToken cancellationToken)
    {
        try
        {
            Options.Settings.UpdateKioskSetting(request.KioskSettings);

            return await ServiceRouter.Current.PingAsync();
        }
        catch
        {
            // Any exception, from applying the settings or from the ping, is returned as false.
            return false;
        }
        finally
        {
            await Options.ReloadAsync(cancellationToken);
        }
    }
}
