using System;

namespace Core
{
	/// <summary>
	/// Utilitaires sur les chemins du système de fichiers.
	/// </summary>
	public static class PathHelper
	{
		
		/// <summary>
		/// Contrôle minimal d'un nom/chemin venant d'un appelant : vrai s'il contient un caractère interdit par
		/// Windows (<c>&lt; &gt; " | ? *</c> et caractères de contrôle &lt; U+0020).
		/// </summary>
		public static bool IsInvalidPath(string path) {
			// Null counts as valid here; callers still get Path.Combine's own behaviour for null.
			if (path == null) return false;
			foreach (var character in path)
				if (character < ' ' || character == '"' || character == '<' || character == '>' || character == '|' || character == '*' || character == '?')
					return true;
			return false;
		}
		
		/// <summary>Combine deux fragments de chemin, y compris lorsqu'ils contiennent des caractères refusés par <c>Path.Combine</c>.</summary>
		public static string CombinePaths(string first, string second) {
			// Path.Combine on .NET Framework throws on these characters, so such parts are joined
			// by hand. Only trailing separators of first are trimmed and second is appended as is,
			// e.g. "a\" + "b?" gives "a\b?".
			return IsInvalidPath(first) || IsInvalidPath(second) ? first.TrimEnd('\\', '/') + global::System.IO.Path.DirectorySeparatorChar + second : global::System.IO.Path.Combine(first, second); }
		
		/// <summary>Dernier segment d'un chemin (après le dernier séparateur '\' ou '/'), les séparateurs
		/// finaux étant ignorés.</summary>
		public static string GetLastSegment(string path) {
			// Example: "C:\dir\sub\" gives "sub"; a path with no separator comes back whole; "\\"
			// gives "".
			string trimmed = path.TrimEnd('\\', '/');
			int index = trimmed.LastIndexOfAny(
				new[] { '\\', '/' }
			);
			return index >= 0 ? trimmed.Substring(index + 1) : trimmed;
		}
		
	}
}
