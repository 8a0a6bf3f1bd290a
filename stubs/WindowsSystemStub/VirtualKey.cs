// Stand-in for Windows.System.VirtualKey of the Windows SDK, for the non-Windows build of the Payment app.
// Only the member that the app names; the value is the Win32 virtual-key code (VK_RETURN), so a raw
// key code cast to VirtualKey compares as on Windows.
namespace Windows.System;

public enum VirtualKey
{
    Enter = 13
}
