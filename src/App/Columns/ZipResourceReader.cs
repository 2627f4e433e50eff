using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace App.Columns
{
    /// <summary>
    /// The parts of a workbook package (a zip), read as text. Part names ignore case and a leading
    /// '/', as OPC part names do.
    /// </summary>
    internal sealed class ZipResourceReader
    {
        private readonly Dictionary<string, ZipArchiveEntry> entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Throws InvalidDataException when the data is no zip.</summary>
        public ZipResourceReader(byte[] data)
        {
            ZipArchive archive = new ZipArchive(new MemoryStream(data, false), ZipArchiveMode.Read);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                entries.TryAdd(entry.FullName, entry);
            }
        }

        private static string Normalize(string path)
        {
            return path.StartsWith("/", StringComparison.Ordinal) ? path.Substring(1) : path;
        }

        public bool HasEntry(string path)
        {
            return entries.ContainsKey(Normalize(path));
        }

        /// <summary>The part as text (UTF-8 unless a byte order mark says otherwise), or null when absent.</summary>
        public string ReadText(string path)
        {
            if (!entries.TryGetValue(Normalize(path), out ZipArchiveEntry entry))
            {
                return null;
            }
            byte[] content = ZipEntryReader.ReadEntry(entry, ImportHelpers.MaxFileBytes) ?? throw new DocumentFormatException(path);
            using (StreamReader reader = new StreamReader(new MemoryStream(content), new UTF8Encoding(false), true))
            {
                return reader.ReadToEnd();
            }
        }

        public string ReadRequiredText(string path)
        {
            return ReadText(path) ?? throw new DocumentFormatException(path);
        }
    }
}
