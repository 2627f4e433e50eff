/*
 * Immutable optional Guid with an optional alias, read from and written to a JSON object.
 */
using System;
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Accounts
{
	public sealed class OptionalId : Serializable2
	{
		public static OptionalId FromReader(FieldReader reader)
		{
			// The alias is read only when its key exists, and Write leaves the key out when the
			// alias is null, so an absent alias and a null alias round-trip the same way.
			return new OptionalId(reader.GetGuidOrNull(Messages.EO()), reader.Has(Messages.hs()) ? reader.GetStringOrNull(Messages.hs()) : null);
		}

		public OptionalId(Guid? id, string alias = null)
		{
			this.id = id;
			this.alias = alias;
		}

		public Guid? Id()
		{
			return this.id;
		}

		public string Alias()
		{
			return this.alias;
		}

		public void Write(JsonWriter writer, bool full)
		{
			writer.BeginObject();
			writer.WriteName(Messages.EO()).Write(this.Id());
			if (this.Alias() != null)
			{
				writer.WriteName(Messages.hs()).WriteString(this.Alias());
			}
			writer.EndContainer();
		}

		private readonly Guid? id;

		private readonly string alias;
	}
}
