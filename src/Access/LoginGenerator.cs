/*
 * Turns a name part into a login fragment in a fixed order. The text is normalized and
 * lower-cased, then two replacements are applied and it is split into parts. Characters matched by
 * the strip regex are removed from each part and empty parts are dropped. The parts are joined
 * according to the format, and finally the cleanup and dash regexes run before dashes are trimmed
 * from both ends. The default particle set is loaded once, on first use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Advisor;
using App.Commands;
using ComptesAD.Moteur.Donnees;
using Core;

namespace Access
{
	public static class LoginGenerator
	{
		public static StringSet DefaultSettings
		{
			get
			{
				// The lock ensures that concurrent first calls load the embedded set only once.
				lock (LoginGenerator.SyncRoot)
				{
					if (LoginGenerator.defaultSettings == null)
					{
						LoginGenerator.defaultSettings = DonneesEmbarquees.LoadStringSet();
					}
					return LoginGenerator.defaultSettings;
				}
			}
		}
		public static string Generate(string texte, NamePart nature, LoginFormat format)
		{
			return Generate(texte, nature, format, DefaultSettings);
		}
		public static string Generate(string texte, NamePart nature, LoginFormat format, StringSet particules)
		{
			// The particle set is checked before the text, so a null set throws even when the text
			// is empty.
			if (particules == null)
			{
				throw new ArgumentNullException(Resources.Messages.uU());
			}
			if (string.IsNullOrEmpty(texte))
			{
				return Resources.Messages.a();
			}
			string text = texte;
			// Only nature NamePart.GivenName gets name normalization. It runs before the shared normalization and
			// lower-casing.
			if (nature == NamePart.GivenName)
			{
				text = TextHelpers.NormalizeName(text);
			}
			text = TextNormalizer.Normalize2(text).ToLowerInvariant();
			text = text.Replace(Resources.Messages.uu(), Resources.Messages.a());
			text = text.Replace(Resources.Messages.uV(), Resources.Messages.EF());
			string[] array = SeparatorRegex.Split(text);
			var list = new List<string>();
			string[] array2 = array;
			for (int i = 0; i < array2.Length; i++)
			{
				string text2 = StripRegex.Replace(array2[i], Resources.Messages.a());
				if (text2.Length > 0)
				{
					list.Add(text2);
				}
			}
			if (list.Count == 0)
			{
				return Resources.Messages.a();
			}
			string text3;
			if (format == LoginFormat.Default)
			{
				text3 = string.Join(Resources.Messages.hM(), list);
			}
			else if (format == LoginFormat.B)
			{
				// For surnames the parts are concatenated up to and including the first part that
				// is not a particle. With parts de, la, fontaine, where de and la are particles,
				// the result is delafontaine.
				if (nature == NamePart.Surname)
				{
					StringBuilder stringBuilder = new StringBuilder();
					foreach (string text4 in list)
					{
						stringBuilder.Append(text4);
						if (!particules.Values.Contains(text4))
						{
							break;
						}
					}
					text3 = stringBuilder.ToString();
				}
				else
				{
					// For other name parts only the first part is kept.
					text3 = list[0];
				}
			}
			else
			{
				text3 = string.Join(Resources.Messages.a(), list);
			}
			text3 = CleanupRegex.Replace(text3, Resources.Messages.a());
			text3 = DashRegex.Replace(text3, Resources.Messages.hM());
			// Leading and trailing dashes left after the regex passes are removed.
			return text3.Trim(new char[]
			{
				'-'
			});
		}
		private static StringSet defaultSettings;
		private static readonly Regex SeparatorRegex = new Regex(Resources.Messages.uv(), RegexOptions.CultureInvariant);
		private static readonly Regex StripRegex = new Regex(Resources.Messages.jX(), RegexOptions.CultureInvariant);
		private static readonly Regex CleanupRegex = new Regex(Resources.Messages.uW(), RegexOptions.CultureInvariant);
		private static readonly Regex DashRegex = new Regex(Resources.Messages.ut(), RegexOptions.CultureInvariant);
		private static readonly object SyncRoot = new object();
	}
}
