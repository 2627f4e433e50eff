using System;
using Access;
using Models;

namespace Advisor
{
	internal sealed class ReportModel
	{
		/// <summary>
		/// Flattens settings into one report row. Nationality and group labels that are missing or
		/// whitespace-only are replaced by fixed defaults. The other text fields pass through
		/// TrimValue.
		/// </summary>
		public static ReportModel Create(RootSettings settings)
		{
			string text = settings.Labels().Nationality() ?? Resources.Messages.a();
			bool flag = text.Trim().Length == 0;
			if (flag)
			{
				text = Resources.Messages.Uf();
			}
			string text2 = settings.Labels().Group() ?? Resources.Messages.a();
			bool flag2 = text2.Trim().Length == 0;
			if (flag2)
			{
				text2 = Resources.Messages.UG();
			}
			// Phone is not read directly but goes through ResolveKind's visibility rules. IsActive
			// is true for every state except Inactive.
			return new ReportModel
			{
				Surname = TextUtilities.TrimValue(settings.Cache().Surname()),
				GivenName = TextUtilities.TrimValue(settings.Cache().GivenName()),
				Email = TextUtilities.TrimValue(settings.Cache().Email()),
				Status = settings.Cache().Visibility(),
				Phone = ReportModel.ResolveKind(settings),
				IsDisabled = settings.Cache().IsDisabled(),
				IsTransferred = settings.Security().IsTransferred(),
				Address = (settings.Labels().Address() ?? Resources.Messages.a()),
				Nationality = text,
				Group = text2,
				Track = settings.Items().Track(),
				IsBoarder = settings.Names().IsBoarder(),
				Regime = settings.Names().Regime(),
				Level = TextUtilities.TrimValue(settings.Extended().Level()),
				Sex = TextUtilities.TrimValue(settings.Extended().Sex()),
				BirthPlace = TextUtilities.TrimValue(settings.Extended().BirthPlace()),
				Guardian = TextUtilities.TrimValue(settings.Extended().Guardian()),
				IsExempt = settings.Extended().IsExempt(),
				Timetable = settings.Extended().Timetable(),
				Rank = settings.Limits().Rank(),
				IsRepeating = settings.Limits().IsRepeating(),
				Remarks = TextUtilities.TrimValue(settings.Connection().Remarks()),
				IsActive = (settings.Wrapper().State() != ActivityState.Inactive)
			};
		}

		/// <summary>
		/// The phone shown depends on visibility. Hidden gives the shared default text. Internal
		/// forces a fixed marker unless the phone already contains it. Any other visibility
		/// replaces an empty phone with a placeholder.
		/// </summary>
		internal static string ResolveKind(RootSettings settings)
		{
			ContactVisibility visibility = settings.Cache().Visibility();
			if (visibility == ContactVisibility.Hidden)
			{
				return Resources.Messages.a();
			}
			string text = TextUtilities.TrimValue(settings.Cache().Phone());
			if (visibility == ContactVisibility.Internal)
			{
				// This is an ordinal substring test, so a phone that already contains the marker
				// is returned unchanged.
				bool flag = text.IndexOf(Resources.Messages.Ld(), StringComparison.Ordinal) < 0;
				if (flag)
				{
					text = Resources.Messages.Ld();
				}
				return text;
			}
			bool flag2 = text.Length == 0;
			if (flag2)
			{
				text = Resources.Messages.gl();
			}
			return text;
		}

		public string Surname = Resources.Messages.a();

		public string GivenName = Resources.Messages.a();

		public string Email = Resources.Messages.a();

		public string Phone = Resources.Messages.a();

		public string Address = Resources.Messages.a();

		public string Nationality = Resources.Messages.a();

		public string Group = Resources.Messages.a();

		public string Level = Resources.Messages.a();

		public string Sex = Resources.Messages.a();

		public string BirthPlace = Resources.Messages.a();

		public string Guardian = Resources.Messages.a();

		public string Remarks = Resources.Messages.a();

		public ContactVisibility Status;

		public bool IsDisabled;

		public bool IsTransferred;

		public RenamePolicy Track;

		public bool IsBoarder;

		public NamingLevel Regime;

		public bool IsExempt;

		public HomeFolderPolicy Timetable;

		public int Rank;

		public bool IsRepeating;

		public bool IsActive;
	}
}
