/*
 * Represents one CSV row of eight string columns. The static Columns array gives the header names,
 * Values lists the fields in the same order, and CsvFormatter joins or splits whole lines.
 * FromLine parses a line and passes the fields to FromValues, which maps them by position.
 */
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Columns
{
	public sealed class ColumnSet
	{
		/// <summary>
		/// This order must match Values and the indexes in FromValues, because columns are matched
		/// only by position.
		/// </summary>
		public static readonly string[] Columns = new string[]
		{
			Messages.Wu(),
			Messages.WV(),
			Messages.wD(),
			Messages.wd(),
			Messages.wE(),
			Messages.we(),
			Messages.wF(),
			Messages.wf()
		};

		public static string ToHeaderLine()
		{
			return CsvFormatter.JoinFields(ColumnSet.Columns);
		}

		public string Id()
		{
			return this.id;
		}

		public string Name()
		{
			return this.name;
		}

		public string Role()
		{
			return this.role;
		}

		public string Team()
		{
			return this.team;
		}

		public string Region()
		{
			return this.region;
		}

		public string Start()
		{
			return this.start;
		}

		public string End()
		{
			return this.end;
		}

		public string Notes()
		{
			return this.notes;
		}

		public ColumnSet(string id, string name, string role, string team, string region, string start, string end, string notes)
		{
			this.id = id;
			this.name = name;
			this.role = role;
			this.team = team;
			this.region = region;
			this.start = start;
			this.end = end;
			this.notes = notes;
		}

		private readonly string id;

		private readonly string name;

		private readonly string role;

		private readonly string team;

		private readonly string region;

		private readonly string start;

		private readonly string end;

		private readonly string notes;

		public string[] Values()
		{
			return new string[]
			{
				this.Id(),
				this.Name(),
				this.Role(),
				this.Team(),
				this.Region(),
				this.Start(),
				this.End(),
				this.Notes()
			};
		}

		public string Line()
		{
			return CsvFormatter.JoinFields(this.Values());
		}

		public static ColumnSet FromValues(string[] values)
		{
			// Any field count other than eight, for example a line split into seven or nine
			// fields, gives null instead of a partial row.
			if (values.Length != ColumnSet.Columns.Length)
			{
				return null;
			}
			return new ColumnSet(values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7]);
		}

		public static ColumnSet FromLine(string line)
		{
			// A null result from FromValues passes straight through, so callers must check for
			// null.
			return ColumnSet.FromValues(CsvFormatter.ParseLine(line));
		}
	}
}
