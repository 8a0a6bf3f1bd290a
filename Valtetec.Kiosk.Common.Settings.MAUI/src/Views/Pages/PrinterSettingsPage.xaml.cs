/*
 * Declares a page that derives from a generic base content page typed to the printer settings
 * form.
 */
namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

public partial class PrinterSettingsPage : Valtetec.Kiosk.Common.MAUI.Controls.BaseContentPage<Valtetec.Kiosk.Common.Settings.MAUI.ViewModels.PrinterSettingsForm>
{
    public PrinterSettingsPage()
    {
        // Loads the page's XAML layout; named elements stay unset until this call runs.
        InitializeComponent();
    }
}
