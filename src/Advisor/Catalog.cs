using System;
using System.Collections.Generic;
using Core;

namespace App.Columns
{
	/// <summary>
	/// The private state of a computed plan (PlanBuilder.BuildResult): the adjustments it was
	/// computed with, its tallies and counts. A Submission carries it as Access; it is never
	/// written, and Submission.Read leaves it null.
	/// </summary>
	public sealed class Catalog
	{
		private readonly Advisor.CookieData data;

		private readonly Dictionary<string, int> namedCounts;

		private readonly Dictionary<string, int> indexedCounts;

		private readonly string[] locals;

		private readonly string[] sources;

		private readonly DataBag scope;

		private readonly HashSet<string> extraLogins;

		private readonly int localCount;

		private readonly int paramCount;

		private readonly int flags;

		private readonly DateTimeOffset computedAt;

		public Catalog(Advisor.CookieData data, Dictionary<string, int> namedCounts, Dictionary<string, int> indexedCounts, string[] locals, string[] sources, DataBag scope, HashSet<string> extraLogins, int localCount, int paramCount, int flags, DateTimeOffset computedAt)
		{
			this.data = data;
			this.namedCounts = namedCounts;
			this.indexedCounts = indexedCounts;
			this.locals = locals;
			this.sources = sources;
			this.scope = scope;
			this.extraLogins = extraLogins;
			this.localCount = localCount;
			this.paramCount = paramCount;
			this.flags = flags;
			this.computedAt = computedAt;
		}

		public Advisor.CookieData GetData() => data;
	}
}
