/*
 * Edits the kiosk name, start page mode and receipt print mode. OnLoadedAsync fetches the manager
 * settings through Mediator and copies them into the bindable properties; SubmitAsync validates,
 * sends them back as one command and then returns to the previous page. The stored start page is a
 * bool, so both directions convert between it and the StartPageMode enum.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GetManagerSettingsQuery = Valtetec.Kiosk.Application.Settings.GetManagerSettingsQuery;
using SetAppearanceSettingsCommand = Valtetec.Kiosk.Application.Settings.SetAppearanceSettingsCommand;
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;
using System.ComponentModel.DataAnnotations;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

/// <summary>
/// ویومدل فرم ظاهر
/// </summary>
public partial class AppearanceSettingsForm : BaseFormViewModel<AppearanceSettingsPage>
{
    /// <summary>
    /// Used only by SubmitAsync to leave the page after saving.
    /// </summary>
    private readonly INavigationService _navigation;
    /// <summary>
    /// نام غرفه
    /// </summary>
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required(ErrorMessage = "kiosk-name-required")]
    public partial string KioskName { get; set; } = string.Empty;

    /// <summary>
    /// صفحه شروع
    /// </summary>
    [ObservableProperty]
    public partial StartPageMode StartPageMode { get; set; } = StartPageMode.StartPageDefaultOn;

    /// <summary>
    /// مودتقریر رسید
    /// </summary>
    [ObservableProperty]
    public partial PrintReceiptMode PrintReceiptMode { get; set; } = PrintReceiptMode.PromptWithPrintOption;
    /// <summary>
    /// سازنده
    /// </summary>
    public AppearanceSettingsForm(INavigationService navigation)
    {
        _navigation = navigation;
    }


    protected override async Task OnLoadedAsync()
    {
        var response = await Mediator.Send(new GetManagerSettingsQuery.GetManagerSettingsQuery());
        KioskName = response.KioskName;
        // The stored setting is a bool: true maps to StartPageDefaultOn, false to StartPageDefaultOff.
        StartPageMode = response.StartPage ? StartPageMode.StartPageDefaultOn : StartPageMode.StartPageDefaultOff;
        PrintReceiptMode = response.PrintReceiptMode;
    }

    /// <summary>
    /// فراخوانی دستور صفحه
    /// </summary>
    [RelayCommand]

    private async Task SubmitAsync()
    {
        StartLiveValidation();
        // When validation fails, nothing is sent and the page stays open.
        if (!IsValid) return;
        // StartPageDefaultOn becomes true and any other mode false, the inverse of the mapping in
        // OnLoadedAsync.
        await Mediator.Send(new SetAppearanceSettingsCommand.SetAppearanceSettingsCommand(KioskName, StartPageMode == StartPageMode.StartPageDefaultOn,PrintReceiptMode));
        // Runs only after Send completes; if Send throws, the page is not left.
        await _navigation.BackAsync();
    }
}
