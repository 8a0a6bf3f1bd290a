/*
 * Ways a multi-account payment picks its accounts, numbered from 0.
 */
namespace Valtetec.Kiosk.Common.Contracts.Payment;

public enum MultiAccountTypes
{
    ByIndex = 0,
    ByMultiPurchaseIds = 1,
    ByDynamicApportion = 2,
    ByIBAN = 3,
    MellatOrSheba = 4
}
