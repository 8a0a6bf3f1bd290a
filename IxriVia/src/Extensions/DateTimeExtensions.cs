using System.Globalization;

namespace IxriVia.Extensions;

public static class DateTimeExtensions
{
    private static readonly PersianCalendar Calendar = new();

    /// <summary>
    /// The date in the Persian (Solar Hijri) calendar as yyyy/MM/dd, e.g. 1404/01/15.
    /// </summary>
    public static string ToPersianDate(this DateTime date) =>
        $"{Calendar.GetYear(date):0000}/{Calendar.GetMonth(date):00}/{Calendar.GetDayOfMonth(date):00}";
}
