/*
 * Contract for view models that start, stop and reset inactivity timers.
 */
namespace Valtetec.Kiosk.Common.MAUI.ViewModels;

public interface IInactivityTimerViewModel
{
    void StartInactivityTimer();

    void StopInactivityTimer();

    void ResetInactivityTimer();
}
