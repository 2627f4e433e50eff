/*
 * Holds LabeledGroup, a plain generic holder that pairs a label and its member names with a value.
 */
using System.Collections.Generic;

namespace Advisor
{
	internal static class Groups
	{
		internal sealed class LabeledGroup<T>
		{
			public LabeledGroup(string label, IEnumerable<string> members, T value)
			{
				this.Label = label;
				this.Members = members;
				this.Value = value;
			}

			public string Label;

			public IEnumerable<string> Members;

			public T Value;
		}
	}
}
