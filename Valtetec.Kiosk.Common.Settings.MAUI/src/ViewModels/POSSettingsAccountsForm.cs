/*
 * View model for choosing how POS payments are split across accounts. On load it reads the current
 * POS settings through the mediator, copies the account type and apportion type, and seeds the
 * allocation item list if it is empty. Later changes to either type rebuild that list in
 * OnPropertyChanged. Submitting validates, reads the stored configuration again, copies it into a
 * new POSConfigurations with only the two type fields replaced, saves it by command, shows a
 * success toast and navigates back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valtetec.Kiosk.Application.Settings.GetPOSSettingsQuery;
using Valtetec.Kiosk.Application.Settings.SetPOSSettingsCommand;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.MAUI.Localization;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels
{
    public partial class POSSettingsAccountsForm : BaseFormViewModel<POSSettingsAccountsPage>
    {
        private Valtetec.Kiosk.Common.MAUI.Toast.IToastService _toastService;
        private Valtetec.Kiosk.Common.MAUI.Navigation.INavigationService _navigationService;

        /// <summary>
        /// Because of Required, a null account type counts as invalid once live validation is on.
        /// </summary>
        [ObservableProperty, NotifyDataErrorInfo]
        [Required]
		MultiAccountTypes? _accountType;

        [ObservableProperty]
        string _id;

        [ObservableProperty]
        DynamicApportionTypes? _dynamicApportionType;

        [ObservableProperty]
        BaseAccountAllocationItemCollection _accountItems;

		public POSSettingsAccountsForm(Valtetec.Kiosk.Common.MAUI.Toast.IToastService toastService, Valtetec.Kiosk.Common.MAUI.Navigation.INavigationService navigation)
        {
            _toastService = toastService;
            _navigationService = navigation;
            // The list is created here so it is not null when OnLoadedAsync or the commands first
            // use it.
            _accountItems = new BaseAccountAllocationItemCollection();
        }

		protected override async Task OnLoadedAsync()
		{
            var res = await Mediator.Send(new GetPOSSettingsQuery());
			AccountType = res.MultiAccountType;
            DynamicApportionType = res.DynamicApportionType;
            // Setting the two properties above already resets the list through OnPropertyChanged,
            // but only when a value actually changes. This explicit reset covers a first load
            // where both loaded values equal the current ones, for example both null.
            if (AccountItems.Count == 0)
            {
                AccountItems.ResetList(AccountType, DynamicApportionType);
            }
		}

        [RelayCommand]
		void OnAddAccountItem()
        {
            // Each new item is built for the current account and apportion types, so it matches
            // the present selection.
            AccountItems.Add(AccountType, DynamicApportionType);
		}

        [RelayCommand]
		void OnDeleteAccountItem(BaseAccountAllocationItemForm item)
        {
            AccountItems?.Remove(item);
		}

        [RelayCommand]
		async Task SubmitAsync()
        {
			StartLiveValidation();
            // ValidateFields checks only the cross-field rule below; it is separate from the
            // attribute-based IsValid.
            if (!ValidateFields())
            {
                return;
            }

			// The settings are fetched again just before saving, so every POS field this form does
			// not edit is written back with its stored value instead of a default.
			var receivedPosConfiguration = await Mediator.Send(new GetPOSSettingsQuery());

			// The apportion type is kept only when the account type is ByDynamicApportion;
			// otherwise it is saved as its default. A choice left from an earlier selection is
			// therefore dropped.
			var newPosConfiguration = new POSConfigurations()
		    {
				IP = receivedPosConfiguration.IP,
				Port = receivedPosConfiguration.Port,
				POSProviderType = receivedPosConfiguration.POSProviderType,
				IsCancellableByKiosk = receivedPosConfiguration.IsCancellableByKiosk,
				HasSwipeGracePeriod = receivedPosConfiguration.HasSwipeGracePeriod,
				ShouldVerifyPayment = receivedPosConfiguration.ShouldVerifyPayment,
				SupportsMultiAccount = receivedPosConfiguration.SupportsMultiAccount,
				POSPurchaseMode = receivedPosConfiguration.POSPurchaseMode,
                // update in items
                MultiAccountType = AccountType,
				DynamicApportionType = AccountType == MultiAccountTypes.ByDynamicApportion ? DynamicApportionType : default,
				SupportsBarcode = receivedPosConfiguration.SupportsBarcode,
				SupportsCustomizedPrint = receivedPosConfiguration.SupportsCustomizedPrint,
				ConnectTimeoutSeconds = receivedPosConfiguration.ConnectTimeoutSeconds,
				ReadTimeoutSeconds = receivedPosConfiguration.ReadTimeoutSeconds,
				WriteTimeoutSeconds = receivedPosConfiguration.WriteTimeoutSeconds,
				ReceiveBufferSize = receivedPosConfiguration.ReceiveBufferSize,
				MaxResponseBytes = receivedPosConfiguration.MaxResponseBytes,
				TcpNoDelay = receivedPosConfiguration.TcpNoDelay,
				CaptureMode = receivedPosConfiguration.CaptureMode,
				IdentifierMode = receivedPosConfiguration.IdentifierMode,
				AccountRoutingMode = receivedPosConfiguration.AccountRoutingMode,
				ConfirmationTimeoutSeconds = receivedPosConfiguration.ConfirmationTimeoutSeconds,
				MaxAccountItems = receivedPosConfiguration.MaxAccountItems,
				AutoConfirmAfterTimeout = receivedPosConfiguration.AutoConfirmAfterTimeout
			    
            };

            // The steps run in order: save, toast, then back navigation. An exception from the
            // save skips the toast and leaves the page open.
            await Mediator.Send(new SetPOSSettingsCommand(newPosConfiguration));
			await _toastService.ShowSuccess("تنظیمات حساب کارتخوان ذخیره شد");
            await _navigationService.BackAsync();
		}

		protected override void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			// A change to either selector discards the current items and rebuilds the list for the
			// new combination. The reset runs before the base class notifies listeners.
			if (e.PropertyName == nameof(DynamicApportionType) || e.PropertyName == nameof(AccountType))
            {
                AccountItems.ResetList(AccountType, DynamicApportionType);
            }
			base.OnPropertyChanged(e);
		}

		bool ValidateFields()
        {
            // Only a dynamic apportion account type with no apportion type fails; it shows an
            // error toast. Any other case passes.
            if(AccountType == MultiAccountTypes.ByDynamicApportion)
            {
                if (DynamicApportionType is null)
                {
					_toastService.ShowError("نوع تسهیم حساب را انتخاب کنید");
                    return false;
                }
            }
            return true;
        }
	}
}
