/*
 * Turns a parsed document into a proposed sheet definition for import. If the document has its own
 * header row, that row is matched exactly against ImportHelpers.StandardHeaders. Otherwise each
 * table is scored as a ReferenceRecord, the best one is chosen, its column matches may be renamed,
 * and tables that share its layout may be merged with it. Each match is a key/LengthBounds pair,
 * where Minimum holds the column index and Maximum the match score, as MatchColumns builds them.
 */
#nullable enable

namespace App.Columns
{
    /// <summary>
    /// Calcul de la définition de feuille proposée pour l'import d'un document,
    /// à partir de ses tableaux et des en-têtes reconnus.
    /// </summary>
    public static class TableBuilder
    {
        /// <summary>
        /// Calcule la proposition d'import en prenant comme repère l'année de la date
        /// fournie par <paramref name="reporter"/>.
        /// </summary>
        public static global::Models.SheetDefinition BuildResult(global::App.Accounts.Document document, global::Models.RootSettings? configuration, global::Core.KeyedLists lists, global::Core.ProgressReporter reporter)
        {
            // The year passed on is the calendar year of the reporter's current time, not the
            // school year from FiscalYear.
            if (reporter is null) {
                throw new global::System.ArgumentNullException(global::Resources.Messages.ox());
            }
            return global::App.Columns.TableBuilder.BuildResultForYear(document, configuration, lists, reporter.CurrentTime().Year);
        }

        /// <summary>
        /// Calcule la proposition d'import en considérant l'année
        /// <paramref name="year"/> comme repère.
        /// </summary>
        public static global::Models.SheetDefinition BuildResultForYear(global::App.Accounts.Document document, global::Models.RootSettings? configuration, global::Core.KeyedLists lists, int year)
        {
            if (document is null) {
                throw global::App.Columns.ImportHelpers.CreateUnreadableError();
            }
            global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Table> tables = document.Sections();
            if (tables.Count == 0) {
                throw global::App.Columns.ImportHelpers.CreateUnreadableError();
            }
            // A document with its own header row skips the scoring path, so configuration, lists
            // and year are not used for it.
            if (document.HasHeader()) {
                return global::App.Columns.TableBuilder.BuildFromHeaderRow(document);
            }
            global::App.Columns.HeaderIndex index = global::App.Columns.HeaderIndex.GetInstance(lists);
            global::Core.DataBag? extras = configuration?.Extras;
            global::System.Collections.Generic.List<global::App.Columns.ReferenceRecord> records = new global::System.Collections.Generic.List<global::App.Columns.ReferenceRecord>();
            foreach (global::App.Accounts.Table table in tables) {
                records.Add(global::App.Columns.ReferenceRecord.BuildRecord(table, index, extras, year));
            }
            // The strict comparison keeps the earliest table on a tie; a single table is chosen as
            // it is.
            int best = 0;
            for (int i = 1; i < records.Count; ++i) {
                if (records[i].GetScore() > records[best].GetScore()) {
                    best = i;
                }
            }
            global::App.Columns.ReferenceRecord chosen = records[best];
            global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, global::Models.LengthBounds>> matches = chosen.FieldMatches;
            // When nothing is memorised, neither dX nor Ij was matched, and IK was, each IK match
            // is renamed to dX at the same column with its score set to 70. For example, IK at
            // column 3 scored 95 becomes dX at column 3 scored 70, which later keeps lowestScore
            // below 90.
            if (!chosen.IsMemorised() && !global::App.Columns.TableBuilder.HasColumn(matches, global::Resources.Messages.dX()) && !global::App.Columns.TableBuilder.HasColumn(matches, global::Resources.Messages.Ij()) && global::App.Columns.TableBuilder.HasColumn(matches, global::Resources.Messages.IK())) {
                global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, global::Models.LengthBounds>> requalified = new global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, global::Models.LengthBounds>>();
                foreach (global::System.Collections.Generic.KeyValuePair<string, global::Models.LengthBounds> match in matches) {
                    if (global::System.StringComparer.OrdinalIgnoreCase.Equals(match.Key, global::Resources.Messages.IK())) {
                        requalified.Add(new global::System.Collections.Generic.KeyValuePair<string, global::Models.LengthBounds>(global::Resources.Messages.dX(), new global::Models.LengthBounds(match.Value.Minimum, 70)));
                    }
                    else {
                        requalified.Add(match);
                    }
                }
                matches = requalified;
            }
            global::System.Collections.Generic.List<int> sameLayout = new global::System.Collections.Generic.List<int>();
            global::System.Collections.Generic.List<string> otherTitles = new global::System.Collections.Generic.List<string>();
            // Maps each match name, compared without regard to case, to its column index. If a
            // name repeats, the last index is kept.
            global::System.Collections.Generic.Dictionary<string, int> columnIndexes = new global::System.Collections.Generic.Dictionary<string, int>(global::System.StringComparer.OrdinalIgnoreCase);
            foreach (global::System.Collections.Generic.KeyValuePair<string, global::Models.LengthBounds> match in matches) {
                columnIndexes[match.Key] = match.Value.Minimum;
            }
            // Layout comparison needs the chosen table to have a header and a non-empty hash.
            // Otherwise sameLayout stays empty and no merge can happen.
            if (chosen.HasHeader() && chosen.GetHash().Length > 0) {
                for (int i = 0; i < records.Count; ++i) {
                    global::App.Columns.ReferenceRecord record = records[i];
                    if (i == best) {
                        sameLayout.Add(i);
                    }
                    else if (record.GetYear() > chosen.GetDataStart()) {
                        // Another table shares the layout when it has a header, the same data
                        // start, and either the same header hash or a header in which the text of
                        // each matched column appears exactly once. A table with a header that
                        // fails this test is listed by title for the note added later.
                        if (record.HasHeader() && record.GetDataStart() == chosen.GetDataStart() && (global::System.String.Equals(record.GetHash(), chosen.GetHash(), global::System.StringComparison.Ordinal) || global::App.Columns.TableBuilder.MapColumnIndexes(chosen.GetColumns(), columnIndexes, record.GetColumns()) != null)) {
                            sameLayout.Add(i);
                        }
                        else if (record.HasHeader()) {
                            otherTitles.Add(record.GetTitle());
                        }
                    }
                }
            }
            bool merged = false;
            // A merge needs the chosen table plus at least one other, no dY match, and every
            // same-layout title at most 12 characters long after trimming. For example, titles of
            // 6 and 13 characters leave merged false.
            if (sameLayout.Count >= 2 && !global::App.Columns.TableBuilder.HasColumn(matches, global::Resources.Messages.dY())) {
                merged = true;
                foreach (int position in sameLayout) {
                    if (records[position].GetTitle().Trim().Length > 12) {
                        merged = false;
                    }
                }
            }
            global::System.Collections.Generic.List<global::Models.RuleSummary> summaries = new global::System.Collections.Generic.List<global::Models.RuleSummary>();
            for (int i = 0; i < records.Count; ++i) {
                // Each table gets a summary, in document order, flagged when it is the chosen
                // table or is merged with it.
                summaries.Add(new global::Models.RuleSummary(records[i].GetTitle(), records[i].GetYear(), i == best || (merged && sameLayout.Contains(i))));
            }
            global::System.Collections.Generic.HashSet<int> usedColumns = new global::System.Collections.Generic.HashSet<int>();
            // Starts at 100, so with no matches the score test at the end passes.
            int lowestScore = 100;
            foreach (global::System.Collections.Generic.KeyValuePair<string, global::Models.LengthBounds> match in matches) {
                usedColumns.Add(match.Value.Minimum);
                if (match.Value.Maximum < lowestScore) {
                    lowestScore = match.Value.Maximum;
                }
            }
            global::System.Collections.Generic.List<int> unusedColumns = new global::System.Collections.Generic.List<int>();
            // Each column of the chosen table that no match points to is reported as unused.
            for (int column = 0; column < chosen.GetColumnCount(); ++column) {
                if (!usedColumns.Contains(column)) {
                    unusedColumns.Add(column);
                }
            }
            // Precedence makes this ((dX and dx) or Ij) and (dY or merged), because | binds
            // tighter than &&, and && tighter than ||. For example, Ij found, dY missing and
            // merged true gives true.
            bool complete = (global::App.Columns.TableBuilder.HasColumn(matches, global::Resources.Messages.dX()) && global::App.Columns.TableBuilder.HasColumn(matches, global::Resources.Messages.dx()) || global::App.Columns.TableBuilder.HasColumn(matches, global::Resources.Messages.Ij())) && global::App.Columns.TableBuilder.HasColumn(matches, global::Resources.Messages.dY()) | merged;
            global::System.Collections.Generic.List<global::App.Accounts.LineBlock> blocks = new global::System.Collections.Generic.List<global::App.Accounts.LineBlock>(chosen.GetAuthors());
            // The note naming the tables with another layout is added only when a merge happens.
            if (merged && otherTitles.Count > 0) {
                blocks.Add(global::App.Columns.TableBuilder.CreateRow(otherTitles, chosen.GetTitle()));
            }
            // The last flag reads as (header and complete) and (memorised or lowestScore of at
            // least 90). The value of merged fills two of the constructor's arguments.
            return new global::Models.SheetDefinition(chosen.GetTitle(), summaries, merged, merged, chosen.GetDataStart(), chosen.GetColumns(), chosen.GetCacheKey(), matches, unusedColumns, chosen.IsMemorised(), chosen.HasHeader() & complete && (chosen.IsMemorised() || !(lowestScore < 90)), blocks);
        }

        private static bool HasColumn(global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, global::Models.LengthBounds>> colonnes, string name)
        {
            // Names are compared without regard to case, and the first hit returns.
            foreach (global::System.Collections.Generic.KeyValuePair<string, global::Models.LengthBounds> column in colonnes) {
                if (global::System.StringComparer.OrdinalIgnoreCase.Equals(column.Key, name)) {
                    return true;
                }
            }
            return false;
        }

        internal static global::App.Accounts.LineBlock CreateRow(global::System.Collections.Generic.IReadOnlyList<string> titles, string title)
        {
            string text;
            if (titles.Count == 1) {
                // One other title and several joined titles use different resource formats, and
                // both are also given the chosen table's title.
                text = global::App.Commands.Localizer.Format(global::Resources.Messages.wk(), titles[0], title);
            }
            else {
                text = global::App.Commands.Localizer.Format(global::Resources.Messages.wL(), global::App.Columns.ImportHelpers.JoinValues(titles), title);
            }
            return global::App.Columns.ImportHelpers.CreateTable(global::Resources.Messages.wK(), text, null);
        }

        internal static global::System.Collections.Generic.Dictionary<string, int>? MapColumnIndexes(global::System.Collections.Generic.IReadOnlyList<string> source, global::System.Collections.Generic.Dictionary<string, int> positions, global::System.Collections.Generic.IReadOnlyList<string> target)
        {
            // Both rows are normalised with ImportHelpers.NormalizeKey before the ordinal
            // comparison.
            string[] sourceCells = global::App.Columns.TableBuilder.NormalizeCells(source);
            string[] targetCells = global::App.Columns.TableBuilder.NormalizeCells(target);
            global::System.Collections.Generic.Dictionary<string, int> result = new global::System.Collections.Generic.Dictionary<string, int>(global::System.StringComparer.OrdinalIgnoreCase);
            foreach (global::System.Collections.Generic.KeyValuePair<string, int> position in positions) {
                int column = position.Value;
                // If any matched column is out of range or blank in the source header, the method
                // returns null and no mapping is made.
                if (column < 0 || column >= sourceCells.Length || sourceCells[column].Length == 0) {
                    return null;
                }
                int found = -1;
                for (int i = 0; i < targetCells.Length; ++i) {
                    if (global::System.String.Equals(targetCells[i], sourceCells[column], global::System.StringComparison.Ordinal)) {
                        // A header text found twice in the target is ambiguous and also gives
                        // null. For example, source [Name, Date] with X at 1 and target [Date,
                        // Name] gives X→0, while target [Date, Date] gives null. With no positions
                        // the result is an empty dictionary, not null, and the caller counts that
                        // as a match.
                        if (found >= 0) {
                            return null;
                        }
                        found = i;
                    }
                }
                if (found < 0) {
                    return null;
                }
                result[position.Key] = found;
            }
            return result;
        }

        internal static string[] NormalizeCells(global::System.Collections.Generic.IReadOnlyList<string>? ligne)
        {
            // A null row gives an empty array; otherwise there is one normalised cell for each
            // input cell.
            if (ligne is null) {
                return global::System.Array.Empty<string>();
            }
            string[] cells = new string[ligne.Count];
            for (int i = 0; i < ligne.Count; ++i) {
                cells[i] = global::App.Columns.ImportHelpers.NormalizeKey(ligne[i]);
            }
            return cells;
        }

        internal static string JoinTrimmedRow(string[] cells)
        {
            int length = cells.Length;
            // Trailing empty cells are dropped before hashing, so [a, b, "", ""] and [a, b] give
            // the same key. The first seven characters of the hash text are then removed.
            while (length > 0 && cells[length - 1].Length == 0) {
                --length;
            }
            return length > 0 ? global::Core.Hashes.HashText(string.Join(global::Resources.Messages.PI(), cells, 0, length)).Substring(7) : global::Core.Hashes.HashText(global::Resources.Messages.a()).Substring(7);
        }

        internal static string JoinCells(global::System.Collections.Generic.IReadOnlyList<string>? ligne)
        {
            string[] cells = global::App.Columns.TableBuilder.NormalizeCells(ligne);
            int length = cells.Length;
            // Trims trailing cells the same way as JoinTrimmedRow, but returns the joined
            // normalised text without hashing it.
            while (length > 0 && cells[length - 1].Length == 0) {
                --length;
            }
            return length > 0 ? string.Join(global::Resources.Messages.PI(), cells, 0, length) : global::Resources.Messages.a();
        }

        internal static global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, global::Models.LengthBounds>> MatchColumns(global::System.Collections.Generic.Dictionary<string, int> columns, global::System.Collections.Generic.Dictionary<string, int> scores, global::System.Collections.Generic.IReadOnlyList<string> names)
        {
            global::System.Collections.Generic.List<string> keys = new global::System.Collections.Generic.List<string>();
            global::System.Collections.Generic.List<string> orderKeys = new global::System.Collections.Generic.List<string>();
            // Only names present in columns are kept, in the order given by names. Each one gets
            // its column index, formatted with the Messages.wh() format string, as its sort key.
            foreach (string name in names) {
                if (columns.ContainsKey(name)) {
                    keys.Add(name);
                    orderKeys.Add(columns[name].ToString(global::Resources.Messages.wh(), global::System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, global::Models.LengthBounds>> result = new global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, global::Models.LengthBounds>>();
            foreach (string key in global::App.Commands.CollectionHelpers.SortByKeys(keys, orderKeys)) {
                // scores must hold every key kept here, or the indexer throws
                // KeyNotFoundException.
                result.Add(new global::System.Collections.Generic.KeyValuePair<string, global::Models.LengthBounds>(key, new global::Models.LengthBounds(columns[key], scores[key])));
            }
            return result;
        }

        private static global::Models.SheetDefinition BuildFromHeaderRow(global::App.Accounts.Document document)
        {
            // Only the first table is read, and its first row serves as the header. An empty table
            // gives no headers, no matches and an empty ignored list.
            global::App.Accounts.Table table = document.Sections()[0];
            global::System.Collections.Generic.IReadOnlyList<string[]> rows = table.Rows();
            string[] headers = rows.Count > 0 ? rows[0] : global::System.Array.Empty<string>();
            global::System.Collections.Generic.Dictionary<string, int> columns = new global::System.Collections.Generic.Dictionary<string, int>(global::System.StringComparer.Ordinal);
            global::System.Collections.Generic.Dictionary<string, int> scores = new global::System.Collections.Generic.Dictionary<string, int>(global::System.StringComparer.Ordinal);
            global::System.Collections.Generic.List<string> names = new global::System.Collections.Generic.List<string>();
            global::System.Collections.Generic.List<int> ignored = new global::System.Collections.Generic.List<int>();
            for (int column = 0; column < headers.Length; ++column) {
                string? known = null;
                foreach (string header in global::App.Columns.ImportHelpers.StandardHeaders) {
                    if (global::System.String.Equals(header, headers[column], global::System.StringComparison.Ordinal)) {
                        known = header;
                    }
                }
                // A header cell must equal a standard header exactly, case included. Unknown
                // cells, and later repeats of a header already taken, go to the ignored list.
                if (known is null || columns.ContainsKey(known)) {
                    ignored.Add(column);
                }
                else {
                    columns[known] = column;
                    // Exact matches get the full score of 100.
                    scores[known] = 100;
                    names.Add(known);
                }
            }
            // The row count includes the header row.
            global::Models.RuleSummary summary = new global::Models.RuleSummary(table.Name(), rows.Count, true);
            // The data start passed here is 1. This is the argument that receives the chosen
            // table's data start on the scoring path.
            return new global::Models.SheetDefinition(table.Name(), new global::Models.RuleSummary[] { summary }, false, false, 1, headers, global::App.Columns.TableBuilder.JoinTrimmedRow(global::App.Columns.TableBuilder.NormalizeCells(headers)), global::App.Columns.TableBuilder.MatchColumns(columns, scores, names), ignored, false, true, global::System.Array.Empty<global::App.Accounts.LineBlock>());
        }
    }
}
