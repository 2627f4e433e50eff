// App.Columns.cs
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Advisor;
using Resources;

namespace App.Columns
{
    /// <summary>
    /// Reads a zipped spreadsheet package into a PackageIndex. ReadWorkbook drives every other
    /// method here, pulling in the content-type list, shared strings, number formats, workbook
    /// entries and relationships, then each sheet through ReadSheet. All state is local to a call
    /// except the static arrays and regexes, which are built once and then only read.
    /// </summary>
    internal static class PackageReader
    {


        /// <summary>
        /// Namespace values accepted for the workbook part; ReadWorkbookEntries throws
        /// DocumentFormatException after its scan when the declared namespace is not one of them.
        /// </summary>
        private static readonly string[] SupportedNamespaces =
                       [
                           Messages.acC(),
                           Messages.acc(),
                           Messages.acD(),
                           Messages.acd()
                        ];

        /// <summary>
        /// Relationship types that NormalizeSheetType maps to the kind Messages.aCD(), the only
        /// kind ReadWorkbook sends through ReadSheet.
        /// </summary>
        private static readonly string[] WorksheetTypes =
            [
                Messages.acE(),
                Messages.ace()
            ];

        private const string ContentTypesNamespace = "http://schemas.openxmlformats.org/package/2006/content-types";
        private const string ChartsheetRelationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/chartsheet";
        private const string DialogsheetRelationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/dialogsheet";
        private const string MacrosheetRelationship = "http://schemas.microsoft.com/office/2006/relationships/xlMacrosheet";

        /// <summary>
        /// The patterns are built once when the class is initialised and reused by every call.
        /// ExtractText uses the first four, ReadSharedStrings the next two, ReadWorkbook the
        /// relative-prefix one, and ReadSheet the last three.
        /// </summary>
        private static readonly Regex PlainTextPattern = TextUtilities.CreateRegex(Messages.acF(), RegexOptions.None);
        private static readonly Regex TextEndPattern = TextUtilities.CreateRegex(Messages.acf(), RegexOptions.None);
        private static readonly Regex RichTextPattern = TextUtilities.CreateRegex(Messages.acG(), RegexOptions.None);
        private static readonly Regex TextRunPattern = TextUtilities.CreateRegex(Messages.acg(), RegexOptions.None);
        private static readonly Regex ItemCleanupPattern = TextUtilities.CreateRegex(Messages.acH(), RegexOptions.None);
        private static readonly Regex ItemSeparatorPattern = TextUtilities.CreateRegex(Messages.ach(), RegexOptions.None);
        private static readonly Regex RelativePrefixPattern = TextUtilities.CreateRegex(Messages.acI(), RegexOptions.None);
        private static readonly Regex RowSeparatorPattern = TextUtilities.CreateRegex(Messages.aci(), RegexOptions.None);
        private static readonly Regex CellSeparatorPattern = TextUtilities.CreateRegex(Messages.acJ(), RegexOptions.None);
        private static readonly Regex CellReferencePattern = TextUtilities.CreateRegex(Messages.acj(), RegexOptions.None);



        #region       === Structure des fichiers ===
        //               Cette section regroupe le code permettant de prendre connaissance de l'arborescence d'un fichier Open XML (*.xlsx)


        private static string ClassifyContentType(string contentType)
        {
            // Sorts a content-type string into one of five kind values that ReadContentTypes
            // compares against. Null and any unlisted content type give null, so that part is not
            // collected at all and no error is raised.
            if (contentType == null)
            {
                return null;
            }
            // Five content types share the kind Messages.abV(), which ReadContentTypes routes into
            // WorksheetTargets.
            if (contentType == Messages.abP() || contentType == Messages.abq() || contentType == Messages.abp()
                || contentType == Messages.abQ() || contentType == Messages.abR())
            {
                return Messages.abV();
            }
            if (contentType == Messages.abr() || contentType == Messages.abs())
            {
                return Messages.abv();
            }
            if (contentType == Messages.abt() || contentType == Messages.abU())
            {
                return Messages.aBB();
            }
            if (contentType == Messages.abS() || contentType == Messages.abT())
            {
                return Messages.abW();
            }
            if (contentType == Messages.abu())
            {
                return Messages.abw();
            }
            return null;
        }

        /// <summary>
        /// Builds the lists of part names per kind from the content-types XML. A null document
        /// returns empty lists without any namespace check, and ReadWorkbook then raises its own
        /// error unless its fallback entry exists.
        /// </summary>
        private static SheetTargets ReadContentTypes(string xml)
        {
            SheetTargets targets = new SheetTargets();
            if (xml == null)
            {
                return targets;
            }
            // Stays null unless the tag matching Messages.abx() is seen, and is compared with
            // Messages.aCa() only after the loop.
            string documentNamespace = null;
            MatchCollection matches = TextUtilities.LineStartPattern.Matches(xml);
            Dictionary<string, string> attributes;
            string tag;

            foreach (Match match in matches)
            {
                attributes = TextUtilities.ParseTagAttributes(match.Value, false, false);
                // The tag name goes through a cached regex replacement before it is compared, so
                // every comparison below acts on the rewritten name.
                tag = TextUtilities.GetCachedRegex(Messages.abX()).Replace(attributes[Messages.ng()], Messages.ZF());
                if (tag == Messages.abx())
                {
                    Match prefix = TextUtilities.GetCachedRegex(Messages.aby()).Match(attributes[Messages.ng()]);
                    // The namespace attribute name is Messages.abZ() followed by the prefix
                    // captured from the tag name, or by Messages.a() when the capture fails.
                    documentNamespace = TextUtilities.GetValueOrNull(attributes, Messages.abZ() + (prefix.Success ? prefix.Groups[1].Value : Messages.a()));
                }
                else if (tag == Messages.abY())
                {
                    string name = TextUtilities.GetValueOrNull(attributes, Messages.abz());
                    string kind = ClassifyContentType(TextUtilities.GetValueOrNull(attributes, Messages.aCA()));
                    if (kind == Messages.abV())
                    {
                        // A part without the name attribute is still recorded, under
                        // Messages.EL(), so the list keeps one entry per classified content-type
                        // tag.
                        targets.WorksheetTargets.Add(name ?? Messages.EL());
                    }
                    else if (kind == Messages.abv())
                    {
                        targets.ChartsheetTargets.Add(name ?? Messages.EL());
                    }
                    else if (kind == Messages.aBB())
                    {
                        targets.DialogsheetTargets.Add(name ?? Messages.EL());
                    }
                    else if (kind == Messages.abW())
                    {
                        targets.MacrosheetTargets.Add(name ?? Messages.EL());
                    }
                    else if (kind == Messages.abw())
                    {
                        targets.OtherTargets.Add(name ?? Messages.EL());
                    }
                }
            }
            // The check runs after every entry has been collected, so a wrong namespace discards
            // the whole result rather than part of it.
            if (documentNamespace != Messages.aCa())
            {
                throw new DocumentFormatException(Messages.aCB() + documentNamespace);
            }
            return targets;
        }

        /// <summary>
        /// An argument starting with '/' is treated as absolute and returned without that
        /// character. Otherwise the base's last segment is dropped unless basePath ends with
        /// Messages.sd(). Each segment of path is then applied: Messages.uB() pops one segment but
        /// never below an empty list, Messages.jW() is skipped, and anything else is appended.
        /// </summary>
        private static string ResolvePath(string path, string basePath)
        {
            if (path.Length > 0 && path[0] == '/')
            {
                return path.Substring(1);
            }
            List<string> segments = new List<string>(basePath.Split(['/']));
            if (!basePath.EndsWith(Messages.sd(), StringComparison.Ordinal))
            {
                segments.RemoveAt(segments.Count - 1);
            }
            string[] parts = path.Split(['/']);
            foreach (string part in parts)
            {
                if (part == Messages.uB())
                {
                    if (segments.Count > 0)
                    {
                        segments.RemoveAt(segments.Count - 1);
                    }
                }
                else if (part != Messages.jW())
                {
                    segments.Add(part);
                }
            }
            return string.Join(Messages.sd(), segments);
        }

        /// <summary>
        /// Maps relationship ids to their type and unescaped target, keyed with ordinal comparison.
        /// Only tags whose name equals Messages.aCb() count. A repeated id keeps the last entry,
        /// and a missing id is stored under Messages.EL(). A null document gives an empty map,
        /// which leaves ReadWorkbook using numbered sheet paths.
        /// </summary>
        static Dictionary<string, RelationshipEntry> ReadRelationships(string xml, string basePath)
        {
            Dictionary<string, RelationshipEntry> entries = new Dictionary<string, RelationshipEntry>(StringComparer.Ordinal);
            if (xml == null)
            {
                return entries;
            }
            foreach (Match match in TextUtilities.LineStartPattern.Matches(xml))
            {
                Dictionary<string, string> attributes = TextUtilities.ParseTagAttributes(match.Value, false, false);
                if (attributes[Messages.ng()] != Messages.aCb())
                {
                    continue;
                }
                RelationshipEntry entry = new RelationshipEntry();
                entry.Type = TextUtilities.GetValueOrNull(attributes, Messages.qC());
                entry.Path = TextUtilities.Unescape(TextUtilities.GetValueOrNull(attributes, Messages.aCC()), false);
                entries[TextUtilities.GetValueOrNull(attributes, Messages.aCc()) ?? Messages.EL()] = entry;
            }
            return entries;
        }


        /// <summary>
        /// Maps a relationship type to the kind string ReadWorkbook branches on. Any WorksheetTypes
        /// member, null and empty all give Messages.aCD(), and three other types have their own
        /// kinds. Any other type is returned unchanged; ReadWorkbook then throws for that sheet,
        /// and its own catch absorbs the exception.
        /// </summary>
        private static string NormalizeSheetType(string type)
        {
            if (type != null && Array.IndexOf(WorksheetTypes, type) > -1)
            {
                return Messages.aCD();
            }

            if (type == Messages.aCd())
            {
                return Messages.aaS();
            }

            if (type == Messages.aCE())
            {
                return Messages.aCe();
            }

            if (type == Messages.aCF())
            {
                return Messages.aCf();
            }

            return string.IsNullOrEmpty(type) ? Messages.aCD() : type;
        }

        /// <summary>
        /// Removes every span running from a start-pattern match to the next end-pattern match
        /// after it, keeping the text between spans. Returns null when a start has no end after it,
        /// which ExtractText turns into a DocumentFormatException. For example, text with one
        /// complete span and one unclosed start yields null, not a partial string.
        /// </summary>
        private static string StripSkippedSections(string text)
        {
            const RegexOptions options = RegexOptions.None;
            Regex startPattern = TextUtilities.CreateRegex(Messages.aCG(), options);
            Regex endPattern = TextUtilities.CreateRegex(Messages.aCg(), options);
            StringBuilder builder = new StringBuilder();
            // copyFrom marks the first character not yet copied. Both values move to the end of
            // each removed span, so the next start is searched only after it and spans never
            // overlap.
            int searchFrom = 0, copyFrom = 0;
            for (; ; )
            {
                Match start = startPattern.Match(text, searchFrom);
                if (!start.Success)
                {
                    break;
                }
                builder.Append(text, copyFrom, start.Index - copyFrom);
                Match end = endPattern.Match(text, start.Index + start.Length);
                if (!end.Success)
                {
                    return null;
                }
                copyFrom = end.Index + end.Length;
                searchFrom = copyFrom;
            }
            // Copies the tail after the last removed span, or the whole text when no start was
            // found.
            builder.Append(text, copyFrom, text.Length - copyFrom);
            return builder.ToString();
        }

        /// <summary>
        /// Turns one shared-string item into text. An empty item gives Messages.a(). An item
        /// matching PlainTextPattern gives the text after its first '&gt;' up to the first
        /// TextEndPattern match. A rich item has skipped sections removed, its TextRunPattern
        /// matches joined, and LineStartPattern matches deleted. Any other item gives null, which
        /// is stored in the list as is.
        /// </summary>
        private static string ExtractText(string item)
        {
            if (item.Length == 0)
            {
                return Messages.a();
            }
            if (PlainTextPattern.IsMatch(item))
            {
                string content = item.Substring(item.IndexOf('>') + 1);
                // Both branches decode first and unescape second; Unescape gets true here, while
                // attribute values elsewhere use false.
                return TextUtilities.Unescape(TextUtilities.DecodeUtf8(TextEndPattern.Split(content)[0]), true);
            }
            if (RichTextPattern.IsMatch(item))
            {
                string stripped = StripSkippedSections(item) ?? throw new DocumentFormatException(Messages.aCH());
                StringBuilder builder = new StringBuilder();
                foreach (Match run in TextRunPattern.Matches(stripped))
                {
                    builder.Append(run.Value);
                }
                return TextUtilities.Unescape(TextUtilities.DecodeUtf8(TextUtilities.LineStartPattern.Replace(builder.ToString(), Messages.a())), true);
            }
            return null;
        }

        /// <summary>
        /// Splits the shared-string section into items in document order. The list index is what a
        /// cell of kind "s" refers to, so no item may be dropped or reordered. When FindBetween
        /// finds no section, the list is empty and every "s" cell then fails its range check.
        /// </summary>
        private static List<string> ReadSharedStrings(string xml)
        {
            List<string> strings = new List<string>();
            (string, string, int)? section = TextUtilities.FindBetween(xml, Messages.aCh());
            if (section == null)
            {
                return strings;
            }
            // Cleanup runs before splitting, so the separator pattern only sees the cleaned text.
            string content = ItemCleanupPattern.Replace(section.Value.Item2, Messages.a());
            foreach (string item in ItemSeparatorPattern.Split(content))
            {
                strings.Add(ExtractText(NumberConverter.TrimWhiteSpace(item)));
            }
            return strings;
        }




        /// <summary>
        /// Registers custom number formats in formats and records each id-to-code pair in
        /// formatCodes. Codes with ids above 392 are moved to the highest id from 392 down to 61
        /// that formatCodes does not yet hold. ReadStyleFormats later maps the original id to that
        /// slot by matching the code.
        /// </summary>
        private static void ReadNumberFormats(string xml, NumberFormatTable formats, Dictionary<int, string> formatCodes)
        {
            Dictionary<string, string> attributes;
            string code;
            int formatId;
            double parsed;
            foreach (Match match in TextUtilities.LineStartPattern.Matches(xml))
            {
                attributes = TextUtilities.ParseTagAttributes(match.Value, false, false);
                // Only tags whose name, after RemoveFirstMatch, equals Messages.aCI() are treated
                // as formats.
                if (TextUtilities.RemoveFirstMatch(attributes[Messages.ng()]) != Messages.aCI())
                {
                    continue;
                }
                code = TextUtilities.Unescape(TextUtilities.DecodeUtf8(TextUtilities.GetValueOrNull(attributes, Messages.aCi())), false);
                parsed = NumberConverter.ParseSimpleFloat(TextUtilities.GetValueOrNull(attributes, Messages.aCJ()));
                // An id that does not parse skips the entry entirely, so its code is neither
                // recorded nor registered.
                if (double.IsNaN(parsed))
                {
                    continue;
                }
                // The code is first recorded under the original id, even for zero, negative or
                // large ids, so ReadStyleFormats can find it by that id.
                formatCodes[formatId = (int)parsed] = code;
                // Ids of zero or below are recorded but never registered.
                if (formatId <= 0)
                {
                    continue;
                }
                // Example: for id 400, when 392 and 391 are already taken, the search stops at
                // 390. formatCodes then holds the code under both 400 and 390, and formats
                // registers it as 390. If every id from 61 to 392 is taken, the loop stops at 60
                // and the code is stored and registered there.
                if (formatId > 392)
                {
                    formatId = 392;
                    while (formatId > 60)
                    {
                        if (!formatCodes.ContainsKey(formatId))
                        {
                            break;
                        }
                        formatId--;
                    }
                    formatCodes[formatId] = code;
                }
                formats.Register(code, formatId);
            }
        }

        /// <summary>
        /// Lists the format id of each cell-format tag in order, so a cell's style index selects
        /// its entry. int.MinValue marks a tag with no id or an empty one, and int.MaxValue marks
        /// one whose id does not parse. ReadSheet treats the first marker as format 0, and
        /// ApplyFormat treats the second as General.
        /// </summary>
        private static List<int> ReadStyleFormats(string xml, Dictionary<int, string> formatCodes)
        {
            List<int> styleFormats = new List<int>();
            Dictionary<string, string> attributes;
            string tag, value;
            int formatId;
            double parsed;
            foreach (Match match in TextUtilities.LineStartPattern.Matches(xml))
            {
                attributes = TextUtilities.ParseTagAttributes(match.Value, false, false);
                tag = TextUtilities.RemoveFirstMatch(attributes[Messages.ng()]);
                // Three tag names count as cell formats, and each adds exactly one entry, which
                // keeps positions aligned with style indexes.
                if (tag == Messages.aCj() || tag == Messages.aCK() || tag == Messages.aCk())
                {
                    formatId = int.MinValue;

                    if (!string.IsNullOrEmpty(value = TextUtilities.GetValueOrNull(attributes, Messages.aCJ())))
                    {
                        parsed = NumberConverter.ParseSimpleFloat(value);
                        // Parsed ids are clamped one step inside the int range on each side, so
                        // they never collide with the two markers; for example, 3e10 becomes
                        // 2147483646.
                        formatId = double.IsNaN(parsed) ? int.MaxValue : (int)Math.Max(-2147483647.0, Math.Min(2147483646.0, parsed));
                    }
                    // Ids above 392 are translated to the slot ReadNumberFormats chose, found by
                    // searching 392 down to 61 for the same code. If nothing matches, for instance
                    // when the code was stored at 60, the id stays as read.
                    if (formatId != int.MinValue && formatId != int.MaxValue && formatId > 392
                        && formatCodes.TryGetValue(formatId, out string code))
                    {
                        for (int candidate = 392; candidate > 60; candidate--)
                        {
                            if (formatCodes.TryGetValue(candidate, out string other) && other == code)
                            {
                                formatId = candidate;
                                break;
                            }
                        }
                    }
                    styleFormats.Add(formatId);
                }
            }
            return styleFormats;
        }

        /// <summary>
        /// Opens the package behind reader and returns sheet names plus a cell grid for each
        /// readable sheet. The steps run in a fixed order: content types decide which parts are
        /// read, shared strings and styles must exist before sheets are parsed, and the workbook
        /// entries supply the names and the date system used for every date cell.
        /// </summary>
        public static PackageIndex ReadWorkbook(ZipResourceReader reader)
        {
            NumberFormatTable formats;
            SheetTargets targets;
            targets = ReadContentTypes(reader.ReadText(Messages.xp()));
            // When the content types list no worksheet part, the entry Messages.aCL() is used if
            // it exists.
            if (targets.WorksheetTargets.Count == 0 && reader.HasEntry(Messages.aCL()))
            {
                targets.WorksheetTargets.Add(Messages.aCL());
            }
            if (targets.WorksheetTargets.Count == 0)
            {
                // The message depends on whether the entry Messages.aCl() exists.
                throw new DocumentFormatException(reader.HasEntry(Messages.aCl()) ? Messages.aCm() : Messages.aCM());
            }
            // Only the first worksheet target is checked here, and it is the only one read later.
            if (targets.WorksheetTargets[0].EndsWith(Messages.aCN(), StringComparison.Ordinal))
            {
                throw new DocumentFormatException(Messages.aCm());
            }
            List<string> sharedStrings = new List<string>();

            // The first target classified as a chartsheet is parsed as the shared-string table. A
            // recoverable failure leaves the list empty instead of aborting, so a sheet fails
            // later only if it holds "s" cells.
            if (targets.ChartsheetTargets.Count > 0)
            {
                try
                {
                    sharedStrings = ReadSharedStrings(reader.ReadRequiredText(TrimLeadingSlash(targets.ChartsheetTargets[0])));
                }
                catch (Exception ex) when (IsRecoverable(ex))
                {
                    sharedStrings = [];
                }
            }
            formats = new NumberFormatTable();
            Dictionary<int, string> formatCodes = new Dictionary<int, string>();
            // formatCodes is seeded with every code formats reports for ids 0 to 392. The
            // remapping in ReadNumberFormats therefore skips those slots, and ReadStyleFormats may
            // match a seeded slot that shares a code.
            for (int formatId = 0; formatId <= 392; formatId++)
            {
                if (formats.GetFormatCode(formatId) is string code)
                {
                    formatCodes[formatId] = code;
                }
            }
            List<int> styleFormats = null;
            // The first dialogsheet-classified target is parsed as the styles part. Without one,
            // styleFormats stays null and every cell gets format 0.
            if (targets.DialogsheetTargets.Count > 0)
            {
                string styles = TextUtilities.RemoveLeadingJunk(TextUtilities.RemoveDelimitedBlocks(reader.ReadRequiredText(TrimLeadingSlash(targets.DialogsheetTargets[0]))));
                (string, string, int)? numberFormats = TextUtilities.FindBetween(styles, Messages.aCn());
                if (numberFormats != null)
                {
                    // Number formats must be read before cell formats, because ReadStyleFormats
                    // looks up codes that ReadNumberFormats added to formatCodes.
                    ReadNumberFormats(numberFormats.Value.Item1, formats, formatCodes);
                }
                (string, string, int)? cellFormats = TextUtilities.FindBetween(styles, Messages.aCO());
                if (cellFormats != null)
                {
                    styleFormats = ReadStyleFormats(cellFormats.Value.Item1, formatCodes);
                }
            }
            string workbookPath = targets.WorksheetTargets[0];
            (List<Dictionary<string, string>> Sheets, bool Date1904) workbook = ReadWorkbookEntries(reader.ReadRequiredText(TrimLeadingSlash(workbookPath)));
            List<Dictionary<string, string>> sheets = workbook.Sheets;
            bool date1904 = workbook.Date1904;
            // Macrosheet and other targets are read and their text discarded. No catch surrounds
            // these reads, so any exception they raise leaves ReadWorkbook.
            foreach (string path in targets.MacrosheetTargets)
            {
                reader.ReadRequiredText(TrimLeadingSlash(path));
            }
            foreach (string path in targets.OtherTargets)
            {
                reader.ReadRequiredText(TrimLeadingSlash(path));
            }
            // IsEnabled carries the workbook's date-system flag to the caller.
            PackageIndex index = new PackageIndex
            {
                IsEnabled = date1904
            };
            // Names are added in workbook order, so index.Names[i] pairs with the i-th sheet in
            // the loop below; a missing name becomes Messages.EL().
            foreach (Dictionary<string, string> sheet in sheets)
            {
                index.Names.Add(TextUtilities.GetValueOrNull(sheet, Messages.mo()) ?? Messages.EL());
            }
            int slash = workbookPath.LastIndexOf('/');
            // The relationships path is built from the workbook directory, Messages.aCo(), the
            // workbook file name and Messages.aCP(). If that entry is absent, the fixed path
            // Messages.aCp() is used instead.
            string relationshipsPath = workbookPath.Substring(0, slash + 1) + Messages.aCo() + workbookPath.Substring(slash + 1) + Messages.aCP();
            if (relationshipsPath.StartsWith(Messages.sd(), StringComparison.Ordinal))
            {
                relationshipsPath = relationshipsPath.Substring(1);
            }
            if (!reader.HasEntry(relationshipsPath))
            {
                relationshipsPath = Messages.aCp();
            }
            Dictionary<string, RelationshipEntry> relationships = ReadRelationships(reader.ReadText(relationshipsPath), Messages.sd() + TextUtilities.GetCachedRegex(Messages.aCQ()).Replace(relationshipsPath, Messages.aCq()));
            List<(string, string)> sheetFiles = new List<(string, string)>();
            foreach (Dictionary<string, string> sheet in sheets)
            {
                // The id comes from the attribute Messages.Ek(), falling back to Messages.aCR()
                // when that one is missing or empty.
                string relationshipId = TextUtilities.GetValueOrNull(sheet, Messages.Ek());
                if (string.IsNullOrEmpty(relationshipId))
                {
                    relationshipId = TextUtilities.GetValueOrNull(sheet, Messages.aCR());
                }
                // A single unresolved sheet discards the whole mapping, so every sheet then uses
                // numbered paths rather than a mix of both.
                if (relationshipId == null || !relationships.TryGetValue(relationshipId, out RelationshipEntry entry))
                {
                    sheetFiles = null;
                    break;
                }
                sheetFiles.Add((entry.Path, NormalizeSheetType(entry.Type)));
            }
            if (sheetFiles != null && sheetFiles.Count == 0)
            {
                sheetFiles = null;
            }
            // offset lowers the numbered fallback paths by one when the entry Messages.aCr()
            // exists, so the first sheet gets number 0 instead of 1.
            int offset = reader.HasEntry(Messages.aCr()) ? 1 : 0;
            int sheetCount = sheets.Count;
            for (int i = 0; i < sheetCount; i++)
            {
                string path, type;
                type = Messages.aCD();
                if (sheetFiles != null && i < sheetFiles.Count)
                {
                    // Candidate paths are tried in order: Messages.aCS() plus the target with its
                    // first relative-prefix match removed, then the raw target, then the target
                    // appended to the rewritten relationships path. The last candidate is used
                    // without checking that it exists.
                    path = Messages.aCS() + RelativePrefixPattern.Replace(sheetFiles[i].Item1, Messages.a(), 1);
                    if (!reader.HasEntry(path))
                    {
                        path = sheetFiles[i].Item1;
                    }
                    if (!reader.HasEntry(path))
                    {
                        path = TextUtilities.GetCachedRegex(Messages.aCs()).Replace(relationshipsPath, Messages.a()) + sheetFiles[i].Item1;
                    }
                    type = sheetFiles[i].Item2;
                }
                else
                {
                    // The numbered fallback joins Messages.aCT(), the one-based position minus
                    // offset, and Messages.xq(), then replaces each Messages.aCt() with
                    // Messages.aCU(). Such sheets keep the type Messages.aCD() and are parsed as
                    // worksheets.
                    path = Messages.aCT() + (i + 1 - offset).ToString(CultureInfo.InvariantCulture) + Messages.xq();
                    path = path.Replace(Messages.aCt(), Messages.aCU());
                }
                string name = index.Names[i];
                // A recoverable failure on one sheet leaves it out of Lookup but keeps its name in
                // Names, and the loop moves on; any other exception ends ReadWorkbook.
                try
                {
                    string content = reader.ReadRequiredText(path);
                    // Only the worksheet kind is parsed. The three other known kinds get an empty
                    // CellGrid, and an unknown kind throws.
                    if (type == Messages.aCD())
                    {
                        // Lookup is keyed by name, so when two sheets share a name only the later
                        // grid is kept.
                        index.Lookup[name] = ReadSheet(content, sharedStrings, styleFormats, formats, date1904);
                    }
                    else if (type == Messages.aaS() || type == Messages.aCf() || type == Messages.aCe())
                    {
                        index.Lookup[name] = new CellGrid();
                    }
                    else
                    {
                        throw new DocumentFormatException(Messages.aCu() + type);
                    }
                }
                catch (Exception ex) when (IsRecoverable(ex))
                {
                }
            }
            return index;
        }

        /// <summary>
        /// Decides which exceptions ReadWorkbook absorbs: format, regex timeout, parse and argument
        /// errors. Every other type, IOException among them, propagates past the callers' catch
        /// clauses.
        /// </summary>
        private static bool IsRecoverable(Exception exception)
        {
            return exception is DocumentFormatException
                || exception is System.Text.RegularExpressions.RegexMatchTimeoutException
                || exception is System.FormatException
                || exception is System.ArgumentException;
        }

        /// <summary>
        /// Removes at most one leading '/', so "//a" becomes "/a".
        /// </summary>
        private static string TrimLeadingSlash(string path)
        {
            return path.Length > 0 && path[0] == '/' ? path.Substring(1) : path;
        }

        /// <summary>
        /// Scans the workbook part for its namespace, the date-system flag and one attribute
        /// dictionary per sheet tag, in document order. If the namespace is not in
        /// SupportedNamespaces, DocumentFormatException is thrown after the scan.
        /// </summary>
        private static (List<Dictionary<string, string>>, bool) ReadWorkbookEntries(string xml)
        {
            List<Dictionary<string, string>> sheets = new List<Dictionary<string, string>>();
            bool date1904 = false;
            // Defaults to Messages.a(), so a workbook without the root tag still reaches the
            // namespace check with a non-null value.
            string documentNamespace = Messages.a();
            Dictionary<string, string> attributes;
            string tag, key;
            foreach (Match match in TextUtilities.LineStartPattern.Matches(xml))
            {
                attributes = TextUtilities.ParseTagAttributes(match.Value, false, false);
                tag = TextUtilities.RemoveFirstMatch(attributes[Messages.ng()]);
                if (tag == Messages.aCV())
                {
                    key = Messages.abZ();
                    // When the tag matches the cached Messages.aCX() regex, the attribute name
                    // gets the prefix captured by the Messages.aby() regex, as in
                    // ReadContentTypes.
                    if (TextUtilities.GetCachedRegex(Messages.aCX()).IsMatch(match.Value))
                    {
                        key = Messages.abZ() + TextUtilities.GetCachedRegex(Messages.aby()).Match(match.Value).Groups[1].Value;
                    }
                    documentNamespace = TextUtilities.GetValueOrNull(attributes, key) ?? Messages.a();
                }
                else if (tag == Messages.aCv() || tag == Messages.aCW())
                {
                    // A tag without the Messages.aCx() attribute leaves the flag unchanged. When
                    // both tags carry the attribute, the later one wins.
                    if (!attributes.TryGetValue(Messages.aCx(), out key))
                    {
                        continue;
                    }
                    date1904 = TextUtilities.IsReservedValue(key);
                }
                else if (tag == Messages.aCw())
                {
                    // The sheet's own attribute dictionary is kept, with its name decoded and
                    // unescaped in place; ReadWorkbook later reads the name and relationship ids
                    // from it.
                    attributes[Messages.mo()] = TextUtilities.Unescape(TextUtilities.DecodeUtf8(TextUtilities.GetValueOrNull(attributes, Messages.mo())), false);
                    sheets.Add(attributes);
                }
            }
            if (Array.IndexOf(SupportedNamespaces, documentNamespace) == -1)
            {
                throw new DocumentFormatException(Messages.aCB() + documentNamespace);
            }
            return (sheets, date1904);
        }




        /// <summary>
        /// Converts a reference to zero-based (row, column). Digits accumulate as the row,
        /// uppercase letters as a base-26 column, and other characters are ignored. Example: "B3"
        /// gives row 3 and column 2, returned as (2, 1). A reference without digits gives row -1.
        /// </summary>
        private static (int, int) ParseCellReference(string reference)
        {
            int row = 0;
            int column = 0;
            foreach (char c in reference)
            {
                if (c >= '0' && c <= '9')
                {
                    row = 10 * row + (c - 48);
                }
                else if (c >= 'A' && c <= 'Z')
                {
                    column = 26 * column + (c - 64);
                }
            }
            return (row - 1, column - 1);
        }


        /// <summary>
        /// Parses one worksheet into a CellGrid. Rows are split by RowSeparatorPattern and cells by
        /// CellSeparatorPattern. Each cell's address, kind and style decide the TypedValue stored
        /// in the grid. chaines is the shared-string list and xf the style-format list, which may
        /// be null. When FindBetween finds no section, the grid stays empty.
        /// </summary>
        private static CellGrid ReadSheet(string xml, List<string> chaines, List<int> xf, NumberFormatTable formats, bool date1904)
        {
            CellGrid grid = new();
            (string, string, int)? sheetData = TextUtilities.FindBetween(xml, Messages.aCY());
            if (sheetData == null)
            {
                return grid;
            }
            // rowNumber starts at 0, so a first row without a number attribute becomes row 1. It
            // becomes null when a number fails to parse, and stays null until a later row supplies
            // a parsable one.
            int? rowNumber = 0;
            foreach (string rowChunk in RowSeparatorPattern.Split(sheetData.Value.Item2))
            {
                string row = NumberConverter.TrimWhiteSpace(rowChunk);
                int length = row.Length;
                if (length == 0)
                {
                    continue;
                }
                int tagStart = 0;
                int tagEnd;
                // Finds the row's opening tag: the first '>' not preceded by '/', with tagStart at
                // the last '<' before it. Self-closing tags are stepped over, and tagEnd ends just
                // past the '>'.
                for (tagEnd = 0; tagEnd < length; tagEnd++)
                {
                    if (row[tagEnd] == '>')
                    {
                        if (tagEnd != 0 && row[tagEnd - 1] == '/')
                        {
                            continue;
                        }
                        tagEnd++;
                        break;
                    }
                    if (row[tagEnd] == '<')
                    {
                        tagStart = tagEnd;
                    }
                }
                // Without a usable tag span, none of the sheet's remaining rows are read.
                if (tagStart >= tagEnd)
                {
                    break;
                }
                // The same attribute name, Messages.aCy(), gives the row number here and the cell
                // address below.
                string rowAttribute = TextUtilities.GetValueOrNull(TextUtilities.ParseTagAttributes(row.Substring(tagStart, tagEnd - tagStart), true, false), Messages.aCy());
                if (rowAttribute != null)
                {
                    double parsedRow = NumberConverter.ParseSimpleFloat(rowAttribute);
                    rowNumber = double.IsNaN(parsedRow) ? (int?)null : (int)parsedRow;
                }
                else if (rowNumber != null)
                {
                    rowNumber++;
                }
                int column = -1;
                string[] cells = CellSeparatorPattern.Split(row.Substring(tagEnd));
                int first = 0;
                // Leading pieces that start with '<' come before the first cell and are skipped.
                for (; first != cells.Length && NumberConverter.TrimWhiteSpace(cells[first]).Length != 0 && NumberConverter.TrimWhiteSpace(cells[first])[0] == '<'; first++)
                {
                }
                for (int index = first; index < cells.Length; index++)
                {
                    string cell = NumberConverter.TrimWhiteSpace(cells[index]);
                    if (cell.Length == 0)
                    {
                        continue;
                    }
                    Match reference = CellReferencePattern.Match(cell);
                    // Each piece is rebuilt by prepending Messages.aCZ(), plus Messages.Qk() when
                    // it starts with '<', before its tag is parsed.
                    cell = Messages.aCZ() + (cell[0] == '<' ? Messages.Qk() : Messages.a()) + cell;
                    // With a reference match, the column comes from the first capture group,
                    // stopping at the first character outside 'A' to 'Z'; '@' is subtracted so
                    // that 'A' counts 1, and "AB" gives 1*26+2 = 28, column 27. Without a match,
                    // the column is one past the previous cell's, starting at 0.
                    if (reference.Success)
                    {
                        int number = 0;
                        string letters = reference.Groups[1].Value;
                        for (int i = 0; i != letters.Length; i++)
                        {
                            int digit = letters[i] - '@';
                            if (digit < 1 || digit > 26)
                            {
                                break;
                            }
                            number = 26 * number + digit;
                        }
                        column = number - 1;
                    }
                    else
                    {
                        column++;
                    }
                    // tagLength counts up to and including the first '>'. When the cell has no
                    // '>', it ends one past the end, and Math.Min keeps Substring in range.
                    int tagLength = 0;
                    for (; tagLength != cell.Length; tagLength++)
                    {
                        if (cell[tagLength] == '>')
                        {
                            break;
                        }
                    }
                    tagLength++;
                    Dictionary<string, string> attributes = TextUtilities.ParseTagAttributes(cell.Substring(0, Math.Min(tagLength, cell.Length)), true, false);
                    string address;
                    // Without an address attribute, one is built from the column and the current
                    // row; column 27 in row 5 gives "AB5". A cell in a row with an unknown number
                    // is skipped.
                    if ((address = TextUtilities.GetValueOrNull(attributes, Messages.aCy()) ?? Messages.a()).Length == 0)
                    {
                        if (rowNumber == null)
                        {
                            continue;
                        }
                        address = ColumnName(column) + rowNumber.Value.ToString(CultureInfo.InvariantCulture);
                    }
                    string content = tagLength < cell.Length ? cell.Substring(tagLength) : Messages.a();
                    string value = null;
                    (string, string, int)? valueSection = TextUtilities.FindBetween(content, Messages.sH());
                    // An empty value section counts as no value.
                    if (valueSection != null && valueSection.Value.Item2.Length > 0)
                    {
                        value = TextUtilities.Unescape(valueSection.Value.Item2, false);
                    }
                    string type = TextUtilities.GetValueOrNull(attributes, Messages.Zl());
                    // A cell with neither type nor value carries nothing and is not stored.
                    if (type == null && value == null)
                    {
                        continue;
                    }
                    // A missing or empty type defaults to Messages.ae(), the kind ApplyFormat
                    // formats with a number code.
                    string kind = string.IsNullOrEmpty(type) ? Messages.ae() : type;
                    TypedValue cellValue;
                    switch (kind)
                    {
                        case "n":
                            // An empty numeric value skips the cell rather than storing zero.
                            if (value == null || value.Length == 0)
                            {
                                continue;
                            }
                            cellValue = TypedValue.CreateNumber(NumberConverter.ParseFloat(value));
                            break;
                        case "s":
                            {
                                if (value == null)
                                {
                                    continue;
                                }
                                // A shared-string index must parse and fall inside the list.
                                // Otherwise DocumentFormatException is thrown, which drops the
                                // whole sheet in ReadWorkbook.
                                double position = NumberConverter.ParseSimpleFloat(value);
                                if (double.IsNaN(position) || position < 0 || position >= chaines.Count)
                                {
                                    throw new DocumentFormatException(Messages.aca());
                                }
                                cellValue = TypedValue.CreateText(chaines[(int)position]);
                                break;
                            }
                        case "b":
                            // Boolean cells take their flag from TextUtilities.IsReservedValue
                            // applied to the raw value, which may be null.
                            cellValue = new TypedValue
                            {
                                Kind = Messages.xU(),
                                Flag = TextUtilities.IsReservedValue(value)
                            };
                            break;
                        case "d":
                            // Date text is converted using the workbook date system and stored as
                            // a number; a missing value throws DocumentFormatException.
                            cellValue = TypedValue.CreateNumber(OleDateConverter.FromTimestamp(OleDateConverter.ParseDateText(value ?? throw new DocumentFormatException(Messages.acb()), date1904), date1904));
                            break;
                        case "e":
                            // Error cells keep the raw value as FallbackText.
                            cellValue = new TypedValue
                            {
                                Kind = Messages.qZ(),
                                FallbackText = value
                            };
                            break;
                        default:
                            // Two kinds from Messages are treated as text: the first uses the
                            // value itself, the second the inline section of the cell content via
                            // ExtractText. Any other kind becomes a bare TypedValue with only Kind
                            // set.
                            if (kind == Messages.aCz())
                            {
                                cellValue = TypedValue.CreateText(value != null ? TextUtilities.Unescape(TextUtilities.DecodeUtf8(value), true) : Messages.a());
                            }
                            else if (kind == Messages.acA())
                            {
                                (string, string, int)? inline = TextUtilities.FindBetween(content, Messages.acB());
                                cellValue = TypedValue.CreateText(inline != null ? ExtractText(inline.Value.Item2) : Messages.a());
                            }
                            else
                            {
                                cellValue = new TypedValue
                                {
                                    Kind = kind
                                };
                            }
                            break;
                    }
                    // formatId stays 0 unless the style attribute is a plain non-negative integer
                    // in canonical form, indexes inside xf, and does not select the int.MinValue
                    // marker. A style value "07" fails the round-trip test, so format 0 is used.
                    int formatId = 0;
                    if (xf != null)
                    {
                        string style = TextUtilities.GetValueOrNull(attributes, Messages.xt());
                        if (style != null
                            && int.TryParse(style, NumberStyles.None, CultureInfo.InvariantCulture, out int styleIndex)
                            && styleIndex.ToString(CultureInfo.InvariantCulture) == style
                            && styleIndex < xf.Count
                            && xf[styleIndex] != int.MinValue)
                        {
                            formatId = xf[styleIndex];
                        }
                    }
                    // Formatting happens before the cell is placed. The grid position comes from
                    // the address string, which for cells without one was built from the running
                    // column.
                    ApplyFormat(cellValue, formatId, formats, date1904);
                    var position2 = ParseCellReference(address);
                    grid.SetCell(position2.Item1, position2.Item2, cellValue);
                }
            }
            return grid;
        }

        /// <summary>
        /// Converts a zero-based column to letters in bijective base 26. Example: 27 gives
        /// remaining 28, so (28-1) % 26 = 1 yields 'B'; then remaining 1 yields 'A', giving "AB". A
        /// column of -1 gives Messages.a().
        /// </summary>
        private static string ColumnName(int column)
        {
            int remaining = column + 1;
            string name = Messages.a();
            for (; remaining > 0; remaining = (remaining - 1) / 26)
            {
                name = ((char)((remaining - 1) % 26 + 'A')).ToString() + name;
            }
            return name;
        }

        /// <summary>
        /// Fills a cell's display text from its format, and only cells of kind Messages.ae() are
        /// formatted. For any other kind, the id is only made known to formats, unless it is the
        /// int.MaxValue marker. For numbers, int.MaxValue means General with no code, 0 means
        /// General with the code still recorded, and any other id goes through formats.Format with
        /// the workbook date system.
        /// </summary>
        private static void ApplyFormat(TypedValue value, int formatId, NumberFormatTable formats, bool date1904)
        {
            if (value.Kind != Messages.ae())
            {
                if (formats.GetFormatCode(formatId) == null && formatId != int.MaxValue)
                {
                    formats.EnsureFormat(formatId);
                }
                return;
            }
            if (formatId == int.MaxValue)
            {
                value.ReferenceText = null;
                value.FallbackText = NumberFormatTable.FormatGeneral(value.Number);
                return;
            }
            value.ReferenceText = formats.GetFormatCode(formatId);
            // An ImportException while preparing or applying the format leaves FallbackText null,
            // while ReferenceText keeps the code read above.
            try
            {
                formats.EnsureFormat(formatId);
                value.FallbackText = formatId == 0 ? NumberFormatTable.FormatGeneral(value.Number) : formats.Format(formatId, value.Number, date1904);
            }
            catch (ImportException)
            {
                value.FallbackText = null;
                return;
            }
        }
        #endregion


        /// <summary>
        /// Holds part names from the content types, one list per kind. ReadWorkbook uses the first
        /// worksheet, chartsheet and dialogsheet entries and reads every macrosheet and other
        /// entry.
        /// </summary>
        sealed class SheetTargets
        {

            public SheetTargets()
            {
            }

            public readonly List<string> WorksheetTargets = new List<string>();
            public readonly List<string> ChartsheetTargets = new List<string>();
            public readonly List<string> DialogsheetTargets = new List<string>();
            public readonly List<string> MacrosheetTargets = new List<string>();
            public readonly List<string> OtherTargets = new List<string>();
        }

        /// <summary>
        /// One relationship: its type, later passed to NormalizeSheetType, and its target path,
        /// which starts as Messages.a() and is replaced by the unescaped target.
        /// </summary>
        sealed class RelationshipEntry
        {
            public RelationshipEntry()
            {
            }
            public string Type;
            public string Path = Messages.a();
        }
    }
}
