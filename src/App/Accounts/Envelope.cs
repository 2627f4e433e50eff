/*
 * Immutable envelope holding a version, a control string, a date, an optional validity period and
 * an optional contact, converted to and from JSON text instead of a structured reader. Parse
 * returns null for blank input or for any ServiceException raised while reading, rather than
 * throwing. ToText serializes through Write, so the two methods form a round trip, which
 * ExportState relies on to embed the envelope as a string.
 */
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Accounts
{
	public sealed class Envelope : Serializable2
	{
		public int Version()
		{
			return this.version;
		}

		public string Control
		{
			get
			{
				return this.control;
			}
		}

		public CalendarDate Header()
		{
			return this.header;
		}

		public ValidityPeriod Credential()
		{
			return this.credential;
		}

		public Contact Extension()
		{
			return this.extension;
		}

		public static Envelope Parse(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				return null;
			}
			try
			{
				FieldReader reader = new FieldReader(Json.ParseObject(text), Messages.amg(), 500, Messages.a());
				FieldReader credentialReader = reader.GetObjectOrNull(Messages.amJ());
				Contact extension = null;
				// The contact is parsed inside its own try block, so a malformed contact only
				// drops the extension while the rest of the envelope still loads.
				try
				{
					extension = Contact.FromReader(reader.GetObjectOrNull(Messages.Ga()));
				}
				catch (ServiceException)
				{
				}
				return new Envelope(reader.GetInt(Messages.sH()), reader.GetString(Messages.Jq()), reader.GetEnum(Messages.afz()), (credentialReader != null) ? ValidityPeriod.Read(credentialReader) : null, extension);
			}
			catch (ServiceException)
			{
			}
			return null;
		}

		public string ToText()
		{
			return Json.Serialize(this, false);
		}

		public void Write(JsonWriter writer, bool full)
		{
			writer.BeginObject();
			writer.WriteName(Messages.sH()).Write(this.Version());
			writer.WriteName(Messages.Jq()).WriteString(this.Control);
			writer.WriteName(Messages.afz()).Write(this.Header());
			writer.WriteName(Messages.amJ()).Write(this.Credential());
			// The contact key is left out when there is no contact, and Parse then reads the
			// missing object back as a null contact.
			if (this.Extension() != null)
			{
				writer.WriteName(Messages.Ga()).Write(this.Extension());
			}
			writer.EndContainer();
		}

		public const int MaxPayloadSize = 1024;

		private readonly int version;

		private readonly string control;

		private readonly CalendarDate header;

		private readonly ValidityPeriod credential;

		private readonly Contact extension;

		public Envelope(int version, string controle, CalendarDate header, ValidityPeriod credential, Contact extension = null)
		{
			this.version = version;
			this.control = controle;
			this.header = header;
			this.credential = credential;
			this.extension = extension;
		}
	}
}
