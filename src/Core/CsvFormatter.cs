using System;
using System.Text;

namespace Core
{
	/// <summary>
	/// Échappement et découpage des champs d'une ligne de texte :
	/// <list type="bullet">
	///   <item><description>champs joints par <c>;</c> (séparateur) ;</description></item>
	///   <item><description>un champ contenant <c>;</c>, <c>"</c> ou un retour à la ligne est placé entre
	///   guillemets, les <c>"</c> intérieurs étant doublés ;</description></item>
	///   <item><description>un champ débutant par <c>=</c>, <c>+</c>, <c>-</c>, <c>@</c>, tabulation ou retour
	///   chariot est préfixé (protection contre l'injection de formules dans les tableurs).</description></item>
	/// </list>
	/// </summary>
	public static class CsvFormatter
	{
		
		/// <summary>Escapes a single value (protects formulas, quotes it when needed).</summary>
		public static string EscapeField(string valeur) {
			// Null and empty give the same output.
			if (string.IsNullOrEmpty(valeur)) return global::Resources.Messages.a();
			string escaped = valeur;
			char first = escaped[0];
			// Only the original first character is tested. The prefix is added before quoting, so
			// it ends up inside the quotes.
			if (first == '=' || first == '+' || first == '-' || first == '@' || first == '\t' || first == '\r')
				escaped = global::Resources.Messages.uu() + escaped; // protection contre l'injection de formules
			// A value starting with '\r' is both prefixed and quoted.
			if (escaped.IndexOf(';') >= 0 || escaped.IndexOf('"') >= 0 || escaped.IndexOf('\r') >= 0 || escaped.IndexOf('\n') >= 0)
				escaped = global::Resources.Messages.gn() + escaped.Replace(global::Resources.Messages.gn(), global::Resources.Messages.aAf()) + global::Resources.Messages.gn();
			return escaped;
		}
		
		/// <summary>Joins escaped values with <c>;</c>.</summary>
		public static string JoinFields(global::System.Collections.Generic.IReadOnlyList<string> valeurs) {
			var builder = new System.Text.StringBuilder();
			for (int x = 0; x < valeurs.Count; x++) {
				if (x > 0) builder.Append(';');
				builder.Append(EscapeField(valeurs[x]));
			}
			return builder.ToString();
		}
		
		/// <summary>Splits a line into its values, removing the formula protection prefix.</summary>
		public static string[] ParseLine(string line) {
			string[] fields = SplitLine(line);
			for (int x = 0; x < fields.Length; x++) {
				string field = fields[x];
				// Any field of two or more characters that starts with an apostrophe followed by a
				// character from that set loses the apostrophe, whether or not EscapeField added
				// it.
				if (field.Length >= 2 && field[0] == '\'' && global::Resources.Messages.aFC().IndexOf(field[1]) >= 0)
					fields[x] = field.Substring(1); // retire le préfixe de protection contre les formules
			}
			return fields;
		}
		
		/// <summary>Splits a line into its values, un-doubling quotes inside quoted values.</summary>
		public static string[] SplitLine(string line) {
			// A quote opens quoting only at the start of a field; later quotes are kept literally.
			// Text after a closing quote is appended. An unclosed quote takes in the rest of the
			// line, separators included.
			var fields = new System.Collections.Generic.List<string>();
			var current = new System.Text.StringBuilder();
			bool inQuotes = false; // dans un texte entre guillemets ?
			for (int x = 0; x < line.Length; x++) {
				char character = line[x];
				if (inQuotes) {
					if (character == '"') {
						if (x + 1 < line.Length && line[x + 1] == '"') {
							current.Append('"');
							x++;
						} else inQuotes = false;
					} else current.Append(character);
				} else if (character == '"' && current.Length == 0) inQuotes = true;
				else if (character == ';') {
					fields.Add(current.ToString());
					current.Clear();
				} else current.Append(character);
			}
			// The last field is always added, so n separators give n+1 fields; an empty line gives
			// one empty field.
			fields.Add(current.ToString());
			return fields.ToArray();
		}
		
	}
}
