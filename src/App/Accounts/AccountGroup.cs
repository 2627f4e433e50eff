/*
 * Immutable group of documents, a counters policy, line blocks, a lock flag and child accounts,
 * loaded through a FieldReader and written back as one JSON object. Each list is read with its
 * element type's own reader passed as a delegate, and Write emits the same keys in the same order,
 * with child accounts serialized through Account.Write. The default flag is never read or written:
 * FromReader always passes false, so it is only set on instances built directly.
 */
using System.Collections.Generic;
using Core;
using Models;
using Resources;
using Messages = Resources.Messages;

namespace App.Accounts
{
	public sealed class AccountGroup : Serializable2
	{
		public IReadOnlyList<Document2> Items()
		{
			return this.items;
		}

		public Counters Policy()
		{
			return this.policy;
		}

		public IReadOnlyList<LineBlock> Members()
		{
			return this.members;
		}

		public bool IsLocked()
		{
			return this.isLocked;
		}

		public IReadOnlyList<Account> Children()
		{
			return this.children;
		}

		public bool IsDefault()
		{
			return this.isDefault;
		}

		public static AccountGroup FromSource(DataBag source)
		{
			// Wraps the raw bag in a FieldReader with fixed arguments, then delegates all field
			// handling to FromReader.
			return AccountGroup.FromReader(new FieldReader(source, Messages.ami(), 500, Messages.a()));
		}

		public static AccountGroup FromReader(FieldReader reader)
		{
			return new AccountGroup(reader.GetItems<Document2>(Messages.Wa(), Document2.FromReader), Counters.FromRecord(reader.GetObject(Messages.jq())), reader.GetItems<LineBlock>(Messages.GA(), LineBlock.Read), reader.GetBool(Messages.jR()), reader.GetItems<Account>(Messages.jQ(), Account.FromReader), false);
		}

		public void Write(JsonWriter writer, bool full)
		{
			writer.BeginObject();
			writer.WriteName(Messages.Wa()).Write<Document2>(this.Items());
			writer.WriteName(Messages.jq()).Write(this.Policy());
			writer.WriteName(Messages.GA()).Write<LineBlock>(this.Members());
			writer.WriteName(Messages.jR()).Write(this.IsLocked());
			writer.WriteName(Messages.jQ()).Write<Account>(this.Children());
			writer.EndContainer();
		}

		private readonly IReadOnlyList<Document2> items;

		private readonly Counters policy;

		private readonly IReadOnlyList<LineBlock> members;

		private readonly bool isLocked;

		private readonly IReadOnlyList<Account> children;

		/// <summary>
		/// Not part of the serialized form, so it does not survive a write and read.
		/// </summary>
		private readonly bool isDefault;

		public AccountGroup(IReadOnlyList<Document2> items, Counters policy, IReadOnlyList<LineBlock> members, bool isLocked, IReadOnlyList<Account> children, bool isDefault = false)
		{
			this.items = items;
			this.policy = policy;
			this.members = members;
			this.isLocked = isLocked;
			this.children = children;
			this.isDefault = isDefault;
		}
	}
}
