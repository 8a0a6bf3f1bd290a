/*
 * Edits the kiosk manager's appearance settings: a template colour, a start-page toggle and three
 * optional images, each image paired with a HasStatus flag. OnLoadedAsync fills the fields from
 * the GetManagerSettingsQuery result. OnSubmit validates them, turns each selected image into a
 * StreamDto, sends one SetManagerAppearanceSettingsCommand through Mediator and shows a success
 * toast. Each image's rule names its flag property, so a flag and its file are read together, both
 * in validation and when the command is built.
 */
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediatR;
using Microsoft.Maui.Storage;
using Valtetec.Kiosk.Application.Settings.GetManagerSettingsQuery;
using Valtetec.Kiosk.Application.Settings.SetManagerAppearanceSettingsCommand;
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Common.MAUI.Attribute;
using Valtetec.Kiosk.Common.MAUI.Localization;
using Valtetec.Kiosk.Common.MAUI.Toast;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

public partial class ManagerAppearanceSettingsForm : BaseFormViewModel<ManagerAppearanceSettingsPage>
{
    #region Private Fields

    private readonly IToastService _toast;
    [ObservableProperty] private HasStatus _hasStartPage;
    /// <summary>
    /// RegularExpressionAttribute needs the whole value to match, so only three or six hex digits
    /// with no leading '#' pass: "ddd" or "1a2b3c" pass, "#ddd" fails.
    /// </summary>
    [ObservableProperty, NotifyDataErrorInfo] [RegularExpression(@"(?:[0-9a-fA-F]{3}){1,2}$")] private string _templateColor;
    [ObservableProperty] private HasStatus _hasScreenSaverImage;
    [ObservableProperty, NotifyDataErrorInfo] [DependentRequired("HasScreenSaverImage", HasStatus.Has)]  private FileResult? _screenSaverImage;
    [ObservableProperty] private HasStatus _hasStartPageImage;
    [ObservableProperty, NotifyDataErrorInfo] [DependentRequired("HasStartPageImage", HasStatus.Has)] private FileResult? _startPageImage;
    [ObservableProperty] private HasStatus _hasBackgroundImage;
    [ObservableProperty, NotifyDataErrorInfo] [DependentRequired("HasBackgroundImage", HasStatus.Has)] private FileResult? _backgroundImage;
    
    #endregion
    
    #region Constructors

    /// <summary>
    /// Every flag starts as HasNot, and the colour starts as "ddd", which matches the pattern
    /// above.
    /// </summary>
    public ManagerAppearanceSettingsForm(IToastService toast)
    {
        this._toast = toast;
        _hasStartPage = HasStatus.HasNot;
        _templateColor = "ddd";
        _hasScreenSaverImage = HasStatus.HasNot;
        _hasStartPageImage = HasStatus.HasNot;
        _hasBackgroundImage = HasStatus.HasNot;
    }
    #endregion
    
    #region BaseViewModel Members
    
    [RelayCommand]
    private async Task OnSubmit()
    {
        // If any field is invalid, the method returns here before anything is sent or any toast is
        // shown.
        StartLiveValidation();
        if (!IsValid)
            return;
        
        // The images go in as screen saver, background, then start page, which is not the field
        // order. Each one is awaited in turn before the command is built.
        await Mediator.Send(
            new SetManagerAppearanceSettingsCommand(
                TemplateColor, 
                HasStartPage == HasStatus.Has,
                await GetStreamDto(ScreenSaverImage, HasScreenSaverImage),
                await GetStreamDto(BackgroundImage, HasBackgroundImage),
                await GetStreamDto(StartPageImage, HasStartPageImage)));
        
        await _toast.ShowAsync(Localization.Instance["OperationSuccess"]);
    }

    /// <summary>
    /// Opens the file for reading and pairs the stream with its name and extension: "logo.png"
    /// gives ".png". The stream is handed on unread.
    /// </summary>
    private static async Task<StreamDto?> GetStreamDto(FileResult? result, HasStatus hasStatus)
    {
        // HasNot means no image, so nothing is sent even when a file is still held.
        if (result is null || hasStatus is HasStatus.HasNot)
            return null;

        return new StreamDto(
            await result.OpenReadAsync(),
            result.FileName,
            Path.GetExtension(result.FileName));
    }

    protected override async Task OnLoadedAsync()
    {
        var response = await Mediator.Send(new GetManagerSettingsQuery());

        HasStartPage = response.StartPage ? HasStatus.Has : HasStatus.HasNot;
        TemplateColor = response.TemplateColor;
        
        // A stored path is wrapped as a FileResult and the flag is set to Has. The saved
        // image then counts as present, and the dependent rule passes without a new pick.
        if (!string.IsNullOrEmpty(response.BackgroundImage))
        {
            BackgroundImage = new FileResult(response.BackgroundImage);
            HasBackgroundImage = HasStatus.Has;
        }
        
        if (!string.IsNullOrEmpty(response.ScreenSaverImage))
        {
            ScreenSaverImage = new FileResult(response.ScreenSaverImage);
            HasScreenSaverImage = HasStatus.Has;
        }
        
        // When no start-page image is stored, this return ends the method, so any code added below
        // would be skipped. A flag whose stored path is empty keeps its current value.
        if (string.IsNullOrEmpty(response.StartPageImage))
            return;

        StartPageImage = new FileResult(response.StartPageImage);
        HasStartPageImage = HasStatus.Has;
    }

    #endregion
}
