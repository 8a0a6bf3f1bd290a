/*
 * Event data for a toast request, with a flag that lets only one handler claim it and a task the
 * raiser can await until Complete or Fail is called.
 */
namespace Valtetec.Kiosk.Common.MAUI.Controls;

public sealed class AppToastRequestedEventArgs : EventArgs
{
    private int _handled;

    private readonly TaskCompletionSource _completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    public AppToastRequestedEventArgs(
        string message,
        ToastOptions? options = null)
    {
        // The message argument always overwrites Message, including on an options object the
        // caller passed in.
        options ??= new ToastOptions();
        options.Message = message;
        Options = options;
    }

    public ToastOptions Options { get; }

    internal Task Completion => _completion.Task;
    /// <summary>
    /// Only the first caller gets true, even across threads, because later calls read the 1 already
    /// stored.
    /// </summary>
    internal bool TryHandle() => Interlocked.Exchange(ref _handled, 1) == 0;

    internal void Complete()
    {
        _completion.TrySetResult();
    }

    internal void Fail(Exception exception)
    {
        _completion.TrySetException(exception);
    }
}
