/*
 * Hands toast requests to the ToastRequested subscriber one at a time. Each Show method sets the
 * toast state on the options and calls EnqueueAsync. EnqueueAsync holds a single-slot semaphore
 * until the event args report completion, so later calls wait behind the toast currently being
 * shown.
 */
using Valtetec.Kiosk.Common.MAUI.Controls;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valtetec.Kiosk.Common.MAUI.Toast;

public sealed class CustomToastService : IToastService
{
    public event EventHandler<AppToastRequestedEventArgs>? ToastRequested;

    // 🔥 In Common.MAUI, enforce a global queue for all toasts
    private readonly SemaphoreSlim _toastQueue = new(1, 1);

    // Basic
    public Task ShowAsync(string message, ToastOptions? options = null)
        => EnqueueAsync(message, options);

    // Error
    public Task ShowError(string message, ToastOptions? options = null)
    {
        // If the caller passes in options, State is overwritten on that same instance.
        options ??= new ToastOptions();
        options.State = ToastState.Error;
        return EnqueueAsync(message, options);
    }

    // Info
    public Task ShowInfo(string message, ToastOptions? options = null)
    {
        options ??= new ToastOptions();
        options.State = ToastState.Info;
        return EnqueueAsync(message, options);
    }

    // Success
    public Task ShowSuccess(string message, ToastOptions? options = null)
    {
        options ??= new ToastOptions();
        options.State = ToastState.Success;
        return EnqueueAsync(message, options);
    }

    // Warning
    public Task ShowWarning(string message, ToastOptions? options = null)
    {
        options ??= new ToastOptions();
        options.State = ToastState.Warning;
        return EnqueueAsync(message, options);
    }

    // 🔥 Core method
    private async Task EnqueueAsync(string message, ToastOptions? options)
    {
        await _toastQueue.WaitAsync();

        try
        {
            // Copying the delegate first means the null check and the call use the same subscriber
            // list. With no subscriber, the toast is dropped and the call returns at once.
            var handler = ToastRequested;
            if (handler is null)
                return;

            var args = new AppToastRequestedEventArgs(message, options);

            try
            {
                handler(this, args);
            }
            catch (Exception ex)
            {
                // An exception thrown by the handler is passed to args.Fail rather than escaping
                // here, and Completion is still awaited before the queue slot is released.
                args.Fail(ex);
            }

            // ⏳ This is the KEY: wait for actual completion
            await args.Completion;
        }
        finally
        {
            _toastQueue.Release();
        }
    }
}
