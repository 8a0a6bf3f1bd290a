/*
 * Sends kiosk log entries to a Serilog logger. App-flow and POS-transaction entries are tagged
 * with the stream property so sinks and LogReader can tell them apart. They are written at
 * Information level with the time the entry carries. Debug, error and information messages go
 * straight to the logger untagged.
 */
using Serilog;
using Serilog.Events;
using Valtetec.Kiosk.Common.Contracts.POS.Models;
using Valtetec.Kiosk.Common.Logging.Interfaces;
using Valtetec.Kiosk.Common.Logging.Models;

namespace Valtetec.Kiosk.Logging.Services;

/// <summary>
/// Writes app-flow and POS-transaction entries to their own streams, the rest to the general one.
/// </summary>
internal sealed class LoggerService(ILogger logger) : ILoggerService
{
    /// <summary>
    /// LogReader leaves this property out of record details.
    /// </summary>
    public const string StreamProperty = "PaymentLogStream";
    public const string GeneralStream = "General";

    public void LogAppFlow(AppFlowEntry entry)
        => Write(logger.ForContext(StreamProperty, PaymentLogStreams.AppFlow), entry.Timestamp,
            "{ScreenName}: {Action}", entry.ScreenName, entry.Action);

    /// <summary>
    /// Besides the four message values, the whole entry is destructured under "Entry".
    /// </summary>
    public void LogPosTransaction(PosTransactionEntry entry)
        => Write(logger.ForContext(StreamProperty, PaymentLogStreams.Transaction).ForContext("Entry", entry, destructureObjects: true),
            entry.Timestamp, "{ProviderName} {OperationType} {TransactionState} {Amount}",
            entry.ProviderName, entry.OperationType, entry.TransactionState, entry.Amount);

    /// <summary>
    /// The message is passed as a value, not as the template, so braces in it are not read as
    /// placeholders. The ":l" format renders it without quotes.
    /// </summary>
    public void LogDebug(string message, object? data = null)
        => (data == null ? logger : logger.ForContext("Data", data, destructureObjects: true)).Debug("{Message:l}", message);

    public void LogError(Exception ex, string message) => logger.Error(ex, "{Message:l}", message);

    public void LogInformation(string message) => logger.Information("{Message:l}", message);

    /// <summary>
    /// Entries carry the time they were made, not the time they are written.
    /// </summary>
    private static void Write(ILogger log, DateTime timestamp, string template, params object?[] values)
    {
        // If binding fails, nothing is written. SpecifyKind relabels the timestamp as UTC without
        // converting it, so a local-time value keeps its clock reading.
        if (log.BindMessageTemplate(template, values, out var parsed, out var properties))
            log.Write(new LogEvent(new DateTimeOffset(DateTime.SpecifyKind(timestamp, DateTimeKind.Utc)), LogEventLevel.Information, null, parsed, properties));
    }
}
