using System;
using System.Collections.Generic;
using Models;

namespace Core
{
    /// <summary>
    /// The run's event summary: one JSON object a line, appended and written to disk at once.
    /// ReportInfo reads it back.
    /// </summary>
    public sealed class BlobWriter : IDisposable
    {
        private ByteSink sink;

        public BlobWriter(FileSystem fileSystem, string path)
        {
            sink = fileSystem.OpenAppend(path);
        }

        public void Write(Individual entry)
        {
            if (sink is null)
                throw new ObjectDisposedException(nameof(BlobWriter));
            sink.Append(TextBytes.Utf8NoBom.GetBytes(Json.Serialize(entry, false) + "\n"), true);
        }

        public void Dispose()
        {
            sink?.Dispose();
            sink = null;
        }

        /// <summary>The events of a summary file; lines that do not parse are skipped.</summary>
        public static IEnumerable<Individual> LoadRecords(FileSystem fileSystem, string path)
        {
            List<Individual> records = new List<Individual>();
            foreach (string line in TextBytes.SplitLines(fileSystem.ReadAllBytes(path)))
            {
                Individual record;
                try
                {
                    record = Individual.Parse(line);
                }
                catch (Exception)
                {
                    continue;
                }
                if (record != null)
                    records.Add(record);
            }
            return records;
        }
    }
}
