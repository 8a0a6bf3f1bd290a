/*
 * Checks that payment registration on a bare MAUI builder wires up three things: the terminal
 * factory for each bank provider, a default receipt printer, and the reset callbacks the caller
 * supplies.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.MAUI.Extensions;
using Valtetec.Kiosk.Common.Payment.MAUI;
using Valtetec.Kiosk.Common.Payment.MAUI.Services;
using Valtetec.Kiosk.Payment.PcPos.Providers.Mellat;
using Valtetec.Kiosk.Payment.PcPos.Providers.Parsian;
using Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad;
using Valtetec.Kiosk.Payment.PcPos.Providers.Saman;

namespace Valtetec.Kiosk.Tests.CommonMaui;

/// <summary>
/// Joined to the Maui collection so it never runs alongside the shared headless app.
/// </summary>
[Collection("Maui")]
public sealed class PaymentRegistrationTests
{
    [Fact]
    public async Task RegisterPayment_builds_each_bank_terminal_and_runs_the_reset_handlers()
    {
        var resets = 0;
        var builder = MauiApp.CreateBuilder();
        // The configure callback adds one OnReset handler that counts its calls, so the reset
        // count shows how many times it ran.
        builder.RegisterValtetecMauiCommon().RegisterPayment((_, options) => options.OnReset += () => { resets++; return Task.CompletedTask; });
        await using var app = builder.Build();

        var factory = app.Services.GetRequiredService<IPosStrategyFactory>();
        // Only the provider type chooses the service class. The loopback IP just fills in a usable
        // configuration.
        IPosService Create(POSProviderTypes type) => factory.Create(new POSConfigurations { POSProviderType = type, IP = "127.0.0.1" });
        Assert.IsType<SamanService>(Create(POSProviderTypes.Saman));
        Assert.IsType<MellatService>(Create(POSProviderTypes.Mellat));
        Assert.IsType<ParsianService>(Create(POSProviderTypes.Parsian));
        Assert.IsType<PasargadService>(Create(POSProviderTypes.Pasargad));
        Assert.IsType<NoOpPaymentReceiptPrinter>(app.Services.GetRequiredService<IPaymentReceiptPrinter>());

        // One trigger runs the single registered handler once, which takes resets from 0 to 1.
        await app.Services.GetRequiredService<PaymentOptions>().TriggerResetAsync();
        Assert.Equal(1, resets);
    }
}
