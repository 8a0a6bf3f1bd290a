/*
 * Tab page for general manager settings that shows the injected form view model through XAML
 * compiled at build time.
 */
namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

using Valtetec.Kiosk.Common.MAUI.Controls;
using ViewModels;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ManagerGeneralSettingsPage : TabItem
{
    /// <summary>
    /// ctor.
    /// </summary>
    public ManagerGeneralSettingsPage(ManagerGeneralSettingsForm vm)
    {
        // Assigned before the XAML loads, so bindings attach to the form as soon as they are
        // created.
        BindingContext = vm;

        InitializeComponent();
    }
}
