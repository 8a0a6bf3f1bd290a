/*
 * Drives the settings screens end to end. Each test runs inside SettingsApp.RunAsync, which gives
 * it a freshly built app on the headless UI thread with a new settings database. A test navigates
 * with INavigationService, takes the view model of the top page after its load command has run,
 * sets properties as a user would and awaits the form commands. It then reopens the page or asks
 * the mediator for stored settings to check what was saved. Toast text recorded by the app
 * ("State: Message") carries the results of connection tests and exports, and the forms of tabbed
 * pages are found by walking the visual tree and loaded one by one.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Application.Settings.GetIntegrationSettingsQuery;
using Valtetec.Kiosk.Application.Settings.GetPOSSettingsQuery;
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Common.Contracts.Integrations.Enums;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Print.Enums;
using Valtetec.Kiosk.Common.Logging.Interfaces;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;
using Valtetec.Kiosk.Tests.Print;

namespace Valtetec.Kiosk.Tests.Settings;

/// <summary>
/// Belongs to the collection that disables parallelization, so these tests run one at a time
/// against the shared MAUI state.
/// </summary>
[Collection("Settings")]
public class SettingsTests
{
    /// <summary>
    /// GoToAsync puts the page for T on top, and TopAsync casts its binding context to T and awaits
    /// its load, so the fields read afterwards come from storage rather than from a form that has
    /// not loaded yet.
    /// </summary>
    private static async Task<T> OpenAsync<T>(SettingsApp app) where T : INavigationViewModel<IView>
    {
        await app.Services.GetRequiredService<INavigationService>().GoToAsync<T>();
        return await app.TopAsync<T>();
    }

    /// <summary>
    /// Depth-first search that returns the root if it is a T, otherwise the first match among its
    /// children in order; when nothing matches it returns null, which the null-forgiving operator
    /// hides.
    /// </summary>
    private static T Find<T>(IVisualTreeElement root) where T : class =>
        root as T ?? root.GetVisualChildren().Select(Find<T>).FirstOrDefault(x => x != null)!;

    /// <summary>
    /// A tab of the settings page on top (tabs not shown are outside the visual tree).
    /// </summary>
    private static T Tab<T>(SettingsApp app) => Find<Valtetec.Kiosk.Common.MAUI.Controls.TabView>(app.Top).Items.OfType<T>().Single();

    /// <summary>
    /// The configure callback turns ShowPrinterSettings off, so the home list is expected to hold
    /// only these four titles.
    /// </summary>
    [Fact]
    public Task Home_lists_the_visible_entries_opens_the_device_log_and_exit_runs_the_exit_action() => SettingsApp.RunAsync(async app =>
    {
        var home = await OpenAsync<SettingPageViewModel>(app);
        Assert.Equal(["GeneralSettings", "POSSettings", "DeviceLog", "AboutApplication"], home.Items.Select(x => x.Title));

        // Entry commands are async relay commands; awaiting the command lets the navigation finish
        // before the top page is checked.
        await ((IAsyncRelayCommand)home.Items.Single(x => x.Title == "DeviceLog").Command!).ExecuteAsync(null);
        Assert.IsType<LogListPage>(app.Top);
        // Goes back to the home page because the header and its exit command are looked up on
        // whatever page is on top.
        await app.Services.GetRequiredService<INavigationService>().BackAsync();

        var header = Find<SettingsHeader>(app.Top);
        // SettingsApp subscribes to SettingsExited and records "exited", so a single entry shows
        // the exit action ran exactly once.
        await ((IAsyncRelayCommand)header.ExitCommand!).ExecuteAsync(null);
        Assert.Equal(["exited"], app.Exits);
    }, o => o.Visibility.ShowPrinterSettings = false);

    [Fact]
    public Task Kiosk_settings_save_and_load_again() => SettingsApp.RunAsync(async app =>
    {
        // RegisterKioskOnSave is off in this test's options, so saving only stores the form.
        var form = await OpenAsync<KioskSettingsForm>(app);
        form.SelectedKioskType = KioskType.WallKiosk;
        form.ServerAddress = "http://127.0.0.1:5000";
        form.Username = "kiosk";
        form.Password = "password1";
        await form.SaveCommand.ExecuteAsync(null);

        // Opening the form again runs its load, so the matching tuple shows all four values came
        // back from storage.
        var again = await OpenAsync<KioskSettingsForm>(app);
        Assert.Equal((KioskType.WallKiosk, "http://127.0.0.1:5000", "kiosk", "password1"),
            (again.SelectedKioskType, again.ServerAddress, again.Username, again.Password));
        // Once kiosk settings are saved, the general settings page enables the manager settings.
        var general = await OpenAsync<GeneralSettingsPageViewModel>(app);
        Assert.True(general.IsManagerSettingsEnabled);
    }, o => o.KioskSettings.RegisterKioskOnSave = false);

    [Fact]
    public Task Appearance_refuses_an_empty_kiosk_name_and_saves_a_valid_one() => SettingsApp.RunAsync(async app =>
    {
        var form = await OpenAsync<AppearanceSettingsForm>(app);
        // An empty name must fail validation: the error is keyed by the property name, and the
        // appearance page stays on top.
        form.KioskName = "";
        await form.SubmitCommand.ExecuteAsync(null);
        Assert.True(form.Errors.ContainsKey(nameof(form.KioskName)));
        Assert.IsType<AppearanceSettingsPage>(app.Top);

        form.KioskName = "Pharmacy 1";
        form.StartPageMode = StartPageMode.StartPageDefaultOff;
        form.PrintReceiptMode = PrintReceiptMode.BriefPrint;
        // Valid values clear the errors, and the reopened form below shows all three were stored.
        await form.SubmitCommand.ExecuteAsync(null);
        Assert.Empty(form.Errors);

        var again = await OpenAsync<AppearanceSettingsForm>(app);
        Assert.Equal(("Pharmacy 1", StartPageMode.StartPageDefaultOff, PrintReceiptMode.BriefPrint),
            (again.KioskName, again.StartPageMode, again.PrintReceiptMode));
    });

    [Fact]
    public Task Schedules_refuse_out_of_range_values_and_save_valid_ones() => SettingsApp.RunAsync(async app =>
    {
        var form = await OpenAsync<SchedulesSettingsForm>(app);
        // 1001 is out of range for the popup time, so saving sets HasErrors and the schedules page
        // stays on top.
        form.PopupTime = 1001;
        await form.SaveChangesCommand.ExecuteAsync(null);
        Assert.True(form.HasErrors);
        Assert.IsType<SchedulesPage>(app.Top);

        (form.PopupTime, form.ReturnTime, form.ScreenSaverStartTime, form.RestartTime) = (30, 5, 40, 120);
        // These four values are all in range and are read back unchanged below.
        await form.SaveChangesCommand.ExecuteAsync(null);
        var again = await OpenAsync<SchedulesSettingsForm>(app);
        Assert.Equal((30, 5, 40, 120), (again.PopupTime, again.ReturnTime, again.ScreenSaverStartTime, again.RestartTime));
    });

    [Fact]
    public Task Pos_general_and_accounts_tabs_save_their_own_fields_and_keep_the_others() => SettingsApp.RunAsync(async app =>
    {
        // TopAsync loads only the page's own view model, so each tab's form is taken from the
        // tab's binding context and loaded separately.
        await OpenAsync<POSSettingsPageViewModel>(app);
        var general = (POSSettingsGeneralForm)Tab<POSSettingsGeneralPage>(app).BindingContext;
        var accounts = (POSSettingsAccountsForm)Tab<POSSettingsAccountsPage>(app).BindingContext;
        await SettingsApp.LoadAsync(general);
        // A fresh database yields this default address and port.
        Assert.Equal(("192.168.0.210", 1197), (general.IP, general.Port));

        // Clearing the provider gives exactly one error, keyed "PosProvider".
        general.PosProvider = null;
        await general.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("PosProvider", Assert.Single(general.Errors.Keys));

        // The page checks only the provider: a long timeout saves.
        general.PosProvider = POSProviderTypes.Saman;
        general.IP = "127.0.0.1";
        general.Port = 1300;
        general.ConnectTimeoutSeconds = 900;
        await general.SubmitCommand.ExecuteAsync(null);
        Assert.Empty(general.Errors);

        await SettingsApp.LoadAsync(accounts);
        // Choosing dynamic apportion without an apportion type does not store the account type:
        // the mediator query still returns null for it.
        accounts.AccountType = MultiAccountTypes.ByDynamicApportion;
        await accounts.SubmitCommand.ExecuteAsync(null);
        Assert.Null((await app.Mediator.Send(new GetPOSSettingsQuery())).MultiAccountType);
        // Picking the by-amount type creates exactly one allocation row, of the by-amount form,
        // and submitting again stores both choices.
        accounts.DynamicApportionType = DynamicApportionTypes.ByAmount;
        Assert.IsType<AccountAllocationByAmountForm>(Assert.Single(accounts.AccountItems));
        await accounts.SubmitCommand.ExecuteAsync(null);

        var stored = await app.Mediator.Send(new GetPOSSettingsQuery());
        // The general tab's provider, address, port and timeout are still stored after the
        // accounts tab saved, so each tab writes only its own fields.
        Assert.Equal((POSProviderTypes.Saman, "127.0.0.1", 1300, 900, MultiAccountTypes.ByDynamicApportion, DynamicApportionTypes.ByAmount),
            (stored.POSProviderType, stored.IP, stored.Port, stored.ConnectTimeoutSeconds, stored.MultiAccountType, stored.DynamicApportionType));
    });

    [Fact]
    public Task Printer_settings_save_and_test_the_connection_printing_nothing() => SettingsApp.RunAsync(async app =>
    {
        // The recording printer's Port is given to the form as the connection test's target.
        var printer = new RecordingPrinter();
        var form = await OpenAsync<PrinterSettingsForm>(app);
        form.PrinterSettings = true;
        form.PrinterProvider = PrinterProviderType.Bixolon;
        form.PrinterConnection = PrinterConnectionType.TcpIp;
        // A dotted address missing its last part is refused, with the error keyed by IPAddress.
        form.IPAddress = "127.0.0.";
        await form.SubmitCommand.ExecuteAsync(null);
        Assert.True(form.Errors.ContainsKey(nameof(form.IPAddress)));

        form.IPAddress = "127.0.0.1";
        form.Port = printer.Port;
        // The connection test reports its result as a toast, recorded as "State: Message", so the
        // prefix names the outcome.
        await form.TestCommand.ExecuteAsync(null);
        Assert.StartsWith("Success", app.Toasts.Last());
        // Only the connection is tested: no image and no cut (GS commands) reach the printer.
        Assert.DoesNotContain((byte)0x1D, await printer.WaitForAsync(bytes => bytes.Length >= 2));

        // The port is kept before the recording printer is disposed so it can be compared with
        // what is stored.
        var port = printer.Port;
        // With the recording printer disposed, the same connection test must report an error.
        printer.Dispose();
        await form.TestCommand.ExecuteAsync(null);
        Assert.StartsWith("Error", app.Toasts.Last());

        // A paper width beyond any check of the page still saves.
        form.PaperWidth = 5000;
        // Saving a width of 5000 and reading it back below shows no range check stops it.
        await form.SubmitCommand.ExecuteAsync(null);
        var again = await OpenAsync<PrinterSettingsForm>(app);
        Assert.Equal((true, PrinterConnectionType.TcpIp, "127.0.0.1", port, 5000), (again.PrinterSettings, again.PrinterConnection, again.IPAddress, again.Port, again.PaperWidth));
    });

    [Fact]
    public Task Integration_settings_save_provider_keys_and_test_and_sync_checks_the_provider() => SettingsApp.RunAsync(async app =>
    {
        var form = await OpenAsync<IntegrationSettingsForm>(app);
        // The Test provider with the "Unhealthy" scenario makes test-and-sync fail and show an
        // error toast.
        form.ProviderType = IntegrationProviderType.Test;
        form.TestScenario = "Unhealthy";
        form.TestPayableAmount = 5000;
        await form.TestAndSyncCommand.ExecuteAsync(null);
        Assert.StartsWith("Error", app.Toasts.Last());

        // The "Success" scenario passes, and the stored settings checked below show the form was
        // also saved.
        form.TestScenario = "Success";
        await form.TestAndSyncCommand.ExecuteAsync(null);
        Assert.StartsWith("Success", app.Toasts.Last());

        var stored = await app.Mediator.Send(new GetIntegrationSettingsQuery());
        Assert.Equal(IntegrationProviderType.Test, stored.ProviderType);
        // Provider-specific fields are stored as a string dictionary, so the amount 5000 is kept
        // as "5000".
        Assert.Equal(new Dictionary<string, string> { ["TestScenario"] = "Success", ["TestPayableAmount"] = "5000" }, stored.AdditionalSettings);
        var again = await OpenAsync<IntegrationSettingsForm>(app);
        // On reload the amount is parsed back into a long.
        Assert.Equal(("Success", 5000L), (again.TestScenario, again.TestPayableAmount));
    });

    [Fact]
    public Task Manager_tabs_save_and_load_their_settings() => SettingsApp.RunAsync(async app =>
    {
        await OpenAsync<ManagerSettingsPageViewModel>(app);
        var general = (ManagerGeneralSettingsForm)Tab<ManagerGeneralSettingsPage>(app).BindingContext;
        var sms = (ManagerSMSPanelSettingsForm)Tab<ManagerSMSPanelSettingsPage>(app).BindingContext;
        var appearance = (ManagerAppearanceSettingsForm)Tab<ManagerAppearanceSettingsPage>(app).BindingContext;
        await SettingsApp.LoadAsync(general);
        // "abc" is refused as a kiosk name, with the error keyed by KioskName; the values set next
        // save.
        general.KioskName = "abc";
        await general.SubmitCommand.ExecuteAsync(null);
        Assert.True(general.Errors.ContainsKey(nameof(general.KioskName)));
        (general.KioskName, general.SyncTime, general.PriceUnit, general.CashPayment) = ("Kiosk A", 15, PriceUnitType.TOMAN, true);
        await general.SubmitCommand.ExecuteAsync(null);

        await SettingsApp.LoadAsync(sms);
        sms.SmsPanel = true;
        await sms.SubmitCommand.ExecuteAsync(null);
        await SettingsApp.LoadAsync(appearance);
        appearance.TemplateColor = "1a2b3c";
        appearance.HasStartPage = HasStatus.Has;
        await appearance.SubmitCommand.ExecuteAsync(null);

        // Reopening the manager page and taking the binding contexts again from its tabs, each
        // loaded in turn, makes the assertion read stored values rather than the forms edited
        // above.
        await OpenAsync<ManagerSettingsPageViewModel>(app);
        general = (ManagerGeneralSettingsForm)Tab<ManagerGeneralSettingsPage>(app).BindingContext;
        sms = (ManagerSMSPanelSettingsForm)Tab<ManagerSMSPanelSettingsPage>(app).BindingContext;
        appearance = (ManagerAppearanceSettingsForm)Tab<ManagerAppearanceSettingsPage>(app).BindingContext;
        foreach (var form in new object[] { general, sms, appearance })
            await SettingsApp.LoadAsync(form);
        Assert.Equal(("Kiosk A", 15, PriceUnitType.TOMAN, true, true, "1a2b3c", HasStatus.Has),
            (general.KioskName, general.SyncTime, general.PriceUnit, general.CashPayment, sms.SmsPanel, appearance.TemplateColor, appearance.HasStartPage));
    });

    [Fact]
    public Task Application_information_shows_version_and_device_id() => SettingsApp.RunAsync(async app =>
    {
        var info = await OpenAsync<ApplicationInformationPageViewModel>(app);
        // One entry must equal the app's version string, and another must be 32 characters long.
        Assert.Contains(info.Informations, x => x.Value == Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString);
        Assert.Contains(info.Informations, x => x.Value.Length == 32);
        Assert.True(info.IsUpToDate);
    });

    [Fact]
    public Task Device_log_lists_entries_by_level_shows_details_and_exports_a_period() => SettingsApp.RunAsync(async app =>
    {
        // One error with an exception is written through ILoggerService and one warning through
        // ILogger, and both are expected in the device log.
        app.Services.GetRequiredService<ILoggerService>().LogError(new InvalidOperationException("boom"), "printer failed");
        app.Services.GetRequiredService<ILogger<SettingsTests>>().LogWarning("slow terminal");

        var log = await OpenAsync<LogListPageViewModel>(app);
        Assert.Contains(log.Logs, x => x.Description == "printer failed");
        // Setting Level filters the list at once; Assert.Single fails if the filter lets the other
        // entry through.
        log.Level = LogLevelTypes.Error;
        var error = Assert.Single(log.Logs);
        Assert.Equal(LogLevel.Error, error.Level);
        log.Level = LogLevelTypes.Warning;
        Assert.Equal("slow terminal", Assert.Single(log.Logs).Description);

        // The details of the error entry include the exception message "boom".
        log.ShowLogDetailsCommand.Execute(error);
        Assert.True(log.IsLogDetailOpen);
        Assert.Contains("boom", log.LogDetail!.Details);

        log.ExportLogsCommand.Execute(null);
        Assert.True(log.IsExportOpen);
        // Exports one week of logs; the success toast carries the archive path after "Success: ",
        // and slicing that prefix off gives a path that opens as a non-empty zip.
        log.ExportDuration = LogDurationsTypes._1W;
        await log.DownloadLogsCommand.ExecuteAsync(null);
        var path = app.Toasts.Last()["Success: ".Length..];
        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        Assert.NotEmpty(zip.Entries);
        // A finished download closes the export dialog.
        Assert.False(log.IsExportOpen);
    });

    [Fact]
    public Task Account_rows_write_what_is_typed_back_to_their_item() => SettingsApp.RunAsync(async app =>
    {
        await OpenAsync<POSSettingsPageViewModel>(app);
        var page = Tab<POSSettingsAccountsPage>(app);
        // Each resource template of the accounts tab is paired with a new item of the form type it
        // is expected to display.
        var rows = new (string Template, BaseAccountAllocationItemForm Item)[]
        {
            ("AmountTemplate", new AccountAllocationByAmountForm()),
            ("PercentageTemplate", new AccountAllocationByPercentageForm()),
            ("IndexTemplate", new AccountAllocationByIndexForm()),
            ("IBANTemplate", new AccountAllocationByIbanForm()),
            ("MultiPurchaseTemplate", new AccountAllocationByPurchaseIdForm()),
        };
        foreach (var (template, item) in rows)
        {
            // Each template's content is built by hand, parented to the page and bound to its
            // item, then every Entry in it is set to "12".
            var view = (View)((DataTemplate)page.Resources[template]).CreateContent();
            view.Parent = page;
            view.BindingContext = item;
            foreach (var entry in Entries(view))
                entry.Text = "12";
            // Every row sits in its frame: the numbered header of an apportion row, the buttons of the others.
            Assert.NotNull(Find<Valtetec.Kiosk.Common.MAUI.Controls.TouchableView>(view));
            // Number rows must parse "12" into their number and also write their IBAN; a "!" marks
            // an IBAN that did not reach the item.
            Assert.Equal("12", item switch
            {
                AccountAllocationByAmountForm x => $"{x.Amount}{(x.Iban == "12" ? "" : "!")}",
                AccountAllocationByPercentageForm x => $"{x.Percentage}{(x.Iban == "12" ? "" : "!")}",
                AccountAllocationByIbanForm x => x.Iban,
                AccountAllocationByPurchaseIdForm x => x.Id,
                _ => null
            });
        }
    });

    /// <summary>
    /// Yields the root when it is an Entry, then the entries of every child depth-first.
    /// </summary>
    private static IEnumerable<Entry> Entries(IVisualTreeElement root) =>
        (root is Entry entry ? [entry] : Enumerable.Empty<Entry>()).Concat(root.GetVisualChildren().SelectMany(Entries));

    /// <summary>
    /// Each row names a provider, the comma list of field groups expected shown (in the order Test,
    /// Api, then the last two groups) and whether the sync action shows.
    /// </summary>
    [Theory]
    [InlineData(IntegrationProviderType.Test, "Test", true)]
    [InlineData(IntegrationProviderType.Ralvivel, "Api,Ralvivel", true)]
    [InlineData(IntegrationProviderType.ImenAfzar, "Api", false)]
    [InlineData(IntegrationProviderType.Alrolia, "Alrolia", false)]
    [InlineData(IntegrationProviderType.None, "", false)]
    public Task Integration_form_shows_the_fields_its_provider_reads(IntegrationProviderType type, string shown, bool sync) => SettingsApp.RunAsync(async app =>
    {
        // The form is resolved straight from the container with no navigation or load, so the
        // flags depend only on ProviderType.
        var form = app.Services.GetRequiredService<IntegrationSettingsForm>();
        form.ProviderType = type;
        var flags = new[] { ("Test", form.ShowsTestFields), ("Api", form.ShowsApiFields), ("Ralvivel", form.ShowsRalvivelFields), ("Alrolia", form.ShowsAlroliaFields) };
        Assert.Equal(shown, string.Join(",", flags.Where(x => x.Item2).Select(x => x.Item1)));
        Assert.Equal(sync, form.ShowsRalvivelSyncAction);
    });

    [Theory]
    [InlineData(PrinterConnectionType.Usb, true, false, false)]
    [InlineData(PrinterConnectionType.TcpIp, false, true, false)]
    [InlineData(PrinterConnectionType.Internal, false, false, true)]
    public Task Printer_form_shows_the_fields_of_its_connection_and_needs_an_address_only_for_tcp(PrinterConnectionType connection, bool windows, bool tcp, bool android) => SettingsApp.RunAsync(async app =>
    {
        // An empty address with a valid port and width is invalid only when the connection needs
        // an address, which is TCP alone.
        var form = app.Services.GetRequiredService<PrinterSettingsForm>();
        (form.PrinterConnection, form.IPAddress, form.Port, form.PaperWidth) = (connection, "", 9100, 576);
        Assert.Equal((windows, tcp, android), (form.ShowWindowsPrinterName, form.ShowTcpIpFields, form.ShowAndroidPrinterModel));
        Assert.Equal(!tcp, form.IsValid);
    });
}
