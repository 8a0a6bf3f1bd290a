/*
 * Purchase modes; 0, the default value, is the standard purchase.
 */
namespace Valtetec.Kiosk.Common.Contracts.Payment;

public enum POSPurchaseModes
{
    DefaultPOSPurchase = 0,
    MultiAccountPurchase = 1,
    SinglePurchaseIdPurchase = 2
}
