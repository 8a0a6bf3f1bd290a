/*
 * Ways to identify a payment; Barcode is 0 and so is the default.
 */
namespace Valtetec.Kiosk.Common.Contracts.Payment;

public enum PaymentIdentifierMode
{
    Barcode,
    AccountNumber,
    Shaba,
    PreGeneratedId
}
