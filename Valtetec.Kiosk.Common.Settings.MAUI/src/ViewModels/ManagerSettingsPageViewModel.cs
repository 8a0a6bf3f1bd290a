/*
 * Page view model with no logic of its own; its load hook only calls the base implementation.
 */
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

public partial class ManagerSettingsPageViewModel : BaseViewModel<ManagerSettingsPage>
{
    #region BaseViewModel Members

    protected override Task OnLoadedAsync()
    {
        return base.OnLoadedAsync();
    }

    #endregion
}
