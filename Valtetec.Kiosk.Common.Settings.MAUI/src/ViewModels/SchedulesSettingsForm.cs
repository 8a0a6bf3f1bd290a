/*
 * Edits four schedule timing values for a settings page. On load it asks the mediator for the
 * stored schedule settings and copies them into observable properties. On save it validates them,
 * sends them as one command and navigates back. The defaults below remain if the query returns
 * null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Application.Settings.GetSchedulesSettingsQuery;
using Valtetec.Kiosk.Application.Settings.SetSchedulesSettingsCommand;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;
using System.CodeDom.Compiler;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels
{
    public partial class SchedulesSettingsForm : BaseFormViewModel<SchedulesPage>
    {
        /// <summary>
        /// Used only after a successful save, to leave the page.
        /// </summary>
        INavigationService _navigation;

        /// <summary>
        /// Initializes a new instance of the <see cref="SchedulesSettingsForm"/> class.
        /// </summary>
        /// <param name="navigation">Referencia al servicio de navegación.</param>
        public SchedulesSettingsForm(INavigationService navigation)
        {
            this._navigation = navigation;
        }

        /// <summary>
        /// Each generated setter validates the new value, so a value outside 0 to 1000 inclusive,
        /// such as 1001, records the Range error text; 0 and 1000 pass.
        /// </summary>
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [Required(ErrorMessage = "popup-time-required")]
        [Range(0, 1000, ErrorMessage = "popup-time-range")]
        public partial int PopupTime { get; set; } = 10;
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [Required(ErrorMessage = "return-time-required")]
        [Range(0, 1000, ErrorMessage = "return-time-range")]
        public partial int ReturnTime { get; set; } = 2;
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [Required(ErrorMessage = "screensaver-start-required")]
        [Range(0, 1000, ErrorMessage = "screensaver-start-range")]
        public partial int ScreenSaverStartTime { get; set; } = 10;
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [Required(ErrorMessage = "restart-time-required")]
        [Range(0, 1000, ErrorMessage = "restart-time-range")]
        public partial int RestartTime { get; set; } = 60;

        [RelayCommand]
        private async Task SaveChanges()
        {
          
            // Validation starts before IsValid is read; an invalid form returns without sending
            // the command or navigating.
            StartLiveValidation();           
            if (!IsValid)
                return;

            var command = new SetSchedulesSettingsCommand(PopupTime, ReturnTime, ScreenSaverStartTime, RestartTime);
            // Navigation waits until the save command has completed.
            await Mediator.Send(command);
            await _navigation.BackAsync();
            
        }

        protected override async Task OnLoadedAsync()
        {
            var response = await Mediator.Send(new GetSchedulesSettingsQuery());
            if (response is null)
                return;

            // These assignments go through the generated setters, so loaded values are validated
            // and raise change notifications when they differ.
            PopupTime = response.PopupTime;
            ReturnTime = response.ReturnTime;
            ScreenSaverStartTime = response.ScreenSaverStartTime;
            RestartTime= response.RestartTime;
        }


    }
}
