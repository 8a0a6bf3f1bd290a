/*
 * Code-behind for a settings page whose base class is typed to SettingPageViewModel.
 */
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;


namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

public partial class SettingsPage : BaseContentPage<SettingPageViewModel>
{
    public SettingsPage()
    {
        // Builds the controls declared in the page's XAML, so it runs before anything uses them.
        InitializeComponent();
    }
}
