/*
 * Parses a name template of literal text and brace tokens into typed segments, collects readable
 * problem messages and caches each result by template string. Analyze makes one character scan
 * that turns each token into a Primary, Secondary, Initial, Counter, Year or Invalid segment. A
 * second pass checks literal characters and sums length estimates. A template is valid when no
 * problems were recorded, and ToResult packs validity, problems and fallback suggestions into
 * TextRules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Access;
using App.Commands;
using Models;

namespace Advisor
{
	public sealed class MessageTemplate
	{
		private static readonly Regex sizedTokenRegex = new Regex(Resources.Messages.SizedTokenPattern(), RegexOptions.CultureInvariant);

		private static readonly Regex allowedCharRegex = new Regex(Resources.Messages.AllowedCharPattern(), RegexOptions.CultureInvariant);

		private static readonly Regex leadingRegex = new Regex(Resources.Messages.LeadingCharPattern(), RegexOptions.CultureInvariant);

		private static readonly Regex trailingRegex = new Regex(Resources.Messages.TrailingCharPattern(), RegexOptions.CultureInvariant);

		private readonly string source;

		private readonly IReadOnlyList<Segment> parts;

		private readonly IReadOnlyList<string> errors;

		private readonly IReadOnlyList<string> fallbacks;

		/// <summary>
		/// Index of the first segment reporting IsSingleChar, or -1 when there is none.
		/// </summary>
		private readonly int pluralPosition;

		/// <summary>
		/// Shared by all callers and guarded by cacheLock. Once it holds more than 200 entries, the
		/// next insertion clears it completely.
		/// </summary>
		private static readonly Dictionary<string, MessageTemplate> cache = new Dictionary<string, MessageTemplate>(StringComparer.Ordinal);

		private static readonly object cacheLock = new object();

		public static string DefaultValue()
		{
			return Localizer.Translate(Resources.Messages.DefaultValueKey());
		}

		public string Source()
		{
			return source;
		}

		public IReadOnlyList<Segment> Parts()
		{
			return parts;
		}

		public IReadOnlyList<string> Errors()
		{
			return errors;
		}

		public IReadOnlyList<string> Fallbacks()
		{
			return fallbacks;
		}

		public int PluralPosition()
		{
			return pluralPosition;
		}

		public bool IsValid()
		{
			return Errors().Count == 0;
		}

		public MessageTemplate(string source, IReadOnlyList<Segment> parts, IReadOnlyList<string> errors, IReadOnlyList<string> fallbacks, int pluralPosition)
		{
			this.source = source;
			this.parts = parts;
			this.errors = errors;
			this.fallbacks = fallbacks;
			this.pluralPosition = pluralPosition;
		}

		public TextRules ToResult()
		{
			return new TextRules(IsValid(), Errors(), Fallbacks());
		}

		public static TextRules ParseAsResult(string modele)
		{
			return Parse(modele).ToResult();
		}

		/// <summary>
		/// A null template is cached under the default text. Analyze runs outside the lock, so two
		/// threads may analyze the same template at once; the last result stored stays in the
		/// cache.
		/// </summary>
		public static MessageTemplate Parse(string modele)
		{
			string key = modele ?? Resources.Messages.DefaultText();
			lock (cacheLock)
			{
				if (cache.TryGetValue(key, out var value))
				{
					return value;
				}
			}
			MessageTemplate created = Analyze(key);
			lock (cacheLock)
			{
				if (cache.Count > 200)
				{
					cache.Clear();
				}
				cache[key] = created;
				return created;
			}
		}

		private static MessageTemplate Analyze(string template)
		{
			List<Segment> segments = new List<Segment>();
			List<string> problems = new List<string>();
			StringBuilder buffer = new StringBuilder();
			int i = 0;
			int length = template.Length;
			while (i < length)
			{
				char c = template[i];
				if (c == '{')
				{
					// Pending literal text is flushed first so segments keep their order in the
					// source.
					if (buffer.Length > 0)
					{
						segments.Add(Segment.FromLiteral(buffer.ToString()));
						buffer.Clear();
					}
					int num = template.IndexOf('}', i + 1);
					// An unclosed brace ends the scan. The rest of the template, including the
					// brace, becomes neither literal nor token.
					if (num < 0)
					{
						problems.Add(Localizer.Format(Resources.Messages.UnclosedTokenKey(), template.Substring(i)));
						break;
					}
					// The raw token keeps its braces for messages and segments, while the inner
					// name is lower-cased so matching ignores case.
					string text = template.Substring(i, num - i + 1);
					string text2 = template.Substring(i + 1, num - i - 1).ToLowerInvariant();
					if (text2 == Resources.Messages.YearAliasToken())
					{
						text2 = Resources.Messages.LongYearToken();
					}
					// The sized-token match is computed up front but consulted only after the
					// fixed token names fail to match.
					Match match = sizedTokenRegex.Match(text2);
					if (text2 == Resources.Messages.GivenNameToken() || text2 == Resources.Messages.FamilyNameToken())
					{
						segments.Add(new Segment((text2 == Resources.Messages.FamilyNameToken()) ? SegmentKind.Secondary : SegmentKind.Primary, null, null, text));
					}
					else if (text2 == Resources.Messages.InitialToken())
					{
						segments.Add(new Segment(SegmentKind.Initial, 1, null, text));
					}
					else if (text2 == Resources.Messages.CounterToken())
					{
						segments.Add(new Segment(SegmentKind.Counter, 1, null, text));
					}
					else if (text2 == Resources.Messages.ShortYearToken())
					{
						segments.Add(new Segment(SegmentKind.Year, 2, null, text));
					}
					else if (text2 == Resources.Messages.LongYearToken())
					{
						segments.Add(new Segment(SegmentKind.Year, 4, null, text));
					}
					else if (match.Success)
					{
						// Group 2 gives the length, which must be 1 to 20; for example a length of
						// 25 yields an Invalid segment and a problem. Group 1 chooses the
						// Secondary or Primary kind.
						int num2 = int.Parse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
						if (num2 < 1 || num2 > 20)
						{
							problems.Add(Localizer.Format(Resources.Messages.LengthOutOfRangeKey(), text));
							segments.Add(new Segment(SegmentKind.Invalid, null, null, text));
						}
						else
						{
							segments.Add(new Segment((match.Groups[1].Value == Resources.Messages.FamilyNameToken()) ? SegmentKind.Secondary : SegmentKind.Primary, num2, null, text));
						}
					}
					else if (text2 == Resources.Messages.FirstRejectedToken())
					{
						problems.Add(Localizer.Translate(Resources.Messages.FirstRejectedTokenKey()));
						segments.Add(new Segment(SegmentKind.Invalid, null, null, text));
					}
					else if (text2 == Resources.Messages.SecondRejectedToken())
					{
						problems.Add(Localizer.Translate(Resources.Messages.SecondRejectedTokenKey()));
						segments.Add(new Segment(SegmentKind.Invalid, null, null, text));
					}
					else
					{
						problems.Add(Localizer.Format(Resources.Messages.UnknownTokenKey(), text));
						segments.Add(new Segment(SegmentKind.Invalid, null, null, text));
					}
					i = num + 1;
				}
				else if (c == '}')
				{
					// A stray closing brace is reported and skipped, not kept as literal text.
					problems.Add(Localizer.Translate(Resources.Messages.UnopenedBraceKey()));
					i++;
				}
				else
				{
					buffer.Append(c);
					i++;
				}
			}
			if (buffer.Length > 0)
			{
				segments.Add(Segment.FromLiteral(buffer.ToString()));
			}
			// list collects fallback suggestions. list2 collects disallowed characters once each,
			// in first-seen order.
			List<string> list = new List<string>();
			List<string> list2 = new List<string>();
			bool flag = false;
			int num3 = 0;
			int num4 = 0;
			int num5 = -1;
			// num3 estimates the minimum output length. num4 sums the name-driven parts, counting
			// 99 for unsized name tokens. Year segments add to num3 only.
			for (int j = 0; j < segments.Count; j++)
			{
				Segment segment = segments[j];
				if (segment.Kind() == SegmentKind.Literal)
				{
					string text3 = segment.Literal ?? Resources.Messages.DefaultText();
					string text4 = text3;
					for (int k = 0; k < text4.Length; k++)
					{
						char c2 = text4[k];
						// Each character is tested on its own, and a space is reported by its
						// label, not as a blank.
						if (!allowedCharRegex.IsMatch(c2.ToString()))
						{
							string item = ((c2 == ' ') ? Resources.Messages.SpaceLabel() : c2.ToString());
							if (!list2.Contains(item))
							{
								list2.Add(item);
							}
						}
					}
					if (text3.IndexOf(Resources.Messages.ForbiddenSequence(), StringComparison.Ordinal) >= 0)
					{
						problems.Add(Localizer.Translate(Resources.Messages.ForbiddenSequenceKey()));
					}
					num3 += text3.Length;
				}
				else if (segment.Kind() != SegmentKind.None)
				{
					if (segment.Kind() == SegmentKind.Counter)
					{
						flag = true;
					}
					if (segment.Kind() == SegmentKind.Year)
					{
						num3 += segment.Length() ?? 0;
					}
					else if (!segment.Length().HasValue)
					{
						num3 += 3;
						num4 += 99;
					}
					else
					{
						num3 += segment.Length().Value;
						num4 += segment.Length().Value;
					}
					if (segment.IsSingleChar() && num5 < 0)
					{
						num5 = j;
					}
				}
			}
			if (list2.Count > 0)
			{
				List<string> list3 = new List<string>();
				foreach (string item2 in list2)
				{
					list3.Add(Resources.Messages.QuoteOpen() + item2 + Resources.Messages.QuoteClose());
				}
				problems.Add(Localizer.Format(Resources.Messages.InvalidCharactersKey(), string.Join(Resources.Messages.ListSeparator(), list3)));
			}
			// num6 counts every segment except None, Invalid ones included.
			int num6 = 0;
			foreach (Segment item3 in segments)
			{
				if (item3.Kind() != SegmentKind.None)
				{
					num6++;
				}
			}
			// An empty template reports only this problem and skips all the other checks.
			if (segments.Count == 0)
			{
				problems.Add(Localizer.Translate(Resources.Messages.EmptyTemplateKey()));
			}
			else
			{
				if (!flag)
				{
					problems.Add(Localizer.Translate(Resources.Messages.MissingCounterKey()));
				}
				Segment first = segments[0];
				bool flag2 = false;
				// Starting with a Year segment, or with a literal that matches the leading
				// pattern, is reported as a bad start.
				if (first.Kind() == SegmentKind.Year)
				{
					flag2 = true;
				}
				if (first.Kind() == SegmentKind.Literal && leadingRegex.IsMatch(first.Literal ?? Resources.Messages.DefaultText()))
				{
					flag2 = true;
				}
				if (flag2)
				{
					problems.Add(Localizer.Translate(Resources.Messages.BadStartKey()));
				}
				Segment last = segments[segments.Count - 1];
				if (last.Kind() == SegmentKind.Literal && trailingRegex.IsMatch(last.Literal ?? Resources.Messages.DefaultText()))
				{
					problems.Add(Localizer.Translate(Resources.Messages.BadEndKey()));
				}
				if (num6 > 0 && num3 < 2)
				{
					problems.Add(Localizer.Translate(Resources.Messages.TooShortKey()));
				}
				// A fallback is offered only for a template with no problems and little name
				// content. For example, an Initial and a Counter give num4 = 1 + 1 = 2, so
				// DefaultValue is suggested.
				if (problems.Count == 0 && num4 <= 3)
				{
					list.Add(DefaultValue());
				}
			}
			return new MessageTemplate(template, segments.ToArray(), problems.ToArray(), list.ToArray(), num5);
		}
	}
}
