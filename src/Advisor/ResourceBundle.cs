/*
 * Holds a named bundle of references, parties and a description under a DetailKind, with its tags
 * kept unique and sorted.
 */
using System;
using System.Collections.Generic;
using Access;
using App.Accounts;

namespace Advisor
{
	internal sealed class ResourceBundle
	{
		public ResourceBundle(string name, IReadOnlyList<string> refs, DetailKind kind, IReadOnlyList<Party> items, string description, IEnumerable<string> tags)
		{
			this.Name = name;
			this.References = refs;
			this.Kind = kind;
			this.Items = items;
			this.Description = description;
			// Duplicates are dropped by the list's case-sensitive Contains, and the result is then
			// sorted ordinally, so input order is not kept.
			foreach (string tag in tags)
			{
				if (!this.Tags.Contains(tag))
				{
					this.Tags.Add(tag);
				}
			}
			this.Tags.Sort(StringComparer.Ordinal);
		}

		public IReadOnlyList<string> References;

		public DetailKind Kind;

		public string Name = Resources.Messages.a();

		public IReadOnlyList<Party> Items = Array.Empty<Party>();

		public string Description = Resources.Messages.a();

		public List<string> Tags = new List<string>();
	}
}
