/*
 * Backs the kiosk settings page, binding five validated fields that are filled from stored
 * settings when the page loads, through a GetKioskSettingsQuery sent on the base class's Mediator.
 * Three commands act on those fields. Communication test pings the server with the current values
 * and shows a toast. Synchronization validates the fields, then saves them with kiosk registration
 * forced on. Save stores the values without checking validity. Both saving commands navigate back
 * once the command completes. Flags in SettingsOptions are exposed so the page can show or lock
 * parts of the form.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Application.DTOs.Settings;
using Valtetec.Kiosk.Application.Settings.GetKioskSettingsQuery;
using Valtetec.Kiosk.Application.Settings.PingQuery;
using Valtetec.Kiosk.Application.Settings.SetKioskSettingsCommand;
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.MAUI.Toast;
using System.ComponentModel.DataAnnotations;
namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

public partial class KioskSettingsForm: BaseFormViewModel<Views.Pages.KioskSettingsPage>
{
    private readonly IToastService _toastService;
    private readonly INavigationService _navigation;
    private readonly SettingsOptions _settingsOptions;

    public KioskSettingsForm(IToastService toastService, INavigationService navigation, SettingsOptions settingsOptions)
    {
        _toastService = toastService;
        _navigation = navigation;
        _settingsOptions = settingsOptions;
    }
    /// <summary>
    /// These flags are read from the injected options on every access and are not stored in this
    /// view model.
    /// </summary>
    public bool IsConnectionSettingsEditable => _settingsOptions.KioskSettings.IsConnectionSettingsEditable;
    public bool ShowSynchronizationActions => _settingsOptions.KioskSettings.ShowSynchronizationActions;
    public bool ShowSaveAction => _settingsOptions.KioskSettings.ShowSaveAction;

    /// <summary>
    /// The generated setter validates the new value because of NotifyDataErrorInfo, and any failure
    /// is reported under the ErrorMessage string.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "kiosk-type-required")]
    private KioskType _selectedKioskType;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "management-software-required")]
    private ManagementSoftwareType _selectedManagementSoftware;

    /// <summary>
    /// UrlAttribute accepts only http, https or ftp addresses and passes a null value, so Required
    /// is what rejects a missing address.
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "server-address-required")]
    [Url(ErrorMessage = "server-address-invalid")]
    private string _serverAddress;

    /// <summary>
    /// A three-character name such as "abc" fails MinLength(4).
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "username-required")]
    [MinLength(4, ErrorMessage = "username-min-length")]
    private string _username;

    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "password-required")]
    [MinLength(8, ErrorMessage = "password-min-length")] 
    private string _password;

    /// <summary>
    /// Only OpenHelp sets this flag, and nothing in this class clears it.
    /// </summary>
    [ObservableProperty]
    private bool _helpOpen;

    [RelayCommand]
    private async Task OpenHelp()
    {
        HelpOpen = true;
    }

    [RelayCommand]
    private async Task CommunicationTest()
    {
        // The ping is sent only when the form is valid after this call.
        StartLiveValidation();

        if (!IsValid)
            return;

        var settings = new KioskSettingsDto(
            selectedKioskType: SelectedKioskType, 
            selectedManagementSoftware: SelectedManagementSoftware, 
            serverAddress: ServerAddress,
            username: Username,
            password: Password);

        // The query carries the unsaved form values, so a server can be tested before anything is
        // stored.
        var ping = await Mediator.Send(new PingQuery(settings));

        if (ping)
            await _toastService.ShowSuccess("ارتباط با موفقیت برقرار شد");
        else
            await _toastService.ShowError("خطا در برقراری ارتباط");
    }

    [RelayCommand]
    private async Task Synchronization()
    {
        StartLiveValidation();

        if (!IsValid)
            return;

        // RegisterKiosk is always true here, while Save takes it from the options.
        var command = new SetKioskSettingsCommand(
            KioskType: SelectedKioskType,
            ManagementSoftwareType: SelectedManagementSoftware,
            BaseUrl: ServerAddress,
            UserName: Username ?? string.Empty,
            Password: Password ?? string.Empty, 
            RegisterKiosk: true);

        // If sending throws, the exception propagates and the page stays open.
        await Mediator.Send(command);
        await _navigation.BackAsync();
    }

    [RelayCommand]
    private async Task Save()
    {
        // Unlike the other commands, Save does not check IsValid, so it stores incomplete values,
        // and null fields are sent as empty strings.
        ClearErrors();

        var command = new SetKioskSettingsCommand(
            KioskType: SelectedKioskType,
            ManagementSoftwareType: SelectedManagementSoftware,
            BaseUrl: ServerAddress ?? string.Empty,
            UserName: Username ?? string.Empty,
            Password: Password ?? string.Empty,
            RegisterKiosk: _settingsOptions.KioskSettings.RegisterKioskOnSave);

        await Mediator.Send(command);
        await _navigation.BackAsync();
    }

    protected override async Task OnLoadedAsync()
    {
        var result = await Mediator.Send(new GetKioskSettingsQuery());

        // When no settings are stored, the fields keep their defaults, and each assignment below
        // triggers that field's validation.
        if(result is not null)
        {
            SelectedKioskType = result.KioskType;
            SelectedManagementSoftware = result.ManagementSoftwareType;
            ServerAddress = result.BaseUrl;
            Username = result.UserName;
            Password = result.Password;
        }
    }
}
