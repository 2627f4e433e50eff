/*
 * Converts calendar parts and date text into millisecond timestamps counted from 1970-01-01 with
 * no time-zone shift, and turns such timestamps into spreadsheet serial day numbers.
 * ComposeTimestamp builds milliseconds from DaysFromCivil plus the time parts. ParseDateText tries
 * four regex patterns in a fixed order. For dates it feeds the captured groups to
 * ComposeTimestamp, and for time-only text it adds them to a 1900 or 1904 epoch. FromTimestamp
 * converts a timestamp into a serial day count for either date system. No matching pattern, or a
 * result out of range, gives NaN.
 */
using System;
using System.Text.RegularExpressions;
using Advisor;

namespace App.Columns
{
    internal static class OleDateConverter
    {
        private const double MillisecondsPerDay = 86400000.0;
        /// <summary>
        /// Returns the days from 1970-01-01 to a proleptic Gregorian date, using years that start
        /// in March so the leap day falls at year end. Example for 1970-01-01: year becomes 1969,
        /// era 4, yearOfEra 369, dayOfYear 306, dayOfEra 135080, and 4*146097 + 135080 - 719468 =
        /// 0.
        /// </summary>
        private static double DaysFromCivil(double year, double month, double day)
        {
            // January and February count as months 10 and 11 of the previous March-based year.
            year -= ((month <= 2.0) ? 1 : 0);
            // 146097 is the number of days in a 400-year cycle, and Floor keeps negative years in
            // the right era.
            double era = Math.Floor(year / 400.0);
            double yearOfEra = year - era * 400.0;
            double dayOfYear = Math.Floor((153.0 * (month + ((month > 2.0) ? (-3.0) : 9.0)) + 2.0) / 5.0) + day - 1.0;
            double dayOfEra = yearOfEra * 365.0 + Math.Floor(yearOfEra / 4.0) - Math.Floor(yearOfEra / 100.0) + dayOfYear;
            return era * 146097.0 + dayOfEra - 719468.0;
        }

        /// <summary>
        /// NaN maps to 0; otherwise the fraction is dropped toward zero, so -1.7 becomes -1.
        /// </summary>
        private static double TruncateOrZero(double value)
        {
            bool isNumber = !double.IsNaN(value);
            if (isNumber)
            {
                return Math.Truncate(value);
            }
            return 0.0;
        }

        /// <summary>
        /// month is zero-based and may overflow in either direction. day is an offset from the
        /// first of that month, so day 0 gives the last day of the previous month. Any NaN part
        /// makes the result NaN.
        /// </summary>
        public static double ComposeTimestamp(double year, double month, double day, double hours = 0.0, double minutes = 0.0, double seconds = 0.0, double milliseconds = 0.0, bool expandTwoDigitYear = true)
        {
            bool anyNaN = double.IsNaN(year) || double.IsNaN(month) || double.IsNaN(day) || double.IsNaN(hours) || double.IsNaN(minutes) || double.IsNaN(seconds) || double.IsNaN(milliseconds);
            double result;
            if (anyNaN)
            {
                result = double.NaN;
            }
            else
            {
                double fullYear = OleDateConverter.TruncateOrZero(year);
                // With expansion on, years 0 through 99 become 1900 through 1999, so 45 becomes
                // 1945.
                bool isTwoDigitYear = expandTwoDigitYear && fullYear >= 0.0 && fullYear <= 99.0;
                if (isTwoDigitYear)
                {
                    fullYear += 1900.0;
                }
                double monthIndex = OleDateConverter.TruncateOrZero(month);
                // Example: month 13 gives year+1 and month 1 (February), while month -1 gives
                // year-1 and month 11 (December).
                double adjustedYear = fullYear + Math.Floor(monthIndex / 12.0);
                double adjustedMonth = monthIndex - Math.Floor(monthIndex / 12.0) * 12.0;
                double timestamp = (OleDateConverter.DaysFromCivil(adjustedYear, adjustedMonth + 1.0, 1.0) + OleDateConverter.TruncateOrZero(day) - 1.0) * 86400000.0 + OleDateConverter.TruncateOrZero(hours) * 3600000.0 + OleDateConverter.TruncateOrZero(minutes) * 60000.0 + OleDateConverter.TruncateOrZero(seconds) * 1000.0 + OleDateConverter.TruncateOrZero(milliseconds);
                // 8.64E+15 ms is 100,000,000 days either side of 1970, and any timestamp beyond
                // that becomes NaN.
                bool inRange = Math.Abs(timestamp) <= 8.64E+15;
                if (inRange)
                {
                    result = timestamp;
                }
                else
                {
                    result = double.NaN;
                }
            }
            return result;
        }

        /// <summary>
        /// An optional group that did not match yields NaN, which makes ComposeTimestamp return
        /// NaN.
        /// </summary>
        private static double ParseGroup(Group group)
        {
            bool missing = !group.Success;
            double result;
            if (missing)
            {
                result = double.NaN;
            }
            else
            {
                result = NumberConverter.ParseNumber(group.Value);
            }
            return result;
        }

        /// <summary>
        /// Patterns are tried in this order: time only, date, date with time, then date-time with
        /// an optional zone offset. The first match wins. Month groups are one-based in the text
        /// and are made zero-based before composing.
        /// </summary>
        public static double ParseDateText(string text, bool use1904)
        {
            Match match = OleDateConverter.TimeRegex.Match(text);
            bool success = match.Success;
            double result;
            if (success)
            {
                // Groups 3 and 4 include one leading separator character, which Substring(1)
                // skips.
                double seconds = match.Groups[3].Success ? NumberConverter.ParseSimpleFloat(match.Groups[3].Value.Substring(1)) : 0.0;
                // The fraction gets a resource suffix and is cut to the three characters after its
                // separator, so it is read as whole milliseconds.
                double milliseconds = match.Groups[4].Success ? NumberConverter.ParseSimpleFloat((match.Groups[4].Value + Resources.Messages.sG()).Substring(1, 3)) : 0.0;
                // Time-only text lands on the epoch day of the chosen date system: hours times 60
                // plus minutes gives minutes, then seconds, then milliseconds.
                result = (use1904 ? OleDateConverter.Epoch1904 : OleDateConverter.Epoch1900) + ((NumberConverter.ParseSimpleFloat(match.Groups[1].Value) * 60.0 + NumberConverter.ParseSimpleFloat(match.Groups[2].Value)) * 60.0 + seconds) * 1000.0 + milliseconds;
            }
            else
            {
                match = OleDateConverter.DateRegex.Match(text);
                success = match.Success;
                if (success)
                {
                    // Date only: group 1 is the year, 2 the month and 3 the day, and two-digit
                    // years are expanded.
                    result = OleDateConverter.ComposeTimestamp(OleDateConverter.ParseGroup(match.Groups[1]), OleDateConverter.ParseGroup(match.Groups[2]) - 1.0, OleDateConverter.ParseGroup(match.Groups[3]), 0.0, 0.0, 0.0, 0.0, true);
                }
                else
                {
                    match = OleDateConverter.DateTimeRegex.Match(text);
                    success = match.Success;
                    if (success)
                    {
                        double seconds = match.Groups[6].Success ? NumberConverter.ParseSimpleFloat(match.Groups[6].Value.Substring(1)) : 0.0;
                        // Seconds or a fraction that fail to parse fall back to zero here, while a
                        // bad hour or minute group makes the whole result NaN.
                        bool secondsNaN = double.IsNaN(seconds);
                        if (secondsNaN)
                        {
                            seconds = 0.0;
                        }
                        double milliseconds = match.Groups[7].Success ? NumberConverter.ParseSimpleFloat((match.Groups[7].Value + Resources.Messages.sh()).Substring(1, 3)) : 0.0;
                        bool millisecondsNaN = double.IsNaN(milliseconds);
                        if (millisecondsNaN)
                        {
                            milliseconds = 0.0;
                        }
                        result = OleDateConverter.ComposeTimestamp(OleDateConverter.ParseGroup(match.Groups[1]), OleDateConverter.ParseGroup(match.Groups[2]) - 1.0, OleDateConverter.ParseGroup(match.Groups[3]), OleDateConverter.ParseGroup(match.Groups[4]), OleDateConverter.ParseGroup(match.Groups[5]), seconds, milliseconds, true);
                    }
                    else
                    {
                        match = OleDateConverter.OffsetDateTimeRegex.Match(text);
                        success = match.Success;
                        if (success)
                        {
                            // In this pattern the fraction group has no leading separator, so its
                            // first three characters are taken.
                            double milliseconds = match.Groups[7].Success ? NumberConverter.ParseSimpleFloat((match.Groups[7].Value + Resources.Messages.sG()).Substring(0, 3)) : 0.0;
                            // expandTwoDigitYear is false, so a year written as 0045 stays year
                            // 45.
                            double timestamp = OleDateConverter.ComposeTimestamp(OleDateConverter.ParseGroup(match.Groups[1]), OleDateConverter.ParseGroup(match.Groups[2]) - 1.0, OleDateConverter.ParseGroup(match.Groups[3]), OleDateConverter.ParseGroup(match.Groups[4]), OleDateConverter.ParseGroup(match.Groups[5]), match.Groups[6].Success ? OleDateConverter.ParseGroup(match.Groups[6]) : 0.0, milliseconds, false);
                            string offset = match.Groups[8].Value;
                            // Offset text equal to the resource marker means no shift. Otherwise
                            // characters 1-2 are read as hours and 4-5 as minutes.
                            bool hasOffset = offset != Resources.Messages.xW();
                            if (hasOffset)
                            {
                                double offsetMilliseconds = (NumberConverter.ParseNumber(offset.Substring(1, 2)) * 60.0 + NumberConverter.ParseNumber(offset.Substring(4, 2))) * 60000.0;
                                // A '+' offset is subtracted and any other sign adds it. For
                                // example "+05:30" gives (5*60+30)*60000 = 19,800,000 ms removed.
                                timestamp += ((offset[0] == '+') ? (-offsetMilliseconds) : offsetMilliseconds);
                            }
                            result = timestamp;
                        }
                        else
                        {
                            result = double.NaN;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns fractional days, so the time of day stays in the fraction.
        /// </summary>
        public static double FromTimestamp(double timestamp, bool use1904)
        {
            // Days since 1899-12-30; for example, 1900-03-01 is day 61.
            double serial = (timestamp - OleDateConverter.OleEpoch) / 86400000.0;
            if (use1904)
            {
                // 1462 days separate 1899-12-30 from 1904-01-01, so the 1904 epoch becomes serial
                // 0. The -1402 threshold is 60 - 1462, the same cut-off as the 1900 branch.
                serial -= 1462.0;
                bool beforeLeapBug = serial < -1402.0;
                if (beforeLeapBug)
                {
                    serial -= 1.0;
                }
            }
            else
            {
                // The 1900 system counts a 29 February 1900 at serial 60, so earlier dates shift
                // down by one. 1900-01-01 is day 2 here and becomes serial 1, while 1900-03-01
                // stays 61.
                bool beforeLeapBug = serial < 60.0;
                if (beforeLeapBug)
                {
                    serial -= 1.0;
                }
            }
            return serial;
        }
        private static readonly Regex TimeRegex = TextUtilities.CreateRegex(Resources.Messages.xw(), RegexOptions.None);

        private static readonly Regex DateRegex = TextUtilities.CreateRegex(Resources.Messages.xX(), RegexOptions.None);

        private static readonly Regex DateTimeRegex = TextUtilities.CreateRegex(Resources.Messages.xx(), RegexOptions.None);

        private static readonly Regex OffsetDateTimeRegex = TextUtilities.CreateRegex(Resources.Messages.xY(), RegexOptions.None);

        /// <summary>
        /// The month argument is zero-based, so this is 1904-01-01.
        /// </summary>
        private static readonly double Epoch1904 = OleDateConverter.ComposeTimestamp(1904.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, true);

        /// <summary>
        /// 1899-12-31, the base that time-only text is added to in the 1900 system.
        /// </summary>
        private static readonly double Epoch1900 = OleDateConverter.ComposeTimestamp(1899.0, 11.0, 31.0, 0.0, 0.0, 0.0, 0.0, true);

        /// <summary>
        /// 1899-12-30, the day FromTimestamp counts serial days from.
        /// </summary>
        private static readonly double OleEpoch = OleDateConverter.ComposeTimestamp(1899.0, 11.0, 30.0, 0.0, 0.0, 0.0, 0.0, true);
    }
}
