using System;
using System.Collections.Generic;
using Core;
using Models;

namespace App.Models
{
	/// <summary>Sections de texte nommées (les feuilles d'un classeur).</summary>
	public sealed class RecordSection : Section
	{
		private IReadOnlyList<Entry> entries;

		public RecordSection(IReadOnlyList<Entry> entries)
		{
			this.entries = entries;
		}

		public static RecordSection FromReader(FieldReader reader)
		{
			return new RecordSection(reader.GetItems<Entry>(Resources.Messages.SectionsKey(), Entry.FromReader));
		}

		public IReadOnlyList<Entry> Sections()
		{
			return entries;
		}

		public override SectionKind Kind()
		{
			return SectionKind.RecordSection;
		}

		public override void Flush()
		{
			entries = Array.Empty<Entry>();
		}

		public override void Write(JsonWriter writer, bool omitSensitive)
		{
			writer.BeginObject();
			writer.WriteName(Resources.Messages.eh()).WriteString(Resources.Messages.RecordSectionKind());
			writer.WriteName(Resources.Messages.SectionsKey()).BeginArray();
			foreach (Entry entry in entries)
			{
				writer.BeginObject();
				writer.WriteName(Resources.Messages.SectionTitleKey()).WriteString(entry.Title());
				writer.WriteName(Resources.Messages.SectionTextKey()).WriteString(entry.Note);
				writer.EndContainer();
			}
			writer.EndContainer();
			writer.EndContainer();
		}
	}
}
