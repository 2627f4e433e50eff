/*
 * Builds a flat, mutable report record from RootSettings in one pass. Most strings are trimmed
 * copies of settings values, and two labels get fallbacks when blank. Phone is chosen by
 * ResolveKind from the cache's visibility and label.
 */
using System;
using Access;
using Models;

namespace Advisor
{
	internal sealed class ReportModel
	{
		public static ReportModel Create(RootSettings settings)
		{
			// A null name, or one made only of whitespace, is replaced by Uf. The prefix below
			// falls back to UG the same way, while Address gets no fallback.
			string text = settings.Labels.Name ?? Resources.Messages.a();
			bool flag = text.Trim().Length == 0;
			if (flag)
			{
				text = Resources.Messages.Uf();
			}
			string text2 = settings.Labels.Prefix ?? Resources.Messages.a();
			bool flag2 = text2.Trim().Length == 0;
			if (flag2)
			{
				text2 = Resources.Messages.UG();
			}
			// IsActive is true for every Wrapper.Inner state except Inactive, and Status holds the
			// same visibility that ResolveKind reads again.
			return new ReportModel
			{
				Surname = TextUtilities.TrimValue(settings.Cache.GetIdentifier()),
				GivenName = TextUtilities.TrimValue(settings.Cache.GetDescription()),
				Email = TextUtilities.TrimValue(settings.Cache.GetReference()),
				Status = settings.Cache.GetKind(),
				Phone = ReportModel.ResolveKind(settings),
				IsDisabled = settings.Cache.IsSecret(),
				IsTransferred = settings.Security.IsActive(),
				Address = (settings.Labels.Suffix ?? Resources.Messages.a()),
				Nationality = text,
				Group = text2,
				Track = settings.Items.Option,
				IsBoarder = settings.Names.IsEnabled,
				Regime = settings.Names.Level,
				Level = TextUtilities.TrimValue(settings.Extended.Title),
				Sex = TextUtilities.TrimValue(settings.Extended.Description),
				BirthPlace = TextUtilities.TrimValue(settings.Extended.Owner),
				Guardian = TextUtilities.TrimValue(settings.Extended.Code),
				IsExempt = settings.Extended.IsVisible,
				Timetable = settings.Extended.Rank,
				Rank = settings.Limits.MaxCount,
				IsRepeating = settings.Limits.IsStrict,
				Remarks = TextUtilities.TrimValue(settings.Connection.UpnSuffix),
				IsActive = (settings.Wrapper.Inner != ActivityState.Inactive)
			};
		}

		/// <summary>
		/// Hidden yields a() without reading the label. Internal keeps the trimmed label only if it
		/// already contains Ld; otherwise the whole label is replaced by Ld. Every other visibility
		/// keeps the label, or uses gl when the label is empty. For example, Internal with a label
		/// lacking Ld returns just Ld.
		/// </summary>
		internal static string ResolveKind(RootSettings settings)
		{
			ContactVisibility visibility = settings.Cache.GetKind();
			if (visibility == ContactVisibility.Hidden)
			{
				return Resources.Messages.a();
			}
			string text = TextUtilities.TrimValue(settings.Cache.GetLabel());
			if (visibility == ContactVisibility.Internal)
			{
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
