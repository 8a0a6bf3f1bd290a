/*
 * Tab page whose XAML bindings read from the manager appearance settings form passed to its
 * constructor.
 */
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

public partial class ManagerAppearanceSettingsPage : TabItem
{
    public ManagerAppearanceSettingsPage(ManagerAppearanceSettingsForm vm)
    {
        // Set before InitializeComponent, so child elements pick up the form as they are added.
        BindingContext = vm;
        InitializeComponent();
    }
}
