namespace Valtetec.Kiosk.Common.Contracts.Payment;

/// <summary>
/// Unknown is zero, so an unset mode matches none of the three flows.
/// </summary>
public enum PaymentCaptureMode : byte
{
    Unknown = 0,

    // One-step payment.
    // No Call2 / finalize step.
    // Used by Parspal and any provider where card swipe immediately captures the transaction.
    OneStepImmediateCapture = 1,

    // Two-step payment where app automatically confirms after successful Call1.
    // Useful if a provider wants immediate confirmation but still follows 2-step protocol.
    TwoStepAutoConfirm = 2,

    // Two-step payment where the app must call Confirm/Call2/Finalize.
    // Typical flow: Call1 -> MessageRef/ReferenceNumber -> Confirm.
    TwoStepExplicitConfirm = 3
}
