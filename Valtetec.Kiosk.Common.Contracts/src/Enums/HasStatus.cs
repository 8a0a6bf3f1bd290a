/*
 * Two-valued flag; Has is 0, so an unset value reads as Has.
 */
namespace Valtetec.Kiosk.Common.Contracts.Enums;

public enum HasStatus
{
    Has,
    HasNot
}
