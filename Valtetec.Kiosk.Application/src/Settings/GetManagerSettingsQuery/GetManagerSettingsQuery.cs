using MediatR;
using Microsoft.EntityFrameworkCore;
using Valtetec.Kiosk.Common.Contracts.Enums;

namespace Valtetec.Kiosk.Application.Settings.GetManagerSettingsQuery;
/// <summary>
/// The image fields carry the paths the handler resolves through file storage, not the stored
/// values.
/// </summary>
public record GetManagerSettingsQueryResponse(bool CashPayment, string KioskName, bool SMSPanel, bool StartPage, int SyncTime, string TemplateColor, string ScreenSaverImage, string StartPageImage, string BackgroundImage, LanguageType Language, PriceUnitType PriceUnit, PrintReceiptMode PrintReceiptMode);
/// <summary>
/// Declares the parameterless manager settings query; its response gathers the kiosk's
/// manager-level settings into one record.
/// </summary>
public class GetManagerSettingsQuery : IRequest<GetManagerSettingsQueryResponse>
{
}
