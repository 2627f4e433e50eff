using System;
using System.IO;
using System.IO.Compression;

namespace App.Columns
{
    /// <summary>Reads the first entry of a zip archive (a zipped export).</summary>
    internal static class ZipEntryReader
    {
        /// <summary>
        /// A zip without entries or that cannot be read is unreadable; an entry larger than
        /// maxBytes, declared or read, is over the size limit.
        /// </summary>
        public static byte[] ExtractFirstEntry(byte[] data, long maxBytes)
        {
            try
            {
                using (ZipArchive archive = new ZipArchive(new MemoryStream(data, false), ZipArchiveMode.Read))
                {
                    if (archive.Entries.Count == 0)
                    {
                        throw ImportHelpers.CreateUnreadableError();
                    }
                    return ReadEntry(archive.Entries[0], maxBytes) ?? throw ImportHelpers.CreateDefaultError();
                }
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is NotSupportedException || exception is IOException)
            {
                throw ImportHelpers.CreateUnreadableError();
            }
        }

        /// <summary>The entry's bytes; null when it is larger than maxBytes, declared or read.</summary>
        public static byte[] ReadEntry(ZipArchiveEntry entry, long maxBytes)
        {
            if (entry.Length > maxBytes)
            {
                return null;
            }
            using (Stream stream = entry.Open())
            using (MemoryStream content = new MemoryStream())
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    content.Write(buffer, 0, read);
                    if (content.Length > maxBytes)
                    {
                        return null;
                    }
                }
                return content.ToArray();
            }
        }
    }
}
