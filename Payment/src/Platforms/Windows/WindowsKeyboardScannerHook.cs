using System.Runtime.InteropServices;
using Payment.Services.Scanner;
using Windows.System;

namespace Payment.Platforms.Windows;

/// <summary>
/// A low-level keyboard hook (WH_KEYBOARD_LL) that hands wedge-scanner keys to the scanner input and
/// swallows those it consumes, so they never reach the focused control. It compiles everywhere but
/// works only on Windows, where the window lifecycle starts it on the UI thread, whose message loop
/// the hook needs.
/// </summary>
public sealed class WindowsKeyboardScannerHook : IWindowsKeyboardScannerHook
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP = 0x0105;
    private const int VK_SHIFT = 0x10;
    private const uint ToUnicodeNoStateChange = 0x4;

    private readonly IBarcodeScannerInput _scannerInput;
    private readonly object _sync = new();
    /// <summary>
    /// The delegate is kept in a field so the collector cannot free it while Windows still calls it.
    /// </summary>
    private readonly LowLevelKeyboardProc _hookProc;
    /// <summary>
    /// Keys whose key-down was swallowed; their key-up is swallowed too, so no control sees half a
    /// keystroke.
    /// </summary>
    private readonly bool[] _swallowedKeys = new bool[256];
    private IntPtr _hookHandle;
    private int _startCount;
    private volatile bool _isWindowActive;

    public WindowsKeyboardScannerHook(IBarcodeScannerInput scannerInput)
    {
        _scannerInput = scannerInput;
        _hookProc = HookCallback;
    }

    /// <summary>
    /// Starts are counted; the hook is installed by the first and removed by the matching last Stop.
    /// </summary>
    public void Start()
    {
        lock (_sync)
        {
            if (_startCount++ > 0)
                return;

            _hookHandle = SetWindowsHookEx(WH_KEYBOARD_LL, _hookProc, GetModuleHandle(null), 0);
            if (_hookHandle == IntPtr.Zero)
            {
                _startCount = 0;
                throw new InvalidOperationException($"Keyboard hook could not be installed (error {Marshal.GetLastWin32Error()}).");
            }
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (_startCount == 0 || --_startCount > 0)
                return;

            UnhookWindowsHookEx(_hookHandle);
            _hookHandle = IntPtr.Zero;
            Array.Clear(_swallowedKeys);
        }
    }

    /// <summary>
    /// While the window is inactive every key passes through untouched.
    /// </summary>
    public void SetWindowActive(bool isActive) => _isWindowActive = isActive;

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0 && _isWindowActive)
        {
            var data = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
            var message = (int)wParam;
            var keyCode = data.vkCode & 0xFF;

            if (message is WM_KEYDOWN or WM_SYSKEYDOWN && HandleKeyDown(data))
            {
                _swallowedKeys[keyCode] = true;
                return 1;
            }

            if (message is WM_KEYUP or WM_SYSKEYUP && _swallowedKeys[keyCode])
            {
                _swallowedKeys[keyCode] = false;
                return 1;
            }
        }

        return CallNextHookEx(_hookHandle, nCode, wParam, lParam);
    }

    /// <summary>
    /// The virtual key is offered first (Enter completes a scan); otherwise the character the key
    /// types is offered. A key that types nothing (Shift, arrows) is never consumed in Capture mode.
    /// </summary>
    private bool HandleKeyDown(KbdLlHookStruct data)
    {
        if (_scannerInput.TryHandleVirtualKey((VirtualKey)(int)data.vkCode))
            return true;

        var character = ToCharacter(data);
        return character != 0 && _scannerInput.TryHandleCharacter(character);
    }

    /// <summary>
    /// Translates the key with the current Shift and Caps Lock state, without disturbing the
    /// keyboard's dead-key state.
    /// </summary>
    private static uint ToCharacter(KbdLlHookStruct data)
    {
        var keyState = new byte[256];
        // GetKeyState brings this thread's key state up to date before it is copied.
        GetKeyState(VK_SHIFT);
        if (!GetKeyboardState(keyState))
            return 0;

        var buffer = new char[4];
        var length = ToUnicodeEx(data.vkCode, data.scanCode, keyState, buffer, buffer.Length, ToUnicodeNoStateChange, GetKeyboardLayout(0));
        return length == 1 ? buffer[0] : 0u;
    }

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int nVirtKey);

    [DllImport("user32.dll")]
    private static extern bool GetKeyboardState(byte[] lpKeyState);

    [DllImport("user32.dll")]
    private static extern IntPtr GetKeyboardLayout(uint idThread);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint wVirtKey, uint wScanCode, byte[] lpKeyState, [Out] char[] pwszBuff, int cchBuff, uint wFlags, IntPtr dwhkl);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);
}
