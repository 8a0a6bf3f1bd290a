/*
 * Edits the integration settings. On load it reads the stored configuration through the mediator,
 * copies the common fields into properties and pulls the provider-specific ones out of the
 * additional-settings dictionary by fixed keys. Saving validates, writes those fields back into a
 * copy of that dictionary, sends the whole configuration through the mediator and keeps the copy
 * as the new baseline. Submit then shows a success toast and goes back, while test-and-sync also
 * hands the saved configuration to the integration manager and reports its health check. The
 * Shows* flags, refreshed whenever ProviderType changes, decide which groups of fields the page
 * offers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valtetec.Kiosk.Application.Settings.GetIntegrationSettingsQuery;
using Valtetec.Kiosk.Application.Settings.SetIntegrationSettingsCommand;
using Valtetec.Kiosk.Common.Contracts.Integrations.Enums;
using Valtetec.Kiosk.Common.Contracts.Integrations.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.Toast;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

/// <summary>
/// Integration provider and the fields that provider reads; provider-specific values go to
/// AdditionalSettings under the keys the providers read.
/// </summary>
public partial class IntegrationSettingsForm : BaseFormViewModel<IntegrationSettingsPage>
{
    /// <summary>
    /// These are the keys in AdditionalSettings that the form reads and writes. Renaming one would
    /// leave values already stored under the old key unread.
    /// </summary>
    private const string TestScenarioKey = "TestScenario";
    private const string TestDelayMillisecondsKey = "TestDelayMilliseconds";
    private const string TestPayableAmountKey = "TestPayableAmount";
    private const string UserIdKey = "UserId";
    private const string BankIdKey = "BankId";
    private const string TerminalNoKey = "TerminalNo";

    private readonly IToastService _toastService;
    private readonly INavigationService _navigationService;
    private readonly IIntegrationServiceManager _integrationServiceManager;
    /// <summary>
    /// Holds the last loaded or saved dictionary whole, so keys this form does not edit survive a
    /// save.
    /// </summary>
    private Dictionary<string, string> _additionalSettings = new();

    /// <summary>
    /// Changing the provider raises change notifications for all five Shows* flags, so the page
    /// re-evaluates which field groups are visible.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsTestFields), nameof(ShowsApiFields), nameof(ShowsRalvivelFields), nameof(ShowsAlroliaFields), nameof(ShowsRalvivelSyncAction))]
    public partial IntegrationProviderType ProviderType { get; set; }

    [ObservableProperty] public partial string TestScenario { get; set; } = string.Empty;

    [ObservableProperty]
    public partial int? TestDelayMilliseconds { get; set; }

    [ObservableProperty]
    public partial long? TestPayableAmount { get; set; }

    [ObservableProperty]
    public partial string ApiBaseUrl { get; set; } = string.Empty;

    [ObservableProperty]
    public partial int? ApiPort { get; set; }

    [ObservableProperty] public partial string ApiUsername { get; set; } = string.Empty;
    [ObservableProperty] public partial string ApiPassword { get; set; } = string.Empty;
    [ObservableProperty] public partial string UserId { get; set; } = string.Empty;
    [ObservableProperty] public partial string BankId { get; set; } = string.Empty;
    [ObservableProperty] public partial string DatabaseConnectionString { get; set; } = string.Empty;
    [ObservableProperty] public partial string TerminalNo { get; set; } = string.Empty;

    public bool ShowsTestFields => ProviderType == IntegrationProviderType.Test;
    public bool ShowsApiFields => ProviderType is IntegrationProviderType.Ralvivel or IntegrationProviderType.ImenAfzar;
    public bool ShowsRalvivelFields => ProviderType == IntegrationProviderType.Ralvivel;
    public bool ShowsAlroliaFields => ProviderType == IntegrationProviderType.Alrolia;
    /// <summary>
    /// Test & sync is offered for Ralvivel and for the Test provider that stands in for it.
    /// </summary>
    public bool ShowsRalvivelSyncAction => ProviderType is IntegrationProviderType.Ralvivel or IntegrationProviderType.Test;

    public IntegrationSettingsForm(IToastService toastService, INavigationService navigation, IIntegrationServiceManager integrationServiceManager)
    {
        _toastService = toastService;
        _navigationService = navigation;
        _integrationServiceManager = integrationServiceManager;
    }

    protected override async Task OnLoadedAsync()
    {
        var res = await Mediator.Send(new GetIntegrationSettingsQuery());
        // Copies the stored dictionary, or starts empty when none is stored, so later edits never
        // touch the object the query returned.
        _additionalSettings = new Dictionary<string, string>(res.AdditionalSettings ?? new());
        ProviderType = res.ProviderType;
        ApiBaseUrl = res.ApiBaseUrl;
        ApiPort = res.ApiPort;
        ApiUsername = res.ApiUsername;
        ApiPassword = res.ApiPassword;
        DatabaseConnectionString = res.DatabaseConnectionString;
        TestScenario = _additionalSettings.GetValueOrDefault(TestScenarioKey, string.Empty);
        // Numbers are stored as text. A missing key or a non-numeric value such as "abc" fails
        // TryParse and leaves the field null.
        TestDelayMilliseconds = int.TryParse(_additionalSettings.GetValueOrDefault(TestDelayMillisecondsKey), out var delay) ? delay : null;
        TestPayableAmount = long.TryParse(_additionalSettings.GetValueOrDefault(TestPayableAmountKey), out var amount) ? amount : null;
        UserId = _additionalSettings.GetValueOrDefault(UserIdKey, string.Empty);
        BankId = _additionalSettings.GetValueOrDefault(BankIdKey, string.Empty);
        TerminalNo = _additionalSettings.GetValueOrDefault(TerminalNoKey, string.Empty);
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // A null result means validation failed and nothing was sent, so the page stays open.
        if (await SaveAsync() is null)
            return;
        await _toastService.ShowSuccess("تنظیمات سرویس ذخیره شد");
        await _navigationService.BackAsync();
    }

    /// <summary>
    /// Saves, then applies the saved settings to the running integration and checks its health.
    /// </summary>
    [RelayCommand]
    private async Task TestAndSyncAsync()
    {
        // The settings are saved first, so they stay stored even when the test that follows fails.
        var configurations = await SaveAsync();
        if (configurations is null)
            return;

        // Any exception while applying the settings or checking health ends in the same error
        // toast as a failed check, so the command does not throw.
        try
        {
            // The manager gets the same object that was just sent for storage, so the running
            // integration and the saved settings match.
            await _integrationServiceManager.UpdateSettingsAsync(configurations);
            if (await _integrationServiceManager.HealthCheckAsync())
                await _toastService.ShowSuccess("ارتباط با سرویس برقرار است");
            else
                await _toastService.ShowError("خطا در برقراری ارتباط با سرویس");
        }
        catch (Exception)
        {
            await _toastService.ShowError("خطا در برقراری ارتباط با سرویس");
        }
    }

    private async Task<IntegrationConfigurations?> SaveAsync()
    {
        StartLiveValidation();
        if (!IsValid)
            return null;

        // Keys this form does not show stay as stored; empty fields drop their key.
        var additional = new Dictionary<string, string>(_additionalSettings);
        SetOrRemove(additional, TestScenarioKey, TestScenario);
        // A null number becomes a null string, which SetOrRemove treats as empty and removes.
        SetOrRemove(additional, TestDelayMillisecondsKey, TestDelayMilliseconds?.ToString());
        SetOrRemove(additional, TestPayableAmountKey, TestPayableAmount?.ToString());
        SetOrRemove(additional, UserIdKey, UserId);
        SetOrRemove(additional, BankIdKey, BankId);
        SetOrRemove(additional, TerminalNoKey, TerminalNo);

        var configurations = new IntegrationConfigurations
        {
            ProviderType = ProviderType,
            ApiBaseUrl = ApiBaseUrl ?? string.Empty,
            ApiPort = ApiPort,
            ApiUsername = ApiUsername ?? string.Empty,
            ApiPassword = ApiPassword ?? string.Empty,
            DatabaseConnectionString = DatabaseConnectionString ?? string.Empty,
            AdditionalSettings = additional
        };
        await Mediator.Send(new SetIntegrationSettingsCommand(configurations));
        // The baseline is replaced only after the command returns, so if sending throws, the old
        // dictionary stays for the next attempt.
        _additionalSettings = additional;
        return configurations;
    }

    private static void SetOrRemove(Dictionary<string, string> settings, string key, string? value)
    {
        // Whitespace-only counts as empty and removes the key. Kept values are trimmed, so " 42 "
        // is stored as "42".
        if (string.IsNullOrWhiteSpace(value))
            settings.Remove(key);
        else
            settings[key] = value.Trim();
    }
}
