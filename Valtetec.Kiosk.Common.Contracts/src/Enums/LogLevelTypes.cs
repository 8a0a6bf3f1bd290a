namespace Valtetec.Kiosk.Common.Contracts.Enums;

/// <summary>
/// Log level options in the application
/// </summary>
public enum LogLevelTypes
{
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical,
    /// <summary>
    /// All comes after Critical, so it has the highest numeric value.
    /// </summary>
    All
}
