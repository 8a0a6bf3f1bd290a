/*
 * A MAUI settings page with compiled XAML, built on BaseContentPage with IntegrationSettingsForm
 * as its type argument.
 */
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class IntegrationSettingsPage : BaseContentPage<IntegrationSettingsForm>
{
    public IntegrationSettingsPage()
    {
        // Builds the controls declared in the page's XAML, so they exist before the constructor
        // returns.
        InitializeComponent();
    }
}
