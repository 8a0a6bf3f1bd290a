/*
 * Defines a MediatR query with no parameters whose response carries a single flag, SMSPanel.
 */
using MediatR;

namespace Valtetec.Kiosk.Application.Settings.GetManagerSMSPanelSettingsQuery;

public record GetManagerSMSPanelSettingsQueryResponse(bool SMSPanel);

public record GetManagerSMSPanelSettingsQuery : IRequest<GetManagerSMSPanelSettingsQueryResponse>;
