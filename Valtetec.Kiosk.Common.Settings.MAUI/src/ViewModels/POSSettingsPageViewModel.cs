using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

/// <summary>
/// Page view model of the POS settings tabs; each tab loads and saves through its own form.
/// </summary>
public partial class POSSettingsPageViewModel : BaseViewModel<POSSettingsPage>
{
}
