using System;
using System.Globalization;

namespace Core
{
	/// <summary>
	/// Sérialisation et analyse des instants avec fuseau (<c>DateTimeOffset</c>) et des dates sans partie
	/// horaire, en culture invariante.
	/// </summary>
	public static class DateTimeFormatting
	{
		
		/// <summary>
		/// Sérialise un instant, selon le format choisi par <paramref name="utc" />.
		/// </summary>
		public static string Format(System.DateTimeOffset valeur, bool utc) {
			// utc only picks the format; the instant is not converted, so any offset is the one
			// valeur carries. The non-UTC format is the same resource CalendarDate.ToString uses.
			if (!utc) return valeur.ToString(global::Resources.Messages.qy(), global::System.Globalization.CultureInfo.InvariantCulture);
			return valeur.ToString(global::Resources.Messages.aFd(), global::System.Globalization.CultureInfo.InvariantCulture);
		}
		
		/// <summary>Sérialise une date de jour.</summary>
		public static string FormatCalendarDate(CalendarDate valeur) { return valeur.ToDateTime().ToString(global::Resources.Messages.aFE(), global::System.Globalization.CultureInfo.InvariantCulture);
		}
		
		/// <summary>
		/// Parse un instant selon les formats attendus, puis en supposant l'heure locale ; retourne
		/// <c>null</c> si absent ou invalide.
		/// </summary>
		public static global::System.Nullable<System.DateTimeOffset> TryParseDateTimeOffset(string texte) {
			if (string.IsNullOrEmpty(texte)) return null;
			// Both formats are tried first without assuming anything about the offset. The
			// local-time fallback runs only when neither matches.
			var formats = new[] { global::Resources.Messages.aFe(), global::Resources.Messages.aFF() };
			if (System.DateTimeOffset.TryParseExact(texte, formats, global::System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out System.DateTimeOffset instant)) return instant;
			// For text matched here, AssumeLocal applies the machine's local offset at that
			// moment, so the result depends on the host's time zone.
			if (System.DateTimeOffset.TryParseExact(
				texte, global::Resources.Messages.aFf(), global::System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out System.DateTimeOffset instantLocal
			)) return instantLocal;
			return null;
		}
		
		/// <summary>Parse un instant ; lève <c>FormatException</c> si absent ou invalide.</summary>
		public static global::System.DateTimeOffset ParseDateTimeOffset(string texte) {
			var resultat = TryParseDateTimeOffset(texte);
			// Null is reported with a substitute text so the message never concatenates a null.
			if (!resultat.HasValue) throw new global::System.FormatException(global::Resources.Messages.aFG() + (texte ?? global::Resources.Messages.aFD()));
			return resultat.Value;
		}
	}
}
