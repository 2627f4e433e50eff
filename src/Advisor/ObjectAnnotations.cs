/*
 * Attaches one ComputationResult to a Catalog instance through a ConditionalWeakTable, so the
 * result lives only as long as its catalog. Lookup returns null for a null or unregistered
 * catalog.
 */
using System.Runtime.CompilerServices;
using App.Accounts;

namespace Advisor
{
	internal static class ObjectAnnotations
	{
		/// <summary>
		/// ConditionalWeakTable.Add throws if the catalog already has a result, so each catalog can
		/// be registered once.
		/// </summary>
		internal static void Register(Catalog document, ComputationResult extraction)
		{
			ObjectAnnotations.Results.Add(document, extraction);
		}

		internal static ComputationResult Lookup(Catalog document)
		{
			ComputationResult result;
			if (document == null || !ObjectAnnotations.Results.TryGetValue(document, out result))
			{
				return null;
			}
			return result;
		}

		private static readonly ConditionalWeakTable<Catalog, ComputationResult> Results = new ConditionalWeakTable<Catalog, ComputationResult>();
	}
}
