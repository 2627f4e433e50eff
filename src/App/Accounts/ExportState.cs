/*
 * Immutable export state made of six descriptive strings plus an Envelope, read through a
 * FieldReader and written as a JSON object. The envelope is not nested as an object. Write stores
 * it as the text from Envelope.ToText, and FromReader runs that text back through Envelope.Parse,
 * throwing when parsing yields null. The one-argument constructor fills every descriptive field
 * with fixed resource values and a localized default title, so only the envelope varies.
 */
using App.Commands;
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Accounts
{
	public sealed class ExportState : Serializable2
	{
		public const string StateTag = "ComptesAD-Etat";

		public const string StateKey = "ComptesAD:etat";

		public static string DefaultTitle()
		{
			return Localizer.Translate(Messages.amj());
		}

		public string Name()
		{
			return this.name;
		}

		public string Owner()
		{
			return this.owner;
		}

		public string Group()
		{
			return this.group;
		}

		public string Comment()
		{
			return this.comment;
		}

		public string Status()
		{
			return this.status;
		}

		public string Extra()
		{
			return this.extra;
		}

		public Envelope Envelope()
		{
			return this.envelope;
		}

		/// <summary>
		/// The same resource value fills both name and owner, and group gets the translated default
		/// title.
		/// </summary>
		public ExportState(Envelope envelope) : this(Messages.pj(), Messages.pj(), ExportState.DefaultTitle(), Messages.pK(), Messages.alr(), Messages.amK(), envelope)
		{
		}

		public ExportState(string name, string owner, string group, string comment, string status, string extra, Envelope envelope)
		{
			this.name = name;
			this.owner = owner;
			this.group = group;
			this.comment = comment;
			this.status = status;
			this.extra = extra;
			this.envelope = envelope;
		}

		public static ExportState FromSource(DataBag source)
		{
			return ExportState.FromReader(new FieldReader(source, Messages.amg(), 500, Messages.a()));
		}

		public static ExportState FromReader(FieldReader reader)
		{
			// Parse returns null for blank or unreadable text, so a missing or corrupt envelope
			// turns into the request error built for that key instead of a null field.
			Envelope envelope = global::App.Accounts.Envelope.Parse(reader.GetString(Messages.eg())) ?? throw reader.BuildRequest(Messages.eg(), Localizer.Translate(Messages.amk()));
			return new ExportState(reader.GetString(Messages.mo()), reader.GetString(Messages.Mc()), reader.GetString(Messages.hw()), reader.GetString(Messages.mG()), reader.GetString(Messages.amL()), reader.GetString(Messages.aml()), envelope);
		}

		public void Write(JsonWriter writer, bool full)
		{
			writer.BeginObject();
			writer.WriteName(Messages.mo()).WriteString(this.Name());
			writer.WriteName(Messages.Mc()).WriteString(this.Owner());
			writer.WriteName(Messages.hw()).WriteString(this.Group());
			writer.WriteName(Messages.mG()).WriteString(this.Comment());
			writer.WriteName(Messages.amL()).WriteString(this.Status());
			writer.WriteName(Messages.aml()).WriteString(this.Extra());
			// Requires a non-null envelope, which FromReader guarantees.
			writer.WriteName(Messages.eg()).WriteString(this.Envelope().ToText());
			writer.EndContainer();
		}

		private readonly string name;

		private readonly string owner;

		private readonly string group;

		private readonly string comment;

		private readonly string status;

		private readonly string extra;

		private readonly Envelope envelope;
	}
}
