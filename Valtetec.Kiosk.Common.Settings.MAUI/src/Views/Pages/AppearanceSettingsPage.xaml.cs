/*
 * Code-behind for a settings page, a BaseContentPage typed on AppearanceSettingsForm, which only
 * loads its XAML-defined layout.
 */
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls;
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.MAUI.Converters;

#pragma warning disable IDE0130
namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;
#pragma warning restore IDE0130

public partial class AppearanceSettingsPage : BaseContentPage<AppearanceSettingsForm>
{
    public AppearanceSettingsPage()
    {
        // Builds the elements declared in the page's XAML, so named controls exist only after this
        // call.
        InitializeComponent();
    }
}
