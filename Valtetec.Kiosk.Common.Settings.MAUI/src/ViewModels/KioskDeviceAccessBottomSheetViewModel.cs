/*
 * Controls the technician's access sheet. LoadAsync makes a new request code, renders it as a QR
 * image, clears any old password and errors, fills in app, platform, IP and device details and
 * opens the sheet. SubmitAsync recomputes the expected password from the current request code.
 * Only on an exact match after trimming does it close the sheet and navigate to the settings page;
 * otherwise it puts an error on the password field.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using QRCoder;
using Valtetec.Kiosk.Common.MAUI.DynamicPassword;
using Valtetec.Kiosk.Common.MAUI.Helpers;
using Valtetec.Kiosk.Common.MAUI.Localization;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.ViewModels;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

/// <summary>
/// The technician's way into settings: a request code (and its QR) is shown, and only the
/// dynamic password computed from that code opens the settings home page.
/// </summary>
public partial class KioskDeviceAccessBottomSheetViewModel : BaseFormViewModel
{
    private readonly INavigationService _navigationService;

    [ObservableProperty] public partial bool IsOpen { get; set; }
    [ObservableProperty] public partial string RequestCode { get; set; } = string.Empty;
    [ObservableProperty] public partial ImageSource? QrCodeSource { get; set; }
    [ObservableProperty] public partial string? Password { get; set; }
    [ObservableProperty] public partial string ApplicationVersion { get; set; } = "-";
    [ObservableProperty] public partial string AndroidVersion { get; set; } = "-";
    [ObservableProperty] public partial bool IsAndroidInfoVisible { get; set; }
    [ObservableProperty] public partial string IpAddress { get; set; } = "-";
    [ObservableProperty] public partial string DeviceId { get; set; } = "-";

    public KioskDeviceAccessBottomSheetViewModel(INavigationService navigationService)
    {
        _navigationService = navigationService;
    }

    /// <summary>
    /// The view model is shared for the app's lifetime, so every opening starts from a new code
    /// and an empty password.
    /// </summary>
    public Task LoadAsync()
    {
        RequestCode = DynamicPasswordUtility.GenerateRandomCode();
        // The QR data is disposed once the PNG bytes exist. The image source holds only the byte
        // array and opens a new stream over it each time it is read.
        using (var qrData = QRCodeGenerator.GenerateQrCode(RequestCode, QRCodeGenerator.ECCLevel.M))
        {
            var png = new PngByteQRCode(qrData).GetGraphic(10);
            QrCodeSource = ImageSource.FromStream(() => new MemoryStream(png));
        }
        Password = null;
        Errors = new();
        ApplicationVersion = AppInfo.Current.VersionString;
        // The Android version is shown only on Android, though the version string is read on every
        // platform.
        IsAndroidInfoVisible = DeviceInfo.Current.Platform == DevicePlatform.Android;
        AndroidVersion = DeviceInfo.Current.VersionString;
        IpAddress = ApplicationInformationPageViewModel.GetDeviceIpAddress();
        DeviceId = DeviceIdentifier.GetDeviceId();
        IsOpen = true;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        var expected = DynamicPasswordUtility.GeneratePassword(RequestCode);
        var entered = Password?.Trim();
        // A null expected password always fails, as does an empty or whitespace-only entry.
        if (string.IsNullOrEmpty(entered) || expected is null || entered != expected)
        {
            Errors = new() { ["Password"] = Localization.Instance["dynamic-password-invalid"] };
            return;
        }

        Errors = new();
        IsOpen = false;
        await _navigationService.GoToAsync<SettingPageViewModel>();
    }
}
