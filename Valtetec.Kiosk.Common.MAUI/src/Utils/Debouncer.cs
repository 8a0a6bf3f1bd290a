/*
 * Waits for a delay before running an action, and each new call restarts the wait, so only the
 * last call made within the delay runs its action.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valtetec.Kiosk.Common.MAUI.Utils;

public sealed class Debouncer
{
    private CancellationTokenSource? _cts;

    public async Task DebounceAsync(
        Func<CancellationToken, Task> action,
        TimeSpan delay,
        CancellationToken cancellationToken = default)
    {
        // Cancelling the previous source makes the earlier call's Task.Delay throw. That call's
        // catch swallows the exception, so it ends without running its action.
        _cts?.Cancel();
        _cts?.Dispose();

        _cts = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);

        var token = _cts.Token;

        try
        {
            await Task.Delay(delay, token);

            if (!token.IsCancellationRequested)
            {
                await action(token);
            }
        }
        catch (TaskCanceledException)
        {
            // Normal debounce behavior
        }
    }

    public void Cancel() => _cts?.Cancel();
}
