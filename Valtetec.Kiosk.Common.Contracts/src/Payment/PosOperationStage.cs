/*
 * Byte-coded stage of the current POS operation. Idle is 0, active stages run from 5 to 70, and
 * outcomes run from 80 to 130, with gaps between values.
 */
namespace Valtetec.Kiosk.Common.Contracts.Payment;

public enum PosOperationStage : byte
{
    Idle = 0,
    PreparingRequest = 5,

    WaitingForCard = 10,
    CardDetected = 20,
    Processing = 30,
    PaymentApproved = 35,
    FinalizeRequired = 40,
    Finalizing = 50,
    Reversing = 60,
    CoolingDown = 70,

    Completed = 80,
    Failed = 90,
    Cancelled = 100,
    Uncertain = 110,
    FinalizationFailed = 120,
    Faulted = 130
}
