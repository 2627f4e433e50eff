/*
 * Parses a text reference into a kind, an optional value, an optional date and a suffix flag, and
 * builds the matching text forms. Parse first checks a prefix, then tests an exact root form, then
 * three regular expressions in a fixed order; the first one that fits decides the kind. The static
 * formatting methods build strings from the same Messages fragments.
 */
using System;
using System.Text.RegularExpressions;
using Access;
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Columns
{
    public readonly struct AccountId
    {
        public const string Prefix = "ComptesAD:";

        /// <summary>
        /// The patterns are compiled once per type, ignore case and use the invariant culture, so
        /// matching does not depend on the current culture.
        /// </summary>
        private static readonly Regex NamedPattern = new Regex(Messages.wa(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex SuffixedPattern = new Regex(Messages.wB(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex DatedPattern = new Regex(Messages.wb(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public AccountIdKind? Kind { get; }

        public string? Value { get; }

        public CalendarDate? Date { get; }

        public bool HasSuffix { get; }

        private AccountId(AccountIdKind? kind, string? value, CalendarDate? date, bool hasSuffix)
        {
            Kind = kind;
            Value = value;
            Date = date;
            HasSuffix = hasSuffix;
        }

        /// <summary>
        /// Text that is null, empty or lacking the prefix gives a value whose Kind is null, which
        /// is distinct from Unrecognized: Unrecognized means the prefix was present but nothing
        /// after it matched.
        /// </summary>
        public static AccountId Parse(string? text)
        {
            if (string.IsNullOrEmpty(text) || !text.StartsWith(Messages.QA(), StringComparison.OrdinalIgnoreCase))
            {
                return new AccountId(null, null, null, false);
            }
            string rest = text.Substring(Messages.QA().Length);
            if (string.Equals(rest, Messages.EM(), StringComparison.OrdinalIgnoreCase))
            {
                return new AccountId(AccountIdKind.Root, null, null, false);
            }
            // The Named pattern is tried before Suffixed and Dated, so text that fits more than
            // one pattern takes the first kind that matches.
            Match match = NamedPattern.Match(rest);
            if (match.Success)
            {
                return new AccountId(AccountIdKind.Named, match.Groups[1].Value, null, false);
            }
            match = SuffixedPattern.Match(rest);
            if (match.Success)
            {
                // HasSuffix comes from whether the optional second group took part in the match,
                // not from its content.
                return new AccountId(AccountIdKind.Suffixed, match.Groups[1].Value, null, match.Groups[2].Success);
            }
            match = DatedPattern.Match(rest);
            if (match.Success)
            {
                // A dated match whose first group is not a valid date does not fall back to
                // another kind; it ends as Unrecognized.
                CalendarDate? date = CalendarDate.TryParse(match.Groups[1].Value);
                if (date.HasValue)
                {
                    return new AccountId(AccountIdKind.Dated, match.Groups[2].Value, date, match.Groups[3].Success);
                }
            }
            return new AccountId(AccountIdKind.Unrecognized, null, null, false);
        }

        public static string Marker => Messages.Rk();

        public static string WithPrefix(string value)
        {
            return Messages.Wz() + value;
        }

        public static string FormatWithSuffix(string value, bool suffix)
        {
            // When suffix is false, the Messages.a() fragment is appended in place of
            // Messages.SI(); FormatDated ends the same way.
            return Messages.wA() + value + (suffix ? Messages.SI() : Messages.a());
        }

        public static string FormatDated(CalendarDate date, string value, bool suffix)
        {
            return Messages.Sh() + date.ToString() + Messages.PA() + value + (suffix ? Messages.SI() : Messages.a());
        }
    }
}
