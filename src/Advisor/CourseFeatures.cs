/*
 * Derives matching features from a DirectoryAccount. The constructor copies scalar values, sorts
 * MemberOf entries into tag sets by prefix, keeps non-empty PlainKeys, and resolves managed group
 * GUIDs to labels through the supplied lookup. BuildVariants adds name-pair variants later, on
 * demand. It must run before Variants, Prefix or Suffix are read, because until then Variants is
 * null and Prefix and Suffix still hold a().
 */
using System;
using System.Collections.Generic;
using Access;
using App.Commands;
using Models;

namespace Advisor
{
	internal sealed class CourseFeatures
	{
		public CourseFeatures(DirectoryAccount affects, IReadOnlyDictionary<string, IdentityEntry> personnesParUid)
		{
			this.Record = affects;
			this.Key = TextUtilities.GuidToString(affects.GetAccountId());
			this.Alias = (affects.SamAccountName ?? Resources.Messages.a());
			this.Status = affects.GetStatus();
			this.Priority = affects.GetAccountType();
			this.Mode = affects.GetScope();
			this.IsActive = affects.IsDisabled();
			this.Parent = (affects.ParentPath ?? Resources.Messages.a());
			// Entries starting with RJ go only to ExcludedTags. Every other entry goes to Tags and
			// also to the first matching one of the PZ, Uc and sU sets, if any matches.
			foreach (string text in affects.MemberOf)
			{
				if (!string.IsNullOrEmpty(text))
				{
					if (text.StartsWith(Resources.Messages.RJ(), StringComparison.Ordinal))
					{
						this.ExcludedTags.Add(text);
					}
					else
					{
						this.Tags.Add(text);
						if (text.StartsWith(Resources.Messages.PZ(), StringComparison.Ordinal))
						{
							this.GroupTags.Add(text);
						}
						else if (text.StartsWith(Resources.Messages.Uc(), StringComparison.Ordinal))
						{
							this.LevelTags.Add(text);
						}
						else if (text.StartsWith(Resources.Messages.sU(), StringComparison.Ordinal))
						{
							this.ScopeTags.Add(text);
						}
					}
				}
			}
			foreach (string text2 in affects.PlainKeys)
			{
				if (!string.IsNullOrEmpty(text2))
				{
					this.Requirements.Add(text2);
				}
			}
			// Each GUID is looked up by its GuidToString text. Missing entries are skipped, and
			// only Prefixed entries with a non-empty label are kept.
			foreach (Guid guid in affects.ManagedGroups)
			{
				IdentityEntry person;
				if (!personnesParUid.TryGetValue(TextUtilities.GuidToString(guid), out person))
				{
					continue;
				}
				if (person.Kind == GroupRole.Prefixed && person.Label.Length > 0)
				{
					this.ResolvedNames.Add(person.Label);
				}
			}
			this.Signature = TextHelpers.Normalize(TextUtilities.TrimValue(affects.GetTitle()));
		}

		/// <summary>
		/// Runs only once, since a non-null Variants means it already ran. When both the normalized
		/// email and surname values are non-empty, the only variant is email, PI, surname.
		/// </summary>
		public void BuildVariants()
		{
			if (this.Variants != null)
			{
				return;
			}
			List<string> list = new List<string>();
			string text = TextHelpers.Normalize(TextUtilities.TrimValue(this.Record.GetEmail()));
			string text2 = TextHelpers.Normalize(TextUtilities.TrimValue(this.Record.GetSurname()));
			if (text.Length > 0 && text2.Length > 0)
			{
				list.Add(text + Resources.Messages.PI() + text2);
			}
			else
			{
				// Otherwise the phone value is used, or the common name when the phone is empty.
				// It is split on whitespace, and every split point yields both orders. Tokens A B
				// C give B C+PI+A, A+PI+B C, C+PI+A B and A+PI+B C, with EF between joined tokens.
				// A single token gives no variants.
				string text3 = TextUtilities.TrimValue(this.Record.GetPhone());
				if (text3.Length == 0)
				{
					text3 = TextUtilities.TrimValue(this.Record.CommonName);
				}
				List<string> list2 = new List<string>();
				foreach (string text4 in TextHelpers.WhitespacePattern.Split(text3))
				{
					if (text4.Length > 0)
					{
						list2.Add(text4);
					}
				}
				for (int j = 1; j < list2.Count; j++)
				{
					string text5 = TextHelpers.Normalize(string.Join(Resources.Messages.EF(), list2.GetRange(0, j).ToArray()));
					string text6 = TextHelpers.Normalize(string.Join(Resources.Messages.EF(), list2.GetRange(j, list2.Count - j).ToArray()));
					if (text5.Length != 0 && text6.Length != 0)
					{
						foreach (string text7 in new string[]
						{
							text6 + Resources.Messages.PI() + text5,
							text5 + Resources.Messages.PI() + text6
						})
						{
							if (!list.Contains(text7))
							{
								list.Add(text7);
							}
						}
					}
				}
			}
			// Prefix and Suffix get the normalized values even when the fallback path produced the
			// variants.
			this.Prefix = text;
			this.Suffix = text2;
			this.Variants = list;
		}

		public DirectoryAccount Record;

		public HashSet<string> Tags = CollectionHelpers.CreateIgnoreCaseSet();

		public HashSet<string> GroupTags = CollectionHelpers.CreateIgnoreCaseSet();

		public HashSet<string> LevelTags = CollectionHelpers.CreateIgnoreCaseSet();

		public string Parent;

		public string Key;

		public string Alias;

		public AccountCategory Status;

		public AccountIdKind? Priority;

		public ScopeKind Mode;

		public bool IsActive;

		public string Signature;

		public string Version;

		public List<string> Variants;

		public string Prefix = Resources.Messages.a();

		public string Suffix = Resources.Messages.a();

		public HashSet<string> ScopeTags = CollectionHelpers.CreateIgnoreCaseSet();

		public HashSet<string> ExcludedTags = CollectionHelpers.CreateIgnoreCaseSet();

		public HashSet<string> Requirements = CollectionHelpers.CreateIgnoreCaseSet();

		public HashSet<string> ResolvedNames = CollectionHelpers.CreateIgnoreCaseSet();
	}
}
