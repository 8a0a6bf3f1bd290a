/*
 * Base for log entry models; Timestamp defaults to UTC construction time.
 */
namespace Valtetec.Kiosk.Common.Logging.Models;

public abstract class LogEntryBase
{
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
