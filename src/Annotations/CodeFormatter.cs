/*
 * Parses date-like strings with two regexes built from Resources.Messages and passes the captured
 * numbers to Core.DisplayFormat; it also has thin integer and plural wrappers and a helper that
 * upper-cases the text before the first dot. FormatDate reads groups 1 to 3 of FullPattern as
 * year, month and day, and FormatPartialDate reads groups 1 and 2 of PartialPattern.
 * FormatDateWithNote joins a month-day string from FullPattern with the FormatPartialDate result
 * for the same input. Each parser uses Messages.a() in place of null input and returns
 * Messages.a() when its pattern does not match.
 */
using System;
using System.Text.RegularExpressions;

using System.Globalization;

namespace Annotations
{
    public static class CodeFormatter
    {
        /// <summary>
        /// Public constant holding U+202F, the narrow no-break space.
        /// </summary>
        public const char NarrowNoBreakSpace = '\u202F';

        /// <summary>
        /// The formatters read Groups[1..3] of FullPattern and Groups[1..2] of PartialPattern. A
        /// group that did not capture has an empty Value, and parsing that value throws.
        /// </summary>
        static readonly Regex FullPattern = new Regex(global::Resources.Messages.b(), RegexOptions.CultureInvariant);
        static readonly Regex PartialPattern = new Regex(global::Resources.Messages.C(), RegexOptions.CultureInvariant);

        /// <summary>
        /// Parsing uses the invariant culture so the digits do not depend on the current culture.
        /// Non-digit text throws FormatException, and a value outside the Int32 range throws
        /// OverflowException.
        /// </summary>
        static Int32 ParseGroup(global::System.Text.RegularExpressions.Group group)
        {
            return Int32.Parse(group.Value, CultureInfo.InvariantCulture);
        }

        public static String FormatDate(String iso)
        {
            // Regex.Match finds the first match anywhere in the input, so surrounding text is
            // accepted unless the pattern is anchored.
            Match match = FullPattern.Match(iso ?? global::Resources.Messages.a());
            if (!match.Success)
            {
                return global::Resources.Messages.a();
            }
            Int32 year = ParseGroup(match.Groups[1]);
            Int32 month = ParseGroup(match.Groups[2]);
            Int32 day = ParseGroup(match.Groups[3]);
            // The three captures are passed on in the order year, month, day.
            return global::Core.DisplayFormat.FormatDate(year, month, day);
        }

        public static String FormatPartialDate(String iso)
        {
            Match match = PartialPattern.Match(iso ?? global::Resources.Messages.a());
            if (!match.Success)
            {
                return global::Resources.Messages.a();
            }
            Int32 first = ParseGroup(match.Groups[1]);
            Int32 second = ParseGroup(match.Groups[2]);
            return global::Core.DisplayFormat.FormatTime(first, second);
        }

        public static String FormatDateWithNote(String iso)
        {
            Match match = FullPattern.Match(iso ?? global::Resources.Messages.a());
            if (!match.Success)
            {
                return global::Resources.Messages.a();
            }
            Int32 month = ParseGroup(match.Groups[2]);
            Int32 day = ParseGroup(match.Groups[3]);
            String main = global::Core.DisplayFormat.FormatMonthDay(month, day);
            // The same input is parsed again with PartialPattern, so a note appears only when the
            // input matches both patterns.
            String note = FormatPartialDate(iso);
            // If the note is empty, the month-day text is returned alone. Otherwise both are
            // passed to Localizer.Format with the template from Messages.B(), main first.
            if (note.Length <= 0)
            {
                return main;
            }
            return global::App.Commands.Localizer.Format(global::Resources.Messages.B(), new object[] { main, note });
        }

        public static String FormatNumber(Int64 value)
        {
            return global::Core.DisplayFormat.FormatInteger(value);
        }

        public static String FormatNumberWithUnits(Int64 value, String singular, String plural)
        {
            return global::Core.DisplayFormat.FormatPlural(value, singular, plural);
        }

        /// <summary>
        /// Takes everything before the first dot and upper-cases it with the invariant culture. For
        /// example, "host.example.org" gives "HOST", "server" gives "SERVER", and ".x" gives an
        /// empty string because a dot at index 0 means Substring(0, 0).
        /// </summary>
        public static String ExtractFirstLabel(String fqdn)
        {
            String name = fqdn ?? global::Resources.Messages.a();
            if (name.Length == 0)
            {
                return global::Resources.Messages.a();
            }
            Int32 dot = name.IndexOf('.');
            return (dot >= 0 ? name.Substring(0, dot) : name).ToUpperInvariant();
        }
    }
}
