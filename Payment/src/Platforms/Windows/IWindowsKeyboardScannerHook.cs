namespace Payment.Platforms.Windows;

/// <summary>
/// Windows-level keyboard hook for scanner wedge input.
/// </summary>
public interface IWindowsKeyboardScannerHook
{
    /// <summary>
    /// Start and Stop pair up; call Stop for every Start.
    /// </summary>
    void Start();
    void Stop();
    void SetWindowActive(bool isActive);
}
