using System;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

/// <summary>
/// Carries one text change from the on-screen keyboard.
/// </summary>
public sealed class KeyboardTextChangedEventArgs : EventArgs
{
    public KeyboardTextChangedEventArgs(string oldText, string newText)
    {
        OldText = oldText;
        NewText = newText;
    }

    public string OldText { get; }
    public string NewText { get; }
}
