/*
 * Works out which column of a table holds which field, and gives the result a total confidence
 * score. BuildRecord finds a header row among the first twenty non-blank rows, or falls back to
 * row zero and records a missing-header entry. It then samples up to 200 data rows and widens the
 * column count to the widest row. A field-to-column map saved under the normalized header text is
 * reused when one exists. Otherwise each column is scored from its header text (ScoreHeader) and
 * from its sample values (ScoreColumns), and the best candidates are picked greedily. The setters
 * are private, so only BuildRecord fills an instance.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using App.Accounts;
using App.Commands;
using Core;
using Models;

namespace App.Columns
{
    /// <summary>
    /// Holds the outcome of one BuildRecord call; instances are filled once and then only read
    /// through the getters.
    /// </summary>
    internal sealed class ReferenceRecord
    {
        private String title = Resources.Messages.Empty();
        private Int32 year;
        /// <summary>
        /// Gets the missing-header entry when no header row is found; BuildRecord clears it again
        /// if a saved map is applied.
        /// </summary>
        private readonly List<LineBlock> authors = new List<LineBlock>();
        private Boolean hasHeader;
        /// <summary>
        /// Index of the first row after the header row (header row plus one); it is 1 when row zero
        /// is assumed to be the header.
        /// </summary>
        private Int32 dataStart;
        private String[] columns = Array.Empty<String>();
        private Int32 columnCount;
        /// <summary>
        /// Normalized header cells joined into one string; this is the key under which a saved
        /// column map is looked up.
        /// </summary>
        private String cacheKey = Resources.Messages.Empty();
        private String hash = Resources.Messages.Empty();
        private Boolean isMemorised;
        /// <summary>
        /// Sum of the per-field scores that remain after the mapping is resolved; each field adds
        /// at most 100.
        /// </summary>
        private Int32 score;

        public String GetTitle()
        {
            return title;
        }

        private void SetTitle(String value)
        {
            title = value;
        }

        public Int32 GetYear()
        {
            return year;
        }

        private void SetYear(Int32 value)
        {
            year = value;
        }

        public List<LineBlock> GetAuthors()
        {
            return authors;
        }

        public Boolean HasHeader()
        {
            return hasHeader;
        }

        private void SetHasHeader(Boolean value)
        {
            hasHeader = value;
        }

        public Int32 GetDataStart()
        {
            return dataStart;
        }

        private void SetDataStart(Int32 value)
        {
            dataStart = value;
        }

        public String[] GetColumns()
        {
            return columns;
        }

        private void SetColumns(String[] value)
        {
            columns = value;
        }

        public Int32 GetColumnCount()
        {
            return columnCount;
        }

        private void SetColumnCount(Int32 value)
        {
            columnCount = value;
        }

        public String GetCacheKey()
        {
            return cacheKey;
        }

        private void SetCacheKey(String value)
        {
            cacheKey = value;
        }

        public String GetHash()
        {
            return hash;
        }

        private void SetHash(String value)
        {
            hash = value;
        }

        public Boolean IsMemorised()
        {
            return isMemorised;
        }

        private void SetIsMemorised(Boolean value)
        {
            isMemorised = value;
        }

        /// <summary>
        /// Built from the field-to-column map, the scores and the order in which the fields were
        /// chosen.
        /// </summary>
        public List<KeyValuePair<String, LengthBounds>> FieldMatches { get; private set; } = new List<KeyValuePair<String, LengthBounds>>();

        public Int32 GetScore()
        {
            return score;
        }

        private void SetScore(Int32 value)
        {
            score = value;
        }

        /// <summary>
        /// Returns the first row in which at least two cells, after NormalizeKey, are among all
        /// known headers, and -1 if there is none. Blank rows are skipped and do not count toward
        /// the limit of twenty rows scanned.
        /// </summary>
        internal static Int32 FindHeaderRow(IReadOnlyList<String[]> rows, HeaderIndex index)
        {
            for (Int32 scanned = 0, row = 0; row < rows.Count && scanned < 20; row++)
            {
                var cells = rows[row];
                if (cells.Length == 0 || ImportHelpers.AllBlank(cells))
                {
                    continue;
                }
                scanned++;
                var known = 0;
                foreach (var cell in cells)
                {
                    if (index.GetAllHeaders().Contains(ImportHelpers.NormalizeKey(cell)))
                    {
                        known++;
                    }
                }
                if (known >= 2)
                {
                    return row;
                }
            }
            return -1;
        }

        /// <summary>
        /// Scores a column's non-empty sample values for several fields. The code, year and date
        /// tests need more than a given share of the values to match; for example, with 10 values
        /// the code test needs at least 9 matches (more than 80%) and the date test needs all 10
        /// (more than 90%). An empty list gives no scores.
        /// </summary>
        internal static Dictionary<String, Int32> ScoreColumns(List<String> values, Int32 maxYear)
        {
            var scores = new Dictionary<String, Int32>(StringComparer.Ordinal);
            var count = values.Count;
            if (count == 0)
            {
                return scores;
            }
            var codeMatches = 0;
            var yearMatches = 0;
            var dateMatches = 0;
            var hasTime = false;
            var allShort = true;
            var distinct = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in values)
            {
                if (ImportHelpers.CollapseWhitespaceRegex.IsMatch(value))
                {
                    codeMatches++;
                }
                var iso = ImportHelpers.NormalizeDate(value);
                if (iso != null)
                {
                    // This relies on NormalizeDate returning text that starts with four digits;
                    // only years from 1990 to maxYear count.
                    var valueYear = Int32.Parse(iso.Substring(0, 4), NumberStyles.None, CultureInfo.InvariantCulture);
                    if (valueYear >= 1990 && valueYear <= maxYear)
                    {
                        yearMatches++;
                    }
                }
                if (ImportHelpers.SlashDateRegex.IsMatch(value))
                {
                    dateMatches++;
                }
                if (ImportHelpers.CompactTimeRegex.IsMatch(value))
                {
                    hasTime = true;
                }
                if (value.Length > 12)
                {
                    allShort = false;
                }
                distinct.Add(value);
            }
            if (codeMatches * 10 > count * 8)
            {
                scores[Resources.Messages.CodeField()] = 60;
            }
            if (yearMatches * 10 > count * 8)
            {
                scores[Resources.Messages.YearField()] = 40;
            }
            // The category test needs every value to be at most 12 characters, and few distinct
            // values (ignoring case): at most max(3, count/8), so 40 values may have 5 distinct
            // ones.
            if (allShort && distinct.Count <= Math.Max(3, count / 8))
            {
                scores[Resources.Messages.CategoryField()] = 30;
            }
            if (dateMatches * 10 > count * 9)
            {
                scores[Resources.Messages.DateField()] = 10;
                // The time score is given only when the column also qualifies as a date column and
                // at least one value matches CompactTimeRegex.
                if (hasTime)
                {
                    scores[Resources.Messages.TimeField()] = 10;
                }
            }
            return scores;
        }

        /// <summary>
        /// Returns null when the column must be skipped entirely: its header is a known header, or
        /// it does not map exactly to a field but starts with a required-header prefix. An empty
        /// header gives an empty map, so that column is judged by its values alone.
        /// </summary>
        internal static Dictionary<String, Int32>? ScoreHeader(String header, HeaderIndex index)
        {
            var scores = new Dictionary<String, Int32>(StringComparer.Ordinal);
            if (header.Length == 0)
            {
                return scores;
            }
            if (index.GetKnownHeaders().Contains(header))
            {
                return null;
            }
            String field;
            if (index.GetColumnByHeader().TryGetValue(header, out field))
            {
                // An exact header match is worth 100; the alias step below never lowers it,
                // because it only writes when the existing score is under 70.
                scores[field] = 100;
            }
            else
            {
                foreach (var prefix in index.GetRequiredHeaders())
                {
                    if (header.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        return null;
                    }
                }
            }
            foreach (var alias in index.AliasPairs)
            {
                var aliasPrefix = alias.Key;
                // An alias only counts when the header is longer than the alias prefix and starts
                // with it, so a header equal to the prefix gets nothing.
                if (header.Length <= aliasPrefix.Length || !header.StartsWith(aliasPrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                if (!scores.TryGetValue(alias.Value, out var existing) || existing < 70)
                {
                    scores[alias.Value] = 70;
                }
            }
            // A selected header raises the category score to at least 40, but never lowers a
            // higher score already given.
            if (index.GetSelectedHeaders().Contains(header) && (!scores.TryGetValue(Resources.Messages.CategoryField(), out var current) || current < 40))
            {
                scores[Resources.Messages.CategoryField()] = 40;
            }
            return scores;
        }

        public static ReferenceRecord BuildRecord(Table table, HeaderIndex index, DataBag? memorisees, Int32 maxYear)
        {
            var rows = table.Rows();
            var record = new ReferenceRecord();
            record.SetTitle(table.Name() ?? Resources.Messages.Empty());
            record.SetYear(rows.Count);
            var headerRow = FindHeaderRow(rows, index);
            var hasHeader = headerRow >= 0;
            // With no header row found, row zero is still treated as the header, and a
            // missing-header entry is added to the authors list.
            if (!hasHeader)
            {
                headerRow = 0;
                record.GetAuthors().Add(ImportHelpers.CreateTable(Resources.Messages.MissingHeaderCode(), Localizer.Translate(Resources.Messages.MissingHeaderKey()), null));
            }
            record.SetHasHeader(hasHeader);
            record.SetDataStart(headerRow + 1);
            var headerCells = rows.Count > headerRow ? rows[headerRow] : Array.Empty<String>();
            var width = headerCells.Length;
            var sample = new List<String[]>();
            // At most 200 non-blank rows after the header are sampled; any of them may widen the
            // table beyond the header row.
            for (var rowIndex = headerRow + 1; rowIndex < rows.Count && sample.Count < 200; rowIndex++)
            {
                var cells = rows[rowIndex];
                if (cells.Length == 0 || ImportHelpers.AllBlank(cells))
                {
                    continue;
                }
                sample.Add(cells);
                if (cells.Length > width)
                {
                    width = cells.Length;
                }
            }
            var rawHeaders = new String[width];
            for (var cellIndex = 0; cellIndex < width; cellIndex++)
            {
                var cell = ImportHelpers.GetCell(headerCells, cellIndex);
                // Each header cell up to the final width has HeaderNoise removed and is trimmed;
                // indexes past the end of the header row go through GetCell like any other index.
                rawHeaders[cellIndex] = cell.Replace(Resources.Messages.HeaderNoise(), Resources.Messages.Empty()).Trim();
            }
            var headers = TableBuilder.NormalizeCells(rawHeaders);
            record.SetColumns(rawHeaders);
            record.SetColumnCount(width);
            record.SetCacheKey(TableBuilder.JoinTrimmedRow(headers));
            record.SetHash(TableBuilder.JoinCells(rawHeaders));
            var columnsByField = new Dictionary<String, Int32>(StringComparer.Ordinal);
            var scores = new Dictionary<String, Int32>(StringComparer.Ordinal);
            var order = new List<String>();
            var memorised = false;
            if (memorisees != null)
            {
                var key = record.GetCacheKey();
                if (memorisees.Contains(key))
                {
                    if (memorisees[key] is DataBag saved)
                    {
                        var usedColumns = new HashSet<Int32>();
                        // A saved map must not reuse a column. Entry keys are matched to
                        // ExtendedHeaders ignoring case, and the canonical spelling is kept.
                        // Positions outside the width are skipped, as are category fields on
                        // headers that match MarkupTagRegex. A column already claimed by an
                        // earlier entry is skipped as well.
                        foreach (KeyValuePair<String, Object> entry in saved)
                        {
                            String? field = null;
                            foreach (var known in ImportHelpers.ExtendedHeaders)
                            {
                                if (String.Equals(known, entry.Key, StringComparison.OrdinalIgnoreCase))
                                {
                                    field = known;
                                }
                            }
                            var savedColumn = ImportHelpers.ToNullableInt(entry.Value);
                            if (field == null || !savedColumn.HasValue)
                            {
                                continue;
                            }
                            var position = savedColumn.Value;
                            if (position < 0 || position >= width)
                            {
                                continue;
                            }
                            if (String.Equals(field, Resources.Messages.CategoryField(), StringComparison.Ordinal) && ImportHelpers.MarkupTagRegex.IsMatch(headers[position]))
                            {
                                continue;
                            }
                            if (!usedColumns.Add(position))
                            {
                                continue;
                            }
                            // If a field occurs again, its later column replaces the earlier one,
                            // but the field is listed in order only once; fields from the saved
                            // map all get a score of 100.
                            if (!columnsByField.ContainsKey(field))
                            {
                                order.Add(field);
                            }
                            columnsByField[field] = position;
                            scores[field] = 100;
                        }
                        memorised = columnsByField.Count > 0;
                    }
                }
            }
            // A saved map counts as proof of a header, so the missing-header entry added earlier
            // is removed.
            if (memorised && !hasHeader)
            {
                hasHeader = true;
                record.SetHasHeader(true);
                record.GetAuthors().Clear();
            }
            if (!memorised)
            {
                var candidates = new List<Candidate>();
                var sortKeys = new List<String>();
                for (var column = 0; column < width; column++)
                {
                    var headerScores = ScoreHeader(headers[column], index);
                    // A null from ScoreHeader removes the column from automatic matching.
                    if (headerScores == null)
                    {
                        continue;
                    }
                    var values = new List<String>();
                    foreach (var sampleRow in sample)
                    {
                        var value = ImportHelpers.GetCell(sampleRow, column).Trim();
                        if (value.Length > 0)
                        {
                            values.Add(value);
                        }
                    }
                    var valueScores = ScoreColumns(values, maxYear);
                    String? knownField = null;
                    // knownRank is the header's position from GetIndexByHeader when the header
                    // maps exactly to a field, and 99 otherwise; it only breaks ties for that
                    // mapped field.
                    var knownRank = 99;
                    if (index.GetColumnByHeader().TryGetValue(headers[column], out var mapped))
                    {
                        knownField = mapped;
                        knownRank = index.GetIndexByHeader()[headers[column]];
                    }
                    for (var fieldIndex = 0; fieldIndex < ImportHelpers.ExtendedHeaders.Length; fieldIndex++)
                    {
                        var field = ImportHelpers.ExtendedHeaders[fieldIndex];
                        var total = 0;
                        if (headerScores.TryGetValue(field, out var fromHeader))
                        {
                            total = fromHeader;
                        }
                        if (valueScores.TryGetValue(field, out var fromValues))
                        {
                            total += fromValues;
                        }
                        // A field becomes a candidate only when header and value scores together
                        // reach 60. An alias (70) or a code-like column (60) is enough on its own;
                        // a selected header (40) plus short repeated values (30) gives 70, but a
                        // year match alone (40) is not enough.
                        if (total < 60)
                        {
                            continue;
                        }
                        if (String.Equals(field, Resources.Messages.CategoryField(), StringComparison.Ordinal) && ImportHelpers.MarkupTagRegex.IsMatch(headers[column]))
                        {
                            continue;
                        }
                        candidates.Add(new Candidate(field, column, total));
                        var rank = String.Equals(knownField, field, StringComparison.Ordinal) ? knownRank : 99;
                        // The key puts 1000 minus the total first, so higher totals come earlier.
                        // Equal totals are then ordered by rank, then by column, then by the
                        // field's position in ExtendedHeaders.
                        sortKeys.Add((1000 - total).ToString(Resources.Messages.WideNumberFormat(), CultureInfo.InvariantCulture) + Resources.Messages.Separator() +
                                     rank.ToString(Resources.Messages.NarrowNumberFormat(), CultureInfo.InvariantCulture) + Resources.Messages.Separator() +
                                     column.ToString(Resources.Messages.WideNumberFormat(), CultureInfo.InvariantCulture) + Resources.Messages.Separator() +
                                     fieldIndex.ToString(Resources.Messages.NarrowNumberFormat(), CultureInfo.InvariantCulture));
                    }
                }
                var takenColumns = new HashSet<Int32>();
                // Greedy assignment in key order: a field takes the first candidate whose column
                // is still free, and each column serves at most one field.
                foreach (var candidate in CollectionHelpers.SortByKeys(candidates, sortKeys))
                {
                    if (columnsByField.ContainsKey(candidate.GetField()) || takenColumns.Contains(candidate.GetColumn()))
                    {
                        continue;
                    }
                    columnsByField[candidate.GetField()] = candidate.GetColumn();
                    // Header and value scores can add up to more than 100 (for example 100 + 60),
                    // so the stored score is capped at 100.
                    scores[candidate.GetField()] = Math.Min(100, candidate.GetScore());
                    order.Add(candidate.GetField());
                    takenColumns.Add(candidate.GetColumn());
                }
                // When both separate date and time columns were found, the combined date-time
                // field is dropped. Otherwise the combined field is kept and any partial date or
                // time match is dropped.
                if (columnsByField.ContainsKey(Resources.Messages.DateTimeField()))
                {
                    if (columnsByField.ContainsKey(Resources.Messages.DateField()) && columnsByField.ContainsKey(Resources.Messages.TimeField()))
                    {
                        columnsByField.Remove(Resources.Messages.DateTimeField());
                        scores.Remove(Resources.Messages.DateTimeField());
                    }
                    else
                    {
                        foreach (var split in new[] { Resources.Messages.DateField(), Resources.Messages.TimeField() })
                        {
                            columnsByField.Remove(split);
                            scores.Remove(split);
                        }
                    }
                }
            }
            record.SetIsMemorised(memorised);
            record.FieldMatches = TableBuilder.MatchColumns(columnsByField, scores, order);
            var totalScore = 0;
            // The total adds only the scores still in the map, so fields removed above do not
            // count; three saved fields give 300.
            foreach (var value in scores.Values)
            {
                totalScore += value;
            }
            record.SetScore(totalScore);
            return record;
        }

        /// <summary>
        /// One possible pairing of a field with a column, carrying the combined header and value
        /// score from before the cap at 100.
        /// </summary>
        private sealed class Candidate
        {
            private readonly String field;
            private readonly Int32 column;
            private readonly Int32 score;

            public Candidate(String field, Int32 column, Int32 score)
            {
                this.field = field;
                this.column = column;
                this.score = score;
            }

            public String GetField()
            {
                return field;
            }

            public Int32 GetColumn()
            {
                return column;
            }

            public Int32 GetScore()
            {
                return score;
            }
        }
    }
}
