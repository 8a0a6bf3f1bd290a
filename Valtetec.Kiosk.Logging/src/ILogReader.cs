using Microsoft.Extensions.Logging;

namespace Valtetec.Kiosk.Logging;

/// <summary>
/// One written log entry: UTC time, level, stream (AppFlow, Transaction, General ...), message and
/// details (exception and properties).
/// </summary>
public record LogRecord(DateTime TimestampUtc, LogLevel Level, string Code, string Message, string? Details);

/// <summary>
/// Reads the log files back for the settings log list and exports a period of them.
/// </summary>
public interface ILogReader
{
    /// <summary>
    /// Entries from fromUtc on (to toUtc when given), newest first; level null means all levels.
    /// </summary>
    IReadOnlyList<LogRecord> Read(DateTime fromUtc, DateTime? toUtc = null, LogLevel? level = null);

    /// <summary>
    /// Zips the day files of the period and returns the archive's path.
    /// </summary>
    string Export(DateTime fromUtc, DateTime toUtc);
}
