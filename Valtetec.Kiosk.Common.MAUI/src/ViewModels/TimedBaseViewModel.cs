/*
 * Adds an inactivity timeout to a view model. Loading subscribes to the continue-session sheet,
 * runs the derived load hook and then starts the timer, and unloading reverses these steps. When
 * the timer fires it stops, and the sheet opens if the prompt is enabled and a sheet is
 * registered; otherwise OnInactivityTimeoutAsync runs at once. Continue on the sheet restarts the
 * timer, while Finish or the sheet's own countdown runs OnInactivityTimeoutAsync.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Valtetec.Kiosk.Common.MAUI.Interaction;

namespace Valtetec.Kiosk.Common.MAUI.ViewModels;

public abstract class TimedBaseViewModel<TView> : BaseViewModel<TView>, IInactivityTimerViewModel
    where TView : IView
{
    private IUserInteractionService? _userInteractionService;

    private InactivityTimerRunner? _inactivityTimerRunner;

    private ContinueSessionBottomSheetViewModel? _continueSessionBottomSheet;
    private bool _isContinueSessionBottomSheetSubscribed;

    protected IUserInteractionService UserInteractionService => _userInteractionService ??= IPlatformApplication.Current!.Services.GetRequiredService<IUserInteractionService>();

    /// <summary>
    /// GetService returns null when no sheet is registered, which turns the prompt off instead of
    /// failing.
    /// </summary>
    protected ContinueSessionBottomSheetViewModel? ContinueSessionBottomSheet => _continueSessionBottomSheet ??= IPlatformApplication.Current?.Services.GetService<ContinueSessionBottomSheetViewModel>();

    /// <summary>
    /// Created on first use. The lambdas read the virtual members each time, so overrides take
    /// effect on every start and reset. Timeout handling runs through ExecuteAsync, so failures
    /// land in ErrorHandler.
    /// </summary>
    private InactivityTimerRunner InactivityTimerRunner => _inactivityTimerRunner ??= new InactivityTimerRunner(
        UserInteractionService,
        () => IsInactivityTimerEnabled,
        () => InactivityTimeout,
        () => ExecuteAsync(HandleInactivityTimeoutAsync, InactivityTimeoutErrorDescription));

    protected virtual bool IsInactivityTimerEnabled => true;

    protected virtual bool ShouldShowContinueSessionPrompt => true;

    protected virtual TimeSpan InactivityTimeout => TimeSpan.FromSeconds(30);

    protected virtual string InactivityTimeoutErrorDescription => "خطا در اجرای عملیات پس از پایان زمان انتظار.";

    /// <summary>
    /// Sealed so the start-up order stays fixed. Derived classes use OnTimedLoadedAsync, and the
    /// timer starts only after that hook finishes.
    /// </summary>
    protected sealed override async Task OnLoadedAsync()
    {
        SubscribeContinueSessionBottomSheet();
        await OnTimedLoadedAsync();
        StartInactivityTimer();
    }

    protected sealed override async Task OnUnloadedAsync()
    {
        // The timer stops before the unload hook runs, so no new timeout fires while the view is
        // leaving.
        StopInactivityTimer();
        UnsubscribeContinueSessionBottomSheet();
        await OnTimedUnloadedAsync();
    }

    protected virtual Task OnTimedLoadedAsync() => Task.CompletedTask;

    protected virtual Task OnTimedUnloadedAsync() => Task.CompletedTask;

    protected virtual Task OnInactivityTimeoutAsync() => Task.CompletedTask;

    public void StartInactivityTimer()
    {
        InactivityTimerRunner.Start();
    }

    public void StopInactivityTimer()
    {
        InactivityTimerRunner.Stop();
    }

    public void ResetInactivityTimer()
    {
        InactivityTimerRunner.Reset();
    }

    private Task HandleInactivityTimeoutAsync()
    {
        StopInactivityTimer();

        if (!ShouldShowContinueSessionPrompt || ContinueSessionBottomSheet is null)
            return OnInactivityTimeoutAsync();

        ContinueSessionBottomSheet.Open();
        return Task.CompletedTask;
    }

    private void SubscribeContinueSessionBottomSheet()
    {
        // The flag keeps repeated loads from adding the handlers twice.
        if (_isContinueSessionBottomSheetSubscribed || ContinueSessionBottomSheet is null)
            return;

        ContinueSessionBottomSheet.ContinueRequested += OnContinueSessionRequested;
        ContinueSessionBottomSheet.FinishRequested += OnFinishSessionRequested;
        // A finished countdown is handled the same as pressing Finish.
        ContinueSessionBottomSheet.CountdownCompleted += OnFinishSessionRequested;
        _isContinueSessionBottomSheetSubscribed = true;
    }

    private void UnsubscribeContinueSessionBottomSheet()
    {
        if (!_isContinueSessionBottomSheetSubscribed || ContinueSessionBottomSheet is null)
            return;

        ContinueSessionBottomSheet.ContinueRequested -= OnContinueSessionRequested;
        ContinueSessionBottomSheet.FinishRequested -= OnFinishSessionRequested;
        ContinueSessionBottomSheet.CountdownCompleted -= OnFinishSessionRequested;
        _isContinueSessionBottomSheetSubscribed = false;
    }

    private void OnContinueSessionRequested(object? sender, EventArgs e)
    {
        StartInactivityTimer();
    }

    private void OnFinishSessionRequested(object? sender, EventArgs e)
    {
        _ = ExecuteAsync(OnInactivityTimeoutAsync, InactivityTimeoutErrorDescription);
    }
}
