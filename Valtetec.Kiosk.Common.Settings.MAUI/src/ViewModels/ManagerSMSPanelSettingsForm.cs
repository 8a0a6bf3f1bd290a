/*
 * View model for a settings form that loads the manager's SMS panel flag through the mediator when
 * the page loads. The user edits the flag and a phone number. On submit it validates the form,
 * sends the flag back as a command and then shows a localized success toast.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valtetec.Kiosk.Application.Settings.GetManagerSettingsQuery;
using Valtetec.Kiosk.Application.Settings.SetManagerSMSPanelSettingsCommand;
using Valtetec.Kiosk.Common.MAUI.Localization;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;
using System.ComponentModel.DataAnnotations;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels
{
    public partial class ManagerSMSPanelSettingsForm : BaseFormViewModel<ManagerSMSPanelSettingsPage>
    {
        private Valtetec.Kiosk.Common.MAUI.Toast.IToastService _toastService;
        [ObservableProperty]
        bool _smsPanel;

        /// <summary>
        /// With live validation on, the value must be an optional +98, 98 or 0 prefix, then 9 and
        /// nine more digits. So 09123456789 passes and 0812345678 fails, and a failure reports the
        /// key phone-number-format.
        /// </summary>
        [ObservableProperty, NotifyDataErrorInfo]
        [RegularExpression(@"^(\+98|98|0)?9\d{9}$", ErrorMessage = "phone-number-format")]
        string _phoneNumber;

		public ManagerSMSPanelSettingsForm(Valtetec.Kiosk.Common.MAUI.Toast.IToastService toast)
        {
            _toastService = toast;
		}
        [RelayCommand]
        private async Task OnSubmit()
        {
            // Live validation is turned on before IsValid is read, so field errors appear and keep
            // updating as the user types. An invalid form returns before any command is sent.
            StartLiveValidation();
            if (!IsValid)
            {
                return; 
            }
            await Mediator.Send(new SetManagerSMSPanelSettingsCommand(SmsPanel));
            await _toastService.ShowAsync(Localization.Instance["OperationSuccess"]);
        }

        [RelayCommand]
        private async Task OnTest()
        {
            StartLiveValidation();
            if (!IsValid)
            {
                return;
            }
        }

        protected override async Task OnLoadedAsync()
        {
            var res = await Mediator.Send(new GetManagerSettingsQuery());
            // The phone number is cleared on every load instead of being read from the query
            // result; only the SMS panel flag is restored.
            PhoneNumber = null;
            SmsPanel = res.SMSPanel; 
        }
    }
}
