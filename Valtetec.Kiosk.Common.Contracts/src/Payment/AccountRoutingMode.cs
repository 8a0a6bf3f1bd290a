/*
 * Byte codes for how a payment's money is routed: to one account, to several accounts, or split by
 * amount or percentage.
 */
namespace Valtetec.Kiosk.Common.Contracts.Payment;

public enum AccountRoutingMode : byte
{
    SingleAccount = 0,
    MultiAccountByIndex = 1,
    MultiAccountByIban = 2,
    FixedAmountApportionment = 3,
    PercentageApportionment = 4,
    MultiAccountWithIdentifier = 5,
    MultiAccountByShebaWithRef = 6,
    ExtendedPercentage = 7,
}
