namespace Payment.Services.Scanner;

/// <summary>
/// Decides whether wedge keystrokes reach the focused field, are blocked from it, or become a
/// scanned barcode.
/// </summary>
public enum BarcodeScannerInputMode
{
    /// <summary>
    /// Scanner input can flow to the focused Entry/Editor.
    /// </summary>
    PassThrough,

    /// <summary>
    /// Scanner buffering can run, but printable wedge characters are prevented from
    /// being inserted into the focused control.
    /// </summary>
    Suppress,

    /// <summary>
    /// Scanner input is captured by the controller and completed on Enter/Tab.
    /// </summary>
    Capture
}
