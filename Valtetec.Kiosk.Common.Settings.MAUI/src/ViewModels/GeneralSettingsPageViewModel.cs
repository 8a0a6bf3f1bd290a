/*
 * Drives the general settings menu. Each relay command sends the navigation service to a settings
 * form or screen. On load, the view model queries the kiosk settings through the mediator and
 * enables manager settings only when no management software is configured. Whether the integration
 * entry shows comes from the injected options.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valtetec.Kiosk.Application.Settings;
using Valtetec.Kiosk.Application.Settings.GetKioskSettingsQuery;
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;
using System;
using System.Threading.Tasks;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels
{
    public partial class GeneralSettingsPageViewModel : BaseViewModel<GeneralSettingsPage>
    {
        private INavigationService _navigationService;
        private SettingsOptions _settingsOptions;
        public GeneralSettingsPageViewModel(INavigationService navigationService, SettingsOptions options)
        {
            _navigationService = navigationService;
            _settingsOptions = options;
            // Starts enabled, so the manager entry works until OnLoadedAsync replaces the value
            // with the loaded setting.
            IsManagerSettingsEnabled = true;
        }

        /// <summary>
        /// A plain computed property with no change notification, so the page sees only the options
        /// value read at binding time.
        /// </summary>
        public bool IsIntegrationSettingsVisible => _settingsOptions.Visibility.ShowIntegrationSettings;


        [ObservableProperty]
        private bool _isManagerSettingsEnabled;

        [RelayCommand]
        public Task OpenKioskSettings() => _navigationService.GoToAsync<KioskSettingsForm>();

        [RelayCommand]
        public Task OpenSchedules() => _navigationService.GoToAsync<SchedulesSettingsForm>();

        [RelayCommand]
        public Task OpenAppearanceSettings() => _navigationService.GoToAsync<AppearanceSettingsForm>();

        [RelayCommand]
        public Task OpenIntegrationSettings() => _navigationService.GoToAsync<IntegrationSettingsForm>();

        [RelayCommand]
        public Task OpenManagerSettings() => _navigationService.GoToAsync<ManagerSettingsPageViewModel>();

        protected override async Task OnLoadedAsync()
        {
            var response = await Mediator.Send(new GetKioskSettingsQuery());

            // A null response makes the comparison false and disables the entry. A
            // ManagementSoftwareType of None gives true, and any other type gives false.
            IsManagerSettingsEnabled = response?.ManagementSoftwareType == ManagementSoftwareType.None;
        }
    }
}
