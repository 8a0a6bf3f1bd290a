using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Compact;
using Valtetec.Kiosk.Common.Logging.Interfaces;
using Valtetec.Kiosk.Logging.Services;

namespace Valtetec.Kiosk.Logging.Extensions;

public static class LoggingExtensions
{
    /// <summary>
    /// Log files live in this folder under the base path.
    /// </summary>
    public const string LogsFolder = "Logs";

    /// <summary>
    /// Daily files kept per stream; above the one-month filter of the log list.
    /// </summary>
    public const int RetainedDays = 62;

    /// <summary>
    /// Writes ILoggerService entries and every ILogger&lt;T&gt; to daily compact-JSON files under
    /// basePath/Logs, one file set per PaymentLogStream ("General" for the rest), and registers the
    /// correlation services and the reader of those files.
    /// </summary>
    public static IServiceCollection AddValtetecLogging(this IServiceCollection services, string basePath)
    {
        var folder = Path.Combine(basePath, LogsFolder);
        var logger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            // Framework chatter (EF Core's every query) stays out unless it is a warning or worse.
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.Map(LoggerService.StreamProperty, LoggerService.GeneralStream, (stream, to) => to.File(
                new CompactJsonFormatter(), Path.Combine(folder, stream + "-.clef"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: RetainedDays, shared: true, flushToDiskInterval: TimeSpan.FromSeconds(1)))
            .CreateLogger();

        services.AddLogging(builder => builder.AddSerilog(logger, dispose: true));
        services.AddSingleton<ILogger>(logger);
        services.AddSingleton<ILoggerService, LoggerService>();
        services.AddSingleton<ICorrelationScopeFactory, CorrelationScopeFactory>();
        services.AddSingleton<ISessionCorrelationState, SessionCorrelationState>();
        services.AddSingleton<ILogReader>(new LogReader(folder));
        return services;
    }
}
