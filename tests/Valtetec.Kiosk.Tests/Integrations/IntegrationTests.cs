/*
 * Runs each pharmacy integration through IIntegrationServiceManager the way the kiosk would. The
 * providers are a scripted Test provider, two HTTP providers talking to local servers that serve
 * the order list below, and the Alrolia provider reading a SQLite database seeded from a schema
 * file. Each manager is built on its own service provider and initialised with a configuration
 * before use. Every provider and server started is tracked for disposal. Tests cover fetching an
 * order, posting a payment once, health checks, refusals, and masking identifiers for logs.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Valtetec.Kiosk.Common.Contracts.Integrations.Enums;
using Valtetec.Kiosk.Common.Contracts.Integrations.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Integrations.Pharmaceuticals.Extensions;
using Valtetec.Kiosk.Integrations.Pharmaceuticals.Internal;
using Valtetec.Kiosk.Tests.Application;

namespace Valtetec.Kiosk.Tests.Integrations;

public sealed class IntegrationTests : IDisposable
{
    /// <summary>
    /// Two orders per HTTP provider, each in the barcode style that provider accepts. One is an
    /// unpaid 250000 order with one line of 2 × 125000; the other is a paid 90000 order with no
    /// items.
    /// </summary>
    private const string Orders = """
        [ { "barcode": "RX100001", "id": "1001", "amount": 250000, "patient": "P1", "paid": false,
            "items": [ { "name": "D1", "quantity": 2, "price": 125000 } ] },
          { "barcode": "RX100002", "id": "1002", "amount": 90000, "patient": "P2", "paid": true, "items": [] },
          { "barcode": "5000123", "id": "5000123", "amount": 250000, "patient": "P1", "paid": false,
            "items": [ { "name": "D1", "quantity": 2, "price": 125000 } ] },
          { "barcode": "5000124", "id": "5000124", "amount": 90000, "patient": "P2", "paid": true, "items": [] } ]
        """;

    private readonly string _dir = Directory.CreateTempSubdirectory("kiosk-integrations").FullName;
    /// <summary>
    /// Service providers and local servers started by tests, all disposed together when the test
    /// ends.
    /// </summary>
    private readonly List<IDisposable> _started = [];

    public void Dispose()
    {
        _started.ForEach(d => d.Dispose());
        // Pooled SQLite connections are cleared first, because a pooled connection can keep
        // pharmacy.db open and block deleting the folder.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    private async Task<IIntegrationServiceManager> Manager(IntegrationConfigurations config)
    {
        // A new provider per call gives each manager its own state, so two managers act as two
        // separate kiosks.
        var provider = new ServiceCollection().AddLogging().AddValtetecIntegrations().BuildServiceProvider();
        _started.Add(provider);
        var manager = provider.GetRequiredService<IIntegrationServiceManager>();
        await manager.InitializeAsync(config);
        return manager;
    }

    private string OrdersFile()
    {
        var path = Path.Combine(_dir, "orders.json");
        File.WriteAllText(path, Orders);
        return path;
    }

    /// <summary>
    /// Connection settings for the HTTP providers: loopback at the given port with user kiosk.
    /// These match the servers' credentials unless another password is passed. UserId and BankId
    /// fill AdditionalSettings.
    /// </summary>
    private static IntegrationConfigurations Api(IntegrationProviderType type, int port, string password = "secret") => new()
    {
        ProviderType = type, ApiBaseUrl = "http://127.0.0.1", ApiPort = port, ApiUsername = "kiosk", ApiPassword = password,
        AdditionalSettings = new() { ["UserId"] = "u1", ["BankId"] = "b1" }
    };

    /// <summary>
    /// Writes the card and terminal results a POS would return onto the fetched order in place,
    /// then hands that same order back for posting.
    /// </summary>
    private static OrderDto Paid(IntegrationFetchResult fetch)
    {
        var order = fetch.OrderDetails!;
        (order.RRN, order.TraceNumber, order.TerminalId, order.CardNumber) = ("123456789012", "654321", "T1", "603799******1234");
        return order;
    }

    /// <summary>
    /// Columns are what each scenario should produce: fetch success, already paid, post success and
    /// health. For example, AlreadyPaid fails the fetch with IsAlreadyPaid set, yet still posts and
    /// reports healthy.
    /// </summary>
    [Theory]
    [InlineData("Success", true, false, true, true)]
    [InlineData("FetchFailure", false, false, true, true)]
    [InlineData("OrderNotFound", false, false, true, true)]
    [InlineData("AlreadyPaid", false, true, true, true)]
    [InlineData("PaymentRejected", true, false, false, true)]
    [InlineData("PostFailure", true, false, false, true)]
    [InlineData("Unhealthy", true, false, true, false)]
    public async Task Test_provider_follows_its_scenario(string scenario, bool fetched, bool alreadyPaid, bool posted, bool healthy)
    {
        var manager = await Manager(new() { ProviderType = IntegrationProviderType.Test, AdditionalSettings = new() { ["TestScenario"] = scenario } });

        var fetch = await manager.FetchDataAsync("ABC");
        Assert.Equal((fetched, alreadyPaid), (fetch.IsSuccess, fetch.IsAlreadyPaid));
        if (fetched)
            Assert.Equal((100000m, "TEST-ORDER-001"), (fetch.PayableAmount, fetch.OrderDetails!.OrderId));
        // The posted order is built fresh rather than taken from the fetch, so the post outcome
        // depends only on the scenario.
        Assert.Equal(posted, (await manager.PostPaymentAsync(new OrderDto { OrderId = "TEST-ORDER-001", Barcode = "ABC" })).IsSuccess);
        Assert.Equal(healthy, await manager.HealthCheckAsync());
    }

    [Fact]
    public async Task Provider_none_is_refused_and_nothing_runs_uninitialised()
    {
        var provider = new ServiceCollection().AddLogging().AddValtetecIntegrations().BuildServiceProvider();
        _started.Add(provider);
        var manager = provider.GetRequiredService<IIntegrationServiceManager>();

        // A default configuration is refused. Afterwards the never-initialised manager reports
        // failure from fetch and health instead of throwing.
        await Assert.ThrowsAsync<NotSupportedException>(() => manager.InitializeAsync(new IntegrationConfigurations()));
        Assert.False((await manager.FetchDataAsync("RX100001")).IsSuccess);
        Assert.False(await manager.HealthCheckAsync());
    }

    [Theory]
    [InlineData(IntegrationProviderType.Ralvivel)]
    [InlineData(IntegrationProviderType.ImenAfzar)]
    public async Task Api_provider_fetches_pays_once_and_reports_health(IntegrationProviderType type)
    {
        // Each test gets a fresh free port, so servers from different tests never collide.
        var port = KioskHost.FreePort();
        _started.Add(type == IntegrationProviderType.Ralvivel
            ? RalvivelApiServer.Start(port, OrdersFile(), "kiosk", "secret")
            : ImenAfzarApiServer.Start(port, OrdersFile(), "kiosk", "secret"));
        var (barcode, orderId) = type == IntegrationProviderType.Ralvivel ? ("RX100001", "1001") : ("5000123", "5000123");
        var kiosk = await Manager(Api(type, port));
        // Both managers fetch before either pays, so both see the order as unpaid. Only the server
        // can stop the second payment.
        var otherKiosk = await Manager(Api(type, port));

        Assert.True(await kiosk.HealthCheckAsync());
        var fetch = await kiosk.FetchDataAsync(barcode);
        var otherFetch = await otherKiosk.FetchDataAsync(barcode);
        Assert.True(fetch.IsSuccess, fetch.ErrorMessage);
        Assert.Equal((250000m, orderId), (fetch.PayableAmount, fetch.OrderDetails!.OrderId));
        // The printable barcode is the one that was scanned.
        Assert.Equal(barcode, fetch.PrintableData!.BarcodeToPrint);

        var post = await kiosk.PostPaymentAsync(Paid(fetch));
        Assert.True(post.IsSuccess, post.ErrorMessage);
        var again = await otherKiosk.PostPaymentAsync(Paid(otherFetch));
        // The second kiosk's post is refused, and the message is checked for the provider's
        // already-paid wording.
        Assert.False(again.IsSuccess);
        Assert.Contains("قبلا پرداخت", again.ErrorMessage);
        // The server now holds the order as paid, so a new fetch reports IsAlreadyPaid.
        Assert.True((await kiosk.FetchDataAsync(barcode)).IsAlreadyPaid);
    }

    /// <summary>
    /// Per provider, the inputs are a paid order, an unknown but well-formed barcode, and a barcode
    /// the provider rejects by shape, such as RX1 or 50001a3.
    /// </summary>
    [Theory]
    [InlineData(IntegrationProviderType.Ralvivel, "RX100002", "RX999999", "RX1")]
    [InlineData(IntegrationProviderType.ImenAfzar, "5000124", "5999999", "50001a3")]
    public async Task Api_provider_refuses_bad_barcodes_paid_orders_and_wrong_credentials(
        IntegrationProviderType type, string paid, string unknown, string malformed)
    {
        var port = KioskHost.FreePort();
        _started.Add(type == IntegrationProviderType.Ralvivel
            ? RalvivelApiServer.Start(port, OrdersFile(), "kiosk", "secret")
            : ImenAfzarApiServer.Start(port, OrdersFile(), "kiosk", "secret"));
        var manager = await Manager(Api(type, port));

        Assert.True((await manager.FetchDataAsync(paid)).IsAlreadyPaid);
        var missing = await manager.FetchDataAsync(unknown);
        // An unknown order is neither a success nor already paid, which keeps it apart from a paid
        // one.
        Assert.Equal((false, false), (missing.IsSuccess, missing.IsAlreadyPaid));
        Assert.Contains("یافت نشد", missing.ErrorMessage);
        Assert.Equal("بارکد نامعتبر است", (await manager.FetchDataAsync(malformed)).ErrorMessage);

        // Same server with the wrong password: both health and fetch fail.
        var wrong = await Manager(Api(type, port, "wrong"));
        Assert.False(await wrong.HealthCheckAsync());
        Assert.False((await wrong.FetchDataAsync(unknown)).IsSuccess);
    }

    [Fact]
    public async Task Ralvivel_refreshes_an_expired_token_once()
    {
        var port = KioskHost.FreePort();
        // Tokens issued by this server live for 0.2 seconds.
        _started.Add(RalvivelApiServer.Start(port, OrdersFile(), "kiosk", "secret", tokenSeconds: 0.2));
        var manager = await Manager(Api(IntegrationProviderType.Ralvivel, port));

        Assert.True((await manager.FetchDataAsync("RX100001")).IsSuccess);
        // Waiting 300 ms outlasts the 200 ms token, so the second fetch succeeds only if the
        // client obtains a new token.
        await Task.Delay(300);
        var fetch = await manager.FetchDataAsync("RX100001");
        Assert.True(fetch.IsSuccess, fetch.ErrorMessage);
    }

    private string PharmacyDatabase()
    {
        // A file database in the test folder, so the provider and the later checks open the same
        // data.
        var connectionString = $"Data Source={Path.Combine(_dir, "pharmacy.db")}";
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // The schema comes from IxdetecKioskSchema.sql in the test output folder, followed by seed
        // rows. These are: an active POS 4 on terminal T1; prescription 7 with 300000 and 20000
        // plus two drug lines; prescription 8 with 100000 and an earlier 40000 payment on POS 4;
        // and prescription 9, whose last column is 1.
        command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "IxdetecKioskSchema.sql")) + """
            INSERT INTO KioskPrescriptionSetting VALUES (0, 3, 9, 0, '');
            INSERT INTO KioskPosInfo (ID, IsActivePos, TerminalNo) VALUES (4, 1, 'T1');
            INSERT INTO Prescription VALUES (7, 'P7', 'Tamin', 300000, 20000, 0), (8, 'P8', NULL, 100000, 0, 0), (9, 'P9', NULL, 50000, 0, 1);
            INSERT INTO BptCashDetailPrDetail (PrescriptionId, RowId, DrugId, UnitPrice, PresentQnt, DrugName)
                VALUES (7, 1, 11, 100000, 2, 'D1'), (7, 2, 12, 100000, 1, 'D2');
            INSERT INTO BptCashDetail VALUES (1, 8, 0, 0, 3, 9, 40000, '');
            INSERT INTO BptPayInfo (CashDetailId, PayType, Amount, LogDate, PosId) VALUES (1, 1, 40000, '', 4);
            """;
        // Runs the whole script, schema and seed rows together, in one call.
        command.ExecuteNonQuery();
        return connectionString;
    }

    [Fact]
    public async Task Alrolia_reads_the_prescription_and_records_the_payment()
    {
        var connectionString = PharmacyDatabase();
        // The configured terminal has spaces around T1 yet still posts against POS 4, so it is
        // trimmed before matching.
        var manager = await Manager(new()
        {
            ProviderType = IntegrationProviderType.Alrolia, DatabaseConnectionString = connectionString,
            AdditionalSettings = new() { ["TerminalNo"] = " T1 " }
        });

        Assert.True(await manager.HealthCheckAsync());
        var fetch = await manager.FetchDataAsync("7");
        Assert.True(fetch.IsSuccess, fetch.ErrorMessage);
        // Payable is 300000 minus the 20000 in prescription 7's row, which gives 280000.
        // TotalPrice keeps the full 300000.
        Assert.Equal((280000m, 300000m), (fetch.PayableAmount, fetch.OrderDetails!.TotalPrice));
        // There is one printable row per drug line, in row order, with the drug name in the first
        // cell.
        Assert.Equal(["D1", "D2"], fetch.PrintableData!.Table!.Rows.Select(r => r[0]));

        var post = await manager.PostPaymentAsync(Paid(fetch));
        Assert.True(post.IsSuccess, post.ErrorMessage);
        Assert.True((await manager.FetchDataAsync("7")).IsAlreadyPaid);
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // Joins the POS result, pay info and cash detail rows written for prescription 7 into one
        // slash-separated string.
        command.CommandText = """
            SELECT r.SerialTransaction || '/' || r.TerminalNo || '/' || i.Amount || '/' || i.PosId || '/' || c.CashId
              FROM BptPosResult r JOIN BptPayInfo i ON i.CashDetailId = r.CashDetailID
              JOIN BptCashDetail c ON c.Id = r.CashDetailID WHERE c.PrescriptionId = 7
            """;
        // In order: the RRN set by Paid, terminal T1, the 280000 payable, POS 4 and cash id 3.
        Assert.Equal("123456789012/T1/280000/4/3", command.ExecuteScalar());
    }

    [Fact]
    public async Task Alrolia_takes_off_part_payments_and_refuses_locked_unknown_and_malformed_prescriptions()
    {
        var manager = await Manager(new()
        {
            ProviderType = IntegrationProviderType.Alrolia, DatabaseConnectionString = PharmacyDatabase(),
            AdditionalSettings = new() { ["TerminalNo"] = "T2" }
        });

        var partly = await manager.FetchDataAsync("8");
        // 100000 less the earlier 40000 part payment leaves 60000.
        Assert.Equal(60000m, partly.PayableAmount);
        Assert.True((await manager.FetchDataAsync("9")).IsAlreadyPaid);
        var missing = await manager.FetchDataAsync("99");
        Assert.Equal((false, false), (missing.IsSuccess, missing.IsAlreadyPaid));
        Assert.Equal("فرمت بارکد برای سیستم تبیان نامعتبر است", (await manager.FetchDataAsync("7a")).ErrorMessage);
        // Terminal T2 is not a pharmacy POS, so the payment is refused and nothing is recorded.
        Assert.False((await manager.PostPaymentAsync(Paid(partly))).IsSuccess);
        // The refused post left no payment behind, so 60000 is still due.
        Assert.Equal(60000m, (await manager.FetchDataAsync("8")).PayableAmount);
    }

    /// <summary>
    /// Traced cases: null gives &lt;empty&gt;. The 11-digit number keeps its last two digits behind
    /// nine stars. The padded 1234 comes out as four stars, so it is trimmed and fully masked. The
    /// seven-character value containing a newline is also fully masked.
    /// </summary>
    [Theory]
    [InlineData(null, "<empty>")]
    [InlineData(" 1234 ", "****")]
    [InlineData("09121234567", "*********67")]
    [InlineData("ab\ncd12", "*******")]
    public void Log_sanitizer_masks_all_but_the_last_two_characters(string? value, string expected)
        => Assert.Equal(expected, IntegrationLogSanitizer.MaskIdentifier(value));
}
