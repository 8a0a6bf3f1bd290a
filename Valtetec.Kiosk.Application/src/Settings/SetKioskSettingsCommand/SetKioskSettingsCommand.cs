/*
 * Defines the MediatR request that carries the kiosk type, the management software type, a base
 * URL and credentials, with RegisterKiosk defaulting to true when omitted.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.Extensions;
using Valtetec.Kiosk.Common.Contracts.Enums;

namespace Valtetec.Kiosk.Application.Settings.SetKioskSettingsCommand
{
    public record SetKioskSettingsCommand(KioskType KioskType, ManagementSoftwareType ManagementSoftwareType, string BaseUrl, string UserName, string Password, bool RegisterKiosk = true) : IRequest;
}
