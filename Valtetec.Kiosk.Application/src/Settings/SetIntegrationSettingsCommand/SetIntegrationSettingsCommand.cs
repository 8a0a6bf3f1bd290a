/*
 * MediatR command with no result, carrying one complete integration configuration object.
 */
using MediatR;

using Valtetec.Kiosk.Common.Contracts.Integrations.Models;

namespace Valtetec.Kiosk.Application.Settings.SetIntegrationSettingsCommand;
public record SetIntegrationSettingsCommand(IntegrationConfigurations Configurations) : IRequest;
