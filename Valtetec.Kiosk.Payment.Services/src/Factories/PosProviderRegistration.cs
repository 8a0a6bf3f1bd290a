/*
 * Binds a provider type to a display name and a delegate that builds its IPosService from the
 * container and a POS configuration.
 */
using System;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Payment.Services.Factories;

public sealed record PosProviderRegistration
{
    public required POSProviderTypes ProviderType { get; init; }

    public required string ProviderName { get; init; }

    public required Func<IServiceProvider, POSConfigurations, IPosService> CreateService { get; init; }
}
