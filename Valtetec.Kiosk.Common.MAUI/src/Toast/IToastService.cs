/*
 * Contract for showing toast messages, with one general method and one per message kind, each with
 * optional ToastOptions. It exposes ToastRequested so a view can display requests.
 */
using Valtetec.Kiosk.Common.MAUI.Controls;

namespace Valtetec.Kiosk.Common.MAUI.Toast;

public interface IToastService
{
    event EventHandler<AppToastRequestedEventArgs>? ToastRequested;

    Task ShowAsync(string message, ToastOptions? options = null);

    Task ShowError(string message, ToastOptions? options = null);

    Task ShowInfo(string message, ToastOptions? options = null);

    Task ShowSuccess(string message, ToastOptions? options = null);

    Task ShowWarning(string message, ToastOptions? options = null);
}
