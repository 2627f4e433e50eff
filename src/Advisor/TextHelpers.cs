/*
 * String helpers shared by the advisor code: null-tolerant trimming, truncation and whitespace
 * collapsing built on WhitespacePattern, plus two wrappers that choose a TextNormalizer mode.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using App.Commands;

namespace Advisor
{
	internal static class TextHelpers
	{
		/// <summary>
		/// Keeps only the text before the first comma, replaces each whitespace-pattern match with
		/// EF, and trims. Null or empty input gives a().
		/// </summary>
		internal static string NormalizeName(string prenom)
		{
			if (string.IsNullOrEmpty(prenom))
			{
				return Resources.Messages.a();
			}
			string text = prenom;
			int num = text.IndexOf(',');
			if (num >= 0)
			{
				text = text.Substring(0, num);
			}
			return TextHelpers.WhitespacePattern.Replace(text, Resources.Messages.EF()).Trim();
		}

		/// <summary>
		/// Trims, clamps a negative length to 0, then cuts and trims the end again: "abcd efg" with
		/// length 5 becomes "abcd " and then "abcd".
		/// </summary>
		internal static string Truncate(string texte, int longueur)
		{
			if (texte == null)
			{
				return Resources.Messages.a();
			}
			string text = texte.Trim();
			if (longueur < 0)
			{
				longueur = 0;
			}
			if (text.Length > longueur)
			{
				text = text.Substring(0, longueur).TrimEnd(new char[0]);
			}
			return text;
		}

		internal static string Normalize(string texte)
		{
			return TextNormalizer.NormalizeWithMode(texte, ViewMode.Tree);
		}

		internal static string NormalizeUpper(string texte)
		{
			return TextNormalizer.NormalizeWithMode(texte, ViewMode.Table);
		}

		internal static string CollapseSpaces(string texte)
		{
			if (texte != null)
			{
				return TextHelpers.WhitespacePattern.Replace(texte, Resources.Messages.EF()).Trim();
			}
			return Resources.Messages.a();
		}

		internal static string FormatInt(int valeur)
		{
			return valeur.ToString(CultureInfo.InvariantCulture);
		}

		internal const int MaxNameLength = 20;

		internal const int MaxTextLength = 64;

		internal const char Sentinel = '\u0001';

		internal static readonly Regex WhitespacePattern = new Regex(Resources.Messages.RD(), RegexOptions.CultureInvariant);
	}
}
