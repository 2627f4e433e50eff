/*
 * Immutable pair of long values, start and end, taken in constructor order and written as a JSON
 * object under the aly and alZ names.
 */
using Core;

namespace ActiveDirectorySync
{
	public sealed class TimeRange : Serializable2
	{
		public TimeRange(long ancienneValeur, long nouvelleValeur)
		{
			start = ancienneValeur;
			end = nouvelleValeur;
		}

		public long Start()
		{
			return start;
		}

		public long End()
		{
			return end;
		}

		public void Write(JsonWriter writer, bool compact)
		{
			writer.BeginObject();
			writer.WriteName(Resources.Messages.aly()).Write(this.Start());
			writer.WriteName(Resources.Messages.alZ()).Write(this.End());
			writer.EndContainer();
		}

		private readonly long start;

		private readonly long end;
	}
}
