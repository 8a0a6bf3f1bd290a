/*
 * Builds the accounts settings tab page and binds it to the supplied accounts form view model.
 */
using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using CTTabItem = Valtetec.Kiosk.Common.MAUI.Controls.TabItem;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

public partial class POSSettingsAccountsPage : CTTabItem
{
    public POSSettingsAccountsPage(POSSettingsAccountsForm vm)
    {
        // The binding context is set before InitializeComponent, so the page's bindings have the
        // form to resolve against once the page is built.
        BindingContext = vm;
        InitializeComponent();
    }
}
