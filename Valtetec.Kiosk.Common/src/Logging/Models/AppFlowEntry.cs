namespace Valtetec.Kiosk.Common.Logging.Models;

/// <summary>
/// One step of the customer's way through the app: the screen it happened on and what was done.
/// </summary>
public class AppFlowEntry : LogEntryBase
{
    public string ScreenName { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
}
