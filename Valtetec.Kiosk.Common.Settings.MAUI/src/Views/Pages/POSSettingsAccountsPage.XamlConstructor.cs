/*
 * Parameterless constructor for this TabItem page, building its XAML-declared content when
 * created.
 */
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.MAUI.Helpers;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

public partial class POSSettingsAccountsPage : TabItem
{
    public POSSettingsAccountsPage()
    {
        // Named XAML elements stay null until this call, so it must come first.
        InitializeComponent();
    }
}
