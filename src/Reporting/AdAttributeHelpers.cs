/*
 * Shared helpers for directory attributes: fixed attribute-name lists per object kind,
 * account-flag bit tests, and conversions between the directory's text forms and .NET values. Most
 * lists begin with the same two entries, lw() and mO(), which WithRequiredAttributes also
 * guarantees for caller-supplied lists. Attribute names carrying ';' options are cut back to their
 * base name before comparison. Parsing helpers map invalid or sentinel input to null rather than
 * throwing, while times move between FILETIME integers, generalized-time text and DateTimeOffset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Reporting
{
    public static class AdAttributeHelpers
    {
        /// <summary>
        /// Each array is built once at type initialization. The same Resources.Messages calls recur
        /// across lists, so changing what one returns changes every list that uses it.
        /// </summary>
        public static readonly string[] AllObjectAttributes = [Resources.Messages.lw(), Resources.Messages.mO(), Resources.Messages.mQ(), Resources.Messages.mn(), Resources.Messages.Mc(), Resources.Messages.MD(), Resources.Messages.hT(), Resources.Messages.mo(), Resources.Messages.md(), Resources.Messages.mE(), Resources.Messages.mD(), Resources.Messages.me(), Resources.Messages.hw(), Resources.Messages.mi(), Resources.Messages.mF(), Resources.Messages.mc(), Resources.Messages.mf(), Resources.Messages.mp(), Resources.Messages.mj(), Resources.Messages.mm(), Resources.Messages.mg(), Resources.Messages.mI(), Resources.Messages.mH(), Resources.Messages.mh(), Resources.Messages.mt(), Resources.Messages.pt(), Resources.Messages.mR(), Resources.Messages.pA()];

        public static readonly string[] UserPropertyNames = [Resources.Messages.lw(), Resources.Messages.mO(), Resources.Messages.mG(), Resources.Messages.eg(), Resources.Messages.hw(), Resources.Messages.mj(), Resources.Messages.mp(), Resources.Messages.mn(), Resources.Messages.Mc(), Resources.Messages.mo(), Resources.Messages.mJ()];

        public static readonly string[] ContactPropertyNames = [Resources.Messages.lw(), Resources.Messages.mO(), Resources.Messages.mP(), Resources.Messages.mo(), Resources.Messages.mQ()];

        public static readonly string[] TrustPropertyNames = [Resources.Messages.lw(), Resources.Messages.mO(), Resources.Messages.mS(), Resources.Messages.ms()];

        public static readonly string[] MailPropertyNames = [Resources.Messages.Mc()];

        public static readonly string[] ServicePropertyNames = [Resources.Messages.MD()];

        public static readonly string[] PrinterPropertyNames = [Resources.Messages.lw(), Resources.Messages.mO(), Resources.Messages.hT(), Resources.Messages.mQ()];

        public static readonly string[] DomainPropertyNames = [Resources.Messages.Qm(), Resources.Messages.QN(), Resources.Messages.Qn(), Resources.Messages.QO(), Resources.Messages.Qo(), Resources.Messages.QP(), Resources.Messages.Qp(), Resources.Messages.QQ()];

        public static readonly string[] PersonPropertyNames = [Resources.Messages.lw(), Resources.Messages.mO(), Resources.Messages.mn(), Resources.Messages.ob(), Resources.Messages.oA(), Resources.Messages.oa(), Resources.Messages.mL(), Resources.Messages.oB()];

        public static readonly string[] GroupPropertyNames = [Resources.Messages.lw(), Resources.Messages.mO(), Resources.Messages.Oj(), Resources.Messages.NV(), Resources.Messages.OK(), Resources.Messages.ml()];

        public static readonly string[] ComputerPropertyNames = [Resources.Messages.lw(), Resources.Messages.mO(), Resources.Messages.Oi()];

        public static readonly string[] SchemaPropertyNames = [Resources.Messages.lw(), Resources.Messages.mO(), Resources.Messages.mQ(), Resources.Messages.EW()];

        public static readonly string[] ContainerPropertyNames = [Resources.Messages.lw(), Resources.Messages.mO(), Resources.Messages.Ol()];

        public static readonly string[] OuPropertyNames = [Resources.Messages.lw(), Resources.Messages.mO(), Resources.Messages.mo(), Resources.Messages.OZ(), Resources.Messages.Ov(), Resources.Messages.Ow(), Resources.Messages.Ox(), Resources.Messages.Ou(), Resources.Messages.Oy()];

        public static readonly string[] SitePropertyNames = [Resources.Messages.lw(), Resources.Messages.mO(), Resources.Messages.mT()];

        public static readonly string[] DnsPropertyNames = [Resources.Messages.lw(), Resources.Messages.mO(), Resources.Messages.OJ()];

        public static readonly string[] RootPropertyNames = [Resources.Messages.lw(), Resources.Messages.mO()];

        /// <summary>
        /// Base names checked by IsExcludedAttribute; matching ignores case and any ';' options.
        /// </summary>
        public static readonly string[] ExcludedAttributeNames = [Resources.Messages.lw(), Resources.Messages.mn(), Resources.Messages.pA(), Resources.Messages.oC(), Resources.Messages.Qq(), Resources.Messages.QR(), Resources.Messages.Qr(), Resources.Messages.QS(), Resources.Messages.Qs(), Resources.Messages.QT()];
        public const int HighBitTwoFlag = -2147483646;

        /// <summary>
        /// Same value as AccountDisabledFlag; IsAccountEnabled tests this one.
        /// </summary>
        public const int AccountDisableBit = 2;
        public const int AccountDisabledFlag = 2;

        public const int PasswordNotRequiredFlag = 32;

        public const int NormalAccountFlag = 512;

        public const int DontExpirePasswordFlag = 65536;

        /// <summary>
        /// 2 | 512 = 514.
        /// </summary>
        public const int DisabledNormalAccountFlag = AccountDisabledFlag | NormalAccountFlag;

        public const string ZeroText = "0";

        public const string MinusOneText = "-1";

        public const int DefaultScopeOne = 1;

        public const int DefaultScopeTwo = 2;

        public const int SecondaryScopeOne = 1;

        public const string NtdsDsaClassName = "nTDSDSARO";

        /// <summary>
        /// Cuts the name at the first ';', so 'abc;range=0-1499' is checked as 'abc', then compares
        /// it with each excluded name ignoring case. A null name throws NullReferenceException.
        /// </summary>
        public static bool IsExcludedAttribute(string attributeName)
        {
            int separator = attributeName.IndexOf(';');
            string baseName = separator >= 0
                ? attributeName.Substring(0, separator)
                : attributeName;
            foreach (string excluded in ExcludedAttributeNames)
            {
                if (string.Equals(excluded, baseName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Formats the GUID with a resource-supplied format under the invariant culture and wraps
        /// it between two resource strings; a format Guid.ToString rejects raises FormatException.
        /// </summary>
        public static string ToEscapedGuidString(Guid value) => Resources.Messages.QK() + value.ToString(Resources.Messages.aa(), CultureInfo.InvariantCulture) + Resources.Messages.Qk();

        /// <summary>
        /// Returns a new array in caller order, with null or empty entries dropped and duplicates
        /// kept, making sure lw() and mO() are present (matched ignoring case). Missing ones go to
        /// the front: ['x'] gives [lw, mO, 'x']; with lw() present but mO() missing, [lw, 'x']
        /// gives [mO, lw, 'x']; null gives [lw, mO].
        /// </summary>
        public static string[] WithRequiredAttributes(IReadOnlyList<string>? attributs)
        {
            List<string> result = new List<string>();
            bool hasFirstRequired = false, hasSecondRequired = false;
            if (attributs is not null)
            {
                foreach (string attribute in attributs)
                {
                    if (string.IsNullOrEmpty(attribute))
                        continue;
                    if (string.Equals(attribute, Resources.Messages.lw(), StringComparison.OrdinalIgnoreCase))
                    {
                        hasFirstRequired = true;
                    }

                    if (string.Equals(attribute, Resources.Messages.mO(), StringComparison.OrdinalIgnoreCase))
                    {
                        hasSecondRequired = true;
                    }

                    result.Add(attribute);
                }
            }

            if (!hasFirstRequired)
            {
                result.Insert(0, Resources.Messages.lw());
            }

            if (!hasSecondRequired)
            {
                // Index 1 puts mO() right after the lw() just inserted at 0; when lw() was already
                // present, mO() goes to the very front.
                result.Insert(!hasFirstRequired ? 1 : 0, Resources.Messages.mO());
            }

            return result.ToArray();
        }

        /// <summary>
        /// Null flags count as not enabled. 514 &amp; 2 = 2 gives false; 512 &amp; 2 = 0 gives
        /// true.
        /// </summary>
        public static bool IsAccountEnabled(int? flags) => flags.HasValue && (flags.Value & AccountDisableBit) == 0;

        /// <summary>
        /// Null flags give false here and in the next test; 544 (512 | 32) gives true here.
        /// </summary>
        public static bool IsPasswordNotRequired(int? flags) => flags.HasValue && (flags.Value & PasswordNotRequiredFlag) != 0;

        public static bool IsPasswordNeverExpires(int? flags) => flags.HasValue && (flags.Value & DontExpirePasswordFlag) != 0;

        /// <summary>
        /// Tri-state parse: null input, or text matching neither boolean string, gives null;
        /// surrounding whitespace and case are ignored. FormatBooleanText writes the same two
        /// strings, so its output parses back to the same value.
        /// </summary>
        public static bool? ParseBooleanText(string? text)
        {
            if (text is null)
                return null;
            string trimmed = text.Trim();
            if (string.Equals(trimmed, Resources.Messages.my(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return string.Equals(trimmed, Resources.Messages.mY(), StringComparison.OrdinalIgnoreCase)
                ? false
                : null;
        }

        public static string FormatBooleanText(bool value) => value
                ? Resources.Messages.my()
                : Resources.Messages.mY();

        /// <summary>
        /// Zero, negatives and long.MaxValue give null before conversion. Values DateTime cannot
        /// hold make FromFileTimeUtc throw ArgumentOutOfRangeException, which also gives null. The
        /// result has offset zero because the DateTime is UTC.
        /// </summary>
        public static DateTimeOffset? FileTimeToDateTimeOffset(long? fileTime)
        {
            if (!fileTime.HasValue || fileTime.Value <= 0 || fileTime.Value == long.MaxValue)
            {
                return null;
            }

            try
            {
                return new(DateTime.FromFileTimeUtc(fileTime.Value));
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// Only a leading sign is allowed after trimming. '-1' parses and then maps to null, as do
        /// non-numeric text and values outside long.
        /// </summary>
        public static DateTimeOffset? ParseFileTimeText(string? text)
            => text is null || !long.TryParse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long fileTime) ? null : FileTimeToDateTimeOffset(fileTime);

        /// <summary>
        /// Follows the null rules of FileTimeToDateTimeOffset, then shifts the instant to this
        /// machine's local time zone before Core.CalendarDate.FromDateTimeOffset sees it.
        /// </summary>
        public static Core.CalendarDate? FileTimeToLocalTimestamp(long? fileTime)
        {
            DateTimeOffset? instant = FileTimeToDateTimeOffset(fileTime);
            return instant.HasValue
                ? Core.CalendarDate.FromDateTimeOffset(instant.Value.ToLocalTime())
                : (Core.CalendarDate?)null;
        }

        /// <summary>
        /// Writes the UTC instant as a FILETIME integer in invariant digits; instants before the
        /// FILETIME epoch make ToFileTimeUtc throw ArgumentOutOfRangeException.
        /// </summary>
        public static string ToFileTimeText(DateTimeOffset value) => value.UtcDateTime.ToFileTimeUtc().ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Tries the four resource formats under the invariant culture. Text with no offset is
        /// taken as UTC, and the result is always adjusted to UTC. Null, empty or unmatched text
        /// gives null.
        /// </summary>
        public static DateTimeOffset? ParseGeneralizedTime(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            string[] formats = [Resources.Messages.ly(), Resources.Messages.lZ(), Resources.Messages.lz(), Resources.Messages.QL()];
            return DateTimeOffset.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset parsed)
                ? parsed
                : null;
        }

        /// <summary>
        /// Formats the UTC time with one resource format and appends a resource suffix. Output
        /// built this way should still match one of ParseGeneralizedTime's formats.
        /// </summary>
        public static string FormatGeneralizedTime(DateTimeOffset value) => value.UtcDateTime.ToString(Resources.Messages.Ql(), CultureInfo.InvariantCulture) + Resources.Messages.QM();

        /// <summary>
        /// Same cut as in IsExcludedAttribute: 'a;b;c' gives 'a', ';x' gives an empty string, and a
        /// name without ';' is returned unchanged.
        /// </summary>
        public static string StripAfterSemicolon(string attributeName)
        {
            int separator = attributeName.IndexOf(';');
            return separator >= 0
                ? attributeName.Substring(0, separator)
                : attributeName;
        }
    }
}
