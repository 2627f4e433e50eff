/*
 * Holds two name sets, normalized and with blanks dropped, together with a list of FileSpec
 * entries. The scope is built from given names or from a Dossier, whose headers are turned into
 * FileSpec entries.
 */
using System;
using System.Collections.Generic;
using Advisor;
using App.Commands;
using Models;

namespace Access
{
	public sealed class AccountScope
	{
		private readonly HashSet<string> samNames;
		private readonly HashSet<string> upnNames;
		private readonly IReadOnlyList<FileSpec> accounts;

		public HashSet<string> SamNames() => this.samNames;

		public HashSet<string> UpnNames() => this.upnNames;

		public IReadOnlyList<FileSpec> Accounts() => this.accounts;

		/// <summary>
		/// This constructor supplies an empty account list.
		/// </summary>
		public AccountScope(HashSet<string> samPris, HashSet<string> upnPris) : this((IEnumerable<string>)samPris, (IEnumerable<string>)upnPris, Array.Empty<FileSpec>())
		{
		}
		public AccountScope(IEnumerable<string> samPris, IEnumerable<string> upnPris, IReadOnlyList<FileSpec> comptes)
		{
			this.samNames = AccountScope.ToNameSet(samPris);
			this.upnNames = AccountScope.ToNameSet(upnPris);
			// A null account list becomes an empty array, so Accounts never returns null.
			this.accounts = (comptes ?? Array.Empty<FileSpec>());
		}
		public static AccountScope FromDirectory(Dossier dossier)
		{
			List<FileSpec> list = new List<FileSpec>(dossier.Headers().Count);
			foreach (DirectoryAccount compte in dossier.Headers())
			{
				list.Add(FileSpec.FromHeader(compte));
			}
			// AllowedKeys fill SamNames and DeniedKeys fill UpnNames.
			return new AccountScope(dossier.AllowedKeys(), dossier.DeniedKeys(), list);
		}
		/// <summary>
		/// A null sequence gives an empty set. Null entries, and entries left empty after
		/// NormalizeUpper, are skipped.
		/// </summary>
		private static HashSet<string> ToNameSet(IEnumerable<string> valeurs)
		{
			HashSet<string> hashSet = CollectionHelpers.CreateIgnoreCaseSet();
			if (valeurs == null)
			{
				return hashSet;
			}
			foreach (string text in valeurs)
			{
				if (text != null)
				{
					string text2 = TextHelpers.NormalizeUpper(text);
					if (text2.Length > 0)
					{
						hashSet.Add(text2);
					}
				}
			}
			return hashSet;
		}
		/// <summary>
		/// A shared instance with two empty name sets and no accounts.
		/// </summary>
		public static readonly AccountScope Empty = new AccountScope(null, null);
	}
}
