/*
 * Declares the parameterless POS settings query, answered directly with a POSConfigurations value.
 */
using MediatR;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Application.Settings.GetPOSSettingsQuery;

public record GetPOSSettingsQuery : IRequest<POSConfigurations>;
