/*
 * Builds a result DataBag from loosely typed settings bags and a list of documents. It first
 * validates the first bag, and only when no errors arise does it run fixed labelled entries and up
 * to five documents through DemandPlanner as slot rows. Group contacts are resolved from document
 * source names whatever the errors. The result carries a success flag, errors, warnings, slots and
 * groups under fixed keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Access;
using ActiveDirectorySync;
using App.Commands;
using Core;
using Models;

namespace Advisor
{
	public static class TimetableBuilder
	{
		public static string DefaultTitle()
		{
			return Localizer.Translate(Resources.Messages.UI());
		}

		public static string DefaultSubtitle()
		{
			return Localizer.Translate(Resources.Messages.Ui());
		}

		private static KeyValuePair<string, string> Pair(string codeMatiere, string libelleMatiere)
		{
			return new KeyValuePair<string, string>(codeMatiere, libelleMatiere);
		}

		public static DataBag BuildTimetable(DataBag eleve, DataBag professeur, DataBag professeurSpecialite, IReadOnlyList<Document2> eleves, string codeEtablissement, ProgressReporter horloge)
		{
			// The clock is checked up front because the period year is taken from it later.
			if (horloge == null)
			{
				throw new ArgumentNullException(Resources.Messages.ox());
			}
			// The profile's identity check seeds both lists: its errors become errors and its
			// fallbacks become warnings.
			AccountProfile diplomes = AccountProfile.FromSettings(eleve, codeEtablissement, null, null);
			MessageTemplate identity = diplomes.Identity();
			List<object> errors = new List<object>();
			List<object> warnings = new List<object>();
			foreach (string error in identity.Errors())
			{
				errors.Add(error);
			}
			foreach (string warning in identity.Fallbacks())
			{
				warnings.Add(warning);
			}
			// The value under LO is converted with ToInt. Anything outside 8 to 20 adds an error,
			// including an unconvertible value, which ToInt turns into -1. A missing value or bag
			// skips the check.
			object ageValue = (eleve != null) ? eleve[Resources.Messages.LO()] : null;
			if (ageValue != null)
			{
				int age = TimetableBuilder.ToInt(ageValue);
				if (age < 8 || age > 20)
				{
					errors.Add(TimetableBuilder.DefaultSubtitle());
				}
			}
			// The role comes from the nested ew bag and defaults to ex when the bag or string is
			// absent. A valid identity with role Lp (ignoring case) and a negative PluralPosition
			// adds a warning, not an error.
			string role = eleve?.GetBag(Resources.Messages.ew())?.GetString(Resources.Messages.eX()) ?? Resources.Messages.ex();
			if (identity.IsValid() && string.Equals(role, Resources.Messages.Lp(), StringComparison.OrdinalIgnoreCase) && identity.PluralPosition() < 0)
			{
				warnings.Add(TimetableBuilder.DefaultTitle());
			}
			string category = professeur?.GetString(Resources.Messages.dW()) ?? NameFormatter.DefaultName();
			int year = PeriodMath.ToPeriodIndexFromMeta(horloge);
			List<object> slots = new List<object>();
			// Slots are built only when there are no errors. Each of the twelve SlotLabels becomes
			// an entry whose ID is UJ plus a 1-based index formatted with sg, giving distinct IDs
			// for the lookup in BuildSlots.
			if (errors.Count == 0)
			{
				List<SlotEntry> entries = new List<SlotEntry>();
				int index = 0;
				foreach (KeyValuePair<string, string> pair in TimetableBuilder.SlotLabels)
				{
					index++;
					entries.Add(new SlotEntry
					{
						Id = Resources.Messages.UJ() + index.ToString(Resources.Messages.sg(), CultureInfo.InvariantCulture),
						Title = pair.Key,
						Value = pair.Value
					});
				}
				slots.AddRange(TimetableBuilder.BuildSlots(entries, diplomes, category, year));
				List<SlotEntry> students = new List<SlotEntry>();
				if (eleves != null)
				{
					// At most five documents are taken, skipping rejected ones and those with a
					// blank description or footer. Their IDs use gx plus a running count, and the
					// planner is not called when none qualify.
					foreach (Document2 student in eleves)
					{
						if (students.Count >= 5)
						{
							break;
						}
						if (student.GetScale() != EnrollmentStatus.Rejected)
						{
							string title = student.GetDescription() ?? Resources.Messages.a();
							string value = student.GetFooter() ?? Resources.Messages.a();
							if (value.Trim().Length != 0 && title.Trim().Length != 0)
							{
								students.Add(new SlotEntry
								{
									Id = Resources.Messages.gx() + (students.Count + 1).ToString(Resources.Messages.sg(), CultureInfo.InvariantCulture),
									Title = title,
									Value = value,
									Note = student.GetTarget() ?? Resources.Messages.a()
								});
							}
						}
					}
				}
				if (students.Count > 0)
				{
					slots.AddRange(TimetableBuilder.BuildSlots(students, diplomes, category, year));
				}
			}
			// Names come from the non-rejected documents' non-blank sources, regardless of errors.
			// The four DefaultRemarks stand in when there are none.
			List<string> names = new List<string>();
			if (eleves != null)
			{
				foreach (Document2 student in eleves)
				{
					if (student.GetScale() != EnrollmentStatus.Rejected)
					{
						string source = student.GetSource() ?? Resources.Messages.a();
						if (source.Trim().Length > 0)
						{
							names.Add(source);
						}
					}
				}
			}
			if (names.Count == 0)
			{
				names.AddRange(TimetableBuilder.DefaultRemarks);
			}
			// Only the code and URL of the specialty settings carry over into the setting passed
			// to GroupBuilder.
			ServiceSetting specialite = GroupBuilder.ReadSettings(professeurSpecialite);
			ServiceSetting setting = new ServiceSetting(specialite.GetCode(), Resources.Messages.a(), false, specialite.GetUrl());
			Dictionary<string, ContactRecord> records = new Dictionary<string, ContactRecord>(StringComparer.Ordinal);
			foreach (ContactRecord record in GroupBuilder.BuildGroups(names, Array.Empty<string>(), setting, null))
			{
				// Only Prefixed records with a title are indexed, and a later record with the same
				// title overwrites an earlier one.
				if (record.Kind() == GroupRole.Prefixed && record.Title != null)
				{
					records[record.Title] = record;
				}
			}
			List<object> groups = new List<object>();
			HashSet<string> seen = CollectionHelpers.CreateIgnoreCaseSet();
			foreach (string name in names)
			{
				// Each name is normalized after its whitespace is collapsed. Empty keys, repeats
				// under the ignore-case set, and names without a record are skipped, so each group
				// appears at most once, in name order.
				string key = TextHelpers.Normalize(TextHelpers.CollapseSpaces(name));
				ContactRecord found;
				if (key.Length != 0 && seen.Add(key) && records.TryGetValue(key, out found))
				{
					DataBag group = new DataBag();
					group[Resources.Messages.dY()] = found.Label;
					group[Resources.Messages.dX()] = found.Name();
					group[Resources.Messages.hs()] = found.Email();
					group[Resources.Messages.Qj()] = found.Note;
					string classLabel = TextNormalizer.GetClassLabel(found.Label);
					group[Resources.Messages.fq()] = (classLabel.Length == 0) ? null : classLabel;
					groups.Add(group);
				}
			}
			DataBag result = new DataBag();
			result[Resources.Messages.Uj()] = (errors.Count == 0);
			result[Resources.Messages.JJ()] = errors;
			result[Resources.Messages.GA()] = warnings;
			result[Resources.Messages.UK()] = slots;
			result[Resources.Messages.eW()] = groups;
			return result;
		}

		/// <summary>
		/// Runs every entry through DemandPlanner.PlanPages as a document built by CreateStudent.
		/// It then reads back each entry's advisory using the entry's Id as the key.
		/// </summary>
		private static List<object> BuildSlots(List<SlotEntry> suivis, AccountProfile diplomes, string categorieInterne, int anneeScolaireDebutUtc)
		{
			List<SourceEntry> list = new List<SourceEntry>();
			foreach (SlotEntry entry in suivis)
			{
				list.Add(new SourceEntry(entry.Id, TimetableBuilder.CreateStudent(entry.Id, TextHelpers.NormalizeName(entry.Title), entry.Value, entry.Note)));
			}
			OrderedDictionary2 advisories = DemandPlanner.PlanPages(list, diplomes, null, null, null, anneeScolaireDebutUtc);
			List<object> list2 = new List<object>();
			foreach (SlotEntry entry2 in suivis)
			{
				Advisory advisory = advisories[entry2.Id];
				DataBag bag = new DataBag();
				bag[Resources.Messages.dx()] = entry2.Title;
				bag[Resources.Messages.dX()] = entry2.Value;
				List<string> list3 = new List<string>();
				string text = TextHelpers.NormalizeName(entry2.Title);
				// When normalizing changes the title, for instance by dropping text after a comma,
				// the note records the normalized form through Uk.
				if (!string.Equals(text, entry2.Title.Trim(), StringComparison.Ordinal))
				{
					list3.Add(Localizer.Format(Resources.Messages.Uk(), text));
				}
				// With a source, dv is null, UH is an empty list and the target goes into the
				// note. Otherwise dv takes the prefix, UH takes the advisory tags, and any
				// non-null hint goes into the note.
				if (advisory.HasSource())
				{
					bag[Resources.Messages.dv()] = null;
					bag[Resources.Messages.dW()] = NameFormatter.Format(entry2.Title, entry2.Value, categorieInterne);
					bag[Resources.Messages.UH()] = new List<object>();
					list3.Add(advisory.Target() ?? Resources.Messages.a());
				}
				else
				{
					bag[Resources.Messages.dv()] = advisory.Prefix();
					bag[Resources.Messages.dW()] = NameFormatter.Format(entry2.Title, entry2.Value, categorieInterne);
					List<object> list4 = new List<object>();
					foreach (string value in advisory.Tags)
					{
						list4.Add(value);
					}
					bag[Resources.Messages.UH()] = list4;
					if (advisory.Hint() != null)
					{
						list3.Add(advisory.Hint());
					}
				}
				// Note parts are joined with HI, and a row with no parts gets null.
				bag[Resources.Messages.Qj()] = ((list3.Count > 0) ? string.Join(Resources.Messages.HI(), list3) : null);
				list2.Add(bag);
			}
			return list2;
		}

		/// <summary>
		/// Fills the given uid, prenom in two positions, and nom and sexe in their positions,
		/// marked Present and Valid; every other argument takes an empty or default value.
		/// </summary>
		public static Document2 CreateStudent(string apprenantUid, string nom, string prenom, string sexe)
		{
			return new Document2(apprenantUid, 0, Resources.Messages.a(), prenom, prenom, Resources.Messages.a(), nom, Resources.Messages.a(), sexe, Resources.Messages.a(), Array.Empty<string>(), Resources.Messages.a(), Array.Empty<string>(), Resources.Messages.a(), default(CalendarDate?), DepartureStatus.Present, EnrollmentStatus.Valid, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), null, default(CalendarDate?));
		}

		/// <summary>
		/// Accepts an int, a long or double within int range, or a trimmed invariant integer
		/// string. Doubles round half to even, so 12.5 gives 12 and 13.5 gives 14. Anything else,
		/// including out-of-range numbers, gives -1.
		/// </summary>
		private static int ToInt(object valeur)
		{
			if (valeur is int)
			{
				return (int)valeur;
			}
			long? num = valeur as long?;
			if (num != null)
			{
				long valueOrDefault = num.GetValueOrDefault();
				if (valueOrDefault >= -2147483648L && valueOrDefault <= 2147483647L)
				{
					return (int)valueOrDefault;
				}
			}
			double? num2 = valeur as double?;
			if (num2 != null)
			{
				double valueOrDefault2 = num2.GetValueOrDefault();
				if (valueOrDefault2 >= -2.147483648E+09 && valueOrDefault2 <= 2.147483647E+09)
				{
					return (int)System.Math.Round(valueOrDefault2, MidpointRounding.ToEven);
				}
			}
			string text = valeur as string;
			int result;
			if (text != null && int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
			{
				return result;
			}
			return -1;
		}

		/// <summary>
		/// Twelve fixed title and value pairs, turned into the first block of slots in this order.
		/// </summary>
		public static readonly IReadOnlyList<KeyValuePair<string, string>> SlotLabels = new KeyValuePair<string, string>[]
		{
			TimetableBuilder.Pair(Resources.Messages.UL(), Resources.Messages.Ul()),
			TimetableBuilder.Pair(Resources.Messages.UM(), Resources.Messages.Um()),
			TimetableBuilder.Pair(Resources.Messages.UN(), Resources.Messages.Um()),
			TimetableBuilder.Pair(Resources.Messages.Un(), Resources.Messages.UO()),
			TimetableBuilder.Pair(Resources.Messages.Uo(), Resources.Messages.UP()),
			TimetableBuilder.Pair(Resources.Messages.Up(), Resources.Messages.UQ()),
			TimetableBuilder.Pair(Resources.Messages.Uq(), Resources.Messages.UR()),
			TimetableBuilder.Pair(Resources.Messages.Ur(), Resources.Messages.US()),
			TimetableBuilder.Pair(Resources.Messages.Us(), Resources.Messages.UT()),
			TimetableBuilder.Pair(Resources.Messages.Ut(), Resources.Messages.UU()),
			TimetableBuilder.Pair(Resources.Messages.Uu(), Resources.Messages.UV()),
			TimetableBuilder.Pair(Resources.Messages.Uv(), Resources.Messages.UW())
		};

		public static readonly IReadOnlyList<string> DefaultRemarks = new string[]
		{
			Resources.Messages.Uw(),
			Resources.Messages.UX(),
			Resources.Messages.Ux(),
			Resources.Messages.UY()
		};

		/// <summary>
		/// Working row for BuildSlots: Id keys the advisory lookup, Title and Value feed name
		/// formatting, and Note is passed as CreateStudent's last argument.
		/// </summary>
		private sealed class SlotEntry
		{
			public string Id = Resources.Messages.a();

			public string Title = Resources.Messages.a();

			public string Value = Resources.Messages.a();

			public string Note = Resources.Messages.a();
		}
	}
}
