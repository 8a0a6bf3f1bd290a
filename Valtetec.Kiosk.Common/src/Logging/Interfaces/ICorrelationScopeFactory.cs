/*
 * Contract for opening a disposable scope tagged with a correlation ID.
 */
namespace Valtetec.Kiosk.Common.Logging.Interfaces;

public interface ICorrelationScopeFactory
{
    IDisposable BeginScope(string correlationId);
}
