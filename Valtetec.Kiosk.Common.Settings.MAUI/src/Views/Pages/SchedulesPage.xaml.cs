namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

/// <summary>
/// Page for configuring scheduling parameters such as popup, return, screen saver and restart times.
/// </summary>
public partial class SchedulesPage : Valtetec.Kiosk.Common.MAUI.Controls.BaseContentPage<ViewModels.SchedulesSettingsForm>
{
    /// <summary>
    /// Binding context and the save command come from SchedulesSettingsForm through the generic
    /// base page.
    /// </summary>
    public SchedulesPage()
    {
        // Loads the XAML that binds the four second-based counters to the form.
        InitializeComponent();
    }
}
