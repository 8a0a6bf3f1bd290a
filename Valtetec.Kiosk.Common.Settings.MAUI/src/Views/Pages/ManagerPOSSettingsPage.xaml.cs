/*
 * Builds a manager settings screen: three injected sub-pages become tabs inside a sub-level
 * settings layout with a breadcrumb trail. The title comes from the localization lookup when the
 * page appears.
 */
using Valtetec.Kiosk.Common.MAUI.Localization;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

public class ManagerSettingsPage : BaseContentPage<ManagerSettingsPageViewModel>
{
    readonly SettingsPageLayout _layout;

    public ManagerSettingsPage(
        ManagerGeneralSettingsPage generalSettings,
        ManagerSMSPanelSettingsPage panelSettings,
        ManagerAppearanceSettingsPage appearanceSettings)
    {
        _layout = new SettingsPageLayout
        {
            Variant = SettingsHeaderVariant.Sub,
            Breadcrumbs = new[] { "Home", "General", "ManagerSettings" },
        };

        // Tabs show in the order added: general, panel, then appearance.
        var tabView = new TabView();
        tabView.Items.Add(generalSettings);
        tabView.Items.Add(panelSettings);
        tabView.Items.Add(appearanceSettings);

        _layout.Content = tabView;
        Content = _layout;
    }

    protected override void OnAppearing()
    {
        // Read on every appearance rather than once in the constructor, so the title follows the
        // lookup's current value.
        _layout.Title = Localization.Instance["ManagerSettings"];
        base.OnAppearing();
    }
}
