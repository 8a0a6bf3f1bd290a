/*
 * Parameterless MediatR request and its response of four integer values, each defaulting to zero.
 */
using MediatR;

namespace Valtetec.Kiosk.Application.Settings.GetSchedulesSettingsQuery;
public record GetSchedulesSettingsQueryResponse(int PopupTime = 0, int ReturnTime = 0, int ScreenSaverStartTime = 0, int RestartTime = 0);
public record GetSchedulesSettingsQuery() : IRequest<GetSchedulesSettingsQueryResponse>;
