/*
 * Fires a timeout action after a period with no user interaction. Start subscribes once to
 * UserInteracted and begins a delay. Each interaction calls Reset, which cancels the pending delay
 * and starts a new one, so the action runs only after a full quiet period. Stop cancels and
 * unsubscribes.
 */
using Microsoft.Maui.ApplicationModel;
using Valtetec.Kiosk.Common.MAUI.Interaction;

namespace Valtetec.Kiosk.Common.MAUI.ViewModels;

public sealed class InactivityTimerRunner(
    IUserInteractionService userInteractionService,
    Func<bool> isEnabled,
    Func<TimeSpan> timeoutProvider,
    Func<Task> timeoutAction)
{
    private CancellationTokenSource? _cancellationTokenSource;
    private bool _isSubscribed;

    public void Start()
    {
        if (!isEnabled())
            return;

        Subscribe();
        Reset();
    }

    public void Stop()
    {
        Cancel();
        Unsubscribe();
    }

    /// <summary>
    /// When disabled, nothing is cancelled or started. The timeout length is read on each reset, so
    /// a changed value applies from the next reset.
    /// </summary>
    public void Reset()
    {
        if (!isEnabled())
            return;

        Cancel();

        _cancellationTokenSource = new CancellationTokenSource();
        _ = RunAsync(_cancellationTokenSource.Token);
    }

    private async Task RunAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(
                timeoutProvider(),
                cancellationToken);

            if (cancellationToken.IsCancellationRequested)
                return;

            // The action runs on the main thread and is awaited; only cancellation is caught here.
            await MainThread.InvokeOnMainThreadAsync(timeoutAction);
        }
        catch (OperationCanceledException) { }
    }

    private void Subscribe()
    {
        if (_isSubscribed)
            return;

        userInteractionService.UserInteracted += OnUserInteracted;
        _isSubscribed = true;
    }

    private void Unsubscribe()
    {
        if (!_isSubscribed)
            return;

        userInteractionService.UserInteracted -= OnUserInteracted;
        _isSubscribed = false;
    }

    private void OnUserInteracted(
        object? sender,
        EventArgs e)
    {
        Reset();
    }

    private void Cancel()
    {
        if (_cancellationTokenSource is null)
            return;

        if (!_cancellationTokenSource.IsCancellationRequested)
            _cancellationTokenSource.Cancel();

        _cancellationTokenSource.Dispose();
        _cancellationTokenSource = null;
    }
}
