/*
 * Immutable ticket made of six optional strings, a retry count, a maximum retry count and an
 * optional comment, read through a FieldReader and written back as a JSON object with the same
 * keys. The six strings are read with the OrNull getter, so each may be null, while both counts
 * are read as plain integers. The comment follows the optional-key pattern: FromReader reads it
 * only when its key exists, and Write emits the key only when the comment is non-null.
 */
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Accounts
{
	/// <summary>
	/// Elément d'une demande de réinitialisation de mot de passe.
	/// </summary>
	public sealed class Ticket : Serializable2
	{
		public string Code()
		{
			return this.code;
		}

		public string Subject()
		{
			return this.subject;
		}

		public string Assignee()
		{
			return this.assignee;
		}

		public string Category()
		{
			return this.category;
		}

		public string Summary()
		{
			return this.summary;
		}

		public string Body()
		{
			return this.body;
		}

		public int Retries()
		{
			return this.retries;
		}

		public int MaxRetries()
		{
			return this.maxRetries;
		}

		public string Comment()
		{
			return this.comment;
		}

		public static Ticket FromReader(FieldReader reader)
		{
			// Both counts are stored as read, with no range or ordering check between them.
			return new Ticket(reader.GetStringOrNull(Messages.IW()), reader.GetStringOrNull(Messages.iU()), reader.GetStringOrNull(Messages.jL()), reader.GetStringOrNull(Messages.Ge()), reader.GetStringOrNull(Messages.jK()), reader.GetStringOrNull(Messages.jk()), reader.GetInt(Messages.jJ()), reader.GetInt(Messages.Wa()), reader.Has(Messages.IT()) ? reader.GetStringOrNull(Messages.IT()) : null);
		}

		public void Write(JsonWriter writer, bool full)
		{
			writer.BeginObject();
			writer.WriteName(Messages.IW()).WriteString(this.Code());
			writer.WriteName(Messages.iU()).WriteString(this.Subject());
			writer.WriteName(Messages.jL()).WriteString(this.Assignee());
			writer.WriteName(Messages.Ge()).WriteString(this.Category());
			writer.WriteName(Messages.jK()).WriteString(this.Summary());
			writer.WriteName(Messages.jk()).WriteString(this.Body());
			writer.WriteName(Messages.jJ()).Write(this.Retries());
			writer.WriteName(Messages.Wa()).Write(this.MaxRetries());
			// A null comment leaves the key out, and FromReader reads that back as null through
			// its Has check.
			if (this.Comment() != null)
			{
				writer.WriteName(Messages.IT()).WriteString(this.Comment());
			}
			writer.EndContainer();
		}

		private readonly string code;

		private readonly string subject;

		private readonly string assignee;

		private readonly string category;

		private readonly string summary;

		private readonly string body;

		private readonly int retries;

		private readonly int maxRetries;

		private readonly string comment;

		/// <summary>
		/// The comment defaults to null, so a ticket built without one has the comment key left out
		/// on write.
		/// </summary>
		public Ticket(string code, string subject, string assignee, string category, string summary, string body, int retries, int maxRetries, string comment = null)
		{
			this.code = code;
			this.subject = subject;
			this.assignee = assignee;
			this.category = category;
			this.summary = summary;
			this.body = body;
			this.retries = retries;
			this.maxRetries = maxRetries;
			this.comment = comment;
		}
	}
}
