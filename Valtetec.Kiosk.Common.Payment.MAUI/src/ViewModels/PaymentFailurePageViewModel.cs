/*
 * Drives the page shown after a failed payment, where a twenty-second inactivity timeout resets
 * the session and a visual countdown runs alongside it. When the page loads, a background loop
 * waits ten seconds hidden, then shows itself and counts RemainingSeconds from 10 down to 0 while
 * shrinking CountdownIndicatorWidth. Unloading, either button or a restart cancels that loop
 * through the shared _countdownCancellation. TryAgain replaces this page with the payment page,
 * while NeverMind and the timeout both call the options' reset.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Payment.MAUI.Services;
using Valtetec.Kiosk.Common.Payment.MAUI.Views.Pages;

namespace Valtetec.Kiosk.Common.Payment.MAUI.ViewModels;

public partial class PaymentFailurePageViewModel : TimedBaseViewModel<PaymentFailurePage>
{
    /// <summary>
    /// Seconds the countdown stays visible; it is also subtracted from InactivityTimeout to get the
    /// hidden delay.
    /// </summary>
    private const int CountdownVisibleSeconds = 10;
    /// <summary>
    /// Width of the full bar, which is scaled linearly down to zero as seconds pass.
    /// </summary>
    private const double CountdownIndicatorFullWidth = 520;

    private readonly INavigationService _navigation;
    private readonly PaymentOptions _options;
    /// <summary>
    /// Owns the token of the single running countdown loop, and is null when no loop runs.
    /// </summary>
    private CancellationTokenSource? _countdownCancellation;

    [ObservableProperty]
    private bool _isCountdownVisible;
    [ObservableProperty]
    private int _remainingSeconds;
    [ObservableProperty]
    private double _countdownIndicatorWidth;

    public PaymentFailurePageViewModel(INavigationService navigation, PaymentOptions options)
    {
        _navigation = navigation;
        _options = options;
        _remainingSeconds = CountdownVisibleSeconds;
        _countdownIndicatorWidth = CountdownIndicatorFullWidth;
    }

    protected override TimeSpan InactivityTimeout => TimeSpan.FromSeconds(20);

    protected override Task OnTimedLoadedAsync()
    {
        StartCountdown();
        return Task.CompletedTask;
    }

    protected override Task OnTimedUnloadedAsync()
    {
        StopCountdown();
        return Task.CompletedTask;
    }

    protected override Task OnInactivityTimeoutAsync()
        => _options.TriggerResetAsync();

    [RelayCommand]
    private async Task TryAgainAsync()
    {
        // Both timers stop first, so the inactivity reset cannot fire after the user has chosen.
        StopInactivityTimer();
        StopCountdown();
        await _navigation.ReplaceAsync<PaymentPageViewModel>();
    }

    [RelayCommand]
    private async Task NeverMindAsync()
    {
        StopInactivityTimer();
        StopCountdown();
        await _options.TriggerResetAsync();
    }

    private void StartCountdown()
    {
        // Cancels any earlier loop so that two loops never write the same properties.
        StopCountdown();

        _countdownCancellation = new CancellationTokenSource();
        // The task is discarded, but the loop catches its own cancellation, so stopping it does
        // not leave a faulted task.
        _ = RunCountdownAsync(_countdownCancellation.Token);
    }

    private void StopCountdown()
    {
        if (_countdownCancellation is null)
            return;

        // Cancelling before Dispose makes the loop's pending Task.Delay end with
        // OperationCanceledException.
        if (!_countdownCancellation.IsCancellationRequested)
            _countdownCancellation.Cancel();

        _countdownCancellation.Dispose();
        _countdownCancellation = null;
    }

    private async Task RunCountdownAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Resetting first makes a restarted countdown begin hidden and full.
            IsCountdownVisible = false;
            RemainingSeconds = CountdownVisibleSeconds;
            CountdownIndicatorWidth = CountdownIndicatorFullWidth;

            // With a 20 s timeout and 10 visible seconds this waits 10 s; a timeout no longer than
            // the visible span skips the wait and shows the countdown at once.
            var delayBeforeVisibility = InactivityTimeout - TimeSpan.FromSeconds(CountdownVisibleSeconds);
            if (delayBeforeVisibility > TimeSpan.Zero)
                await Task.Delay(delayBeforeVisibility, cancellationToken);

            IsCountdownVisible = true;

            for (var second = CountdownVisibleSeconds; second >= 0; second--)
            {
                RemainingSeconds = second;
                // The arithmetic is in double, so second 7 gives 520 * 7 / 10 = 364 and second 0
                // gives 0.
                CountdownIndicatorWidth = CountdownIndicatorFullWidth * second / CountdownVisibleSeconds;

                // There is no delay after the zero tick, so from the start the whole run takes
                // about 20 seconds, the same span as InactivityTimeout.
                if (second > 0)
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }

            CountdownIndicatorWidth = 0;
        }
        catch (OperationCanceledException)
        {
        }
    }
}
