/*
 * Business categories stored in one byte; numbering starts at 1, so the default value 0 names no
 * member.
 */
namespace Valtetec.Kiosk.Common.Contracts.Enums;

public enum BusinessType : byte
{
    Total = 1,
    Donation,
    Ticketing,
    Charity,
    Hospitality,
}
