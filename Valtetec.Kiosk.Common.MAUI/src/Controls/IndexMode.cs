namespace Valtetec.Kiosk.Common.MAUI.Controls;

/// <summary>
/// Indicates if the user select a specific index number of a daily task or all execution count.
/// </summary>
public enum IndexMode
{
    /// <summary>
    /// A single chosen index of a daily task.
    /// </summary>
    Index,
    /// <summary>
    /// The overall execution count rather than one index.
    /// </summary>
    Count,
}
