/*
 * Backs the printer settings page: OnLoadedAsync copies the stored printer settings from a
 * mediator query into the observable properties, and SubmitAsync validates them and sends them
 * back as a command before returning to the previous page. TestAsync hands the same unsaved values
 * to the printer service manager and tries a connect and a ping. The Show properties decide which
 * connection fields the page shows and are recomputed whenever PrinterConnection changes;
 * IPAddress carries the validation rules.
 */
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valtetec.Kiosk.Application.Settings.GetPrinterSettingsQuery;
using Valtetec.Kiosk.Application.Settings.SetPrinterSettingsCommand;
using Valtetec.Kiosk.Common.Contracts.Print.Enums;
using Valtetec.Kiosk.Common.Contracts.Print.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Print.Models;
using Valtetec.Kiosk.Common.MAUI.Attribute;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.Toast;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

/// <summary>
/// Printer settings: on/off, model, connection and its fields, paper width and auto-cut.
/// </summary>
public partial class PrinterSettingsForm : BaseFormViewModel<PrinterSettingsPage>
{
    private readonly IToastService _toastService;
    private readonly INavigationService _navigationService;
    private readonly IPrinterServiceManager _printerServiceManager;

    /// <summary>
    /// Printing is on; off is stored as provider None.
    /// </summary>
    [ObservableProperty]
    public partial bool PrinterSettings { get; set; }

    [ObservableProperty]
    public partial PrinterProviderType PrinterProvider { get; set; }

    /// <summary>
    /// The Show properties are computed, so without these notifications the page would keep the old
    /// field visibility after the connection changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowWindowsPrinterName), nameof(ShowTcpIpFields), nameof(ShowAndroidPrinterModel))]
    public partial PrinterConnectionType PrinterConnection { get; set; }

    [ObservableProperty]
    public partial string PrinterName { get; set; } = string.Empty;

    /// <summary>
    /// The address is required only while the connection is TcpIp; the pattern wants four
    /// dot-separated numbers from 0 to 255 without leading zeros, so an octet of 256 or one written
    /// as 01 fails. An empty value passes the pattern and is left to the required rule.
    /// </summary>
    [ObservableProperty, NotifyDataErrorInfo]
    [DependentRequired(nameof(PrinterConnection), PrinterConnectionType.TcpIp, ErrorMessage = "ip-required")]
    [RegularExpression(@"^((25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)$", ErrorMessage = "ip-invalid")]
    public partial string IPAddress { get; set; } = string.Empty;

    [ObservableProperty]
    public partial int Port { get; set; }

    [ObservableProperty]
    public partial int PaperWidth { get; set; }

    [ObservableProperty]
    public partial bool HasAutoCut { get; set; }

    /// <summary>
    /// Usb shows the printer name, TcpIp the address and port, and Internal the Android model; any
    /// other connection value shows none of them.
    /// </summary>
    public bool ShowWindowsPrinterName => PrinterConnection == PrinterConnectionType.Usb;
    public bool ShowTcpIpFields => PrinterConnection == PrinterConnectionType.TcpIp;
    public bool ShowAndroidPrinterModel => PrinterConnection == PrinterConnectionType.Internal;

    public PrinterSettingsForm(IToastService toastService, INavigationService navigation, IPrinterServiceManager printerServiceManager)
    {
        _toastService = toastService;
        _navigationService = navigation;
        _printerServiceManager = printerServiceManager;
    }

    protected override async Task OnLoadedAsync()
    {
        var res = await Mediator.Send(new GetPrinterSettingsQuery());
        PrinterSettings = res.Enabled;
        PrinterProvider = res.ProviderType;
        PrinterConnection = res.ConnectionType;
        // Null names and addresses from storage become empty strings, so the bound entries and the
        // IP rules never see null.
        PrinterName = res.PrinterName ?? string.Empty;
        IPAddress = res.IPAddress ?? string.Empty;
        Port = res.Port;
        PaperWidth = res.PaperWidth;
        HasAutoCut = res.HasAutoCut;
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // Validation is started before IsValid is read; when it fails nothing is saved and the
        // page stays open.
        StartLiveValidation();
        if (!IsValid)
            return;

        await Mediator.Send(new SetPrinterSettingsCommand(PrinterSettings, PrinterProvider, PrinterConnection,
            IPAddress, Port, PrinterName, PaperWidth, HasAutoCut));
        // The toast and the navigation run only after the command completes; if sending it throws,
        // neither happens.
        await _toastService.ShowSuccess("تنظیمات چاپگر ذخیره شد");
        await _navigationService.BackAsync();
    }

    /// <summary>
    /// Tests the connection to the printer with the values on the form, without saving them or
    /// printing anything.
    /// </summary>
    [RelayCommand]
    private async Task TestAsync()
    {
        StartLiveValidation();
        if (!IsValid)
            return;

        try
        {
            // The on/off flag is not passed, so a test runs whatever the switch shows.
            await _printerServiceManager.UpdateSettingsAsync(new PrinterConfigurations
            {
                ProviderType = PrinterProvider,
                ConnectionType = PrinterConnection,
                IPAddress = IPAddress,
                Port = Port,
                PrinterName = PrinterName,
                PaperWidth = PaperWidth,
                HasAutoCut = HasAutoCut
            });

            // The && means a ping is tried only after a successful connect; a false from either
            // gives the error toast.
            if (await _printerServiceManager.ConnectAsync() && await _printerServiceManager.PingAsync())
                await _toastService.ShowSuccess("ارتباط با چاپگر برقرار است");
            else
                await _toastService.ShowError("خطا در برقراری ارتباط با چاپگر");
        }
        catch (Exception)
        {
            // Any exception from updating, connecting or pinging ends in the same error toast as a
            // failed check.
            await _toastService.ShowError("خطا در برقراری ارتباط با چاپگر");
        }
    }
}
