/*
 * Carries the text before and after a numeric keyboard input change, plus an optional whole-number
 * value that is null when absent.
 */
using Syncfusion.Maui.Inputs;
using System;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

public sealed class NumericKeyboardTextChangedEventArgs : EventArgs
{
    public NumericKeyboardTextChangedEventArgs(string oldText, string newText, long? value)
    {
        OldText = oldText;
        NewText = newText;
        Value = value;
    }

    public string OldText { get; }
    public string NewText { get; }
    public long? Value { get; }
}
