/*
 * Holds the settings used to build account login names: the account name, primary and fallback
 * login formats, name length, naming mode, suffix index, reserved names, UPN suffix, group names,
 * an optional validity date and a template parsed from the name. The main constructor clamps and
 * normalizes every value, and the other constructors and factories only map their sources onto it.
 * FromAccount reads typed root settings. FromSettings reads a loose DataBag with fallbacks.
 * WithGroups copies a profile with new groups or validity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Advisor;
using App.Commands;
using Core;
using Models;

namespace Access
{
	public sealed class AccountProfile
	{
		private readonly string accountName;
		private readonly LoginFormat primaryType;
		private readonly LoginFormat fallbackType;
		private readonly int nameLength;
		private readonly NamingMode nameMode;
		private readonly int suffixIndex;
		private readonly HashSet<string> reservedNames;
		private readonly string upnSuffix;
		private readonly IReadOnlyList<string> groupNames;
		private readonly CalendarDate? validity;
		private readonly MessageTemplate identity;

		public string AccountName => this.accountName;

		public LoginFormat PrimaryType() => this.primaryType;

		public LoginFormat FallbackType() => this.fallbackType;

		public int NameLength() => this.nameLength;

		public NamingMode NameMode() => this.nameMode;

		public int SuffixIndex() => this.suffixIndex;

		/// <summary>
		/// Returns the profile's own set object rather than a copy.
		/// </summary>
		public HashSet<string> ReservedNames() => this.reservedNames;

		public string UpnSuffix => this.upnSuffix;

		public IReadOnlyList<string> GroupNames() => this.groupNames;

		public CalendarDate? Validity() => this.validity;

		public MessageTemplate Identity() => this.identity;

		/// <summary>
		/// A null name is replaced by the uw() message text before the template is parsed from it,
		/// so Identity always comes from a non-null name.
		/// </summary>
		public AccountProfile(string nomCompte, LoginFormat typePrincipal, LoginFormat typeSecours, int longueur, NamingMode modeNom, int indexSuffixe, IEnumerable<string> reserves, string suffixeUpn, IEnumerable<string> samGroupes, CalendarDate? validite)
		{
			this.accountName = (nomCompte ?? Resources.Messages.uw());
			this.primaryType = typePrincipal;
			this.fallbackType = typeSecours;
			// Length is clamped to the range 2 to 20, so 25 becomes 20 and 0 becomes 2.
			if (longueur > 20)
			{
				longueur = 20;
			}
			if (longueur < 2)
			{
				longueur = 2;
			}
			this.nameLength = longueur;
			this.nameMode = modeNom;
			// A suffix index outside 0 to 99 falls back to 2, so both -1 and 150 give 2.
			this.suffixIndex = ((indexSuffixe < 0 || indexSuffixe > 99) ? 2 : indexSuffixe);
			this.reservedNames = CollectionHelpers.CreateIgnoreCaseSet();
			if (reserves != null)
			{
				// Each reserved entry is normalized with NormalizeUpper, and entries that are
				// empty afterwards are dropped.
				foreach (string text in reserves)
				{
					string text2 = TextHelpers.NormalizeUpper(text);
					if (text2.Length > 0)
					{
						this.ReservedNames().Add(text2);
					}
				}
			}
			this.upnSuffix = suffixeUpn;
			IReadOnlyList<string> groupes;
			if (samGroupes != null)
			{
				// The groups are copied into a new list, so later changes to the caller's sequence
				// do not reach the profile.
				groupes = new List<string>(samGroupes);
			}
			else
			{
				groupes = Array.Empty<string>();
			}
			this.groupNames = groupes;
			this.validity = validite;
			this.identity = MessageTemplate.Parse(this.AccountName);
		}
		public AccountProfile(ItemSettings reglages, string suffixeUpn) : this(reglages, suffixeUpn, null, null)
		{
		}
		/// <summary>
		/// Label supplies the name, PrimaryId and SecondaryId the two formats, Limit the length,
		/// Scope.Target and Scope.Count the mode and suffix index, and Tags the reserved names.
		/// </summary>
		public AccountProfile(ItemSettings reglages, string suffixeUpn, IEnumerable<string> samGroupes, CalendarDate? validite) : this(reglages.Label, reglages.PrimaryId, reglages.SecondaryId, reglages.Limit, reglages.Scope.Target, reglages.Scope.Count, reglages.Tags, suffixeUpn, samGroupes, validite)
		{
		}
		public static AccountProfile FromAccount(RootSettings reglages, IEnumerable<string> samGroupes = null, CalendarDate? validite = null)
		{
			return new AccountProfile(reglages.Items, reglages.Connection.UpnSuffix, samGroupes, validite);
		}
		/// <summary>
		/// Explicit arguments win over stored values. A null bag is read as an empty one. If a
		/// nested bag under dv() exists, the profile fields come from it instead of the top level.
		/// UPN suffix order: argument, then top-level iv(), then iv() inside the eV() bag, then
		/// iv() in the nested bag. Groups and validity check the top level first and then the
		/// nested bag.
		/// </summary>
		public static AccountProfile FromSettings(DataBag donnees, string suffixeUpn, IEnumerable<string> samGroupes, CalendarDate? validite)
		{
			DataBag s = (donnees != null) ? donnees : new DataBag();
			DataBag s2 = s;
			if (suffixeUpn == null)
			{
				suffixeUpn = s.GetString(Resources.Messages.iv());
			}
			IEnumerable<string> samGroupes2 = samGroupes;
			if (samGroupes == null)
			{
				if (!s.Contains(Resources.Messages.uX()))
				{
					samGroupes2 = null;
				}
				else
				{
					samGroupes2 = s.GetStrings(Resources.Messages.uX());
				}
			}
			IEnumerable<string> enumerable = samGroupes2;
			if (validite == null)
			{
				validite = CalendarDate.TryParse(s.GetString(Resources.Messages.ux()));
			}
			DataBag s3 = s.GetBag(Resources.Messages.dv());
			if (s3 != null)
			{
				s2 = s3;
				if (suffixeUpn == null)
				{
					DataBag s4 = s.GetBag(Resources.Messages.eV());
					suffixeUpn = ((s4 != null) ? s4.GetString(Resources.Messages.iv()) : null);
				}
				if (suffixeUpn == null)
				{
					suffixeUpn = s3.GetString(Resources.Messages.iv());
				}
				if (enumerable == null)
				{
					enumerable = (s3.Contains(Resources.Messages.uX()) ? s3.GetStrings(Resources.Messages.uX()) : null);
				}
				if (validite == null)
				{
					validite = CalendarDate.TryParse(s3.GetString(Resources.Messages.ux()));
				}
			}
			// The name is taken only when the key exists and its value is non-null, and it is
			// turned into text through ToText. Otherwise the uw() message text is used.
			string text = (s2.Contains(Resources.Messages.Li()) && s2[Resources.Messages.Li()] != null) ? ToText(s2[Resources.Messages.Li()]) : Resources.Messages.uw();
			// A missing or unknown primary type gives the enum default. The fallback type defaults
			// to LoginFormat.a.
			LoginFormat valueOrDefault = AccountProfile.ParseType(s2.GetString(Resources.Messages.Lk())).GetValueOrDefault();
			LoginFormat valueOrDefault2 = AccountProfile.ParseType(s2.GetString(Resources.Messages.LL())).GetValueOrDefault(LoginFormat.a);
			// Missing or unreadable length defaults to 20, and the constructor then clamps the
			// value.
			int num = AccountProfile.ToInt(s2[Resources.Messages.LO()], 20);
			DataBag s5 = s2.GetBag(Resources.Messages.ew());
			// Mode is NamingMode.Extend only when the setting equals Lp, ignoring case. Otherwise it is NamingMode.A.
			NamingMode q = string.Equals((s5 != null) ? s5.GetString(Resources.Messages.eX()) : null, Resources.Messages.Lp(), StringComparison.OrdinalIgnoreCase) ? NamingMode.Extend : NamingMode.A;
			// With no eV-style sub-bag under ew(), ToInt receives null and the suffix index is 2.
			int num2 = AccountProfile.ToInt((s5 == null) ? null : s5[Resources.Messages.eY()], 2);
			// A single string value is wrapped as a one-element list. Any other value is read as a
			// string list.
			string text2 = s2[Resources.Messages.LU()] as string;
			IEnumerable<string> enumerable2 = (text2 != null) ? new string[]
			{
				text2
			} : s2.GetStrings(Resources.Messages.LU());
			return new AccountProfile(text, valueOrDefault, valueOrDefault2, num, q, num2, enumerable2, suffixeUpn, enumerable, validite);
		}
		/// <summary>
		/// Builds a new profile from this one's fields. A null group list keeps the current groups
		/// and a null date keeps the current validity. Reserved names pass through the constructor
		/// again and land in a new set.
		/// </summary>
		public AccountProfile WithGroups(IEnumerable<string> samGroupes, CalendarDate? validite)
		{
			string nom = this.AccountName;
			LoginFormat typePrincipal = this.PrimaryType();
			LoginFormat typeSecours = this.FallbackType();
			int longueur = this.NameLength();
			NamingMode modeNom = this.NameMode();
			int indexSuffixe = this.SuffixIndex();
			HashSet<string> reserves = this.ReservedNames();
			string suffixeUpn = this.UpnSuffix;
			IEnumerable<string> groupes = samGroupes;
			if (groupes == null)
			{
				groupes = this.GroupNames();
			}
			return new AccountProfile(nom, typePrincipal, typeSecours, longueur, modeNom, indexSuffixe, reserves, suffixeUpn, groupes, ((validite == null) ? this.Validity() : validite) ?? this.Validity());
		}
		/// <summary>
		/// Strings are returned unchanged. Other values are converted with the invariant culture,
		/// and the a() message text is used if the conversion yields null.
		/// </summary>
		private static string ToText(object v)
		{
			string text = v as string;
			string result;
			if (text == null)
			{
				string text2 = Convert.ToString(v, CultureInfo.InvariantCulture);
				result = ((text2 != null) ? text2 : Resources.Messages.a());
			}
			else
			{
				result = text;
			}
			return result;
		}
		/// <summary>
		/// Compares the value, ignoring case, with the label of each code in LabelsForLowerP and
		/// returns the first match. Null input or no match gives null.
		/// </summary>
		private static LoginFormat? ParseType(string valeur)
		{
			if (valeur == null)
			{
				return null;
			}
			IReadOnlyList<LoginFormat> types = EnumLabels.LabelsForLowerP.AllCodes;
			for (int i = 0; i < types.Count; i++)
			{
				LoginFormat type = types[i];
				if (string.Equals(EnumLabels.LabelsForLowerP.GetText(type), valeur, StringComparison.OrdinalIgnoreCase))
				{
					return type;
				}
			}
			return null;
		}
		/// <summary>
		/// Accepts int, long or double values within int range, and trimmed strings parsed with the
		/// invariant culture. Doubles round half to even, so 2.5 gives 2 and 3.5 gives 4. An
		/// out-of-range long such as 3000000000 is not a string, so it returns the default.
		/// </summary>
		private static int ToInt(object valeur, int defaut)
		{
			if (valeur is int)
			{
				return (int)valeur;
			}
			if (valeur is long)
			{
				long num = (long)valeur;
				if (num >= -2147483648L && num <= 2147483647L)
				{
					return (int)num;
				}
			}
			if (valeur is double)
			{
				double num3 = (double)valeur;
				if (num3 >= -2.147483648E+09 && num3 <= 2.147483647E+09)
				{
					return (int)Math.Round(num3, MidpointRounding.ToEven);
				}
			}
			string text;
			int result;
			if ((text = (valeur as string)) != null && int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
			{
				return result;
			}
			return defaut;
		}
	}
}
