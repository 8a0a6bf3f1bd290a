/*
 * Chooses whether a dynamic split is given in percentages (0) or in amounts (1).
 */
namespace Valtetec.Kiosk.Common.Contracts.Payment;

public enum DynamicApportionTypes
{
    ByPercentage = 0,
    ByAmount = 1
}
