/*
 * Turns class and level lists into a list of ContactRecord entries describing groups to create or
 * reuse. Candidates come from an optional labelled extra group, one Prefixed entry per distinct
 * class and, when level groups are enabled, one Tagged entry per distinct level. They are sorted
 * by parallel sort keys and matched against the snapshot's existing groups, first by role and key,
 * then by label. Any candidate still without a display name gets a generated name of at most 20
 * characters, made unique against names already assigned or taken. The records keep the sorted
 * candidate order.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Access;
using ActiveDirectorySync;
using App.Commands;
using Core;
using Models;

namespace Advisor
{
	public static class GroupBuilder
	{
		/// <summary>
		/// Key is the normalized value used for matching and sorting; it is null for the extra
		/// labelled group. Label is the rendered title, cut to 64 characters.
		/// </summary>
		private sealed class GroupCandidate
		{
			public GroupRole Kind;

			public string Key;

			public string Value;

			public string Label = Resources.Messages.DefaultText();
		}

		/// <summary>
		/// Working state for one candidate while it is matched and named. ExistingId comes from a
		/// role-and-key match, FallbackId from a label match. Note explains a generated name that
		/// was shortened or given a suffix.
		/// </summary>
		private sealed class GroupResolution
		{
			public GroupCandidate Candidate = new GroupCandidate();

			public string Title = Resources.Messages.DefaultText();

			public string DisplayName;

			public string Name = Resources.Messages.DefaultText();

			public Guid? ExistingId;

			public Guid? FallbackId;

			public string Note;
		}

		public const string ClassGroupPattern = "Eleves-{classe}";

		public const string LevelGroupPattern = "Eleves-niveau-{niveau}";

		/// <summary>
		/// Applied in this order by ToSafeName; each match is replaced with the name separator.
		/// </summary>
		private static readonly Regex firstCleanupRegex = new Regex(Resources.Messages.FirstCleanupPattern(), RegexOptions.CultureInvariant);

		private static readonly Regex secondCleanupRegex = new Regex(Resources.Messages.SecondCleanupPattern(), RegexOptions.CultureInvariant);

		private static readonly Regex thirdCleanupRegex = new Regex(Resources.Messages.ThirdCleanupPattern(), RegexOptions.CultureInvariant);

		public static IReadOnlyList<ContactRecord> BuildGroups(IReadOnlyList<string> classes, IReadOnlyList<string> niveaux, RootSettings settings, Dossier instantane)
		{
			return BuildGroups(classes, niveaux, settings.Security, instantane);
		}

		/// <summary>
		/// Missing keys fall back to defaults, and a null bag behaves like an empty one. Level
		/// groups stay off unless the bag enables them.
		/// </summary>
		public static ServiceSetting ReadSettings(DataBag groupes)
		{
			DataBag bag = groupes ?? new DataBag();
			return new ServiceSetting(bag.GetString(Resources.Messages.ClassTemplateKey()) ?? Resources.Messages.DefaultClassTemplate(), bag.GetString(Resources.Messages.ExtraGroupKey()) ?? Resources.Messages.DefaultText(), bag.GetBool(Resources.Messages.LevelGroupsEnabledKey(), false), bag.GetString(Resources.Messages.LevelTemplateKey()) ?? Resources.Messages.DefaultLevelTemplate());
		}

		public static IReadOnlyList<ContactRecord> BuildGroups(IReadOnlyList<string> classes, IReadOnlyList<string> niveaux, ServiceSetting settings, Dossier instantane)
		{
			if (settings == null)
			{
				throw new ArgumentNullException(Resources.Messages.SettingsParamName());
			}
			// The first template is applied to classes and the second to levels, each falling back
			// to its default. The title is trimmed, so a blank title adds no extra group.
			string text = settings.GetCode() ?? Resources.Messages.DefaultClassTemplate();
			string text2 = settings.GetUrl() ?? Resources.Messages.DefaultLevelTemplate();
			string text3 = (settings.GetTitle() ?? Resources.Messages.DefaultText()).Trim();
			bool flag = settings.IsActive();
			List<GroupCandidate> list = new List<GroupCandidate>();
			List<string> list2 = new List<string>();
			if (text3.Length > 0)
			{
				list.Add(new GroupCandidate
				{
					Kind = GroupRole.Labelled,
					Key = null,
					Value = null,
					Label = TextHelpers.Truncate(text3, 64)
				});
				// list2 is kept index-parallel to list: every candidate added is followed by
				// exactly one sort key, which SortByKeys pairs by position.
				list2.Add(Resources.Messages.ExtraGroupSortKey());
			}
			// Each tuple holds the role, the source values, the template, the token replaced in
			// the template with each value, and the sort-key prefix.
			List<(GroupRole, IReadOnlyList<string>, string, string, string)> list3 = new List<(GroupRole, IReadOnlyList<string>, string, string, string)>
			{
				(GroupRole.Prefixed, classes, text, Resources.Messages.gl(), Resources.Messages.ClassSortPrefix())
			};
			if (flag)
			{
				list3.Add((GroupRole.Tagged, niveaux, text2, Resources.Messages.Ld(), Resources.Messages.LevelSortPrefix()));
			}
			foreach (var item in list3)
			{
				GroupRole item2 = item.Item1;
				IReadOnlyList<string> item3 = item.Item2;
				string item4 = item.Item3;
				string item5 = item.Item4;
				string item6 = item.Item5;
				// A fresh set per role removes duplicates inside one list only. A class and a
				// level with the same value still both produce groups.
				HashSet<string> hashSet = CollectionHelpers.CreateIgnoreCaseSet();
				if (item3 == null)
				{
					continue;
				}
				foreach (string item7 in item3)
				{
					// The space-collapsed spelling is shown in the label, while the normalized
					// form drives deduplication. The first spelling of each normalized value wins
					// and blank values are skipped.
					string text4 = TextHelpers.CollapseSpaces(item7);
					if (text4.Length != 0)
					{
						string text5 = TextHelpers.Normalize(text4);
						if (text5.Length != 0 && hashSet.Add(text5))
						{
							string item8 = TextHelpers.Truncate(item4.Replace(item5, text4), 64);
							list.Add(new GroupCandidate
							{
								Kind = item2,
								Key = text5,
								Value = text4,
								Label = item8
							});
							// The sort key is the role prefix, a separator and the normalized key,
							// so ordering goes first by prefix, then by key.
							list2.Add(item6 + Resources.Messages.KeySeparator() + text5);
						}
					}
				}
			}
			GroupCandidate[] sortedCandidates = CollectionHelpers.SortByKeys(list, list2);
			HashSet<string> takenNames = CollectionHelpers.CreateIgnoreCaseSet();
			Dictionary<string, GroupEntry> byRole = new Dictionary<string, GroupEntry>(StringComparer.Ordinal);
			Dictionary<string, GroupEntry> byDomain = new Dictionary<string, GroupEntry>(StringComparer.OrdinalIgnoreCase);
			// Without a snapshot nothing can be reused and no names count as taken, so every
			// candidate gets a generated name.
			if (instantane != null)
			{
				foreach (string item9 in instantane.AllowedKeys())
				{
					// Allowed keys are upper-cased into takenNames so that generated names avoid
					// them regardless of case.
					takenNames.Add(TextHelpers.NormalizeUpper(item9));
				}
				foreach (GroupEntry item10 in instantane.Lines())
				{
					if (!item10.HasRole())
					{
						continue;
					}
					GroupRole? role = item10.Role();
					if (role.HasValue)
					{
						role = item10.Role();
						// The index key uses the same role-label and upper-cased-key form as the
						// lookup below. When entries repeat, the first one seen is kept.
						string key = EnumLabels.GetLabel(role.Value) + Resources.Messages.KeySeparator() + (item10.Key ?? Resources.Messages.DefaultText()).ToUpperInvariant();
						if (!byRole.ContainsKey(key))
						{
							byRole[key] = item10;
						}
					}
				}
				// Notes are indexed by domain, case-insensitively, keeping the first note per
				// domain.
				foreach (GroupEntry item11 in instantane.Notes())
				{
					string key2 = item11.Domain() ?? Resources.Messages.DefaultText();
					if (!byDomain.ContainsKey(key2))
					{
						byDomain[key2] = item11;
					}
				}
			}
			// Maps each upper-cased name already assigned to the value or title to report if a
			// later generated name collides with it.
			Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
			List<GroupResolution> list4 = new List<GroupResolution>();
			List<GroupResolution> list5 = new List<GroupResolution>();
			GroupCandidate[] array = sortedCandidates;
			foreach (GroupCandidate candidate in array)
			{
				GroupResolution resolution = new GroupResolution
				{
					Candidate = candidate,
					Title = candidate.Label
				};
				// A role match gives the existing id and display label. The matched domain
				// replaces the title only when it is non-empty.
				if (byRole.TryGetValue(EnumLabels.GetLabel(candidate.Kind) + Resources.Messages.KeySeparator() + (candidate.Key ?? Resources.Messages.DefaultText()).ToUpperInvariant(), out var value))
				{
					resolution.ExistingId = value.GroupId();
					if (!string.IsNullOrEmpty(value.Domain()))
					{
						resolution.Title = value.Domain();
					}
					resolution.DisplayName = value.Label() ?? Resources.Messages.DefaultText();
				}
				// The label match is tried only when no role match was found, comparing the
				// candidate's label against note domains.
				if (!resolution.ExistingId.HasValue && byDomain.TryGetValue(candidate.Label, out var value2))
				{
					resolution.FallbackId = value2.GroupId();
					resolution.Title = value2.Domain() ?? Resources.Messages.DefaultText();
					resolution.DisplayName = value2.Label() ?? Resources.Messages.DefaultText();
				}
				// A reused display name becomes the final Name and is reserved by its first
				// holder. Candidates without one are queued for generated names.
				if (!string.IsNullOrEmpty(resolution.DisplayName))
				{
					resolution.Name = resolution.DisplayName;
					string text6 = TextHelpers.NormalizeUpper(resolution.DisplayName);
					if (!dictionary.ContainsKey(text6))
					{
						dictionary[text6] = LabelOrDefault(candidate.Value, resolution.Title);
					}
				}
				else
				{
					resolution.DisplayName = null;
					list5.Add(resolution);
				}
				list4.Add(resolution);
			}
			foreach (GroupResolution item12 in list5)
			{
				// The safe name is trimmed of leading and trailing '-' and '.', with a default
				// when nothing remains. Names over 20 characters are cut to 20, trailing
				// separators are trimmed again, and a truncation note is attached.
				string text7 = ToSafeName(item12.Title).Trim('-', '.');
				if (text7.Length == 0)
				{
					text7 = Resources.Messages.DefaultGroupName();
				}
				bool flag2 = text7.Length > 20;
				string text8 = (flag2 ? text7.Substring(0, 20).TrimEnd('-', '.') : text7);
				string text9 = (flag2 ? Localizer.Translate(Resources.Messages.NameTruncatedKey()) : null);
				item12.Name = text8;
				string text10 = TextHelpers.NormalizeUpper(text8);
				if (dictionary.ContainsKey(text10) || takenNames.Contains(text10))
				{
					string text11 = (dictionary.TryGetValue(text10, out var value3) ? value3 : null);
					string text12 = text8;
					string text13 = Resources.Messages.DefaultText();
					// Suffixes run from 2 to 999, and the base is shortened so base plus suffix
					// stays within 20 characters. For example, a three-character suffix cuts a
					// 20-character base to 17. If every suffix collides, the name built with 999
					// is kept.
					for (int num = 2; num <= 999; num++)
					{
						text13 = Resources.Messages.NameSeparator() + TextHelpers.FormatInt(num);
						string text14 = text7;
						if (text14.Length > 20 - text13.Length)
						{
							text14 = text14.Substring(0, 20 - text13.Length);
						}
						text8 = text14.TrimEnd('-', '.') + text13;
						text10 = TextHelpers.NormalizeUpper(text8);
						if (!dictionary.ContainsKey(text10) && !takenNames.Contains(text10))
						{
							break;
						}
					}
					string truncatedNote = (flag2 ? Localizer.Translate(Resources.Messages.TruncatedNoteKey()) : Resources.Messages.DefaultText());
					// The note names the reserved value when the collision was with an assigned
					// name, otherwise the duplicated generated name. Either way it includes any
					// truncation note and the suffix used.
					text9 = ((text11 != null) ? Localizer.Format(Resources.Messages.RenamedExistingKey(), text11, truncatedNote, text13) : Localizer.Format(Resources.Messages.RenamedDuplicateKey(), text12, truncatedNote, text13));
				}
				item12.Name = text8;
				item12.DisplayName = text8;
				item12.Note = text9;
				// Reserving the generated name here makes later queued candidates avoid it.
				dictionary[text10] = LabelOrDefault(item12.Candidate.Value, item12.Title);
			}
			List<ContactRecord> list6 = new List<ContactRecord>(list4.Count);
			foreach (GroupResolution item13 in list4)
			{
				// Records follow the sorted order; a missing display name is emitted as the
				// default text.
				list6.Add(new ContactRecord(item13.Candidate.Kind, item13.Candidate.Key, item13.Title, item13.DisplayName ?? Resources.Messages.DefaultText(), item13.ExistingId, item13.FallbackId, item13.Candidate.Value, item13.Note, item13.Name));
			}
			return list6;
		}

		private static string LabelOrDefault(string libelle, string fallback)
		{
			if (!string.IsNullOrEmpty(libelle))
			{
				return libelle;
			}
			return fallback;
		}

		public static string ToSafeName(string nom)
		{
			string text = TextNormalizer.Normalize2(nom);
			text = firstCleanupRegex.Replace(text, Resources.Messages.NameSeparator());
			text = secondCleanupRegex.Replace(text, Resources.Messages.NameSeparator());
			return thirdCleanupRegex.Replace(text, Resources.Messages.NameSeparator());
		}
	}
}
