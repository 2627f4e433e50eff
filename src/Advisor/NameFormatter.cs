/*
 * Fills a name template with two values and returns the result with spaces collapsed. The first
 * value is normalized and the second is space-collapsed. Each value is inserted both as given and
 * upper-cased through four placeholders, and a null or empty template falls back to DefaultName.
 */
using Models;

namespace Advisor
{
	public static class NameFormatter
	{
		public static string DefaultName()
		{
			return Resources.Messages.DefaultNameTemplate();
		}

		public static string FormatRequest(Document2 request, string modele)
		{
			// Passes the request's description as the first value and its footer as the second.
			return Format(request.GetDescription(), request.GetFooter(), modele);
		}

		public static string Format(string first, string second, string modele)
		{
			string template = string.IsNullOrEmpty(modele) ? DefaultName() : modele;
			string firstPart = TextHelpers.NormalizeName(first);
			string secondPart = TextHelpers.CollapseSpaces(second);
			string result = template
				.Replace(Resources.Messages.FirstPlaceholder(), firstPart)
				.Replace(Resources.Messages.FirstUpperPlaceholder(), firstPart.ToUpperInvariant())
				.Replace(Resources.Messages.SecondUpperPlaceholder(), secondPart.ToUpperInvariant())
				.Replace(Resources.Messages.SecondPlaceholder(), secondPart);
			return TextHelpers.CollapseSpaces(result);
		}
	}
}
