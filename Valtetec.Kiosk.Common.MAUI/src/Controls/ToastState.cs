/*
 * Kinds of message a toast can show: success, warning, error, info.
 */
namespace Valtetec.Kiosk.Common.MAUI.Controls;

public enum ToastState
{
    Success,
    Warning,
    Error,
    Info,
}
