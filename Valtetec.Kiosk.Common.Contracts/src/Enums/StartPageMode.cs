namespace Valtetec.Kiosk.Common.Contracts.Enums;

/// <summary>
/// Defines whether a certain payment option should be on or off at the payment method selector
/// </summary>
public enum StartPageMode
{
    /// <summary>
    /// StartPageDefaultOn is 0 and is therefore the default.
    /// </summary>
    StartPageDefaultOn, StartPageDefaultOff
}
