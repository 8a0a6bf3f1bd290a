/*
 * Carries the caller's settings configuration: the business type, an exit callback and two groups
 * of boolean flags that control which settings sections and page actions appear.
 */
using Valtetec.Kiosk.Common.Contracts.Enums;

namespace Valtetec.Kiosk.Common.Settings.MAUI;

public sealed class SettingsOptions
{
    /// <summary>
    /// Chains to the other constructor, so a default instance uses BusinessType.Hospitality.
    /// </summary>
    public SettingsOptions() : this(BusinessType.Hospitality) { }
    /// <summary>
    /// Get-only and created inline, so callers change flags on the existing instance instead of
    /// replacing it.
    /// </summary>
    public SettingsVisibilityOptions Visibility { get; } = new();
    public KioskSettingsPageOptions KioskSettings { get; } = new();

    public SettingsOptions(BusinessType business)
    {
        Business = business;
    }

    public BusinessType Business { get; set; }
    /// <summary>
    /// Neither constructor assigns this, so it holds its type's default until a caller sets it.
    /// </summary>
    public OnSettingsExited SettingsExited { get; set; }
}

public sealed class KioskSettingsPageOptions
{
    public bool IsConnectionSettingsEditable { get; set; } = true;
    /// <summary>
    /// The only flag in this class that defaults to false.
    /// </summary>
    public bool ShowSaveAction { get; set; } = false;
    public bool ShowSynchronizationActions { get; set; } = true;
    public bool RegisterKioskOnSave { get; set; } = true;
}

public sealed class SettingsVisibilityOptions
{
    public bool ShowGeneralSettings { get; set; } = true;
    public bool ShowPosSettings { get; set; } = true;
    public bool ShowPrinterSettings { get; set; } = true;
    public bool ShowIntegrationSettings { get; set; } = true;
    public bool ShowDeviceLog { get; set; } = true;
    public bool ShowApplicationInformation { get; set; } = true;
    public bool ShowAuxiliarySoftware { get; set; } = true;
    public bool ShowQuickAccess { get; set; } = true;
}
