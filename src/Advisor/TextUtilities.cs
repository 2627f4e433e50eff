using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Core;
using Models;

namespace Advisor
{
	public static class TextUtilities
	{
		// Members the plan (src/Advisor) calls.

		/// <summary>
		/// The value of a DN's first RDN; null gives the empty text.
		/// </summary>
		public static string ExtractName(string dn) => dn == null ? Resources.Messages.a() : StringEscaper.UnescapeValue(dn);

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

		public static string FormatDate(CalendarDate date) => App.Columns.ImportHelpers.IsoToDisplayDate(DateTimeFormatting.FormatCalendarDate(date));

		/// <summary>
		/// A key that sorts later dates first and no date last.
		/// </summary>
		public static string ReverseDateKey(CalendarDate? date) => (99999999 - (date.HasValue ? date.Value.Year * 10000 + date.Value.Month * 100 + date.Value.Day : 0)).ToString("D8", CultureInfo.InvariantCulture);

		public static string GetDisplayName(DirectoryAccount account) => account.GetDisplayName() ?? account.CommonName ?? Resources.Messages.a();

		public static string FormatEntry(DirectoryAccount account) => account.SamAccountName + Resources.Messages.EB() + GetDisplayName(account) + Resources.Messages.Eb();

		public static string FormatList(IEnumerable<string> items) => string.Join(Resources.Messages.fL(), items);

		public static List<object> ToObjectList(IEnumerable<string> items) => new List<object>(items);

		public static string PadSingleDigit(string text) => text.Length == 1 && char.IsDigit(text[0]) ? "0" + text : text;

		public static readonly Regex SeparatorPattern = new Regex(Resources.Messages.SeparatorPattern(), RegexOptions.CultureInvariant);

		public static readonly Regex QuotePattern = new Regex(Resources.Messages.QuotePattern(), RegexOptions.CultureInvariant);

		public static readonly Regex EscapePattern = new Regex(Resources.Messages.EscapePattern(), RegexOptions.CultureInvariant);
	}
}
