using Valtetec.Kiosk.Common.Contracts.Payment;

namespace Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;

/// <summary>
/// Implemented by POS services/adapters that can perform an operation-level reset
/// without performing a full provider Disconnect/Connect as the first recovery step.
/// </summary>
public interface IResettablePosService
{
    Task<bool> ResetProviderStateAsync(
        PosResetReason reason,
        CancellationToken cancellationToken = default);
}
