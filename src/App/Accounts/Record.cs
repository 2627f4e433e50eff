/*
 * Immutable record of a name, an action kind, a level, roles, a description, an optional target
 * id, three data bags and an optional passphrase, read through a FieldReader and written as a JSON
 * object with matching keys. The action kind travels as a text label. FromReader maps the label to
 * the enum through EnumLabels.LabelsForLowerJ.FindCode, and Write turns it back into text with
 * EnumLabels.GetLabel. The passphrase is written only when it is set, and WithPassphrase produces
 * a copy that carries one.
 */
using System;
using System.Collections.Generic;
using Access;
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Accounts
{
	/// <summary>
	/// Modèle pour les éléments à modifier concernant les mots de passes.
	/// </summary>
	public sealed class Record : Serializable2
	{
		private readonly string name;

		private readonly ActionKind domain;

		private readonly int level;

		private readonly IReadOnlyList<string> roles;

		private readonly string description;

		private readonly OptionalId key;

		private readonly DataBag start;

		private readonly DataBag end;

		private readonly DataBag limit;

		private readonly string passphrase;

		public string Name()
		{
			return this.name;
		}

		public ActionKind Domain()
		{
			return this.domain;
		}

		public int Level()
		{
			return this.level;
		}

		public IReadOnlyList<string> Roles()
		{
			return this.roles;
		}

		public string Description()
		{
			return this.description;
		}

		public OptionalId Key
		{
			get
			{
				return this.key;
			}
		}

		public DataBag Start
		{
			get
			{
				return this.start;
			}
		}

		public DataBag End
		{
			get
			{
				return this.end;
			}
		}

		public DataBag Limit()
		{
			return this.limit;
		}

		public string Passphrase
		{
			get
			{
				return this.passphrase;
			}
		}

		public static Record FromReader(FieldReader reader)
		{
			// The target object is optional, so a missing one gives a null key instead of failing.
			FieldReader target = reader.GetObjectOrNull(Messages.qg());
			// Start and end are read with the OrNull variant and may be null, while the limit uses
			// the plain variant.
			return new Record(reader.GetString(Messages.Ek()), reader.GetItems<ActionKind>(Messages.eh(), new Func<string, ActionKind?>(EnumLabels.LabelsForLowerJ.FindCode)), reader.GetInt(Messages.amM()), reader.GetStringList(Messages.Ex()), reader.GetString(Messages.aKZ()), (target != null) ? OptionalId.FromReader(target) : null, reader.GetValuesOfOrNull(Messages.nU()), reader.GetValuesOfOrNull(Messages.Ug()), reader.GetValuesOf(Messages.amm()), reader.Has(Messages.amN()) ? reader.GetStringOrNull(Messages.amN()) : null);
		}

		public Record(string name, ActionKind domain, int level, IReadOnlyList<string> roles, string description, OptionalId cible, DataBag avant, DataBag apres, DataBag limit, string motDePasseProtege = null)
		{
			this.name = name;
			this.domain = domain;
			this.level = level;
			this.roles = roles;
			this.description = description;
			this.key = cible;
			this.start = avant;
			this.end = apres;
			this.limit = limit;
			this.passphrase = motDePasseProtege;
		}

		/// <summary>
		/// Copies every other field unchanged. Passing null gives a copy whose Write leaves out the
		/// passphrase key.
		/// </summary>
		public Record WithPassphrase(string valeur)
		{
			return new Record(this.Name(), this.Domain(), this.Level(), this.Roles(), this.Description(), this.Key, this.Start, this.End, this.Limit(), valeur);
		}

		public void Write(JsonWriter writer, bool full)
		{
			writer.BeginObject();
			writer.WriteName(Messages.Ek()).WriteString(this.Name());
			writer.WriteName(Messages.eh()).WriteString(EnumLabels.GetLabel(this.Domain()));
			writer.WriteName(Messages.amM()).Write(this.Level());
			writer.WriteName(Messages.Ex()).Write(this.Roles());
			writer.WriteName(Messages.aKZ()).WriteString(this.Description());
			writer.WriteName(Messages.qg()).Write(this.Key);
			writer.WriteName(Messages.nU()).Write(this.Start);
			writer.WriteName(Messages.Ug()).Write(this.End);
			writer.WriteName(Messages.amm()).Write(this.Limit());
			// Leaving the key out keeps FromReader's Has check false on the next read, which
			// restores a null passphrase.
			if (this.Passphrase != null)
			{
				writer.WriteName(Messages.amN()).WriteString(this.Passphrase);
			}
			writer.EndContainer();
		}
	}
}
