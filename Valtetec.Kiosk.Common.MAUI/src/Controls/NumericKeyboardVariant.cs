namespace Valtetec.Kiosk.Common.MAUI.Controls;

/// <summary>
/// Chooses the keypad layout; the two variants differ in key set and order.
/// </summary>
public enum NumericKeyboardVariant
{
    /// <summary>
    /// - Keys: [Back], [Clear], 0 to 9, [Submit]  
    /// - The back button (&lt;x) is on the left of the clear button (C)  
    /// - The submit button (Check) is on the left of the clear button (C)
    /// </summary>
    SubmitBottom,

    /// <summary>
    /// - Keys : 0 to 9, [Cancel], [Clear], [Back]  
    /// - The back button (&lt;x) is on the right of the clear button (C)  
    /// - The cancel button (X) is on the left of the clear button (C)
    /// </summary>
    BackspaceRight
}
