using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using App.Accounts;
using Core;

namespace App.Columns
{
    /// <summary>
    /// Reads a delimited text file (CSV and the like) into a one-table document: the encoding is
    /// taken from the byte order mark or guessed, the separator is the one most lines use.
    /// </summary>
    internal static class TextFileLoader
    {
        private static readonly char[] Separators = { ';', '\t', ',', '|' };

        /// <summary>
        /// The reporter is kept for this path (DocumentReader); reading the text needs no clock.
        /// </summary>
        public static Document LoadTable(byte[] bytes, string fileName, ProgressReporter reporter)
        {
            Encoding encoding;
            string text;
            if (ImportHelpers.StartsWithSignature(bytes, ImportHelpers.Utf8BomSignature))
            {
                encoding = Encoding.UTF8;
                text = encoding.GetString(bytes, 3, bytes.Length - 3);
            }
            else if (ImportHelpers.StartsWithSignature(bytes, ImportHelpers.Utf16LeBomSignature))
            {
                encoding = Encoding.Unicode;
                text = encoding.GetString(bytes, 2, bytes.Length - 2);
            }
            else if (ImportHelpers.StartsWithSignature(bytes, ImportHelpers.Utf16BeBomSignature))
            {
                encoding = Encoding.BigEndianUnicode;
                text = encoding.GetString(bytes, 2, bytes.Length - 2);
            }
            else
            {
                try
                {
                    encoding = Encodings.Utf8Strict;
                    text = encoding.GetString(bytes);
                }
                catch (DecoderFallbackException)
                {
                    encoding = Encodings.Windows1252();
                    text = encoding.GetString(bytes);
                }
            }
            // A NUL character means a binary file.
            if (text.IndexOf('\0') >= 0)
            {
                throw ImportHelpers.CreateUnreadableError();
            }

            List<string> records = SplitRecords(text);
            while (records.Count > 0 && records[records.Count - 1].Trim().Length == 0)
            {
                records.RemoveAt(records.Count - 1);
            }
            if (records.Count == 0)
            {
                throw ImportHelpers.CreateUnreadableError();
            }
            char separator = ChooseSeparator(records);
            List<string[]> rows = new List<string[]>();
            int widest = 0;
            foreach (string record in records)
            {
                // A blank line stays as an empty row, so row numbers remain line numbers.
                string[] cells = record.Trim().Length == 0 ? Array.Empty<string>() : SplitFields(record, separator);
                widest = Math.Max(widest, cells.Length);
                ImportHelpers.ValidateLimits(rows.Count + 1, widest);
                rows.Add(cells);
            }
            string name = Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
            if (name.Trim().Length == 0)
            {
                name = Resources.Messages.wM() + "1";
            }
            return new Document(Access.SourceFormat.Simplified, encoding.WebName, separator.ToString(), new[] { new Table(name, rows) }, false, Marker.Empty, Array.Empty<LineBlock>());
        }

        /// <summary>Splits the text into records at line ends that stand outside double quotes.</summary>
        private static List<string> SplitRecords(string text)
        {
            List<string> records = new List<string>();
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (!quoted && (c == '\r' || c == '\n'))
                {
                    records.Add(text.Substring(start, i - start));
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }
                    start = i + 1;
                }
            }
            if (start < text.Length)
            {
                records.Add(text.Substring(start));
            }
            return records;
        }

        /// <summary>The separator found (outside quotes) in the most of the first 20 non-blank records; ';' when none.</summary>
        private static char ChooseSeparator(List<string> records)
        {
            int[] counts = new int[Separators.Length];
            int seen = 0;
            foreach (string record in records)
            {
                if (record.Trim().Length == 0)
                {
                    continue;
                }
                if (++seen > 20)
                {
                    break;
                }
                bool[] found = new bool[Separators.Length];
                bool quoted = false;
                foreach (char c in record)
                {
                    if (c == '"')
                    {
                        quoted = !quoted;
                    }
                    else if (!quoted && Array.IndexOf(Separators, c) is int index && index >= 0)
                    {
                        found[index] = true;
                    }
                }
                for (int i = 0; i < found.Length; i++)
                {
                    counts[i] += found[i] ? 1 : 0;
                }
            }
            int best = 0;
            for (int i = 1; i < counts.Length; i++)
            {
                if (counts[i] > counts[best])
                {
                    best = i;
                }
            }
            return Separators[best];
        }

        /// <summary>The fields of a record, with RFC 4180 quoting ("" inside quotes is one quote).</summary>
        private static string[] SplitFields(string record, char separator)
        {
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < record.Length; i++)
            {
                char c = record[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < record.Length && record[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        field.Append(c);
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == separator)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            fields.Add(field.ToString());
            return fields.ToArray();
        }
    }
}
