/*
 * Enumerations for application version update state and for the settings destinations the settings
 * view model maps to navigation.
 */
namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

#region Enums
public enum ApplicationVersionState
{
    UpToDate,
    UpdateAvailable,
    UpdateDownloaded,
    Downloading
}

public enum SettingPageNavigationTypes
{
    /// <summary>
    /// NavigateTo maps no page to this value, so a command built with it throws when run.
    /// </summary>
    None,
    POSSettings,
    GeneralSettings,
    PrinterSettings,
    IntegrationSettings,
    ApplicationInformation,
    DeviceLog,
}
#endregion
