/*
 * Holds an enabled flag and a read-only list of ExpectedValueAssertion items, both fixed at
 * construction, and writes them as one JSON object through Serializable2.Write.
 */
using System.Collections.Generic;
using Core;

namespace ActiveDirectorySync
{
	public sealed class ConstraintList : Serializable2
	{
		public ConstraintList(bool enabled, IReadOnlyList<ExpectedValueAssertion> items)
		{
			this.enabled = enabled;
			this.items = items;
		}

		public bool Enabled()
		{
			return enabled;
		}

		public IReadOnlyList<ExpectedValueAssertion> Items()
		{
			return items;
		}

		/// <summary>
		/// Emits the flag under ds, then the items under JJ, inside a single object.
		/// </summary>
		public void Write(JsonWriter writer, bool compact)
		{
			writer.BeginObject();
			writer.WriteName(Resources.Messages.ds()).Write(this.Enabled());
			writer.WriteName(Resources.Messages.JJ()).Write<ExpectedValueAssertion>(this.Items());
			writer.EndContainer();
		}

		private readonly bool enabled;

		private readonly IReadOnlyList<ExpectedValueAssertion> items;
	}
}
