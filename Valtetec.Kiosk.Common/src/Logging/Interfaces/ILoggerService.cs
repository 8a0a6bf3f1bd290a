/*
 * Contracts for structured kiosk logging, and for holding the current session's correlation ID,
 * which can be replaced and optionally set to a specific value.
 */
using Valtetec.Kiosk.Common.Logging.Models;

namespace Valtetec.Kiosk.Common.Logging.Interfaces;

public interface ILoggerService
{
    void LogPosTransaction(PosTransactionEntry entry);
    void LogAppFlow(AppFlowEntry entry);
    void LogDebug(string message, object? data = null);
    void LogError(Exception ex, string message);
    void LogInformation(string message);
}

public interface ISessionCorrelationState
{
    string GetCurrentCorrelationId();

    void SetNewCorrelationId(string? specificId = null);
}
