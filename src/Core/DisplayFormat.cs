using System;
using App.Commands;

namespace Core
{
    /// <summary>Dates and numbers shown to the user, in the interface's culture.</summary>
    public static class DisplayFormat
    {
        public static string FormatDateValue(CalendarDate date)
        {
            return FormatDate(date.Year, date.Month, date.Day);
        }

        public static string FormatDate(int year, int month, int day)
        {
            return new DateTime(year, month, day).ToString("d", Localizer.CurrentCulture());
        }

        public static string FormatTime(int hour, int minute)
        {
            return new DateTime(1, 1, 1, hour, minute, 0).ToString("t", Localizer.CurrentCulture());
        }

        public static string FormatMonthDay(int month, int day)
        {
            return new DateTime(2000, month, day).ToString("M", Localizer.CurrentCulture());
        }

        public static string FormatInteger(long value)
        {
            return value.ToString("N0", Localizer.CurrentCulture());
        }

        public static string FormatPlural(long value, string singular, string plural)
        {
            return FormatInteger(value) + " " + (Localizer.IsSingular(value) ? singular : plural);
        }
    }
}
