/*
 * Contact is an immutable group of five strings that reads itself from a FieldReader and writes
 * itself as a JSON object, using the same five Resources.Messages keys, in the same order, in both
 * directions.
 */
#nullable enable
namespace Models
{
	using Access;
	using Core;
	using AsyncCommands;

	public sealed class Contact : Serializable2
	{
		private readonly string title;

		private readonly string subtitle;

		private readonly string author;

		private readonly string publisher;

		private readonly string notes;

		public string GetTitle()
		{
			return title;
		}

		public string GetSubtitle()
		{
			return subtitle;
		}

		public string GetAuthor()
		{
			return author;
		}

		public string GetPublisher()
		{
			return publisher;
		}

		public string GetNotes()
		{
			return notes;
		}

		public Contact(string title, string subtitle, string author, string publisher, string notes)
		{
			this.title = title;
			this.subtitle = subtitle;
			this.author = author;
			this.publisher = publisher;
			this.notes = notes;
		}

		public static Contact FromReader(FieldReader reader)
		{
			// Every field is optional: a missing key yields Messages.a() instead of failing, so a
			// stored object with only some keys still loads, and Write then outputs that default
			// text for the rest.
			return new Contact(reader.GetStringOrDefault(Resources.Messages.dX(), Resources.Messages.a()), reader.GetStringOrDefault(Resources.Messages.dx(), Resources.Messages.a()), reader.GetStringOrDefault(Resources.Messages.dY(), Resources.Messages.a()), reader.GetStringOrDefault(Resources.Messages.dZ(), Resources.Messages.a()), reader.GetStringOrDefault(Resources.Messages.dy(), Resources.Messages.a()));
		}

		/// <summary>
		/// All five fields are written whatever omitSensitive is.
		/// </summary>
		public void Write(JsonWriter writer, bool omitSensitive)
		{
			writer.BeginObject();
			writer.WriteName(Resources.Messages.dX()).WriteString(GetTitle());
			writer.WriteName(Resources.Messages.dx()).WriteString(GetSubtitle());
			writer.WriteName(Resources.Messages.dY()).WriteString(GetAuthor());
			writer.WriteName(Resources.Messages.dZ()).WriteString(GetPublisher());
			writer.WriteName(Resources.Messages.dy()).WriteString(GetNotes());
			writer.EndContainer();
		}
	}
}
