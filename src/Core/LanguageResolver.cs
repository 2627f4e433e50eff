using System;
using App.Commands;

namespace Core
{
	/// <summary>
	/// Langue des messages autonomes de l'utilitaire (messages écrits avant que le catalogue ne soit
	/// disponible).
	///
	/// Priorité :
	///   1. valeurs candidates dans l'ordre fourni (dont l'option de la ligne de commande et la
	///      variable d'environnement <c>COMPTESAD_LANGUE</c>) ;
	///   2. paramètres régionaux de l'utilisateur Windows courant ;
	///   3. langue de repli si celle de Windows n'est pas prise en charge.
	/// </summary>
	public static class LanguageResolver
	{
		
		public const string DefaultLanguage = "en";
		

		public const string LanguageVariableName = "COMPTESAD_LANGUE";
		
		/// <summary>
		/// Langue dérivée des paramètres régionaux Windows, en minuscules, ou langue de repli si elle
		/// n'est pas prise en charge.
		/// </summary>
		public static string FromWindowsLanguage(string langueWindows) {
			return !Localizer.IsSupportedLanguage(langueWindows) ? global::Resources.Messages.aFb() : langueWindows.ToLowerInvariant();
		}
		
		/// <summary>
		/// Première langue prise en charge parmi les trois candidates, en minuscules ; à défaut, langue
		/// dérivée des paramètres régionaux Windows.
		/// </summary>
		public static string FirstAvailableLanguage(string langueArgument, string langueVariable, string langueConfiguree, string langueWindows) {
			// The order sets priority: command-line argument, then environment variable, then
			// configured value. The first supported one wins.
			foreach (string candidate in new[] { langueArgument, langueVariable, langueConfiguree })
				if (Localizer.IsSupportedLanguage(candidate)) return candidate.ToLowerInvariant();
			return FromWindowsLanguage(langueWindows);
		}
		
		/// <summary>
		/// Extraction de la langue de la ligne de commande (option préfixée par <c>-</c> ou <c>/</c>, valeur
		/// après <c>:</c> ou dans l'argument suivant) ; renvoie <c>null</c> si elle est absente.
		/// </summary>
		public static string FindLanguageArgument(global::System.Collections.Generic.IReadOnlyList<string> args) {
			for (int x = 0; x < args.Count; x++) {
				string argument = args[x];
				// Skips single-character arguments and those not starting with '-' or '/'.
				if (argument.Length < 2 || argument[0] != '-' && argument[0] != '/') continue;
				string option = argument.Substring(1);
				int separator = option.IndexOf(':');
				// A colon at index 0 doesn't count as a separator, so "-:x" is compared as a whole
				// option name. "/name:" returns an empty string.
				if (separator > 0) {
					if (string.Equals(option.Substring(0, separator), global::Resources.Messages.HT(), StringComparison.OrdinalIgnoreCase)) return option.Substring(separator + 1);
				} else if (string.Equals(option, global::Resources.Messages.HT(), StringComparison.OrdinalIgnoreCase)) {
					// An option given last with no value yields null. Otherwise the next argument
					// is taken verbatim, even if it is another option. Only the first occurrence
					// counts.
					if (x + 1 >= args.Count) return null;
					return args[x + 1];
				}
			}
			return null;
		}
		
	}
}
