/*
 * Fills the settings page's three tile lists from the visibility flags in SettingsOptions when the
 * page loads. The quick-access and auxiliary lists are fixed sets of command-less tiles that are
 * shown or emptied by one flag each. The main list gets one navigating tile per enabled flag, in a
 * fixed order. Each main tile's command comes from NavigateTo, which maps a page type to a
 * navigation-service call and runs it inside the base class's ExecuteAsync. The constructor starts
 * all lists empty, so bound views have a collection before loading completes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.DTOs;
using System.Collections.ObjectModel;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

public partial class SettingPageViewModel : BaseViewModel<Views.Pages.SettingsPage>
{
    #region Fields
    private readonly INavigationService _navigationService;
    private readonly SettingsOptions _options;
    #endregion

    #region Properties
    /// <summary>
    /// The toolkit generates the public Items property. Assigning a new collection raises a change
    /// notification, which is how OnLoadedAsync publishes each list.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SettingItem>
        _items;

    [ObservableProperty]
    private ObservableCollection<SettingItem>
        _auxiliarySoftwareItems;

    [ObservableProperty]
    private ObservableCollection<SettingItem>
        _quickAccessItems;
    #endregion


    #region Constructors
    public SettingPageViewModel(
        INavigationService navigationService,
        SettingsOptions options)
    {
        _navigationService = navigationService;
        _options = options;

        _items = [];
        _auxiliarySoftwareItems = [];
        _quickAccessItems = [];
    }
    #endregion


    #region Life Cycle
    protected async override Task OnLoadedAsync()
    {
        SettingsVisibilityOptions visibilityOptions = _options.Visibility;

        // Only an explicit false hides these tiles. They carry no command, so tapping them does
        // nothing unless the view handles them by title.
        QuickAccessItems = visibilityOptions.ShowQuickAccess == false ? [] : [
            new("any_desk.png", "AnydeskSoftware"),
            new("rust_desk.png", "RustdeskSoftware")
        ];

        AuxiliarySoftwareItems = visibilityOptions.ShowAuxiliarySoftware == false ? [] : [
            new("android.png", "SystemSettings"),
            new("folder_big_style.png", "FileManagement"),
            new("upload.png", "Update"),
            new("power.png", "RestartTheDevice"),
            new("hexagon.png", "ExitTheApp"),
        ];

        // The list is built in a local collection and assigned once at the end. Bound views then
        // get one replacement notification instead of one per Add.
        ObservableCollection<SettingItem> items = [];

        // Only a true flag adds a tile. The order of these checks sets the display order: for
        // example, general, then printer, then about if the POS and log flags are off.
        if (visibilityOptions.ShowGeneralSettings == true)
        {
            items.Add(new(
                Icon: "setting.png",
                Title: "GeneralSettings",
                Command: NavigateTo(SettingPageNavigationTypes.GeneralSettings)));
        }

        if (visibilityOptions.ShowPosSettings == true)
        {
            items.Add(new(
                Icon: "cardreader.png",
                Title: "POSSettings",
                Command: NavigateTo(SettingPageNavigationTypes.POSSettings)));
        }

        if (visibilityOptions.ShowPrinterSettings == true)
        {
            items.Add(new(
                Icon: "printerhome.png",
                Title: "PrinterSettings",
                Command: NavigateTo(SettingPageNavigationTypes.PrinterSettings)));
        }

        if (visibilityOptions.ShowDeviceLog == true)
        {
            items.Add(new(
                Icon: "log.png",
                Title: "DeviceLog",
                Command: NavigateTo(SettingPageNavigationTypes.DeviceLog)));
        }

        if (visibilityOptions.ShowApplicationInformation == true)
        {
            items.Add(new(
                Icon: "info.png",
                Title: "AboutApplication",
                Command: NavigateTo(SettingPageNavigationTypes.ApplicationInformation)));
        }

        Items = items;

        // The base load runs after all three lists are assigned.
        await base.OnLoadedAsync();
    }
    #endregion


    #region Common Methods
    /// <summary>
    /// Each call returns a new command that captures the page value. The switch is evaluated only
    /// when the command runs, so an unmapped value such as None is accepted when the command is
    /// built and throws only when it executes.
    /// </summary>
    private AsyncRelayCommand NavigateTo(SettingPageNavigationTypes page)
        => new(() => ExecuteAsync(async () => await (page switch
        {
            SettingPageNavigationTypes.GeneralSettings
                => _navigationService.GoToAsync<GeneralSettingsPageViewModel>(),

            SettingPageNavigationTypes.POSSettings
                => _navigationService.GoToAsync<POSSettingsPageViewModel>(),

            SettingPageNavigationTypes.PrinterSettings
                => _navigationService.GoToAsync<PrinterSettingsForm>(),

            SettingPageNavigationTypes.IntegrationSettings
                => _navigationService.GoToAsync<IntegrationSettingsForm>(),

            SettingPageNavigationTypes.ApplicationInformation
                => _navigationService.GoToAsync<ApplicationInformationPageViewModel>(),

            SettingPageNavigationTypes.DeviceLog
                => _navigationService.GoToAsync<LogListPageViewModel>(),

            _ => throw new NotImplementedException()
        })));
    #endregion
}
