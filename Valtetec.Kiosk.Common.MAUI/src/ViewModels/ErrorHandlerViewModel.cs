/*
 * Runs an action and turns any exception it throws into observable error state instead of letting
 * it propagate. Each run first clears the previous error.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valtetec.Kiosk.Common.MAUI.ViewModels;

public partial class ErrorHandlerViewModel : ObservableObject
{
    [ObservableProperty]
    public partial bool HasError { get; set; }

    [ObservableProperty]
    public partial string? ErrorDescription { get; set; } = null;

    [ObservableProperty]
    public partial string? ErrorStackTrace { get; set; } = null;

    public async Task ExecuteAsync(
        Func<Task> action,
        string? errorDescription = null)
    {
        try
        {
            ClearError();
            // A null action still clears the old error and then does nothing.
            if (action is null)
                return;

            await action();
        }
        catch (Exception ex)
        {
            SetError(ex, errorDescription);
        }
    }

    public void Execute(
        Action action,
        string? errorDescription = null)
    {
        try
        {
            ClearError();
            if (action is null)
                return;

            action();
        }
        catch (Exception ex)
        {
            SetError(ex, errorDescription);
        }
    }

    public void ClearError()
    {
        HasError = false;
        ErrorDescription = null;
        ErrorStackTrace = null;
    }

    /// <summary>
    /// A blank or missing description falls back to the exception message. ErrorStackTrace gets
    /// exception.ToString(), which includes the type, message and stack trace.
    /// </summary>
    public void SetError(Exception exception, string? errorDescription = null)
    {
        HasError = true;
        ErrorDescription = string.IsNullOrWhiteSpace(errorDescription)
            ? exception.Message
            : errorDescription;

        ErrorStackTrace = exception.ToString();
    }
}
