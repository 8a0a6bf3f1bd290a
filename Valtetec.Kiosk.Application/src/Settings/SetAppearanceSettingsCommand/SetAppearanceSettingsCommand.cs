/*
 * MediatR command with no result, carrying a kiosk name, a start-page flag and a receipt-printing
 * mode.
 */
using MediatR;

using Valtetec.Kiosk.Common.Contracts.Enums;

namespace Valtetec.Kiosk.Application.Settings.SetAppearanceSettingsCommand;
public record SetAppearanceSettingsCommand(string KioskName, bool StartPage, PrintReceiptMode PrintReceiptMode) : IRequest;
