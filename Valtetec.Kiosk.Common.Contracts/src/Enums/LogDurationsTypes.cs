namespace Valtetec.Kiosk.Common.Contracts.Enums;

/// <summary>
/// Represents different durations for logging types
/// </summary>
public enum LogDurationsTypes
{
    /// <summary>
    /// Underscores are needed because identifiers cannot start with a digit.
    /// </summary>
    _3D, _1W, _1M
}
