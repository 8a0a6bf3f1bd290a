namespace Valtetec.Kiosk.Common.MAUI.ViewModels;

public interface IBaseViewModel
{
    #region Public properties

    /// <summary>
    /// Receives failures raised by Execute and ExecuteAsync.
    /// </summary>
    public ErrorHandlerViewModel ErrorHandler { get; }

    #endregion

    #region Public methods

    /// <summary>
    /// Execute an asynchronous action with error handler triggering.
    /// </summary>
    /// <param name="action"></param>
    public Task ExecuteAsync(Func<Task> action, string? errorDescription = null);

    /// <summary>
    /// Execute a synchronous action with error handler triggering.
    /// </summary>
    /// <param name="action"></param>
    public void Execute(Action action, string? errorDescription = null);

    #endregion
}
