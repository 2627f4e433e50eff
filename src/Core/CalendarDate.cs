using System;
using System.Globalization;

namespace Core
{
	/// <summary>
	/// Date sans partie horaire. Séparée de <see cref="System.DateTime" /> pour éviter toute conversion de
	/// fuseau lors de la sérialisation et de la désérialisation.
	/// </summary>
	public readonly struct CalendarDate : IEquatable<CalendarDate>, IComparable<CalendarDate>
	{
		
		/// <summary>Année de la date.</summary>
		private readonly int _Annee;
		
		/// <summary>Mois de la date (1 à 12).</summary>
		private readonly int _Mois;
		
		/// <summary>Jour de la date (1 à 31, selon le mois).</summary>
		private readonly int _Jour;
		
		/// <summary>
		/// default(CalendarDate) holds zeros and bypasses the constructor check, so ToDateTime,
		/// ToString and AddDays2 throw ArgumentOutOfRangeException on it.
		/// </summary>
		public int Year { get { return this._Annee; } }
		public int Month { get { return this._Mois; } }
		public int Day { get { return this._Jour; } }
		/// <summary>
		/// Through DateTime, the year must be 1 to 9999, and the day must exist in that month and
		/// year.
		/// </summary>
		public CalendarDate(int annee, int mois, int jour) {
			// Validation : la combinaison doit donner une date réelle (lève ArgumentOutOfRangeException sinon)
			new System.DateTime(annee, mois, jour);
			this._Annee = annee;
			this._Mois = mois;
			this._Jour = jour;
		}
		
		/// <summary>
		/// Takes the date components as stored; Kind is ignored and nothing is converted.
		/// </summary>
		public static CalendarDate FromDateTime(System.DateTime p) { return new CalendarDate(p.Year, p.Month, p.Day); }
		
		/// <summary>
		/// Uses the date on the offset's own clock, not the UTC date.
		/// </summary>
		public static CalendarDate FromDateTimeOffset(System.DateTimeOffset p) { return new CalendarDate(p.Year, p.Month, p.Day); }
		
		/// <summary>Parse une date ; retourne <c>null</c> si le format n'est pas respecté
		/// (ni conversion de fuseau).</summary>
		public static global::System.Nullable<CalendarDate> TryParse(string texte) {
			// The length and dash positions are checked before the exact parse.
			if (texte == null || texte.Length != 10 || texte[4] != '-' || texte[7] != '-') return null;
			if (!global::System.DateTime.TryParseExact(
				texte, global::Resources.Messages.qy(), global::System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out System.DateTime d
			)) return null;
			return new CalendarDate(d.Year, d.Month, d.Day);
		}
		
		/// <summary>Parse une date ; lève <c>FormatException</c> si invalide (ni conversion
		/// de fuseau).</summary>
		public static CalendarDate Parse(string texte) {
			var resultat = TryParse(texte);
			if (!resultat.HasValue) throw new global::System.FormatException(global::Resources.Messages.aFc() + (texte ?? global::Resources.Messages.aFD()));
			return resultat.Value;
		}
		
		public System.DateTime ToDateTime() { return new System.DateTime(this.Year, this.Month, this.Day); }
		public CalendarDate AddDays2(int jours) { return FromDateTime(this.ToDateTime().AddDays(jours)); }
		/// <summary>
		/// Negative when autre is earlier: one day later gives 1, one day earlier gives -1. Whole
		/// dates make the cast exact.
		/// </summary>
		public int DaysUntil(CalendarDate autre) { return (int)(autre.ToDateTime() - this.ToDateTime()).TotalDays; }
		
		/// <summary>Représentation canonique de la date (format de sérialisation).</summary>
		public override string ToString() { return this.ToDateTime().ToString(global::Resources.Messages.qy(), System.Globalization.CultureInfo.InvariantCulture); }
		public bool Equals(CalendarDate autre) { return this.Year == autre.Year && this.Month == autre.Month && this.Day == autre.Day; }
		public override bool Equals(object obj) { if (obj is CalendarDate) { var autreDate = (CalendarDate)obj; return this.Equals(autreDate); } else return false; }
		/// <summary>
		/// Packs the date as Y*10000+M*100+D, e.g. Y=12, M=3, D=5 gives 120305. The largest value,
		/// 99991231, fits an int, and the packing preserves chronological order.
		/// </summary>
		public override int GetHashCode() { return this.Year * 10000 + this.Month * 100 + this.Day; }
		/// <summary>
		/// Ordering relies on the GetHashCode packing; changing one changes the other.
		/// </summary>
		public int CompareTo(CalendarDate autre) { return this.GetHashCode().CompareTo(autre.GetHashCode()); }
		public static bool operator == (CalendarDate gauche, CalendarDate droite) { return gauche.Equals(droite); }
		public static bool operator != (CalendarDate gauche, CalendarDate droite) { return !gauche.Equals(droite); }
		public static bool operator   < (CalendarDate gauche, CalendarDate droite) { return gauche.CompareTo(droite) < 0; }
		public static bool operator   > (CalendarDate gauche, CalendarDate droite) { return gauche.CompareTo(droite) > 0; }
		public static bool operator  <= (CalendarDate gauche, CalendarDate droite) { return gauche.CompareTo(droite) <= 0; }
		public static bool operator  >= (CalendarDate gauche, CalendarDate droite) { return gauche.CompareTo(droite) >= 0; }
	}
}
