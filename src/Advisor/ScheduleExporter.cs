/*
 * Produces DataBag records for a submission and computes field-level differences between two
 * dossier lists. Export writes JSON text with JsonWriter and parses it back. FindChanges compares
 * dossiers by their serialized form, so two values count as equal exactly when their JSON text
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ActiveDirectorySync;
using App.Accounts;
using Core;

namespace Advisor
{
	public static class ScheduleExporter
	{
		public static DataBag Export(Submission much, TimeRange ver, IReadOnlyList<AdjustmentEntry> rej, bool pain, string motifBlocage)
		{
			StringBuilder stringBuilder = new StringBuilder();
			JsonWriter writer = new JsonWriter(stringBuilder, false);
			writer.BeginObject();
			// The submission writes its own members into the open object first. The extra members
			// follow, and null changes become an empty array.
			much.SerializeFields(writer);
			writer.WriteName(Resources.Messages.Ex()).Write<Dossier>(much.Links());
			writer.WriteName(Resources.Messages.Ig()).Write(ver);
			writer.WriteName(Resources.Messages.EX()).Write<AdjustmentEntry>(rej ?? Array.Empty<AdjustmentEntry>());
			writer.WriteName(Resources.Messages.IH()).Write(pain);
			writer.WriteName(Resources.Messages.Ih()).WriteString(motifBlocage);
			writer.EndContainer();
			return Json.ParseObject(stringBuilder.ToString());
		}

		public static IReadOnlyList<AdjustmentEntry> FindChanges(IReadOnlyList<Dossier> entrees, IReadOnlyList<Dossier> sorties)
		{
			// Inputs are indexed by their DescribeSource key. Empty keys are skipped, and the
			// first dossier with a given key wins.
			Dictionary<string, DataBag> dictionary = new Dictionary<string, DataBag>(StringComparer.Ordinal);
			foreach (Dossier entree in entrees ?? Array.Empty<Dossier>())
			{
				string key = Calculator.DescribeSource(entree);
				if (key.Length > 0 && !dictionary.ContainsKey(key))
				{
					dictionary[key] = Json.ParseObject(Json.Serialize(entree, false));
				}
			}
			List<AdjustmentEntry> list = new List<AdjustmentEntry>();
			foreach (Dossier sortie in sorties ?? Array.Empty<Dossier>())
			{
				string sortieKey = Calculator.DescribeSource(sortie);
				DataBag before;
				// Outputs with an empty or unmatched key produce nothing, and inputs without an
				// output are never reported. Each compared field whose serialized text differs
				// ordinally yields one entry with the identifier, the field name, and the old and
				// new values.
				if (sortieKey.Length != 0 && dictionary.TryGetValue(sortieKey, out before))
				{
					DataBag after = Json.ParseObject(Json.Serialize(sortie, false));
					foreach (string text in ScheduleExporter.ComparedFields)
					{
						object oldValue = before[text];
						object newValue = after[text];
						if (!string.Equals(Json.Serialize(oldValue, false), Json.Serialize(newValue, false), StringComparison.Ordinal))
						{
							list.Add(new AdjustmentEntry(sortie.Identifier, text, oldValue, newValue));
						}
					}
				}
			}
			return list;
		}

		private static readonly string[] ComparedFields = new string[]
		{
			Resources.Messages.EY(),
			Resources.Messages.EZ(),
			Resources.Messages.Ep(),
			Resources.Messages.EM(),
			Resources.Messages.En(),
			Resources.Messages.nU(),
			Resources.Messages.Ug(),
			Resources.Messages.UH(),
			Resources.Messages.Uh(),
			Resources.Messages.eA()
		};
	}
}
