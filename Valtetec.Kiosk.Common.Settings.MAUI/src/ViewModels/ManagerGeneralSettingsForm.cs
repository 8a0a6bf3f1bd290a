/*
 * Edits the kiosk manager's general settings: cash payment, kiosk name, sync time, price unit and
 * language. OnLoadedAsync copies them from the GetManagerSettingsQuery result. OnSubmit validates
 * the annotated fields, sends them in one SetManagerGeneralSettingsCommand through Mediator and
 * shows a success toast.
 */
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using Valtetec.Kiosk.Application.Settings.GetManagerSettingsQuery;
using Valtetec.Kiosk.Application.Settings.SetManagerGeneralSettingsCommand;
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Common.MAUI.Localization;
using Valtetec.Kiosk.Common.MAUI.Toast;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

public partial class ManagerGeneralSettingsForm : BaseFormViewModel<ManagerGeneralSettingsPage>
{
    #region Private Fields

    private readonly IToastService _toast;
    
    [ObservableProperty] private bool _cashPayment;
    /// <summary>
    /// The name must be 4 to 200 characters long: "Kio" fails the minimum and reports
    /// kiosk-name-min-length.
    /// </summary>
    [ObservableProperty, NotifyDataErrorInfo] [Required(ErrorMessage = "kiosk-name-required")] [MaxLength(200, ErrorMessage = "kiosk-name-max-length")] [MinLength(4, ErrorMessage = "kiosk-name-min-length")] private string _kioskName;
    /// <summary>
    /// Accepts 0 to 1000 inclusive; 1001 fails with sync-time-range.
    /// </summary>
    [ObservableProperty, NotifyDataErrorInfo] [Required(ErrorMessage = "sync-time-required")] [Range(0, 1000, ErrorMessage = "sync-time-range")] private int _syncTime;
    [ObservableProperty, NotifyDataErrorInfo] [Required(ErrorMessage = "price-unit-required")] private PriceUnitType _priceUnit;
    [ObservableProperty, NotifyDataErrorInfo] [Required(ErrorMessage = "language-type-required")] private LanguageType _languageType;
    
    #endregion
    
    #region Constructors

    public ManagerGeneralSettingsForm(IToastService toast)
    {
        this._toast = toast;
        // Only the name gets a starting value here. The other fields keep their defaults (false, 0
        // and each enum's zero value) until loading.
        _kioskName = string.Empty;
    }
    #endregion
    
    #region BaseViewModel Members
    
    [RelayCommand]
    private async Task OnSubmit()
    {
        StartLiveValidation();
        // Invalid input stops here, so the command is not sent and no success toast is shown.
        if (!IsValid)
            return;

        await Mediator.Send(
            new SetManagerGeneralSettingsCommand(CashPayment, KioskName, SyncTime, PriceUnit, LanguageType));
        
        await _toast.ShowAsync(Localization.Instance["OperationSuccess"]);
    }
    
    protected override async Task OnLoadedAsync()
    {
        var response = await Mediator.Send(new GetManagerSettingsQuery());
        
        SyncTime = response.SyncTime;
        PriceUnit = response.PriceUnit;
        KioskName = response.KioskName;
        LanguageType = response.Language;
        CashPayment = response.CashPayment;
    }

    #endregion
}
