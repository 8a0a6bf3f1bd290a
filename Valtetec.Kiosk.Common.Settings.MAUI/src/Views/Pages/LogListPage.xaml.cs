/*
 * Page whose UI is declared in its XAML, typed by LogListPageViewModel through its generic base
 * page.
 */
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;
public partial class LogListPage : BaseContentPage<LogListPageViewModel>
{
    public LogListPage()
    {
        // Builds the controls declared in the XAML; they don't exist before this call.
        InitializeComponent();
    }
}
