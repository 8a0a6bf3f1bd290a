/*
 * Byte codes for page kinds, one for each piece of data collected, such as phone number, names,
 * dates, times, count or access code. They are numbered 1 to 12, so a default of 0 names no page.
 */
namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;

public enum PageType : byte
{
    PT_PhoneNumber          = 1,
    PT_FullName             = 2,
    PT_FirstName            = 3,
    PT_LastName             = 4,
    PT_NationalCode         = 5,
    PT_MultipleItems        = 6,
    PT_StartDate            = 7,
    PT_EndDate              = 8,
    PT_StartTime            = 9,
    PT_EndTime              = 10,
    PT_Count                = 11,
    PT_AccessCode           = 12
}
