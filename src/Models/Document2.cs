/*
 * Document2 is an immutable record of twenty-two values, read and written under the same
 * Resources.Messages keys on both sides. FromReader pulls each field from a FieldReader in
 * constructor order, turning the unit and scale labels into enum values through EnumLabels maps,
 * and Write emits the fields in that order with those two as text. Tags are split by a text
 * prefix: PrefixedTag returns the first tag that has it, EnumerateOtherTags yields those without
 * it. Divisions is optional on both sides, while limit is set only by the constructor.
 */
#nullable enable
namespace Models
{
	using System;
	using Access;
	using Core;
	using AsyncCommands;
	using System.Collections;
	using System.Collections.Generic;

	public sealed class Document2 : Serializable2
	{
		private readonly string code;

		private readonly int revision;

		private readonly string header;

		private readonly string footer;

		private readonly string creator;

		private readonly string owner;

		private readonly string description;

		private readonly string source;

		private readonly string target;

		private readonly string version;

		private readonly IReadOnlyList<string> tags;

		private readonly string locale;

		private readonly IReadOnlyList<string> links;

		private readonly string category;

		/// <summary>
		/// Nullable; FromReader fills it from GetEnumOrNull, and Write passes it on as is, null
		/// included.
		/// </summary>
		private readonly CalendarDate? period;

		private readonly DepartureStatus unit;

		private readonly EnrollmentStatus scale;

		private readonly IReadOnlyList<string> authors;

		private readonly IReadOnlyList<string> reviewers;

		private readonly IReadOnlyList<string> notes;

		/// <summary>
		/// Null when the reader has no rk() field; Write then leaves the field out instead of
		/// writing null, so a missing field stays missing after a round trip.
		/// </summary>
		private readonly IReadOnlyList<string>? divisions;

		/// <summary>
		/// FromReader never supplies this, so it stays null for parsed documents, and Write never
		/// emits it; only direct constructor calls can set it.
		/// </summary>
		private readonly CalendarDate? limit;

		public string GetCode()
		{
			return code;
		}

		public int GetRevision()
		{
			return revision;
		}

		public string GetHeader()
		{
			return header;
		}

		public string GetFooter()
		{
			return footer;
		}

		public string GetCreator()
		{
			return creator;
		}

		public string GetOwner()
		{
			return owner;
		}

		public string GetDescription()
		{
			return description;
		}

		public string GetSource()
		{
			return source;
		}

		public string GetTarget()
		{
			return target;
		}

		public string GetVersion()
		{
			return version;
		}

		public IReadOnlyList<string> GetTags()
		{
			return tags;
		}

		public string GetLocale()
		{
			return locale;
		}

		public IReadOnlyList<string> GetLinks()
		{
			return links;
		}

		public string GetCategory()
		{
			return category;
		}

		public CalendarDate? GetPeriod()
		{
			return period;
		}

		public DepartureStatus GetUnit()
		{
			return unit;
		}

		public EnrollmentStatus GetScale()
		{
			return scale;
		}

		public IReadOnlyList<string> GetAuthors()
		{
			return authors;
		}

		public IReadOnlyList<string> GetReviewers()
		{
			return reviewers;
		}

		public IReadOnlyList<string> GetNotes()
		{
			return notes;
		}

		public IReadOnlyList<string>? Divisions
		{
			get
			{
				return divisions;
			}
		}

		public CalendarDate? GetLimit()
		{
			return limit;
		}

		public Document2(string code, int revision, string header, string footer, string creator, string owner, string description, string source, string target, string version, IReadOnlyList<string> tags, string locale, IReadOnlyList<string> links, string category, CalendarDate? period, DepartureStatus unit, EnrollmentStatus scale, IReadOnlyList<string> authors, IReadOnlyList<string> reviewers, IReadOnlyList<string> notes, IReadOnlyList<string>? divisions = null, CalendarDate? limit = default(CalendarDate?))
		{
			this.code = code;
			this.revision = revision;
			this.header = header;
			this.footer = footer;
			this.creator = creator;
			this.owner = owner;
			this.description = description;
			this.source = source;
			this.target = target;
			this.version = version;
			this.tags = tags;
			this.locale = locale;
			this.links = links;
			this.category = category;
			this.period = period;
			this.unit = unit;
			this.scale = scale;
			this.authors = authors;
			this.reviewers = reviewers;
			this.notes = notes;
			this.divisions = divisions;
			this.limit = limit;
		}

		/// <summary>
		/// Scans tags in list order and returns the first one starting with Messages.RJ(), compared
		/// ordinally and case-sensitively; null if no tag has that prefix or the list is empty.
		/// </summary>
		public string? PrefixedTag
		{
			get
			{
				foreach (string tag in GetTags())
				{
					if (tag.StartsWith(Resources.Messages.RJ(), StringComparison.Ordinal))
					{
						return tag;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Lazily yields, in order, each tag lacking the prefix. With tags [p1, x, p2] where p1 and
		/// p2 carry it, PrefixedTag gives p1 and this yields only x, so p2 appears in neither.
		/// </summary>
		public IEnumerable<string> EnumerateOtherTags()
		{
			foreach (string tag in GetTags())
			{
				if (!tag.StartsWith(Resources.Messages.RJ(), StringComparison.Ordinal))
				{
					yield return tag;
				}
			}
		}

		/// <summary>
		/// Arguments are read in constructor order, each under the key Write uses for that field.
		/// Unit and scale arrive as text and are mapped through the FindCode lookups of
		/// EnumLabels.LabelsForLowerN and EnumLabels.LabelsForN; divisions is read only when
		/// reader.Has reports its key, and limit keeps its default.
		/// </summary>
		public static Document2 FromReader(FieldReader reader)
		{
			return new Document2(reader.GetString(Resources.Messages.Em()), reader.GetInt(Resources.Messages.aMr()), reader.GetString(Resources.Messages.jm()), reader.GetString(Resources.Messages.dX()), reader.GetString(Resources.Messages.aMS()), reader.GetString(Resources.Messages.IK()), reader.GetString(Resources.Messages.dx()), reader.GetString(Resources.Messages.dY()), reader.GetString(Resources.Messages.aMs()), reader.GetString(Resources.Messages.fq()), reader.GetStringList(Resources.Messages.sW()), reader.GetString(Resources.Messages.aMT()), reader.GetStringList(Resources.Messages.aMt()), reader.GetString(Resources.Messages.aMU()), reader.GetEnumOrNull(Resources.Messages.Il()), reader.GetItems<DepartureStatus>(Resources.Messages.aMu(), (Func<string?, DepartureStatus?>)EnumLabels.LabelsForLowerN.FindCode), reader.GetItems<EnrollmentStatus>(Resources.Messages.aMj(), (Func<string?, EnrollmentStatus?>)EnumLabels.LabelsForN.FindCode), reader.GetStringList(Resources.Messages.aMV()), reader.GetStringList(Resources.Messages.aMv()), reader.GetStringList(Resources.Messages.GA()), reader.Has(Resources.Messages.rk()) ? reader.GetStringListOrNull(Resources.Messages.rk()) : null);
		}

		public void Write(JsonWriter writer, bool omitSensitive)
		{
			writer.BeginObject();
			writer.WriteName(Resources.Messages.Em()).WriteString(GetCode());
			writer.WriteName(Resources.Messages.aMr()).Write(GetRevision());
			writer.WriteName(Resources.Messages.jm()).WriteString(GetHeader());
			writer.WriteName(Resources.Messages.dX()).WriteString(GetFooter());
			writer.WriteName(Resources.Messages.aMS()).WriteString(GetCreator());
			writer.WriteName(Resources.Messages.IK()).WriteString(GetOwner());
			writer.WriteName(Resources.Messages.dx()).WriteString(GetDescription());
			writer.WriteName(Resources.Messages.dY()).WriteString(GetSource());
			writer.WriteName(Resources.Messages.aMs()).WriteString(GetTarget());
			writer.WriteName(Resources.Messages.fq()).WriteString(GetVersion());
			writer.WriteName(Resources.Messages.sW()).Write(GetTags());
			writer.WriteName(Resources.Messages.aMT()).WriteString(GetLocale());
			writer.WriteName(Resources.Messages.aMt()).Write(GetLinks());
			writer.WriteName(Resources.Messages.aMU()).WriteString(GetCategory());
			writer.WriteName(Resources.Messages.Il()).Write(GetPeriod());
			// Unit and scale go out as text from EnumLabels.GetLabel, not as numbers; FromReader
			// reads these keys as text and maps them through FindCode.
			writer.WriteName(Resources.Messages.aMu()).WriteString(EnumLabels.GetLabel(GetUnit()));
			writer.WriteName(Resources.Messages.aMj()).WriteString(EnumLabels.GetLabel(GetScale()));
			writer.WriteName(Resources.Messages.aMV()).Write(GetAuthors());
			writer.WriteName(Resources.Messages.aMv()).Write(GetReviewers());
			writer.WriteName(Resources.Messages.GA()).Write(GetNotes());
			if (Divisions != null)
			{
				writer.WriteName(Resources.Messages.rk()).Write(Divisions);
			}
			writer.EndContainer();
		}
	}
}
