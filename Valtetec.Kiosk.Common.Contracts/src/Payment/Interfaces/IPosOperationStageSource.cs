/*
 * Reports PosOperationStage changes through one event; the event may have no subscribed handlers.
 */
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;

public interface IPosOperationStageSource
{
    event EventHandler<PosOperationStageChangedEventArgs>? OperationStageChanged;
}
