/*
 * Shows a settings tab whose XAML bindings read from the POSSettingsGeneralForm view model handed
 * to the constructor.
 */
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;


namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

[XamlCompilation(Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
public partial class POSSettingsGeneralPage : TabItem
{
    public POSSettingsGeneralPage(POSSettingsGeneralForm vm)
    {
        InitializeComponent();
        // Set after InitializeComponent, so the controls the XAML created bind to this view model.
        BindingContext = vm;


    }
}
