using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Columns
{
    /// <summary>
    /// Reads a workbook (.xlsx package or .xls compound file) on the client and turns its sheets
    /// into the body of a RecordSection: one tab-separated text per sheet.
    /// </summary>
    public static class SpreadsheetReader
    {
        private static readonly string[] Extensions = { ".xlsx", ".xlsm", ".xls" };

        public static bool IsSupportedExtension(string fileName)
        {
            string extension = Path.GetExtension(fileName ?? string.Empty);
            foreach (string supported in Extensions)
            {
                if (string.Equals(extension, supported, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A zip holding the package's content types part.</summary>
        internal static bool IsWorkbookPackage(byte[] data)
        {
            if (!ImportHelpers.StartsWithSignature(data, ImportHelpers.ZipSignature))
            {
                return false;
            }
            try
            {
                return new ZipResourceReader(data).HasEntry(Messages.xp());
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        public static ServiceException CreateFormattedError(string message)
        {
            return new ServiceException(Messages.xr(), message, 200, null);
        }

        /// <summary>
        /// The request body for the file: its sheets as named tab-separated sections, or the raw
        /// file body when the content is no workbook.
        /// </summary>
        public static DataBag BuildResultRow(byte[] data, string fileName, long size)
        {
            if (data == null || data.Length == 0)
            {
                throw ImportHelpers.CreateUnreadableError();
            }
            List<object> sections = new List<object>();
            try
            {
                using (TimeoutScope.Begin(TimeoutScope.DefaultTimeout))
                {
                    PackageIndex index;
                    if (IsWorkbookPackage(data))
                    {
                        index = PackageReader.ReadWorkbook(new ZipResourceReader(data));
                    }
                    else if (ImportHelpers.StartsWithSignature(data, ImportHelpers.OleSignature))
                    {
                        index = BiffReader.OpenWorkbook(new CompoundFileReader(data));
                    }
                    else
                    {
                        DataBag raw = new DataBag();
                        raw[Messages.eh()] = Messages.Wk();
                        raw[Messages.IW()] = fileName;
                        raw[Messages.ff()] = size;
                        raw[Messages.aTX()] = Convert.ToBase64String(data);
                        return raw;
                    }
                    bool anyRow = false;
                    foreach (string name in index.Names)
                    {
                        if (!index.Lookup.TryGetValue(name, out CellGrid grid))
                        {
                            continue;
                        }
                        StringBuilder text = new StringBuilder();
                        foreach (string[] row in grid.BuildRows(false).Item1)
                        {
                            for (int i = 0; i < row.Length; i++)
                            {
                                text.Append(i == 0 ? string.Empty : "\t").Append(row[i].Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '));
                            }
                            text.Append('\n');
                            anyRow = true;
                        }
                        DataBag section = new DataBag();
                        section[Messages.SectionTitleKey()] = name;
                        section[Messages.SectionTextKey()] = text.ToString();
                        sections.Add(section);
                    }
                    if (!anyRow)
                    {
                        throw ImportHelpers.CreateUnreadableError();
                    }
                }
            }
            catch (Exception exception) when (exception is DocumentFormatException || exception is FormatException || exception is ArgumentException
                || exception is RegexMatchTimeoutException || exception is InvalidDataException)
            {
                throw CreateFormattedError(exception.Message);
            }
            DataBag body = new DataBag();
            body[Messages.eh()] = Messages.RecordSectionKind();
            body[Messages.SectionsKey()] = sections;
            return body;
        }
    }
}
