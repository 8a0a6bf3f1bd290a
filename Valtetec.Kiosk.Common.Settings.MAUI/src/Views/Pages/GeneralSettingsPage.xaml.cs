/*
 * Code-behind for a MAUI settings page derived from BaseContentPage typed with
 * GeneralSettingsPageViewModel.
 */
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using System.Diagnostics.CodeAnalysis;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

public partial class GeneralSettingsPage : BaseContentPage<GeneralSettingsPageViewModel>
{
    public GeneralSettingsPage()
    {
        // Builds the controls declared in the page's XAML; without this call the page shows
        // nothing.
        InitializeComponent();
    }
}
