/*
 * Code-behind for a MAUI page built on a base content page typed to KioskSettingsForm.
 */
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages
{
    public partial class KioskSettingsPage : Valtetec.Kiosk.Common.MAUI.Controls.BaseContentPage<KioskSettingsForm>
    {
        public KioskSettingsPage()
        {
            // Builds the controls declared in the page's XAML; they do not exist until this runs.
            InitializeComponent();
        }
    }
}
