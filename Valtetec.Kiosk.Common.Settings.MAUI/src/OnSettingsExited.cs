/*
 * An async callback signature that takes the navigation service and returns a task for the caller
 * to await.
 */
using Valtetec.Kiosk.Common.MAUI.Navigation;

namespace Valtetec.Kiosk.Common.Settings.MAUI;

public delegate Task
    OnSettingsExited(INavigationService service);
