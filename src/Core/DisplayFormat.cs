using System;
using System.Globalization;
using App.Commands;

namespace Core
{
    /// <summary>Affichage des dates, heures et nombres dans la culture de la langue active.</summary>
    public static class DisplayFormat
    {
        static CultureInfo Culture => Localizer.CurrentCulture();

        public static string FormatDateValue(CalendarDate d) => FormatDate(d.Year, d.Month, d.Day);

        public static string FormatDate(int y, int m, int d) => new DateTime(y, m, d).ToString("d", Culture);

        public static string FormatTime(int h, int m) => new DateTime(1, 1, 1, h, m, 0).ToString("t", Culture);

        public static string FormatMonthDay(int m, int d) => new DateTime(2000, m, d).ToString("M", Culture);

        public static string FormatInteger(long v) => v.ToString("N0", Culture);

        public static string FormatPlural(long v, string singular, string plural) =>
            FormatInteger(v) + " " + (Localizer.IsSingular(v) ? singular : plural);
    }
}
