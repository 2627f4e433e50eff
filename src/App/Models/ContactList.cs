/*
 * ContactList is a Section holding a read-only list of Contact items: FromReader builds it from
 * the jJ() field, Write emits a type tag plus that list, and Flush empties it.
 */
#nullable enable
using System;
using Access;
using Core;
using AsyncCommands;
using Models;
using System.Collections.Generic;

namespace App.Models
{
	public sealed class ContactList : Section
	{
		private IReadOnlyList<Contact> entries;

		public override SectionKind Kind()
		{
			return SectionKind.ContactList;
		}

		public IReadOnlyList<Contact> DisplayName()
		{
			return entries;
		}

		private void SetEntries(IReadOnlyList<Contact> contacts)
		{
			entries = contacts;
		}

		public ContactList(IReadOnlyList<Contact> contacts)
		{
			entries = contacts;
			SetEntries(contacts);
		}

		public static ContactList FromReader(FieldReader reader)
		{
			IReadOnlyList<Contact> contacts = reader.GetItems<Contact>(Resources.Messages.jJ(), Contact.FromReader);
			// More than 20000 contacts is rejected with the exception from Section.CreateDefault;
			// exactly 20000 is accepted.
			if (contacts.Count > 20000)
			{
				throw Section.CreateDefault();
			}
			return new ContactList(contacts);
		}

		/// <summary>
		/// Swaps in a shared empty array, so a later Write emits an empty list instead of the old
		/// entries.
		/// </summary>
		public override void Flush()
		{
			SetEntries(Array.Empty<Contact>());
		}

		public override void Write(JsonWriter writer, bool omitSensitive)
		{
			writer.BeginObject();
			writer.WriteName(Resources.Messages.eh()).WriteString(Resources.Messages.sB());
			writer.WriteName(Resources.Messages.jJ()).Write<Contact>(DisplayName());
			writer.EndContainer();
		}
	}
}
