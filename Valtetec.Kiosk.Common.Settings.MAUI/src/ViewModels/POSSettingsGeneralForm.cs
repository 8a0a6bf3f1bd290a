/*
 * Edits the general POS settings. On load it reads the stored POS configuration through the
 * mediator and copies each field this tab shows into an observable property. On submit it
 * validates, reads the stored configuration again, and builds a full configuration from this tab's
 * values plus the stored values of fields the tab does not edit. It then sends that configuration
 * through the mediator, shows a success toast and goes back. Because the whole configuration is
 * replaced on save, every field has to be listed when it is built.
 */
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valtetec.Kiosk.Application.Settings.GetPOSSettingsQuery;
using Valtetec.Kiosk.Application.Settings.SetPOSSettingsCommand;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.Toast;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

/// <summary>
/// General tab of the POS settings: terminal provider, address, modes, flags and timeouts.
/// </summary>
public partial class POSSettingsGeneralForm : BaseFormViewModel<POSSettingsGeneralPage>
{
    private readonly IToastService _toastService;
    private readonly INavigationService _navigationService;

    /// <summary>
    /// The provider is nullable with a Required rule, so a form without a chosen provider fails
    /// validation instead of saving a default provider.
    /// </summary>
    [ObservableProperty, NotifyDataErrorInfo]
    [Required(ErrorMessage = "pos-provider-required")]
    public partial POSProviderTypes? PosProvider { get; set; }

    [ObservableProperty] public partial string IP { get; set; } = string.Empty;
    [ObservableProperty] public partial int Port { get; set; }

    [ObservableProperty] public partial POSPurchaseModes PosPurchaseMode { get; set; }
    [ObservableProperty] public partial PaymentCaptureMode CaptureMode { get; set; }
    [ObservableProperty] public partial PaymentIdentifierMode IdentifierMode { get; set; }
    [ObservableProperty] public partial AccountRoutingMode AccountRoutingMode { get; set; }
    [ObservableProperty] public partial bool IsCancellableByKiosk { get; set; }
    [ObservableProperty] public partial bool HasSwipeGracePeriod { get; set; }
    [ObservableProperty] public partial bool ShouldVerifyPayment { get; set; }
    [ObservableProperty] public partial bool SupportsMultiAccount { get; set; }
    [ObservableProperty] public partial bool AutoConfirmAfterTimeout { get; set; }

    /// <summary>
    /// Nullable timeouts keep a blank field distinct from zero, and a blank one is saved as null.
    /// </summary>
    [ObservableProperty] public partial int? ConnectTimeoutSeconds { get; set; }
    [ObservableProperty] public partial int? ReadTimeoutSeconds { get; set; }
    [ObservableProperty] public partial int? WriteTimeoutSeconds { get; set; }
    [ObservableProperty] public partial int? ConfirmationTimeoutSeconds { get; set; }

    public POSSettingsGeneralForm(IToastService toastService, INavigationService navigation)
    {
        _toastService = toastService;
        _navigationService = navigation;
    }

    protected override async Task OnLoadedAsync()
    {
        // Fields load one by one from the query result. The form keeps no copy of the result
        // itself, which is why submit reads it again.
        var res = await Mediator.Send(new GetPOSSettingsQuery());
        PosProvider = res.POSProviderType;
        IP = res.IP;
        Port = res.Port;
        PosPurchaseMode = res.POSPurchaseMode;
        CaptureMode = res.CaptureMode;
        IdentifierMode = res.IdentifierMode;
        AccountRoutingMode = res.AccountRoutingMode;
        IsCancellableByKiosk = res.IsCancellableByKiosk;
        HasSwipeGracePeriod = res.HasSwipeGracePeriod;
        ShouldVerifyPayment = res.ShouldVerifyPayment;
        SupportsMultiAccount = res.SupportsMultiAccount;
        AutoConfirmAfterTimeout = res.AutoConfirmAfterTimeout;
        ConnectTimeoutSeconds = res.ConnectTimeoutSeconds;
        ReadTimeoutSeconds = res.ReadTimeoutSeconds;
        WriteTimeoutSeconds = res.WriteTimeoutSeconds;
        ConfirmationTimeoutSeconds = res.ConfirmationTimeoutSeconds;
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // Invalid input returns here, before the stored settings are read or anything is written.
        StartLiveValidation();
        if (!IsValid)
            return;

        // Read again so the fields this tab does not show (the accounts tab's among them) keep
        // their stored values.
        var stored = await Mediator.Send(new GetPOSSettingsQuery());

        // Every property of POSConfigurations must be set here, from the form or from stored; one
        // left out would be saved at its default and lose its stored value. PosProvider!.Value
        // relies on the Required check above having rejected a null provider.
        var configurations = new POSConfigurations()
        {
            IP = IP,
            Port = Port,
            POSProviderType = PosProvider!.Value,
            IsCancellableByKiosk = IsCancellableByKiosk,
            HasSwipeGracePeriod = HasSwipeGracePeriod,
            ShouldVerifyPayment = ShouldVerifyPayment,
            SupportsMultiAccount = SupportsMultiAccount,
            POSPurchaseMode = PosPurchaseMode,
            MultiAccountType = stored.MultiAccountType,
            DynamicApportionType = stored.DynamicApportionType,
            SupportsBarcode = stored.SupportsBarcode,
            SupportsCustomizedPrint = stored.SupportsCustomizedPrint,
            ConnectTimeoutSeconds = ConnectTimeoutSeconds,
            ReadTimeoutSeconds = ReadTimeoutSeconds,
            WriteTimeoutSeconds = WriteTimeoutSeconds,
            ReceiveBufferSize = stored.ReceiveBufferSize,
            MaxResponseBytes = stored.MaxResponseBytes,
            TcpNoDelay = stored.TcpNoDelay,
            CaptureMode = CaptureMode,
            IdentifierMode = IdentifierMode,
            AccountRoutingMode = AccountRoutingMode,
            ConfirmationTimeoutSeconds = ConfirmationTimeoutSeconds,
            MaxAccountItems = stored.MaxAccountItems,
            AutoConfirmAfterTimeout = AutoConfirmAfterTimeout
        };

        // The command is sent before the toast and navigation, so if it throws, the page stays
        // open and no success is shown.
        await Mediator.Send(new SetPOSSettingsCommand(configurations));
        await _toastService.ShowSuccess("تنظیمات کارتخوان ذخیره شد");
        await _navigationService.BackAsync();
    }
}
