/*
 * Shows POS settings as two injected sub-pages in tabs, inside a settings layout with a sub-level
 * header and breadcrumbs, and sets the localized title each time the page appears.
 */
namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.MAUI.Localization;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls;

public class POSSettingsPage : BaseContentPage<POSSettingsPageViewModel>
{
    private readonly SettingsPageLayout _layout;

    public POSSettingsPage(POSSettingsGeneralPage generalPage, POSSettingsAccountsPage accountsPage)
    {
        _layout = new SettingsPageLayout
        {
            Variant = SettingsHeaderVariant.Sub,
            Breadcrumbs = new[] { "Home", "General", "POSSettings" }
        };

        // Tabs appear in the order they are added, so the general page comes before the accounts
        // page.
        var tabView = new TabView();
        tabView.Items.Add(generalPage);
        tabView.Items.Add(accountsPage);
        _layout.Content = tabView;

        Content = _layout;
    }

    protected override void OnAppearing()
    {
        // Reads the title again on every appearance rather than once in the constructor, so it
        // follows the current language.
        _layout.Title = Localization.Instance["POSSettings"];
        base.OnAppearing();
    }
}
