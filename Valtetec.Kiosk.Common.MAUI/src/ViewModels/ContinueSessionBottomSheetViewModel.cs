/*
 * Counts down on a closable sheet before a session ends. Opening the sheet loads the return time
 * from settings when storage is given, then ticks once a second on the main thread, lowering
 * RemainingSeconds and Progress. Continue, Finish, the countdown reaching zero, or any other close
 * each stop the countdown and raise one of three events. _intentionalClose tells OnIsOpenChanged
 * whether a close already has its own event.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Valtetec.Kiosk.Common.MAUI.Localization;
using Valtetec.Kiosk.Common.MAUI.SettingsStorage;

namespace Valtetec.Kiosk.Common.MAUI.ViewModels;

public partial class ContinueSessionBottomSheetViewModel(IApplicationSettingsStorage? settingsStorage = null) : BaseViewModel
{
    private readonly IApplicationSettingsStorage? _settingsStorage = settingsStorage;
    private const int DefaultDurationSeconds = 6;
    private CancellationTokenSource? _countdownCancellationTokenSource;
    private int _durationSeconds = DefaultDurationSeconds;
    private bool _intentionalClose;

    public event EventHandler? ContinueRequested;

    public event EventHandler? FinishRequested;

    public event EventHandler? CountdownCompleted;

    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    [ObservableProperty]
    public partial int RemainingSeconds { get; set; } = DefaultDurationSeconds;

    [ObservableProperty]
    public partial double Progress { get; set; } = 1;


    /// <summary>
    /// Zero or less falls back to 6. A real change also resets RemainingSeconds and Progress, while
    /// setting the same value again changes nothing.
    /// </summary>
    public int DurationSeconds
    {
        get => _durationSeconds;
        set
        {
            if (value <= 0)
                value = DefaultDurationSeconds;

            if (!SetProperty(ref _durationSeconds, value))
                return;

            RemainingSeconds = value;
            Progress = 1;
        }
    }

    /// <summary>
    /// This is not an observable property itself; OnRemainingSecondsChanged raises its change
    /// notice.
    /// </summary>
    public string CountdownText =>
        string.Format(
            Localization.Localization.Instance.CultureInfo,
            Localization.Localization.Instance["RestartInSeconds"],
            FormatDigits(RemainingSeconds));

    public void Open()
    {
        // A second Open leaves a running countdown alone.
        if (IsOpen)
            return;
        _intentionalClose = false;
        IsOpen = true;
    }

    [RelayCommand]
    private void Continue()
    {
        StopCountdown();
        // Marked intentional so OnIsOpenChanged stays silent and ContinueRequested is raised only
        // below.
        _intentionalClose = true;
        IsOpen = false;
        ContinueRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Finish()
    {
        StopCountdown();
        _intentionalClose = true;
        IsOpen = false;
        FinishRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A failed load lands in ErrorHandler and starts nothing. The IsOpen check skips the countdown
    /// if the sheet closed during the load.
    /// </summary>
    private async Task StartCountdownFromSettingsAsync()
    {
        if (_settingsStorage is not null)
        {
            await _settingsStorage.LoadSettingsFromLocalDbAsync();
            DurationSeconds = _settingsStorage.Schedules.ReturnTime;
        }

        if (!IsOpen)
            return;

        StartCountdown();
    }

    private void StartCountdown()
    {
        // Keeps only one countdown ticking at a time.
        StopCountdown();

        RemainingSeconds = DurationSeconds;
        Progress = 1;
        _countdownCancellationTokenSource = new CancellationTokenSource();
        _ = RunCountdownAsync(_countdownCancellationTokenSource.Token);
    }

    /// <summary>
    /// With a duration of 6, two ticks leave RemainingSeconds at 4 and Progress at 4/6, about 0.67.
    /// The sixth tick reaches 0, closes the sheet and raises CountdownCompleted.
    /// </summary>
    private async Task RunCountdownAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);

                if (cancellationToken.IsCancellationRequested)
                    break;

                var shouldStop = await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // A tick that finds the token cancelled or the sheet closed ends the loop
                    // without changing any values.
                    if (cancellationToken.IsCancellationRequested || !IsOpen)
                        return true;

                    RemainingSeconds--;
                    Progress = DurationSeconds == 0 ? 0 : (double)RemainingSeconds / DurationSeconds;

                    if (RemainingSeconds > 0)
                        return false;


                    _intentionalClose = true;
                    IsOpen = false;
                    CountdownCompleted?.Invoke(this, EventArgs.Empty);
                    return true;
                });

                if (shouldStop)
                    break;
            }
        }
        catch (OperationCanceledException) { }
    }

    private void StopCountdown()
    {
        if (_countdownCancellationTokenSource is null)
            return;

        if (!_countdownCancellationTokenSource.IsCancellationRequested)
            _countdownCancellationTokenSource.Cancel();

        _countdownCancellationTokenSource.Dispose();
        _countdownCancellationTokenSource = null;
    }

    /// <summary>
    /// Any close stops the countdown, and a close not marked intentional is treated as a request to
    /// continue.
    /// </summary>
    partial void OnIsOpenChanged(bool value)
    {
        if (value)
        {
            _ = ExecuteAsync(StartCountdownFromSettingsAsync);
            return;
        }

        StopCountdown();

        if (_intentionalClose)
        {
            _intentionalClose = false;
            return;
        }

        ContinueRequested?.Invoke(this, EventArgs.Empty);
    }

    partial void OnRemainingSecondsChanged(int value)
    {
        OnPropertyChanged(nameof(CountdownText));
    }

    /// <summary>
    /// For Persian (language code fa), each ASCII digit becomes the matching Extended Arabic-Indic
    /// digit, so 15 shows as ۱۵. Other characters, and all other cultures, keep the text from
    /// value.ToString().
    /// </summary>
    private static string FormatDigits(int value)
    {
        var text = value.ToString();

        if (Localization.Localization.Instance.CultureInfo.TwoLetterISOLanguageName != "fa")
            return text;

        Span<char> chars = stackalloc char[text.Length];
        for (var i = 0; i < text.Length; i++)
            chars[i] = text[i] is >= '0' and <= '9'
                ? (char)('۰' + text[i] - '0')
                : text[i];

        return new string(chars);
    }
}
