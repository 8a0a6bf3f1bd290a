using Serilog.Context;
using Valtetec.Kiosk.Common.Contracts.POS.Models;
using Valtetec.Kiosk.Common.Logging.Interfaces;

namespace Valtetec.Kiosk.Logging.Services;

/// <summary>
/// Tags every entry written inside the scope with the correlation id.
/// </summary>
internal sealed class CorrelationScopeFactory : ICorrelationScopeFactory
{
    public IDisposable BeginScope(string correlationId) => LogContext.PushProperty(PaymentLogFields.CorrelationId, correlationId);
}

/// <summary>
/// The correlation id of the current customer session.
/// </summary>
internal sealed class SessionCorrelationState : ISessionCorrelationState
{
    private string _current = Guid.NewGuid().ToString("N");

    public string GetCurrentCorrelationId() => _current;

    public void SetNewCorrelationId(string? specificId = null) => _current = specificId ?? Guid.NewGuid().ToString("N");
}
