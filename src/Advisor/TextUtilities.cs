using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Advisor
{
    /// <summary>
    /// Text helpers: the workbook reader's regexes and its plain reading of XML tags, attributes,
    /// entities and elements.
    /// </summary>
    internal static class TextUtilities
    {
        private static readonly ConcurrentDictionary<string, Regex> Cache = new ConcurrentDictionary<string, Regex>(StringComparer.Ordinal);

        private static readonly Regex AttributePattern = CreateRegex(@"([^\s=/<>""']+)\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.None);

        private static readonly Regex ReferencePattern = CreateRegex(@"&(?:(lt|gt|amp|quot|apos)|#([0-9]+)|#[xX]([0-9A-Fa-f]+));|(_x([0-9A-Fa-f]{4})_)", RegexOptions.None);

        private static readonly Regex CommentPattern = CreateRegex(@"<!--[\s\S]*?-->", RegexOptions.None);

        private static readonly Regex DoctypePattern = CreateRegex(@"<!DOCTYPE[^>]*>", RegexOptions.None);

        /// <summary>Any markup tag.</summary>
        public static readonly Regex LineStartPattern = CreateRegex(@"<[^<>]*>", RegexOptions.None);

        public static Regex CreateRegex(string pattern, RegexOptions options)
        {
            return new Regex(pattern, options, App.Columns.ImportHelpers.RegexTimeout);
        }

        public static Regex GetCachedRegex(string pattern)
        {
            return Cache.GetOrAdd(pattern, p => CreateRegex(p, RegexOptions.None));
        }

        /// <summary>
        /// The attributes of a tag under their written names, values as written. Unless skipName,
        /// the element name as written ("/x" for an end tag) is under Messages.ng(). A prefixed
        /// name also stands under its local name, and unless noLowerCopies under its lower-case
        /// form, when those are free.
        /// </summary>
        public static Dictionary<string, string> ParseTagAttributes(string tag, bool skipName, bool noLowerCopies)
        {
            Dictionary<string, string> attributes = new Dictionary<string, string>(StringComparer.Ordinal);
            int start = tag.IndexOf('<') + 1;
            int end = start;
            while (end < tag.Length && !char.IsWhiteSpace(tag[end]) && tag[end] != '>' && !(tag[end] == '/' && end > start))
            {
                end++;
            }
            if (!skipName)
            {
                attributes[Resources.Messages.ng()] = tag.Substring(start, end - start);
            }
            List<string> names = new List<string>();
            foreach (Match match in AttributePattern.Matches(tag, end))
            {
                string name = match.Groups[1].Value;
                attributes[name] = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
                names.Add(name);
            }
            foreach (string name in names)
            {
                int colon = name.IndexOf(':');
                if (colon > 0 && !name.StartsWith("xmlns:", StringComparison.Ordinal))
                {
                    attributes.TryAdd(name.Substring(colon + 1), attributes[name]);
                }
                if (!noLowerCopies)
                {
                    attributes.TryAdd(name.ToLowerInvariant(), attributes[name]);
                }
            }
            return attributes;
        }

        public static string GetValueOrNull(Dictionary<string, string> values, string key)
        {
            return key != null && values.TryGetValue(key, out string value) ? value : null;
        }

        /// <summary>
        /// Replaces the XML entities and character references, and for spreadsheet text also the
        /// _xHHHH_ escapes of ECMA-376 (ST_Xstring).
        /// </summary>
        public static string Unescape(string text, bool spreadsheet)
        {
            if (text == null)
            {
                return null;
            }
            return ReferencePattern.Replace(text, match =>
            {
                if (match.Groups[4].Success)
                {
                    return spreadsheet ? ((char)int.Parse(match.Groups[5].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString() : match.Value;
                }
                if (match.Groups[1].Success)
                {
                    switch (match.Groups[1].Value)
                    {
                        case "lt": return "<";
                        case "gt": return ">";
                        case "amp": return "&";
                        case "quot": return "\"";
                        default: return "'";
                    }
                }
                bool decimalReference = match.Groups[2].Success;
                if (int.TryParse(decimalReference ? match.Groups[2].Value : match.Groups[3].Value, decimalReference ? NumberStyles.None : NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code) && code <= 0x10FFFF && (code < 0xD800 || code > 0xDFFF))
                {
                    return char.ConvertFromUtf32(code);
                }
                return match.Value;
            });
        }

        /// <summary>Parts are already decoded text (ZipResourceReader reads them as such).</summary>
        public static string DecodeUtf8(string text)
        {
            return text;
        }

        /// <summary>
        /// The first element named tag (with or without a prefix): the whole element, its inner
        /// text (empty when self-closed) and its index; null when there is none.
        /// </summary>
        public static (string, string, int)? FindBetween(string xml, string tag)
        {
            if (xml == null)
            {
                return null;
            }
            Match start = GetCachedRegex("<(?:[A-Za-z_][\\w.-]*:)?" + Regex.Escape(tag) + "(?=[\\s/>])[^>]*>").Match(xml);
            if (!start.Success)
            {
                return null;
            }
            if (start.Value.EndsWith("/>", StringComparison.Ordinal))
            {
                return (start.Value, string.Empty, start.Index);
            }
            int inner = start.Index + start.Length;
            Match end = GetCachedRegex("</(?:[A-Za-z_][\\w.-]*:)?" + Regex.Escape(tag) + "\\s*>").Match(xml, inner);
            if (!end.Success)
            {
                return null;
            }
            return (xml.Substring(start.Index, end.Index + end.Length - start.Index), xml.Substring(inner, end.Index - inner), start.Index);
        }

        /// <summary>Drops the namespace prefix of an element name: "x:numFmt" gives "numFmt", "/x:row" gives "/row".</summary>
        public static string RemoveFirstMatch(string name)
        {
            int colon = name.IndexOf(':');
            if (colon < 0)
            {
                return name;
            }
            return (name.StartsWith("/", StringComparison.Ordinal) ? "/" : string.Empty) + name.Substring(colon + 1);
        }

        /// <summary>Removes the XML comments.</summary>
        public static string RemoveDelimitedBlocks(string xml)
        {
            return CommentPattern.Replace(xml, string.Empty);
        }

        /// <summary>Removes a document type declaration.</summary>
        public static string RemoveLeadingJunk(string xml)
        {
            return DoctypePattern.Replace(xml, string.Empty);
        }

        /// <summary>The xsd:boolean true.</summary>
        public static bool IsReservedValue(string value)
        {
            return value == "1" || value == "true";
        }

        // Members the plan (src/Advisor) calls.

        /// <summary>
        /// The value of a DN's first RDN; null gives the empty text.
        /// </summary>
        public static string ExtractName(string dn) => dn == null ? Resources.Messages.a() : Core.StringEscaper.UnescapeValue(dn);

        public static string TrimValue(string value) => value == null ? Resources.Messages.a() : value.Trim();

        public static string TrimToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// Answers are lower-cased before they are looked up by this form (PlanBuilder.BuildContext).
        /// </summary>
        public static string GuidToString(Guid id) => id.ToString(Resources.Messages.aa(), CultureInfo.InvariantCulture);

        public static Guid ParseGuid(string id) => Guid.ParseExact(id, Resources.Messages.aa());

        public static bool ContainsItem(IEnumerable<string> items, string item)
        {
            foreach (string entry in items)
            {
                if (string.Equals(entry, item, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool EqualsIgnoreCase(string first, string second) => string.Equals(first, second, StringComparison.OrdinalIgnoreCase);

        public static string FormatDate(Core.CalendarDate date) => App.Columns.ImportHelpers.IsoToDisplayDate(Core.DateTimeFormatting.FormatCalendarDate(date));

        /// <summary>
        /// A key that sorts later dates first and no date last.
        /// </summary>
        public static string ReverseDateKey(Core.CalendarDate? date) => (99999999 - (date.HasValue ? date.Value.Year * 10000 + date.Value.Month * 100 + date.Value.Day : 0)).ToString("D8", CultureInfo.InvariantCulture);

        public static string GetDisplayName(Models.DirectoryAccount account) => account.GetDisplayName() ?? account.CommonName ?? Resources.Messages.a();

        public static string FormatEntry(Models.DirectoryAccount account) => account.SamAccountName + Resources.Messages.EB() + GetDisplayName(account) + Resources.Messages.Eb();

        public static string FormatList(IEnumerable<string> items) => string.Join(Resources.Messages.fL(), items);

        public static List<object> ToObjectList(IEnumerable<string> items) => new List<object>(items);

        public static string PadSingleDigit(string text) => text.Length == 1 && char.IsDigit(text[0]) ? "0" + text : text;

        public static readonly Regex SeparatorPattern = new Regex(Resources.Messages.SeparatorPattern(), RegexOptions.CultureInvariant);

        public static readonly Regex QuotePattern = new Regex(Resources.Messages.QuotePattern(), RegexOptions.CultureInvariant);

        public static readonly Regex EscapePattern = new Regex(Resources.Messages.EscapePattern(), RegexOptions.CultureInvariant);
    }
}
