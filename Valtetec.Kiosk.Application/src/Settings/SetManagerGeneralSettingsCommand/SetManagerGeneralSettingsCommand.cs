/*
 * Loads the stored application settings, applies the general manager options through
 * UpdateGeneralSettings, then passes the settings to Update and saves them in one call.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.Extensions;
using Valtetec.Kiosk.Common.Contracts.Enums;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valtetec.Kiosk.Application.Settings.SetManagerGeneralSettingsCommand
{
    /// <summary>
    /// SyncTime, KioskName and the enums are not checked here; they are handed unchanged to
    /// UpdateGeneralSettings.
    /// </summary>
    public record SetManagerGeneralSettingsCommand(bool CashPayment, string KioskName, int SyncTime, PriceUnitType PriceUnit, LanguageType Language) : IRequest;
    internal class SetManagerGeneralSettingsCommandHandler : IRequestHandler<SetManagerGeneralSettingsCommand>
    {
        private IApplicationDbContext context;

        public SetManagerGeneralSettingsCommandHandler(IApplicationDbContext context)
        {
            this.context = context;
        }
        public async Task Handle(SetManagerGeneralSettingsCommand request, CancellationToken cancellationToken)
        {
            var settings = await context.Settings.GetApplicationSettings(cancellationToken);
            settings.Values.ManagerSettings.UpdateGeneralSettings(request.CashPayment, request.KioskName, request.SyncTime, request.PriceUnit, request.Language);
            // This follows the same load, modify, Update, save order as the appearance handler.
            context.Settings.Update(settings);
            await context.SaveChangesAsync(cancellationToken);
        }
    }
}
