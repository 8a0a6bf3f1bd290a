using Microsoft.Extensions.DependencyInjection;
using PcPosTerminal;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Payment.PcPos.Providers.Mellat;
using Valtetec.Kiosk.Payment.PcPos.Providers.Mellat.Messages;
using Valtetec.Kiosk.Payment.PcPos.Providers.Parsian;
using Valtetec.Kiosk.Payment.PcPos.Providers.Parsian.Messages;
using Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad;
using Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad.Messages;
using Valtetec.Kiosk.Payment.PcPos.Providers.Saman;
using Valtetec.Kiosk.Payment.PcPos.Providers.Saman.Messages;
using Valtetec.Kiosk.Payment.Services.Extensions;
using Valtetec.Kiosk.Tests.Application;

namespace Valtetec.Kiosk.Tests.Payment;

/// <summary>Each job through IPosServiceManager, wired as Valtetec.Kiosk.Common.Payment.MAUI registers it, against the loopback terminal stand-in.</summary>
public sealed class PosTerminalJobsTests : IDisposable
{
    private readonly List<IDisposable> _started = [];

    public void Dispose()
    {
        foreach (var item in _started) item.Dispose();
    }

    private async Task<(IPosServiceManager Manager, PcPosTerminalStandIn Terminal)> StartAsync(
        POSProviderTypes type, string? decline = null, int cardDelayMs = 0, bool twoStep = false, int? port = null)
    {
        var terminal = new PcPosTerminalStandIn(type <= POSProviderTypes.Pasargad ? type.ToString() : "Saman", 0, decline, cardDelayMs);
        _started.Add(terminal);
        terminal.Start();

        var services = new ServiceCollection().AddLogging();
        services.AddValtetecPaymentServices(options => options
            .AddProvider(POSProviderTypes.Saman, "Saman PcPos", (sp, config) => ActivatorUtilities.CreateInstance<SamanService>(sp, config))
            .AddProvider(POSProviderTypes.Parsian, "Parsian PcPos", (sp, config) => ActivatorUtilities.CreateInstance<ParsianService>(sp, config))
            .AddProvider(POSProviderTypes.Pasargad, "Pasargad PcPos", (sp, config) => ActivatorUtilities.CreateInstance<PasargadService>(sp, config))
            .AddProvider(POSProviderTypes.Mellat, "Mellat PcPos", (sp, config) => ActivatorUtilities.CreateInstance<MellatService>(sp, config)));
        var provider = services.BuildServiceProvider();
        _started.Add(provider);

        var manager = provider.GetRequiredService<IPosServiceManager>();
        await manager.InitializeAsync(new POSConfigurations
        {
            POSProviderType = type,
            IP = "127.0.0.1",
            Port = port ?? terminal.Port,
            CaptureMode = twoStep ? PaymentCaptureMode.TwoStepExplicitConfirm : PaymentCaptureMode.OneStepImmediateCapture,
            ConfirmationTimeoutSeconds = twoStep ? 30 : null,
        });
        return (manager, terminal);
    }

    private static POSRequest Sale(string amount = "15000") => new() { Amounts = [amount], LocalTransactionId = "T1" };

    private static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    private static bool Saw(PcPosTerminalStandIn terminal, string request)
    {
        lock (terminal.Requests) return terminal.Requests.Contains(request);
    }

    [Theory]
    [InlineData(POSProviderTypes.Saman)]
    [InlineData(POSProviderTypes.Parsian)]
    [InlineData(POSProviderTypes.Pasargad)]
    [InlineData(POSProviderTypes.Mellat)]
    public async Task Sale_is_approved_with_amount_rrn_trace_and_card(POSProviderTypes type)
    {
        var (manager, terminal) = await StartAsync(type);

        var response = await manager.DoPaymentAsync(Sale());

        Assert.Equal(0, response.ResponseCode);
        Assert.Equal(15000m, response.Price);
        Assert.Matches("^[0-9]{12}$", response.RefNumberOrRRN);
        Assert.Matches("^[0-9]{6}$", response.ResNumberOrTraceNumber);
        Assert.False(string.IsNullOrEmpty(response.CardNumber));
        Assert.True(Saw(terminal, "sale 15000"));
    }

    [Theory]
    [InlineData(POSProviderTypes.Saman)]
    [InlineData(POSProviderTypes.Parsian)]
    [InlineData(POSProviderTypes.Pasargad)]
    [InlineData(POSProviderTypes.Mellat)]
    public async Task Sale_is_declined_with_the_providers_code_and_texts(POSProviderTypes type)
    {
        var (manager, _) = await StartAsync(type, decline: "51");

        var response = await manager.DoPaymentAsync(Sale());

        var (persian, english) = type switch
        {
            POSProviderTypes.Saman => SamanErrorTranslator.GetMessage(51),
            POSProviderTypes.Parsian => ParsianErrorTranslator.GetMessage(51),
            POSProviderTypes.Pasargad => PasargadErrorTranslator.GetMessage(51),
            _ => MellatErrorTranslator.GetMessage(51),
        };
        Assert.Equal(51, response.ResponseCode);
        Assert.Equal(persian, response.ResponsePersian);
        Assert.Equal(english, response.ResponseEnglish);
    }

    [Theory]
    [InlineData(POSProviderTypes.Saman)]
    [InlineData(POSProviderTypes.Pasargad)]
    [InlineData(POSProviderTypes.Mellat)]
    public async Task Two_step_sale_is_confirmed_then_another_is_reversed(POSProviderTypes type)
    {
        var (manager, terminal) = await StartAsync(type, twoStep: true);

        var first = await manager.DoPaymentAsync(Sale());
        Assert.Equal(0, first.ResponseCode);
        await manager.FinalizePaymentAsync(first.RefNumberOrRRN!, true);
        await Eventually(() => Saw(terminal, "confirm"));

        var second = await manager.DoPaymentAsync(Sale());
        Assert.Equal(0, second.ResponseCode);
        await manager.FinalizePaymentAsync(second.RefNumberOrRRN!, false);
        await Eventually(() => Saw(terminal, "reverse"));
    }

    [Fact]
    public async Task Mellat_finalize_the_terminal_answers_with_an_error_fails()
    {
        var (manager, _) = await StartAsync(POSProviderTypes.Mellat, decline: "51", twoStep: true);
        var sale = await manager.DoPaymentAsync(Sale());

        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.FinalizePaymentAsync(sale.RefNumberOrRRN!, true));
    }

    [Fact]
    public async Task Parsian_sale_is_reversed()
    {
        var (manager, terminal) = await StartAsync(POSProviderTypes.Parsian);

        var sale = await manager.DoPaymentAsync(Sale());
        await manager.FinalizePaymentAsync(sale.RefNumberOrRRN!, false);

        Assert.True(Saw(terminal, "reverse"));
    }

    [Theory]
    [InlineData(POSProviderTypes.Saman, "dispose")]
    [InlineData(POSProviderTypes.Pasargad, "cancel")]
    public async Task Cancel_while_the_terminal_waits_for_the_card(POSProviderTypes type, string terminalSees)
    {
        var (manager, terminal) = await StartAsync(type, cardDelayMs: 20000);
        var waiting = new TaskCompletionSource();
        var stages = new List<PosOperationStage>();
        manager.OperationStageChanged += (_, e) => { lock (stages) stages.Add(e.Stage); if (e.Stage == PosOperationStage.WaitingForCard) waiting.TrySetResult(); };

        var sale = manager.DoPaymentAsync(Sale());
        Assert.True(await terminal.CardWaits.WaitAsync(5000));
        await waiting.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.True(await manager.CancelCurrentOperationAsync(PaymentCancelReason.UserPressedBackBeforeCardSwipe));
        var response = await sale.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.NotEqual(0, response.ResponseCode);
        await Eventually(() => Saw(terminal, terminalSees));
        // The cancelled wait is a cancellation, not a lost answer that needs an inquiry.
        lock (stages) Assert.DoesNotContain(PosOperationStage.Uncertain, stages);
    }

    [Theory]
    [InlineData(POSProviderTypes.Saman)]
    [InlineData(POSProviderTypes.Parsian)]
    [InlineData(POSProviderTypes.Pasargad)]
    [InlineData(POSProviderTypes.Mellat)]
    public async Task Inquiry_returns_the_last_transaction(POSProviderTypes type)
    {
        var (manager, _) = await StartAsync(type);
        var sale = await manager.DoPaymentAsync(Sale());

        var inquiry = await manager.InquiryAsync(new InquiryRequest { RefNumberOrRRN = sale.RefNumberOrRRN!, TraceNumber = sale.ResNumberOrTraceNumber });

        Assert.Equal(0, inquiry.ResponseCode);
        Assert.Equal(sale.RefNumberOrRRN, inquiry.RefNumberOrRRN);
    }

    [Theory]
    [InlineData(POSProviderTypes.Saman)]
    [InlineData(POSProviderTypes.Parsian)]
    [InlineData(POSProviderTypes.Pasargad)]
    public async Task Reset_leaves_the_provider_ready_for_the_next_sale(POSProviderTypes type)
    {
        var (manager, _) = await StartAsync(type);

        Assert.True(await manager.ResetProviderStateAsync(PosResetReason.BeforeStartingNewPayment));
        Assert.Equal(0, (await manager.DoPaymentAsync(Sale())).ResponseCode);
    }

    [Fact]
    public async Task Unreachable_terminal_fails_the_sale_with_a_connection_code()
    {
        var (manager, terminal) = await StartAsync(POSProviderTypes.Saman, port: KioskHost.FreePort());

        var response = await manager.DoPaymentAsync(Sale());

        Assert.Equal(3, response.ResponseCode);
        Assert.Empty(terminal.Requests);
    }

    [Fact]
    public async Task Invalid_request_is_rejected_before_the_terminal()
    {
        var (manager, terminal) = await StartAsync(POSProviderTypes.Pasargad);

        var response = await manager.DoPaymentAsync(Sale("0"));

        Assert.Equal(-10, response.ResponseCode);
        Assert.Empty(terminal.Requests);
    }

    [Fact]
    public async Task Unregistered_provider_leaves_the_manager_not_configured()
    {
        var (manager, _) = await StartAsync(POSProviderTypes.SepSmartPos);

        var response = await manager.DoPaymentAsync(Sale());

        Assert.Equal(-1, response.ResponseCode);
    }
}
