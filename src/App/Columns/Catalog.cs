using System;
using System.Collections.Generic;
using Core;

namespace App.Columns
{
	/// <summary>
	/// The private state of a computed plan (PlanBuilder.BuildResult): the adjustments it was
	/// computed with. A Submission carries it as Access; it is never written, and
	/// Submission.Read leaves it null.
	/// </summary>
	public sealed class Catalog
	{
		private readonly Advisor.CookieData data;

		/// <summary>The plan's tallies, counts, scope and time are given too; nothing reads them.</summary>
		public Catalog(Advisor.CookieData data, Dictionary<string, int> namedCounts, Dictionary<string, int> indexedCounts, string[] locals, string[] sources, DataBag scope, HashSet<string> extraLogins, int localCount, int paramCount, int flags, DateTimeOffset computedAt)
		{
			this.data = data;
		}

		public Advisor.CookieData GetData() => data;
	}
}
