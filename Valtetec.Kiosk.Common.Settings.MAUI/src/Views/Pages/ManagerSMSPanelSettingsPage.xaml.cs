/*
 * Code-behind for a tab item whose XAML view binds to the form object passed to its constructor.
 */
using Valtetec.Kiosk.Common.MAUI.Localization;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Controls = Valtetec.Kiosk.Common.MAUI.Controls;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

public partial class ManagerSMSPanelSettingsPage : Valtetec.Kiosk.Common.MAUI.Controls.TabItem
{
	public ManagerSMSPanelSettingsPage(ManagerSMSPanelSettingsForm vm)
	{
        // Set before InitializeComponent so the bindings declared in XAML resolve against this
        // form as soon as they are created.
        BindingContext = vm;
		InitializeComponent();
	}
}
