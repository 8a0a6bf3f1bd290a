using System.Reflection;
using MediatR;
using Payment.Services.Flow;
using Payment.Services.Printing;
using Payment.Services.Scanner;
using PcPosTerminal;
using Valtetec.Kiosk.Application.Settings.GetManagerSettingsQuery;
using Valtetec.Kiosk.Application.Settings.SetIntegrationSettingsCommand;
using Valtetec.Kiosk.Application.Settings.SetManagerGeneralSettingsCommand;
using Valtetec.Kiosk.Application.Settings.SetPOSSettingsCommand;
using Valtetec.Kiosk.Application.Settings.SetPrinterSettingsCommand;
using Valtetec.Kiosk.Application.Settings.SetSchedulesSettingsCommand;
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Common.Contracts.Integrations.Enums;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.Contracts.Print.Enums;
using Valtetec.Kiosk.Common.Contracts.Print.Models.Document;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Tests.Print;

namespace Valtetec.Kiosk.Tests.PaymentApp;

/// <summary>A customer's visit in the app, with the terminal, printer and integration stand-ins.</summary>
[Collection("PaymentApp")]
public sealed class PaymentAppVisitTests(PaymentAppFixture app) : IDisposable
{
    /// <summary>
    /// Listens on a loopback port the system picks. SetUpAsync sends Port in the printer settings.
    /// </summary>
    private readonly RecordingPrinter _printer = new();
    private PcPosTerminalStandIn? _terminal;

    public void Dispose()
    {
        _printer.Dispose();
        _terminal?.Dispose();
    }

    /// <summary>
    /// The Test provider reads its scenario and payable amount from AdditionalSettings. The amount
    /// is a string, so the rounding test can pass "1234.5".
    /// </summary>
    private static IntegrationConfigurations TestIntegration(string scenario = "Success", string amount = "100000") => new()
    {
        ProviderType = IntegrationProviderType.Test,
        AdditionalSettings = new() { ["TestScenario"] = scenario, ["TestPayableAmount"] = amount }
    };

    private static IntegrationConfigurations Ralvivel(int port) => new()
    {
        ProviderType = IntegrationProviderType.Ralvivel, ApiBaseUrl = "http://127.0.0.1", ApiPort = port,
        ApiUsername = "kiosk", ApiPassword = "secret", AdditionalSettings = new() { ["UserId"] = "7", ["BankId"] = "3" }
    };

    /// <summary>Settings pointed at the stand-ins as a technician saves them, then the kiosk back on the scanning page.</summary>
    private async Task SetUpAsync(IntegrationConfigurations integration, string? decline = null, int cardDelayMs = 0,
        PaymentCaptureMode capture = PaymentCaptureMode.OneStepImmediateCapture, bool printer = true, PriceUnitType unit = PriceUnitType.RIAL)
    {
        // A new terminal for each setup. The decline and card delay arguments shape how it
        // answers: the declined test passes "51" and expects the failure page, and the inactivity
        // test keeps a card wait open for 30 s.
        _terminal = new PcPosTerminalStandIn("Saman", 0, decline, cardDelayMs);
        _terminal.Start();
        var mediator = app.Get<ISender>();
        await mediator.Send(new SetPOSSettingsCommand(new POSConfigurations
        {
            POSProviderType = POSProviderTypes.Saman, IP = "127.0.0.1", Port = _terminal.Port, CaptureMode = capture, ConfirmationTimeoutSeconds = 30
        }));
        await mediator.Send(new SetPrinterSettingsCommand(printer, PrinterProviderType.MJ8330, PrinterConnectionType.TcpIp,
            "127.0.0.1", _printer.Port, "", 576, true));
        await mediator.Send(new SetIntegrationSettingsCommand(integration));
        await mediator.Send(new SetSchedulesSettingsCommand(ReturnTime: 1));
        var manager = await mediator.Send(new GetManagerSettingsQuery());
        // Re-saves the manager's general settings unchanged apart from the price unit. This is how
        // the Toman case changes the shown unit.
        await mediator.Send(new SetManagerGeneralSettingsCommand(manager.CashPayment, manager.KioskName, manager.SyncTime, unit, manager.Language));
        await app.SetStartPageAsync(false);
        // The reset runs on the platform's thread. Because the start page was just set to
        // scanning, the app should land on the scanning page, which ScanningAsync then asserts.
        await app.Platform.RunAsync(() => app.Get<IPaymentAppResetService>().ResetAsync());
        await ScanningAsync();
    }

    /// <summary>The scanning page, once it has taken the scanner again.</summary>
    private async Task ScanningAsync()
    {
        Assert.Equal("BarcodeScanningPage", await app.PageAsync("BarcodeScanningPage"));
        var scanner = app.Get<IBarcodeScannerInput>();
        for (var waited = 0; scanner.Mode != BarcodeScannerInputMode.Capture && waited < 3000; waited += 20)
            await Task.Delay(20);
        // Unlike the start tests' wait, this one fails the test when the scanner never returns to
        // Capture within about 3 s.
        Assert.Equal(BarcodeScannerInputMode.Capture, scanner.Mode);
    }

    private async Task<string> TapAsync(string command, string page)
    {
        await app.Screen.TapAsync(command, null);
        Assert.Equal(page, await app.PageAsync(page));
        return await app.Screen.DescribeAsync();
    }

    private async Task<string> ScanAsync(string barcode, string page = "PriceConfirmationPage")
    {
        await app.Screen.ScanAsync(barcode);
        Assert.Equal(page, await app.PageAsync(page));
        return await app.Screen.DescribeAsync();
    }

    /// <summary>The page's inactivity time runs out (its own timer, fired at once).</summary>
    private Task TimeOutAsync() => app.Platform.RunAsync(async () =>
    {
        // The current page's view model must derive from a closed TimedBaseViewModel<T>. The loop
        // climbs the base types until it reaches that generic base.
        var vm = PaymentHost.Screen.CurrentPage!.BindingContext;
        var timed = vm.GetType();
        while (!(timed.IsGenericType && timed.GetGenericTypeDefinition() == typeof(TimedBaseViewModel<>)))
            timed = timed.BaseType!;
        // The timeout handler is non-public, so it is looked up on the base type that declares it
        // and invoked by reflection. The returned Task is awaited, so the test resumes only after
        // the page has handled the timeout.
        await (Task)timed.GetMethod("HandleInactivityTimeoutAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, null)!;
    });

    /// <summary>
    /// Copies the terminal's request log under the list's own lock, so enumeration does not race
    /// any writer that takes the same lock.
    /// </summary>
    private List<string> Requests() { lock (_terminal!.Requests) return [.. _terminal.Requests]; }

    private async Task SucceedAndResetAsync()
    {
        Assert.Equal("PaymentSuccessPage", await app.PageAsync("PaymentSuccessPage"));
        // Waits until the printer has received those three bytes anywhere. PrintTests' Cut
        // sequence ends with them too, so this marks that a receipt went out. The timeout then
        // sends the success page back to scanning, and the session must no longer hold an order.
        await _printer.WaitForAsync(data => data.AsSpan().IndexOf(new byte[] { 0x1D, 0x56, 0x41 }) >= 0);
        await TimeOutAsync();
        await ScanningAsync();
        Assert.Null(app.Get<IPaymentFlowSession>().CurrentOrder);
    }

    [Fact]
    public async Task Visit_scans_confirms_pays_prints_the_receipt_and_resets()
    {
        await SetUpAsync(TestIntegration());
        Assert.Contains("PayableAmount = 100,000 ریال", await ScanAsync("12345678"));
        await app.Screen.TapAsync("ConfirmPayment", null);
        await SucceedAndResetAsync();
        // Only one sale request, carrying the scenario's 100000, reaches the terminal for a single
        // confirm.
        Assert.Equal(["sale 100000"], Requests().Where(r => r.StartsWith("sale")));
    }

    [Fact]
    public async Task Ralvivel_orders_are_fetched_and_unknown_paid_or_unreachable_ones_keep_scanning()
    {
        // Takes a free loopback port and releases it at once. Nothing listens there yet, so the
        // first scan meets an unreachable API.
        var port = PortOf(new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0));
        await SetUpAsync(Ralvivel(port));
        // An unreachable API still yields a non-empty status message, and the page stays on
        // scanning.
        Assert.NotEqual("", await RefusedAsync("RX100001"));

        var orders = Path.GetTempFileName();
        File.WriteAllText(orders, """
            [{ "barcode": "RX100001", "id": "1", "amount": 250000, "patient": "x", "paid": false, "items": [] },
            { "barcode": "RX100002", "id": "2", "amount": 90000, "patient": "y", "paid": true, "items": [] }]
            """);
        // The server serves the orders file written above and checks the same user name and
        // password as the Ralvivel settings.
        using var api = RalvivelApiServer.Start(port, orders, "kiosk", "secret");
        Assert.NotEqual("", await RefusedAsync("RX999999"));
        // RX100002 is marked paid, so the scan is refused with the shown status text. An empty
        // scan is expected to show that same text.
        Assert.Contains("پرداخت شده", await RefusedAsync("RX100002"));
        Assert.Contains("پرداخت شده", await RefusedAsync(""));
        // RX100001 is unpaid with amount 250000, so it reaches the price page showing 250,000 in
        // rial.
        Assert.Contains("PayableAmount = 250,000 ریال", await ScanAsync("RX100001"));
        await app.Screen.TapAsync("ConfirmPayment", null);
        await SucceedAndResetAsync();
        File.Delete(orders);
    }

    /// <summary>A scan that finds no order to pay: the page's message, and the scanner takes the next scan.</summary>
    private async Task<string> RefusedAsync(string barcode)
    {
        await app.Screen.ScanAsync(barcode);
        await ScanningAsync();
        var session = app.Get<IPaymentFlowSession>();
        // After a refusal, the page, the session state name and the absent order are checked
        // together as one tuple.
        Assert.Equal(("BarcodeScanningPage", "Scanning", null), (await app.PageAsync("BarcodeScanningPage"), session.CurrentState.Name, session.CurrentOrder));
        // A null StatusMessage becomes "", so callers can assert on it as a string.
        return (await app.ViewModelAsync<global::Payment.ViewModels.Pages.BarcodeScanningPageViewModel>()).StatusMessage ?? "";
    }

    private static int PortOf(System.Net.Sockets.TcpListener listener)
    {
        listener.Start();
        // LocalEndpoint only carries the system-chosen port after Start, so it is read before
        // Stop.
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task Declined_payment_offers_try_again_and_never_mind()
    {
        await SetUpAsync(TestIntegration(), decline: "51");
        await ScanAsync("12345678");
        await app.Screen.TapAsync("ConfirmPayment", null);
        Assert.Equal("PaymentFailurePage", await app.PageAsync("PaymentFailurePage"));
        await app.Screen.TapAsync("TryAgain", null);
        // Try again sends a second sale. The loop waits up to about 3 s for it before asserting
        // that there are exactly two.
        for (var waited = 0; Requests().Count(r => r.StartsWith("sale")) < 2 && waited < 3000; waited += 20)
            await Task.Delay(20);
        Assert.Equal("PaymentFailurePage", await app.PageAsync("PaymentFailurePage"));
        Assert.Equal(2, Requests().Count(r => r.StartsWith("sale")));
        await app.Screen.TapAsync("NeverMind", null);
        await ScanningAsync();
        Assert.Null(app.Get<IPaymentFlowSession>().CurrentOrder);
    }

    [Fact]
    public async Task Cancel_on_the_price_page_clears_the_session()
    {
        await SetUpAsync(TestIntegration());
        await ScanAsync("12345678");
        await TapAsync("Cancel", "BarcodeScanningPage");
        Assert.Null(app.Get<IPaymentFlowSession>().CurrentOrder);
        // Cancelling on the price page must clear the order without ever sending a sale.
        Assert.DoesNotContain(Requests(), r => r.StartsWith("sale"));
    }

    [Fact]
    public async Task Inactivity_asks_to_continue_and_no_answer_resets_cancelling_the_waiting_terminal()
    {
        await SetUpAsync(TestIntegration(), cardDelayMs: 30000);
        var sheet = app.Get<ContinueSessionBottomSheetViewModel>();
        await ScanAsync("12345678");
        // The first timeout, on the price page, opens the continue sheet. Continue closes it and
        // keeps the same page.
        await TimeOutAsync();
        Assert.True(sheet.IsOpen);
        await app.Screen.TapAsync("Continue", null);
        Assert.False(sheet.IsOpen);
        Assert.Equal("PriceConfirmationPage", await app.PageAsync("PriceConfirmationPage"));

        await app.Screen.TapAsync("ConfirmPayment", null);
        Assert.True(await _terminal!.CardWaits.WaitAsync(5000));
        await TimeOutAsync();
        Assert.True(sheet.IsOpen);
        await ScanningAsync();
        // With the sheet left unanswered the app returns to scanning. The terminal should then see
        // the sale abandoned or cancelled, so the loop waits up to 3 s for "sale abandoned" and
        // then accepts either entry.
        for (var waited = 0; !Requests().Contains("sale abandoned") && waited < 3000; waited += 20)
            await Task.Delay(20);
        await Task.Delay(200);
        Assert.Equal("BarcodeScanningPage", await app.PageAsync("BarcodeScanningPage"));
        Assert.Contains(Requests(), r => r is "cancel" or "sale abandoned");
        Assert.Null(app.Get<IPaymentFlowSession>().CurrentOrder);
    }

    [Fact]
    public async Task Paid_but_not_posted_prints_a_cashier_receipt_with_its_reason()
    {
        await SetUpAsync(TestIntegration("PostFailure"));
        await ScanAsync("12345678");
        await app.Screen.TapAsync("ConfirmPayment", null);
        Assert.Equal("PaymentSuccessPage", await app.PageAsync("PaymentSuccessPage"));
        var session = app.Get<IPaymentFlowSession>();
        Assert.Equal(PaymentReceiptKind.CashierRequired, session.ReceiptKind);
        // Builds the receipt document the app would print and checks that one of its text elements
        // carries the session's cashier reason.
        var texts = (await app.Get<PaymentReceiptDocumentFactory>().CreateAsync(default)).Elements.OfType<TextElement>().Select(t => t.Text);
        Assert.Contains(texts, t => t.Contains(session.CashierReason!));
        await SucceedAndResetAsync();
    }

    [Theory]
    [InlineData("Success", "confirm", "PaymentSuccessPage")]
    [InlineData("PostFailure", "reverse", "PaymentFailurePage")]
    public async Task Two_step_capture_is_confirmed_after_posting_or_reversed_when_posting_fails(string scenario, string finalize, string page)
    {
        await SetUpAsync(TestIntegration(scenario), capture: PaymentCaptureMode.TwoStepExplicitConfirm);
        await ScanAsync("12345678");
        await app.Screen.TapAsync("ConfirmPayment", null);
        Assert.Equal(page, await app.PageAsync(page));
        // Looks only after the first sale request and takes the first "confirm" or "reverse".
        // Success must confirm, and a post failure must reverse.
        Assert.Equal(finalize, Requests().SkipWhile(r => !r.StartsWith("sale")).Skip(1).First(r => r is "confirm" or "reverse"));
        // A confirmed capture keeps a normal receipt, while a reversed one keeps none.
        Assert.Equal(finalize == "confirm" ? PaymentReceiptKind.Normal : PaymentReceiptKind.None, app.Get<IPaymentFlowSession>().ReceiptKind);
    }

    [Fact]
    public async Task Printer_set_to_none_sends_no_receipt_and_the_visit_still_resets()
    {
        await SetUpAsync(TestIntegration(), printer: false);
        await ScanAsync("12345678");
        await app.Screen.TapAsync("ConfirmPayment", null);
        Assert.Equal("PaymentSuccessPage", await app.PageAsync("PaymentSuccessPage"));
        await Task.Delay(300);
        await TimeOutAsync();
        await ScanningAsync();
        // With printing off, the printer receives not one byte, so WaitForAsync runs out its polls
        // and throws TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => _printer.WaitForAsync(data => data.Length > 0));
    }

    [Fact]
    public async Task Printer_that_dropped_the_connection_prints_the_next_receipt()
    {
        await SetUpAsync(TestIntegration());
        // Runs three visits. Before the middle one the printer closes every connection it holds.
        // The third visit must still reach the printer, so the app has to reconnect after the
        // drop.
        foreach (var visit in new[] { "printed", "dropped", "printed again" })
        {
            if (visit == "dropped")
                _printer.Drop();
            // Snapshots the bytes so far. The check below looks only past this length, so an
            // earlier receipt's bytes cannot satisfy it.
            var cuts = await _printer.WaitForAsync(_ => true);
            await ScanAsync("12345678");
            await app.Screen.TapAsync("ConfirmPayment", null);
            Assert.Equal("PaymentSuccessPage", await app.PageAsync("PaymentSuccessPage"));
            if (visit != "dropped")
                await _printer.WaitForAsync(data => data.Length > cuts.Length && data.AsSpan(cuts.Length).IndexOf(new byte[] { 0x1D, 0x56, 0x41 }) >= 0);
            else
                await Task.Delay(500);
            await TimeOutAsync();
            await ScanningAsync();
        }
    }

    [Fact]
    public async Task Amount_is_shown_in_the_managers_unit_on_both_pages_and_charged_rounded()
    {
        // Example: 1234.5 in Toman is shown as 1,235 on both the price and payment pages, and the
        // terminal is asked for "sale 1235". The 300 ms card delay keeps the payment page up long
        // enough to be described.
        await SetUpAsync(TestIntegration(amount: "1234.5"), cardDelayMs: 300, unit: PriceUnitType.TOMAN);
        Assert.Contains("PayableAmount = 1,235 تومان", await ScanAsync("12345678"));
        Assert.Contains("PayableAmount = 1,235 تومان", await TapAsync("ConfirmPayment", "PaymentPage"));
        await SucceedAndResetAsync();
        Assert.Contains("sale 1235", Requests());
    }

    [Fact]
    public async Task Start_skips_an_integration_set_to_none_or_a_malformed_address()
    {
        // Neither an integration set to None nor a Ralvivel address that is not a URL may stop the
        // restarted app from reaching the scanning page.
        foreach (var integration in new[] { new IntegrationConfigurations { ProviderType = IntegrationProviderType.None },
            new IntegrationConfigurations { ProviderType = IntegrationProviderType.Ralvivel, ApiBaseUrl = "not a url",
                ApiUsername = "kiosk", ApiPassword = "secret", AdditionalSettings = new() { ["UserId"] = "7", ["BankId"] = "3" } } })
        {
            await app.Get<ISender>().Send(new SetIntegrationSettingsCommand(integration));
            await app.SetStartPageAsync(false);
            await app.StartAsync();
            Assert.Equal("BarcodeScanningPage", await app.PageAsync("BarcodeScanningPage"));
        }
    }

    [Fact]
    public void Session_moves_through_its_states_and_keeps_only_what_each_step_allows()
    {
        // Uses the session directly, without the app.
        var session = new PaymentFlowSession();
        Assert.Equal("Idle", session.CurrentState.Name);
        session.StartBarcodeScanning();
        Assert.Equal("Scanning", session.CurrentState.Name);
        // The result's PayableAmount of 0 is not taken as the session amount, which stays null.
        // The order's own 5 is kept.
        session.CaptureFetchedOrder("A", new IntegrationFetchResult { IsSuccess = true, PayableAmount = 0, OrderDetails = new OrderDto { PayableAmount = 5 } });
        Assert.Equal(("OrderFetched", null, 5m), (session.CurrentState.Name, session.PayableAmount, session.CurrentOrder!.PayableAmount));
        session.CapturePosResponse(new POSResponse(), true);
        Assert.Equal("PosCompleted", session.CurrentState.Name);
        // For a normal receipt the reason passed in is dropped, and CashierReason stays null.
        session.SetReceiptDecision(PaymentReceiptKind.Normal, "ignored");
        Assert.Equal(("ReceiptDecided", null), (session.CurrentState.Name, session.CashierReason));
        // Capturing a new barcode clears the fetched order and the receipt decision of the
        // previous visit.
        session.CaptureBarcode("B");
        Assert.Equal(("BarcodeCaptured", "B", null, PaymentReceiptKind.None), (session.CurrentState.Name, session.Barcode, session.CurrentOrder, session.ReceiptKind));
        session.Reset();
        Assert.Equal(("Idle", null), (session.CurrentState.Name, session.Barcode));
    }
}
