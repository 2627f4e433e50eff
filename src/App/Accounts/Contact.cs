/*
 * Immutable contact of name, note and email, read from and written to a JSON object with matching
 * keys. The note is capped at construction, so a stored or serialized note never exceeds 100
 * characters.
 */
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Accounts
{
	public sealed class Contact : Serializable2
	{
		public string Name()
		{
			return this.name;
		}

		public string Note()
		{
			return this.note;
		}

		public string Email()
		{
			return this.email;
		}

		public static Contact FromReader(FieldReader reader)
		{
			// A null reader, such as an absent sub-object, gives a null contact instead of an
			// error.
			if (reader == null)
			{
				return null;
			}
			return new Contact(reader.GetString(Messages.aLV()), reader.GetString(Messages.GT()), reader.GetString(Messages.GU()));
		}

		public Contact(string name, string note, string email)
		{
			this.name = name;
			// The literal 100 here matches MaxNoteLength, so change both together. A 150-character
			// note keeps its first 100 characters.
			this.note = ((note.Length > 100) ? note.Substring(0, 100) : note);
			this.email = email;
		}

		public void Write(JsonWriter writer, bool full)
		{
			writer.BeginObject();
			writer.WriteName(Messages.aLV()).WriteString(this.Name());
			writer.WriteName(Messages.GT()).WriteString(this.Note());
			writer.WriteName(Messages.GU()).WriteString(this.Email());
			writer.EndContainer();
		}

		public const int MaxNoteLength = 100;

		private readonly string name;

		private readonly string note;

		private readonly string email;
	}
}
