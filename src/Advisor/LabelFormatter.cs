/*
 * Static helpers over this class's own PlanMode and JobType enums. Two are predicates, and two
 * turn a kind or a level number into translated text through Localizer.
 */
using System.Globalization;
using Access;
using App.Commands;

namespace Advisor
{
	public static class LabelFormatter
	{
		// Its own two kinds, not Access.PlanMode and Access.JobType: these members are in no label map.
		public enum PlanMode
		{
			General,
			Professional,
			Adapted
		}

		public enum JobType
		{
			Refused,
			Reserved
		}

		/// <summary>
		/// True for every mode except Adapted. For Adapted it is true only when the job type is
		/// neither Refused nor Reserved, which no defined JobType member satisfies.
		/// </summary>
		public static bool IsRestricted(PlanMode access, JobType avisParents)
		{
			return access != PlanMode.Adapted || (avisParents != JobType.Refused && avisParents != JobType.Reserved);
		}

		public static bool IsPrimaryKind(PlanMode from)
		{
			return from == PlanMode.General || from == PlanMode.Professional;
		}

		public static string DescribeKind(PlanMode brevet)
		{
			switch (brevet)
			{
			case PlanMode.General:
				return Localizer.Translate(Resources.Messages.UD());
			case PlanMode.Professional:
				return Localizer.Translate(Resources.Messages.Ud());
			case PlanMode.Adapted:
				return Localizer.Translate(Resources.Messages.UE());
			default:
				return Localizer.Translate(Resources.Messages.Ue());
			}
		}

		/// <summary>
		/// Ranks of 4 and above give null. Lower ranks, negatives included, are formatted
		/// invariantly into the UF template; for example, 2 fills UF with "2".
		/// </summary>
		public static string FormatLevel(int rang)
		{
			if (rang >= 4)
			{
				return null;
			}
			return Localizer.Format(Resources.Messages.UF(), rang.ToString(CultureInfo.InvariantCulture));
		}
	}
}
