/*
 * Byte codes for payment operations, in bands: setup and connection 1–12, transaction steps 20–25,
 * printing 30.
 */
namespace Valtetec.Kiosk.Common.Contracts.POS.Enums;

public enum PaymentOperationType : byte
{
    Unknown = 0,

    Initialize = 1,
    UpdateSettings = 2,
    Connect = 10,
    Disconnect = 11,
    Ping = 12,

    Sale = 20,
    Finalize = 21,
    Inquiry = 22,
    Reverse = 23,
    Cancel = 24,
    ResetProviderState = 25,

    Print = 30
}
