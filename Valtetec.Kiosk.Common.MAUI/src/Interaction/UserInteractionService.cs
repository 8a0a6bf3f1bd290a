using System.Diagnostics;

namespace Valtetec.Kiosk.Common.MAUI.Interaction;

public sealed class UserInteractionService : IUserInteractionService
{
    /// <summary>
    /// Minimum allowed time between two continuous interactions.
    /// Prevents flooding the UI with CancelTokenSource & DispatcherTimer resets
    /// from high-frequency pointer events (hover/scroll).
    /// </summary>
    private static readonly TimeSpan MinimumInterval = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Monotonic timestamp of the last accepted interaction. Zero means never interacted.
    /// Uses Stopwatch.GetTimestamp / GetElapsedTime which are monotonic and unaffected
    /// by system clock changes or DST shifts.
    /// </summary>
    private long _lastInteractionTimestamp;

    public event EventHandler? UserInteracted;

    public void NotifyUserInteraction()
    {
        var now = Stopwatch.GetTimestamp();
        var elapsed = Stopwatch.GetElapsedTime(_lastInteractionTimestamp, now);

        // Zero means no interaction has been accepted yet, so the first call always passes. The
        // interval counts from the last accepted call: calls at 0 ms and 160 ms fire, a call at
        // 100 ms is dropped.
        if (_lastInteractionTimestamp != 0 && elapsed < MinimumInterval)
            return;

        _lastInteractionTimestamp = now;
        UserInteracted?.Invoke(this, EventArgs.Empty);
    }
}
