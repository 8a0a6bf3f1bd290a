/*
 * MediatR request carrying kiosk settings, answered with the bool result of a ping.
 */
using MediatR;

using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.DTOs.Settings;

namespace Valtetec.Kiosk.Application.Settings.PingQuery;
public record PingQuery(KioskSettingsDto KioskSettings) : IRequest<bool>;
