/*
 * Immutable credential that pairs a Guid and a name with an optional validity period, read from
 * and written to a JSON object with matching keys.
 */
using System;
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Accounts
{
	public sealed class Credential : Serializable2
	{
		public Guid Id()
		{
			return this.id;
		}

		public string Name()
		{
			return this.name;
		}

		public ValidityPeriod Secret
		{
			get
			{
				return this.secret;
			}
		}

		public static Credential FromReader(FieldReader reader)
		{
			// The period is optional. An absent object leaves the secret null instead of failing,
			// and Write then passes that null straight to the writer.
			FieldReader secretReader = reader.GetObjectOrNull(Messages.amJ());
			return new Credential(reader.GetGuid(Messages.EO()), reader.GetString(Messages.Jq()), (secretReader != null) ? ValidityPeriod.Read(secretReader) : null);
		}

		private readonly Guid id;

		private readonly string name;

		private readonly ValidityPeriod secret;

		public Credential(Guid id, string name, ValidityPeriod verrou)
		{
			this.id = id;
			this.name = name;
			this.secret = verrou;
		}

		public void Write(JsonWriter writer, bool full)
		{
			writer.BeginObject();
			writer.WriteName(Messages.EO()).Write(this.Id());
			writer.WriteName(Messages.Jq()).WriteString(this.Name());
			writer.WriteName(Messages.amJ()).Write(this.Secret);
			writer.EndContainer();
		}
	}
}
