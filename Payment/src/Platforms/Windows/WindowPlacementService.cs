#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Windowing;

namespace Payment.Platforms.Windows;

/// <summary>
/// Windows only (Windows App SDK): puts the kiosk window on the portrait screen, full screen.
/// </summary>
public static class WindowPlacementService
{
    public static void MoveToPortraitScreenAndFullscreen(Microsoft.UI.Xaml.Window window)
    {
        var windowId = Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(window));
        var appWindow = AppWindow.GetFromWindowId(windowId);

        // The first display taller than it is wide is the kiosk screen; without one the window goes
        // full screen on the display it opened on.
        var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
        var displays = DisplayArea.FindAll();
        for (var i = 0; i < displays.Count; i++)
        {
            if (displays[i].OuterBounds.Height > displays[i].OuterBounds.Width)
            {
                displayArea = displays[i];
                break;
            }
        }

        // Moved first, because the full-screen presenter fills the display the window is on.
        appWindow.Move(new global::Windows.Graphics.PointInt32(displayArea.OuterBounds.X, displayArea.OuterBounds.Y));
        appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
    }
}
#endif
