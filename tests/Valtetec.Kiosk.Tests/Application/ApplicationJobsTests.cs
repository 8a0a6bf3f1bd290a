using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Application.DTOs.Settings;
using Valtetec.Kiosk.Application.Extensions;
using Valtetec.Kiosk.Application.File.GetFileBytesQuery;
using Valtetec.Kiosk.Application.Settings.GetIntegrationSettingsQuery;
using Valtetec.Kiosk.Application.Settings.GetKioskSettingsQuery;
using Valtetec.Kiosk.Application.Settings.GetManagerSettingsQuery;
using Valtetec.Kiosk.Application.Settings.GetManagerSMSPanelSettingsQuery;
using Valtetec.Kiosk.Application.Settings.GetPOSSettingsQuery;
using Valtetec.Kiosk.Application.Settings.GetPrinterSettingsQuery;
using Valtetec.Kiosk.Application.Settings.GetSchedulesSettingsQuery;
using Valtetec.Kiosk.Application.Settings.PingQuery;
using Valtetec.Kiosk.Application.Settings.SetAppearanceSettingsCommand;
using Valtetec.Kiosk.Application.Settings.SetIntegrationSettingsCommand;
using Valtetec.Kiosk.Application.Settings.SetKioskSettingsCommand;
using Valtetec.Kiosk.Application.Settings.SetManagerAppearanceSettingsCommand;
using Valtetec.Kiosk.Application.Settings.SetManagerGeneralSettingsCommand;
using Valtetec.Kiosk.Application.Settings.SetManagerSMSPanelSettingsCommand;
using Valtetec.Kiosk.Application.Settings.SetPOSSettingsCommand;
using Valtetec.Kiosk.Application.Settings.SetPrinterSettingsCommand;
using Valtetec.Kiosk.Application.Settings.SetSchedulesSettingsCommand;
using Valtetec.Kiosk.Application.Templates;
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Common.Contracts.Integrations.Enums;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.Contracts.Print.Enums;
using Valtetec.Kiosk.Common.Logging.Interfaces;
using Valtetec.Kiosk.Common.Logging.Models;
using Valtetec.Kiosk.Logging;

namespace Valtetec.Kiosk.Tests.Application;

// One class, so these tests don't change Mapster's global settings in parallel.
public class ApplicationJobsTests
{
    private static SetKioskSettingsCommand Kiosk(string url, ManagementSoftwareType software = ManagementSoftwareType.Ts, string password = "secret", bool register = false)
        => new(KioskType.StandingKiosk, software, url, "kiosk", password, register);

    [Fact]
    public async Task Initialise_seeds_the_settings_row_once()
    {
        await using var host = await KioskHost.StartAsync();
        await host.Mediator.Send(new SetSchedulesSettingsCommand(1, 2, 3, 4));
        await host.Services.GetRequiredService<IDbContextInitializer>().InitializeAsync();

        var context = host.Services.GetRequiredService<IApplicationDbContext>();
        Assert.Equal(SettingsExtesions.SETTING_KEY, (await context.Settings.SingleAsync()).Key);
        Assert.Equal(new GetSchedulesSettingsQueryResponse(1, 2, 3, 4), await host.Mediator.Send(new GetSchedulesSettingsQuery()));
        Assert.Equal(ManagementSoftwareType.None, host.Options.Settings.KioskSettings.ManagementSoftwareType);
    }

    [Fact]
    public async Task Kiosk_settings_are_saved_and_seen_after_reload()
    {
        await using var host = await KioskHost.StartAsync();
        await host.Mediator.Send(Kiosk("http://127.0.0.1:1"));

        var saved = await host.Mediator.Send(new GetKioskSettingsQuery());
        Assert.Equal(new GetKioskSettingsQueryResponse(KioskType.StandingKiosk, ManagementSoftwareType.Ts, "http://127.0.0.1:1", "kiosk", "secret"), saved);
        Assert.Equal("http://127.0.0.1:1", host.Options.Settings.KioskSettings.BaseUrl);
        Assert.Null(host.Options.Settings.KioskSettings.Token);
    }

    [Fact]
    public async Task Manager_settings_appearance_general_and_sms_are_saved()
    {
        await using var host = await KioskHost.StartAsync();
        await host.Mediator.Send(new SetAppearanceSettingsCommand("Lobby", true, PrintReceiptMode.BriefPrint));
        await host.Mediator.Send(new SetManagerGeneralSettingsCommand(true, "Pharmacy", 30, PriceUnitType.TOMAN, LanguageType.EN));
        await host.Mediator.Send(new SetManagerSMSPanelSettingsCommand(true));
        await host.Mediator.Send(new SetManagerAppearanceSettingsCommand("#112233", false,
            ScreenSaverImage: new StreamDto(new MemoryStream([1, 2, 3]), "saver.png", ".png")));

        var manager = await host.Mediator.Send(new GetManagerSettingsQuery());
        Assert.Equal(new GetManagerSettingsQueryResponse(true, "Pharmacy", true, false, 30, "#112233",
            host.Storage.GetPath("images/saver.png"), null!, null!, LanguageType.EN, PriceUnitType.TOMAN, PrintReceiptMode.BriefPrint), manager);
        Assert.True((await host.Mediator.Send(new GetManagerSMSPanelSettingsQuery())).SMSPanel);
    }

    [Fact]
    public async Task Manager_appearance_keeps_an_unchanged_image_and_replaces_a_new_one()
    {
        await using var host = await KioskHost.StartAsync();
        var back = Path.Combine(host.Folder, "images", "back.png");
        await host.Mediator.Send(new SetManagerAppearanceSettingsCommand("#000", true,
            BackgroundImage: new StreamDto(new MemoryStream([1]), "back.png", ".png")));
        // The form sends the stored image again under its file name: the stored file is kept, not
        // deleted and uploaded again (other bytes here, to see which copy stays).
        await host.Mediator.Send(new SetManagerAppearanceSettingsCommand("#000", true,
            BackgroundImage: new StreamDto(new MemoryStream([9]), "back.png", ".png")));
        Assert.Equal([1], System.IO.File.ReadAllBytes(back));

        await host.Mediator.Send(new SetManagerAppearanceSettingsCommand("#000", true,
            BackgroundImage: new StreamDto(new MemoryStream([2]), "other.png", ".png")));
        Assert.False(System.IO.File.Exists(back));
        Assert.Equal(host.Storage.GetPath("images/other.png"), (await host.Mediator.Send(new GetManagerSettingsQuery())).BackgroundImage);
    }

    [Fact]
    public async Task Pos_printer_and_integration_settings_are_saved_and_reloaded()
    {
        await using var host = await KioskHost.StartAsync();
        await host.Mediator.Send(new SetPOSSettingsCommand(new POSConfigurations { IP = "127.0.0.1", Port = 2000, ConnectTimeoutSeconds = 7 }));
        await host.Mediator.Send(new SetPrinterSettingsCommand(false, PrinterProviderType.Bixolon, PrinterConnectionType.TcpIp, "127.0.0.1", 9100, "P", 576, false));
        await host.Mediator.Send(new SetIntegrationSettingsCommand(new IntegrationConfigurations
        {
            ProviderType = IntegrationProviderType.Alrolia,
            DatabaseConnectionString = "Data Source=x",
            AdditionalSettings = new() { ["TerminalNo"] = "12" }
        }));

        var pos = await host.Mediator.Send(new GetPOSSettingsQuery());
        Assert.Equal(("127.0.0.1", 2000, 7), (pos.IP, pos.Port, pos.ConnectTimeoutSeconds));
        var printer = await host.Mediator.Send(new GetPrinterSettingsQuery());
        Assert.Equal(new GetPrinterSettingsQueryResponse(false, PrinterProviderType.None, PrinterConnectionType.TcpIp, "127.0.0.1", 9100, "P", 576, false), printer);
        var integration = await host.Mediator.Send(new GetIntegrationSettingsQuery());
        Assert.Equal("12", integration.AdditionalSettings["TerminalNo"]);

        var options = host.Options.Settings;
        Assert.Equal((2000, PrinterProviderType.None, IntegrationProviderType.Alrolia, "12"),
            (options.POSSettings.Port, options.PrinterSettings.ProviderType, options.IntegrationSettings.ProviderType, options.IntegrationSettings.AdditionalSettings["TerminalNo"]));
    }

    [Fact]
    public async Task A_change_inside_the_json_column_is_saved_without_update()
    {
        await using var host = await KioskHost.StartAsync();
        var context = host.Services.GetRequiredService<IApplicationDbContext>();
        var setting = await context.Settings.GetApplicationSettings(default);
        setting.Values.ManagerSettings.KioskName = "changed";
        setting.Values.SchedulesSettings.RestartTime = 9;
        await context.SaveChangesAsync();

        var fresh = await host.Services.GetRequiredService<IApplicationDbContext>().Settings.AsNoTracking().GetApplicationSettings(default);
        Assert.Equal(("changed", 9), (fresh.Values.ManagerSettings.KioskName, fresh.Values.SchedulesSettings.RestartTime));
    }

    [Fact]
    public async Task Ping_tests_typed_settings_and_restores_the_stored_ones()
    {
        await using var host = await KioskHost.StartAsync();
        var (server, url) = host.StartBackOffice();
        using var _ = server;
        await host.Mediator.Send(Kiosk("http://stored.invalid"));

        Assert.True(await host.Mediator.Send(new PingQuery(new KioskSettingsDto(KioskType.Micro, ManagementSoftwareType.Ts, url, "kiosk", "secret"))));
        Assert.False(await host.Mediator.Send(new PingQuery(new KioskSettingsDto(KioskType.Micro, ManagementSoftwareType.Ts, "http://127.0.0.1:1", "kiosk", "secret"))));
        // Manager throws NotImplementedException: the ping fails and the typed settings are dropped.
        Assert.False(await host.Mediator.Send(new PingQuery(new KioskSettingsDto(KioskType.Micro, ManagementSoftwareType.Manager, url, "kiosk", "secret"))));
        Assert.Equal(("http://stored.invalid", ManagementSoftwareType.Ts),
            (host.Options.Settings.KioskSettings.BaseUrl, host.Options.Settings.KioskSettings.ManagementSoftwareType));
    }

    [Fact]
    public async Task Register_kiosk_stores_the_token_and_then_loads_template_and_file()
    {
        await using var host = await KioskHost.StartAsync();
        var (server, url) = host.StartBackOffice();
        using var _ = server;
        await host.Mediator.Send(Kiosk(url, register: true));

        var token = host.Options.Settings.KioskSettings.Token;
        Assert.NotNull(token);
        Assert.True(token.ExpiresIn > DateTimeOffset.UtcNow);

        var owner = "35920bf2-6500-4ee1-8cad-c32ac43dbfe5";
        var file = Guid.NewGuid();
        Directory.CreateDirectory(Path.Combine(host.Folder, "campaigns"));
        Directory.CreateDirectory(Path.Combine(host.Folder, "files"));
        System.IO.File.WriteAllText(Path.Combine(host.Folder, "campaigns", owner + ".json"), $$$"""
            {"id":"{{{owner}}}","title":"Summer","campaignCategories":[],"campaignItems":[{"id":"{{{Guid.NewGuid()}}}",
            "itemId":"{{{file}}}","index":2,"code":null,"active":true,"itemType":1,
            "translations":[{"language":1,"price":1500}],
            "defaultImage":{"identifier":"{{{file}}}","name":"a.png","format":"png","size":3,"hashCode":"h"}}]}
            """);
        System.IO.File.WriteAllBytes(Path.Combine(host.Folder, "files", file.ToString()), [7, 8, 9]);

        var template = await host.Mediator.Send(new GetActiveTemplateQuery());
        Assert.Equal("Summer", template.Title);
        var item = Assert.Single(template.Items);
        Assert.Equal((file, 2, "", 1500m, file), (item.Id, item.Index, item.Code, item.Translations.Single().Price, item.Image!.Id));
        Assert.Equal([7, 8, 9], await host.Mediator.Send(new GetFileBytesQuery(file)));
    }

    [Fact]
    public async Task Register_kiosk_with_a_wrong_password_fails_and_keeps_the_settings_without_token()
    {
        await using var host = await KioskHost.StartAsync();
        var (server, url) = host.StartBackOffice();
        using var _ = server;

        await Assert.ThrowsAsync<HttpRequestException>(() => host.Mediator.Send(Kiosk(url, password: "wrong", register: true)));
        Assert.Equal(url, (await host.Mediator.Send(new GetKioskSettingsQuery())).BaseUrl);
        Assert.Null(host.Options.Settings.KioskSettings.Token);
    }

    [Fact]
    public async Task Router_picks_the_service_by_management_software()
    {
        await using var host = await KioskHost.StartAsync();
        var router = host.Services.GetRequiredService<IApplicationServiceRouter>();
        Assert.Throws<NotImplementedException>(() => router.Current);
        await host.Mediator.Send(Kiosk("x", ManagementSoftwareType.Manager));
        Assert.IsAssignableFrom<IManagerApplicationService>(router.Current);
        await host.Mediator.Send(Kiosk("x", ManagementSoftwareType.Ts));
        Assert.IsAssignableFrom<ITotalSolutionApplicationService>(router.Current);
    }

    [Fact]
    public async Task Log_entries_are_written_per_stream_and_read_back_by_period_and_level()
    {
        await using var host = await KioskHost.StartAsync();
        var log = host.Services.GetRequiredService<ILoggerService>();
        log.LogAppFlow(new AppFlowEntry { ScreenName = "Splash", Action = "Loaded" });
        log.LogAppFlow(new AppFlowEntry { ScreenName = "Old", Action = "Gone", Timestamp = DateTime.UtcNow.AddDays(-10) });
        log.LogPosTransaction(new PosTransactionEntry { ProviderName = "Saman", OperationType = "Sale", TransactionState = "Approved", Amount = 1200 });
        log.LogError(new InvalidOperationException("boom"), "failed");
        var logger = host.Services.GetRequiredService<ILogger<ApplicationJobsTests>>();
        using (logger.BeginScope(new Dictionary<string, object> { ["PaymentLogStream"] = "Transaction" }))
        using (host.Services.GetRequiredService<ICorrelationScopeFactory>().BeginScope("c-1"))
            logger.LogWarning("terminal {TerminalId} slow", "T1");

        var reader = host.Services.GetRequiredService<ILogReader>();
        var recent = reader.Read(DateTime.UtcNow.AddDays(-3));
        Assert.Equal(["AppFlow", "General", "Transaction", "Transaction"], recent.Select(x => x.Code).Order());
        Assert.DoesNotContain(recent, x => x.Message.Contains("Old"));
        Assert.Contains(reader.Read(DateTime.UtcNow.AddDays(-31)), x => x.Message.Contains("Old"));

        var error = Assert.Single(reader.Read(DateTime.UtcNow.AddDays(-3), level: LogLevel.Error));
        Assert.Equal("failed", error.Message);
        Assert.Contains("boom", error.Details);
        var warning = Assert.Single(reader.Read(DateTime.UtcNow.AddDays(-3), level: LogLevel.Warning));
        Assert.Contains("CorrelationId: \"c-1\"", warning.Details);

        using var zip = System.IO.Compression.ZipFile.OpenRead(reader.Export(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow));
        Assert.Equal(3, zip.Entries.Count);
    }
}
