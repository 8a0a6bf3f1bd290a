/*
 * Byte code for why provider state is reset, passed to ResetProviderStateAsync; 0 is Unknown.
 */
namespace Valtetec.Kiosk.Common.Contracts.Payment;

public enum PosResetReason : byte
{
    Unknown = 0,
    BeforeStartingNewPayment = 1,
    UserCancelledBeforeCardSwipe = 2,
    PreviousOperationTimedOut = 3,
    AppRecoveredAfterCrash = 4,
    ProviderOutOfSync = 5,
    ManualOperatorReset = 6
}
