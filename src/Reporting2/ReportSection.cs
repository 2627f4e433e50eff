using System.Collections.Generic;
using Core;
using Messages = Resources.Messages;

namespace Reporting2
{
    /// <summary>Un lot de fiches : son dossier, sa date, son nombre de fiches et ses classes.</summary>
    public sealed class ReportSection : Serializable2
    {
        private readonly string title;
        private readonly CalendarDate date;
        private readonly int count;
        private readonly IReadOnlyList<string> labels;
        private readonly int age;
        private readonly bool readable;

        public ReportSection(string title, CalendarDate date, int count, IReadOnlyList<string> labels, int age, bool readable)
        {
            this.title = title;
            this.date = date;
            this.count = count;
            this.labels = labels;
            this.age = age;
            this.readable = readable;
        }

        /// <summary>The lot's folder name.</summary>
        public string Title() => title;

        public CalendarDate Date() => date;

        /// <summary>Number of fiches.</summary>
        public int Count() => count;

        /// <summary>The classes, in name order.</summary>
        public IReadOnlyList<string> Labels() => labels;

        /// <summary>Age of the lot in days.</summary>
        public int Limit() => age;

        /// <summary>The passwords can be read, so the lot can be printed.</summary>
        public bool Readable() => readable;

        public void Write(JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Messages.fh()).WriteString(title);
            writer.WriteName(Messages.fl()).Write(labels);
            writer.WriteName(Messages.fi()).Write(count);
            writer.WriteName(Messages.fI()).Write(readable);
            writer.WriteName(Messages.CleDate()).Write(date);
            writer.EndContainer();
        }
    }
}
