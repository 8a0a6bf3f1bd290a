/*
 * Carries no data; sending it through MediatR yields a GetPrinterSettingsQueryResponse.
 */
using MediatR;

namespace Valtetec.Kiosk.Application.Settings.GetPrinterSettingsQuery;
public record GetPrinterSettingsQuery : IRequest<GetPrinterSettingsQueryResponse>;
