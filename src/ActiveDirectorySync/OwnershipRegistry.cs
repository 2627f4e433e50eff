/*
 * Records, for each group name, the keys it holds and the account name that owns each key, so
 * callers can ask whether a key belongs to a group. The snapshot constructor fills it in two
 * passes. First each header account is registered under its parent path with its normalized common
 * name and account name. Then each group's member list is added with no owner. Group names compare
 * case-insensitively and keys compare ordinally.
 */
using System;
using System.Collections.Generic;
using Advisor;
using Models;

namespace ActiveDirectorySync
{
	public sealed class OwnershipRegistry : IOwnershipChecker
	{
		/// <summary>
		/// Outer map is keyed by group, case-insensitive. Each inner map goes from key to owning
		/// account name, where null means no known owner.
		/// </summary>
		private readonly Dictionary<string, Dictionary<string, string>> ownersByGroup = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

		public OwnershipRegistry()
		{
		}

		public OwnershipRegistry(Dossier dossier)
		{
			if (dossier == null)
			{
				throw new ArgumentNullException(Resources.Messages.SnapshotParamName());
			}
			foreach (DirectoryAccount item in dossier.Headers())
			{
				Register(item.ParentPath, item.CommonName, item.SamAccountName);
			}
			foreach (string item2 in dossier.GroupKeys())
			{
				foreach (string member in dossier.Groups()[item2])
				{
					AddOwner(item2, member, null);
				}
			}
		}

		public bool IsOwner(string group, string key, string samProprietaire)
		{
			// A null or empty group, an unknown group or a key missing from that group all answer
			// false.
			if (string.IsNullOrEmpty(group) || !ownersByGroup.TryGetValue(group, out var value))
			{
				return false;
			}
			if (!value.TryGetValue(key, out var value2))
			{
				return false;
			}
			if (!string.IsNullOrEmpty(samProprietaire) && value2 != null)
			{
				return !string.Equals(value2, samProprietaire, StringComparison.OrdinalIgnoreCase);
			}
			return true;
		}

		public void Register(string group, string key, string sam)
		{
			// Only Register normalizes the key; AddOwner stores it as given. Keys from the two
			// paths match only if callers pass them in the same form.
			AddOwner(group, TextHelpers.Normalize(key), sam);
		}

		public void AddOwner(string group, string key, string sam)
		{
			// Entries with an empty key or empty group are dropped without error.
			if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(group))
			{
				return;
			}
			if (!ownersByGroup.TryGetValue(group, out var value))
			{
				value = new Dictionary<string, string>(StringComparer.Ordinal);
				ownersByGroup[group] = value;
			}
			// An empty owner is stored as null. A later concrete owner replaces null, and a
			// different concrete owner replaces the stored name with the AmbiguousOwner marker.
			// Example: adding key k with null, then "a", stores "a"; adding "b" after that stores
			// the marker. Adding null or the same name again changes nothing.
			string text = (string.IsNullOrEmpty(sam) ? null : sam);
			if (!value.TryGetValue(key, out var value2))
			{
				value[key] = text;
			}
			else if (text != null && (value2 == null || !string.Equals(value2, text, StringComparison.OrdinalIgnoreCase)))
			{
				value[key] = ((value2 == null) ? text : Resources.Messages.AmbiguousOwner());
			}
		}

		public IReadOnlyCollection<string> GetItems(string group)
		{
			if (!ownersByGroup.TryGetValue(group, out var value))
			{
				return Array.Empty<string>();
			}
			// Returns the inner dictionary's live key collection, so it reflects later AddOwner
			// calls for that group.
			return value.Keys;
		}

		public IEnumerable<string> GroupNames()
		{
			return ownersByGroup.Keys;
		}
	}
}
