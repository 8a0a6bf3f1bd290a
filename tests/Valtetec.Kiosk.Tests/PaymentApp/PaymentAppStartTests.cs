/*
 * Drives the running Payment app the way a technician would, through the shared fixture's screen:
 * it taps named commands, sets named fields and waits for page names. ToStartPageAsync saves the
 * start-page setting and resets the app onto that page. OpenSettingsAsync builds on it with three
 * header taps and the password made from the sheet's request code. Every test in the "PaymentApp"
 * collection shares one app and its saved settings, so each test first sets what it relies on.
 */
using Payment.Services.Flow;
using Payment.Services.Integrations;
using Payment.Services.Pos;
using Payment.Services.Printing;
using Payment.Services.Scanner;
using PcPosTerminal;
using Valtetec.Kiosk.Common.Contracts.Integrations.Enums;
using Valtetec.Kiosk.Common.Contracts.Print.Enums;
using Valtetec.Kiosk.Tests.Print;
using Valtetec.Kiosk.Common.MAUI.DynamicPassword;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Valtetec.Kiosk.Infrastructure;

namespace Valtetec.Kiosk.Tests.PaymentApp;

/// <summary>The app's start and settings jobs, run in the app as the headless host runs it.</summary>
[Collection("PaymentApp")]
public sealed class PaymentAppStartTests(PaymentAppFixture app)
{
    private async Task ToStartPageAsync(bool landing)
    {
        await app.SetStartPageAsync(landing);
        // The reset runs on the platform's thread through RunAsync. The saved setting decides
        // where it lands: the landing page, or the scanning page when landing is false.
        await app.Platform.RunAsync(() => app.Get<IPaymentAppResetService>().ResetToLandingAsync());
        if (landing)
            Assert.Equal("LandingPage", await app.PageAsync("LandingPage"));
        else
            await ScanningPageReadyAsync();
    }

    /// <summary>The scanning page answers once it has loaded and taken the scanner.</summary>
    private async Task ScanningPageReadyAsync()
    {
        Assert.Equal("BarcodeScanningPage", await app.PageAsync("BarcodeScanningPage"));
        var scanner = app.Get<IBarcodeScannerInput>();
        // Polls in 20 ms steps for up to about 3 s, waiting for the scanner mode to reach Capture.
        // Nothing is asserted afterwards, so the helper also returns when the mode never changes.
        for (var waited = 0; scanner.Mode != BarcodeScannerInputMode.Capture && waited < 3000; waited += 20)
            await Task.Delay(20);
    }

    /// <summary>Triple tap on the scanning page's header, then the password the request code gives.</summary>
    private async Task OpenSettingsAsync(bool landing = false)
    {
        await ToStartPageAsync(landing);
        if (landing)
        {
            await app.Screen.TapAsync("GoToBarcodeScanning", null);
            await ScanningPageReadyAsync();
        }
        // Exactly three taps open the access sheet. The password test shows that two taps leave it
        // closed.
        for (var i = 0; i < 3; i++)
            await app.Screen.TapAsync("HeaderClicked", null);
        var sheet = app.Get<KioskDeviceAccessBottomSheetViewModel>();
        // The right password is derived from the request code the open sheet shows, so it changes
        // whenever the request code does.
        await app.Screen.SetAsync("Password", DynamicPasswordUtility.GeneratePassword(sheet.RequestCode)!);
        await TapAsync("Submit", "SettingsPage");
    }

    private async Task TapAsync(string command, string page)
    {
        await app.Screen.TapAsync(command, null);
        Assert.Equal(page, await app.PageAsync(page));
    }

    [Fact]
    public async Task Start_initialises_the_database_and_opens_the_start_page_the_setting_names()
    {
        await app.SetStartPageAsync(false);
        // StartAsync stops and restarts the app, so the setting saved just before the restart
        // decides which page opens first.
        await app.StartAsync();
        // The database file must exist in the platform's app data directory once start-up has
        // finished.
        Assert.True(File.Exists(Path.Combine(app.Platform.AppDataDirectory, ConfigureServices.DatabaseFileName)));
        Assert.Equal("BarcodeScanningPage", await app.PageAsync("BarcodeScanningPage"));

        await app.SetStartPageAsync(true);
        await app.StartAsync();
        Assert.Equal("LandingPage", await app.PageAsync("LandingPage"));
    }

    [Fact]
    public async Task Landing_tap_opens_the_scanning_page()
    {
        await ToStartPageAsync(landing: true);
        await app.Screen.TapAsync("GoToBarcodeScanning", null);
        Assert.Equal("BarcodeScanningPage", await app.PageAsync("BarcodeScanningPage"));
    }

    [Fact]
    public async Task Settings_open_only_with_the_password_of_the_request_code()
    {
        await ToStartPageAsync(landing: false);
        await app.Screen.TapAsync("HeaderClicked", null);
        await app.Screen.TapAsync("HeaderClicked", null);
        var sheet = app.Get<KioskDeviceAccessBottomSheetViewModel>();
        Assert.False(sheet.IsOpen);
        await app.Screen.TapAsync("HeaderClicked", null);
        Assert.True(sheet.IsOpen);
        Assert.Contains("sheet: KioskDeviceAccessBottomSheetViewModel", await app.Screen.DescribeAsync());

        var right = DynamicPasswordUtility.GeneratePassword(sheet.RequestCode);
        // Picks a password that cannot match: "0000", or "1111" when the right one happens to be
        // "0000".
        await app.Screen.SetAsync("Password", right == "0000" ? "1111" : "0000");
        await app.Screen.TapAsync("Submit", null);
        Assert.True(sheet.IsOpen);
        // A wrong password keeps the sheet open, puts an error under the Password key and leaves
        // the scanning page in place.
        Assert.Contains("Password", sheet.Errors.Keys);
        Assert.Equal("BarcodeScanningPage", await app.PageAsync("BarcodeScanningPage"));

        await app.Screen.SetAsync("Password", right);
        await app.Screen.TapAsync("Submit", null);
        Assert.False(sheet.IsOpen);
        Assert.Equal("SettingsPage", await app.PageAsync("SettingsPage"));
    }

    [Fact]
    public async Task Each_settings_screen_opens()
    {
        await OpenSettingsAsync();
        (string Tap, string Page)[] screens = [("POSSettings", "POSSettingsPage"), ("PrinterSettings", "PrinterSettingsPage"),
            ("DeviceLog", "LogListPage"), ("AboutApplication", "ApplicationInformationPage"), ("OpenKioskSettings", "KioskSettingsPage"),
            ("OpenSchedules", "SchedulesPage"), ("OpenAppearanceSettings", "AppearanceSettingsPage"),
            ("OpenIntegrationSettings", "IntegrationSettingsPage"), ("OpenManagerSettings", "ManagerSettingsPage")];
        foreach (var (tap, page) in screens)
        {
            // Taps whose names start with "Open" live on the general settings page. For example,
            // OpenSchedules goes Settings → GeneralSettings → SchedulesPage → Back →
            // GeneralSettings → Back → Settings.
            var inGeneral = tap.StartsWith("Open");
            if (inGeneral)
                await TapAsync("GeneralSettings", "GeneralSettingsPage");
            await TapAsync(tap, page);
            // The screen description must not report any field with HasError = True right after a
            // screen opens.
            Assert.DoesNotContain("HasError = True", await app.Screen.DescribeAsync());
            if (inGeneral)
                await TapAsync("Back", "GeneralSettingsPage");
            await TapAsync("Back", "SettingsPage");
        }
    }

    [Fact]
    public async Task Pos_printer_and_integration_settings_are_saved_pointing_at_the_stand_ins()
    {
        using var terminal = new PcPosTerminalStandIn("Saman", 0);
        terminal.Start();
        using var printer = new RecordingPrinter();
        await OpenSettingsAsync();

        await TapAsync("POSSettings", "POSSettingsPage");
        await app.Screen.SetAsync("POSSettingsGeneralForm.PosProvider", "Saman");
        await app.Screen.SetAsync("POSSettingsGeneralForm.IP", "127.0.0.1");
        await app.Screen.SetAsync("POSSettingsGeneralForm.Port", terminal.Port.ToString());
        // Each settings form returns to the page it was opened from, so this submit lands on
        // SettingsPage.
        await TapAsync("POSSettingsGeneralForm.Submit", "SettingsPage");

        await TapAsync("PrinterSettings", "PrinterSettingsPage");
        await app.Screen.SetAsync("PrinterSettings", "true");
        await app.Screen.SetAsync("PrinterProvider", "MJ8330");
        await app.Screen.SetAsync("PrinterConnection", "TcpIp");
        await app.Screen.SetAsync("IPAddress", "127.0.0.1");
        await app.Screen.SetAsync("Port", printer.Port.ToString());
        await TapAsync("Submit", "SettingsPage");

        await TapAsync("GeneralSettings", "GeneralSettingsPage");
        await TapAsync("OpenIntegrationSettings", "IntegrationSettingsPage");
        await app.Screen.SetAsync("ProviderType", "Test");
        await TapAsync("Submit", "GeneralSettingsPage");
        // Exit leads to the scanning page because OpenSettingsAsync left the start page setting at
        // false.
        await TapAsync("Exit", "BarcodeScanningPage");

        // Reads what was saved through the app's own configuration providers, not from the form.
        var pos = app.Get<IPaymentPosConfigurationProvider>().GetConfiguration();
        Assert.Equal(("127.0.0.1", terminal.Port), (pos.IP, pos.Port));
        var print = app.Get<IPaymentPrinterConfigurationProvider>().GetConfiguration();
        Assert.Equal((PrinterConnectionType.TcpIp, "127.0.0.1", printer.Port), (print.ConnectionType, print.IPAddress, print.Port));
        Assert.Equal(IntegrationProviderType.Test, app.Get<IPaymentIntegrationConfigurationProvider>().GetConfiguration().ProviderType);
    }

    [Fact]
    public async Task Leaving_settings_returns_to_the_start_page()
    {
        await OpenSettingsAsync(landing: true);
        await TapAsync("GeneralSettings", "GeneralSettingsPage");
        await TapAsync("Exit", "LandingPage");
        // DescribeAsync lists the navigation stack between brackets, joined by " > ". Splitting on
        // '[' and ']' takes that list. For example, "... [LandingPage] ..." gives ["LandingPage"],
        // which shows that no settings page is left on the stack.
        Assert.Equal(["LandingPage"], (await app.Screen.DescribeAsync()).Split('[', ']')[1].Split(" > "));
    }
}
