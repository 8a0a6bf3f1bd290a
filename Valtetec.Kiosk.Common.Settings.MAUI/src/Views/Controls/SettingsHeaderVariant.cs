/*
 * Two header variants, Base and Sub, for the settings header control.
 */
namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls;

public enum SettingsHeaderVariant
{
    Base,
    Sub
}
