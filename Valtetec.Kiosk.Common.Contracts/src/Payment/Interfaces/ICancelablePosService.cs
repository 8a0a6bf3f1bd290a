using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.Contracts.Payment;

namespace Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;

/// <summary>
/// Implemented by POS services/adapters that can request cancellation of the current provider operation.
///
/// Important:
/// Cancel must not call the provider adapter directly.
/// It must be routed through PosOperationGate first.
/// </summary>
public interface ICancelablePosService
{
    /// <summary>
    /// Returns whether the cancel request was accepted.
    /// </summary>
    Task<bool> CancelCurrentOperationAsync(PaymentCancelReason reason, CancellationToken cancellationToken = default);
}
