/*
 * Immutable account value read field by field from a FieldReader and written back as a JSON object
 * under the same keys, so FromReader and Write mirror each other. The optional identifier drives
 * the active flag. Reading sets the account active exactly when the identifier key is present, and
 * writing emits that key only when the account is active, so a read-write round trip keeps whether
 * the key is there. WithIdentifier derives an active copy and carries every other field over
 * unchanged.
 */
using System.Collections.Generic;
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Accounts
{
	public sealed class Account : Serializable2
	{
		/// <summary>
		/// Builds a new instance instead of mutating this one. The copy is always marked active, so
		/// Write emits the identifier key even when the given value is null.
		/// </summary>
		public Account WithIdentifier(string identifiant)
		{
			return new Account(this.Number(), Title(), this.Owner(), this.Region(), this.Label(), this.Code(), this.Tags(), identifiant, true);
		}

		private readonly int number;

		private readonly string title;

		private readonly string owner;

		private readonly string region;

		private readonly string label;

		private readonly string code;

		private readonly IReadOnlyList<string> tags;

		private readonly string identifier;

		private readonly bool isActive;

		public int Number()
		{
			return this.number;
		}

		public string Title()
		{
			return this.title;
		}

		public string Owner()
		{
			return this.owner;
		}

		public string Region()
		{
			return this.region;
		}

		public string Label()
		{
			return this.label;
		}

		public string Code()
		{
			return this.code;
		}

		public IReadOnlyList<string> Tags()
		{
			return this.tags;
		}

		/// <summary>
		/// The active flag comes from whether the key is present, not from its value, so a present
		/// key holding null still gives an active account.
		/// </summary>
		public static Account FromReader(FieldReader reader)
		{
			return new Account(reader.GetInt(Messages.wU()), reader.GetString(Messages.dX()), reader.GetString(Messages.dx()), reader.GetString(Messages.dY()), reader.GetString(Messages.dy()), reader.GetString(Messages.dZ()), reader.GetStringList(Messages.GA()), reader.Has(Messages.dv()) ? reader.GetStringOrNull(Messages.dv()) : null, reader.Has(Messages.dv()));
		}

		public string Identifier
		{
			get
			{
				return this.identifier;
			}
		}

		public bool IsActive()
		{
			return this.isActive;
		}

		public Account(int number, string title, string owner, string region, string label, string code, IReadOnlyList<string> tags, string identifiant = null, bool isActive = false)
		{
			this.number = number;
			this.title = title;
			this.owner = owner;
			this.region = region;
			this.label = label;
			this.code = code;
			this.tags = tags;
			this.identifier = identifiant;
			this.isActive = isActive;
		}

		public void Write(JsonWriter writer, bool full)
		{
			writer.BeginObject();
			writer.WriteName(Messages.wU()).Write(this.Number());
			writer.WriteName(Messages.dX()).WriteString(this.Title());
			writer.WriteName(Messages.dx()).WriteString(this.Owner());
			writer.WriteName(Messages.dY()).WriteString(this.Region());
			writer.WriteName(Messages.dy()).WriteString(this.Label());
			writer.WriteName(Messages.dZ()).WriteString(this.Code());
			// Leaving the key out when inactive is what lets FromReader restore the inactive state
			// on the next read.
			if (this.IsActive())
			{
				writer.WriteName(Messages.dv()).WriteString(this.Identifier);
			}
			writer.WriteName(Messages.GA()).Write(this.Tags());
			writer.EndContainer();
		}
	}
}
