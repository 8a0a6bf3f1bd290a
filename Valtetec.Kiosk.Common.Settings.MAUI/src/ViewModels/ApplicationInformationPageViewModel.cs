/*
 * Supplies the data for a page that describes the running application. When the page loads, it
 * rebuilds a list of label/value pairs holding the app version, the device's first IPv4 address, a
 * device identifier and the value of NewVersion. It then raises exactly one of four update-state
 * flags. Each [ObservableProperty] field becomes a generated property that notifies the bound page
 * when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using Valtetec.Kiosk.Common.MAUI.Helpers;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

public partial class ApplicationInformationPageViewModel : Valtetec.Kiosk.Common.MAUI.ViewModels.BaseViewModel<ApplicationInformationPage>
{
    [ObservableProperty]
    private ObservableCollection<InfoItem> _informations = [];
    [ObservableProperty]
    private string _applicationName = AppInfo.Current.Name;
    [ObservableProperty]
    private string _applicationDescription = "مخصوص خیریه و مساجد";
    [ObservableProperty]
    private string _aboutDescription = "این اپلیکیشن به عنوان رابط نرم‌افزاری کیوسک در راهکارهای خیریه و نذورات عمل کرده و بر رو انواع کیوسک‌هایی با اندروید 7.1 به بالا عملیاتی هست.";
    [ObservableProperty]
    private string _supportPhoneNumber = "۰۲۱ ۰۰۰ ۰۰۰۰۰";
    [ObservableProperty]
    private string _newVersion = "1.1.40";
    [ObservableProperty]
    private bool _isUpToDate;
    [ObservableProperty]
    private bool _isUpdateAvailable;
    [ObservableProperty]
    private bool _isUpdateDownloaded;
    [ObservableProperty]
    private bool _isDownloading;
    [ObservableProperty]
    private double _downloadProgress = 0.6;
    [ObservableProperty]
    private string _downloadProgressText = "در حال دانلود (٪۶۰)";

    /// <summary>
    /// Assigning a new collection through the generated setter raises a change notification, so the
    /// page rebinds the whole list. NewVersion is read once here, so setting NewVersion later does
    /// not change the list entry.
    /// </summary>
    protected override Task OnLoadedAsync()
    {
        Informations = [
            new ("سازنده", "شرکت نمونه"),
            new ("نسخه اپلیکیشن", AppInfo.Current.VersionString),
            new ("آی‌پی دستگاه", GetDeviceIpAddress()),
            new ("شناسه دستگاه", DeviceIdentifier.GetDeviceId()),
            new ("نسخه موجود جدید", NewVersion)
        ];
        SetPreviewState(ApplicationVersionState.UpToDate);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each flag is compared against the same state, so only the matching flag becomes true. A
    /// state outside these four leaves all four flags false.
    /// </summary>
    private void SetPreviewState(ApplicationVersionState state)
    {
        IsUpToDate = state == ApplicationVersionState.UpToDate;
        IsUpdateAvailable = state == ApplicationVersionState.UpdateAvailable;
        IsUpdateDownloaded = state == ApplicationVersionState.UpdateDownloaded;
        IsDownloading = state == ApplicationVersionState.Downloading;
    }

    internal static string GetDeviceIpAddress()
    {
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(x =>
                     x.OperationalStatus == OperationalStatus.Up &&
                     x.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                     x.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
        {
            var address = adapter.GetIPProperties().UnicastAddresses
                .FirstOrDefault(x =>
                    x.Address.AddressFamily == AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(x.Address));

            if (address != null)
                return address.Address.ToString();
        }

        return "-";
    }
}
