/*
 * Turns the rows of an imported document into candidate records and an AccountGroup summary.
 * BuildResult checks its inputs and picks the tables to read through SelectSources. It then builds
 * one Candidate per non-blank row with BuildCandidate, or with BuildEmptyCandidate for rows that
 * the document's blocks mark as empty; every row shares one BuildContext holding the settings, the
 * current row position and caches kept for the whole run. MergeDuplicates links candidates that
 * share merge-key flags with a union–find: it folds groups whose members are identical, rejects
 * groups that are not, and collects same-name, same-class homonyms. BuildResult then counts
 * statuses, adds report blocks and returns every record plus a preview of at most 20 accounts.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Access;
using ActiveDirectorySync;
using App.Accounts;
using App.Commands;
using Core;
using Models;
using Messages = global::Resources.Messages;
using Document = App.Accounts.Document;

namespace App.Columns
{
    /// <summary>
    /// Construit les candidats à partir des lignes d'un document importé : normalisation des noms,
    /// dates, classes et identifiants, fusion des doublons et signalement des conflits et homonymes.
    /// </summary>
    public static class CandidateBuilder
    {
        /// <summary>
        /// Every logical column a row can carry. BuildCandidate first sets each of these keys to
        /// blank, so later lookups by these keys always succeed even when the sheet maps no cell to
        /// that column.
        /// </summary>
        private static readonly string[] ColumnKeys = new string[]
        {
            Messages.LastNameColumn(),
            Messages.BirthNameColumn(),
            Messages.FirstNameColumn(),
            Messages.FullNameColumn(),
            Messages.ClassColumn(),
            Messages.CategoryColumn(),
            Messages.BirthDateColumn(),
            Messages.IdentifierColumn(),
            Messages.OtherIdentifiersColumn(),
            Messages.AlternateIdentifierColumn(),
            Messages.EndDateColumn(),
        };

        /// <summary>
        /// Throws the empty-import error when no signing key is given. Throws the unreadable error
        /// when the document is null, has no sections, or yields no candidate at all. A null sheet
        /// raises ArgumentNullException.
        /// </summary>
        public static AccountGroup BuildResult(Document document, SheetDefinition sheet, RootSettings? configuration, SigningKey? secret, CalendarDate referenceDate)
        {
            // The key is checked before the document, so a call with both missing reports the
            // empty-import error rather than the unreadable one.
            if (secret == null)
            {
                throw ImportHelpers.CreateEmptyError();
            }

            if (document == null)
            {
                throw ImportHelpers.CreateUnreadableError();
            }

            if (sheet == null)
            {
                throw new ArgumentNullException(Messages.SheetDefinitionParam());
            }

            IReadOnlyList<Table> tables = document.Sections();
            if (tables.Count == 0)
            {
                throw ImportHelpers.CreateUnreadableError();
            }

            // The Minimum of each column's LengthBounds is used as that column's cell index.
            // Entries with a null bound or a negative Minimum are left out, so BuildCandidate
            // treats those columns as unmapped and they stay blank. Keys match without regard to
            // case.
            var columnIndexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, LengthBounds> column in sheet.Columns)
            {
                if (column.Value != null && column.Value.Minimum >= 0)
                {
                    columnIndexes[column.Key] = column.Value.Minimum;
                }
            }

            // When multiSheet is true, several tables may be read, each table's name replaces the
            // class value, and row keys include the sheet number. A negative row limit is clamped
            // to zero header rows.
            bool multiSheet = sheet.IsHidden();
            int headerRows = Math.Max(0, sheet.RowLimit());
            List<SourceSelection> sources = SelectSources(tables, sheet.SheetName, headerRows, multiSheet, columnIndexes, out List<string> skippedSheets, out string referenceSheet);
            // Both maps are keyed only by row number, so they cannot tell sheets apart; they are
            // consulted only when the document has a single table (see the singleTable checks
            // below).
            Dictionary<int, DataBag> emptyRows = IndexBlockRows(document.Blocks(), Messages.EmptyRowCode());
            Dictionary<int, DataBag> multipleValues = IndexBlockRows(document.Blocks(), Messages.MultipleValuesCode());

            // Only the first row of the first table is searched. -1 means no pattern column; if
            // several header cells match, the last one wins.
            int patternColumn = -1;
            if (document.HasHeader())
            {
                IReadOnlyList<string[]> firstRows = tables[0].Rows();
                if (firstRows.Count > 0)
                {
                    string[] header = firstRows[0];
                    for (int i = 0; i < header.Length; i++)
                    {
                        if (string.Equals(header[i], Messages.PatternsHeader(), StringComparison.Ordinal))
                        {
                            patternColumn = i;
                        }
                    }
                }
            }

            // UseAlternateKey defaults to true when there is no configuration, while AllowMissing
            // and TrackDefinitions default to false. Secret is known to be non-null here because
            // of the first check.
            var context = new BuildContext
            {
                AllowPartial = document.Codec() == SourceFormat.Simplified,
                UseAlternateKey = configuration?.Labels.Enabled ?? true,
                AllowMissing = configuration != null && configuration.Wrapper.Inner == ActivityState.Required,
                TrackDefinitions = configuration != null && configuration.Names.Level == NamingLevel.Template,
                Secret = secret,
                Version = referenceDate,
                IndexColumn = patternColumn,
            };

            var candidates = new List<Candidate>();
            // Only a single-table document can use the row-number maps built from the blocks.
            bool singleTable = tables.Count == 1;
            foreach (SourceSelection source in sources)
            {
                int tableIndex = source.Index;
                Table table = tables[tableIndex];
                string tableName = table.Name() ?? Messages.Blank();
                context.BaseName = tableName;
                context.Override = multiSheet ? ImportHelpers.NormalizeText(tableName) : null;
                context.SecretsByIndex = singleTable ? multipleValues : null;

                IReadOnlyList<string[]> rows = table.Rows();
                // Data starts right after the header rows, and rowNumber is 1-based. With one
                // header row, rowIndex 1 gives rowNumber 2, the number a user sees in a
                // spreadsheet.
                for (int rowIndex = headerRows; rowIndex < rows.Count; rowIndex++)
                {
                    string[] row = rows[rowIndex];
                    int rowNumber = rowIndex + 1;
                    context.Position = rowNumber;

                    string rowLabel = Messages.RowLabel() + rowNumber.ToString(Messages.RowNumberFormat(), CultureInfo.InvariantCulture);
                    // BaseKey becomes the candidate's Key, and MergeDuplicates removes folded rows
                    // by that Key. The sheet prefix keeps row 5 of sheet 1 and row 5 of sheet 2
                    // distinct.
                    context.BaseKey = multiSheet
                        ? Messages.SheetLabel() + (tableIndex + 1).ToString(Messages.SheetNumberFormat(), CultureInfo.InvariantCulture) + rowLabel
                        : rowLabel;

                    // A row with no cells becomes a rejected placeholder only when the blocks
                    // report it as empty. Rows whose cells are all blank are dropped without any
                    // candidate.
                    if (row.Length == 0 && singleTable && emptyRows.ContainsKey(rowNumber))
                    {
                        candidates.Add(BuildEmptyCandidate(context));
                    }
                    else if (row.Length != 0 && !ImportHelpers.AllBlank(row))
                    {
                        candidates.Add(BuildCandidate(row, source.Names, context));
                    }
                }
            }

            if (candidates.Count == 0)
            {
                throw ImportHelpers.CreateUnreadableError();
            }

            var groupInfo = new GroupInfo();
            // Merging may remove rows and may change Kind and Problems on the remaining
            // candidates, so all counting below uses the merged list.
            List<Candidate> merged = MergeDuplicates(candidates, groupInfo);

            int acceptedCount = 0;
            int invalidCount = 0;
            int incompleteCount = 0;
            int unflaggedCount = 0;
            int aliasCount = 0;
            bool anyFlags = false;
            // Counts distinct class keys (Hash) among Valid candidates only.
            HashSet<string> distinctHashes = CollectionHelpers.CreateIgnoreCaseSet();
            foreach (Candidate candidate in merged)
            {
                if (candidate.Flags.Length != 0)
                {
                    anyFlags = true;
                }

                if (candidate.IsAlias)
                {
                    aliasCount++;
                }

                // Rejected candidates count as invalid. All others count as accepted, and
                // Unassigned ones count as incomplete as well.
                if (candidate.Kind == EnrollmentStatus.Rejected)
                {
                    invalidCount++;
                }
                else
                {
                    acceptedCount++;
                    if (candidate.Kind == EnrollmentStatus.Unassigned)
                    {
                        incompleteCount++;
                    }

                    if (candidate.Kind == EnrollmentStatus.Valid)
                    {
                        distinctHashes.Add(candidate.Hash);
                    }

                    if (candidate.Flags.Length == 0)
                    {
                        unflaggedCount++;
                    }
                }
            }

            // The second value is the number of distinct class keys. The fifth is the number of
            // rows folded into another row by MergeDuplicates.
            var counters = new Counters(acceptedCount, distinctHashes.Count, incompleteCount, invalidCount, groupInfo.MergedCount, unflaggedCount);

            var blocks = new List<LineBlock>();
            // Sheet names are added to group descriptions only when more than one table was read,
            // because otherwise row numbers are enough.
            bool showSheet = sources.Count > 1;
            if (skippedSheets.Count > 0)
            {
                blocks.Add(TableBuilder.CreateRow(skippedSheets, referenceSheet));
            }

            // At most 10 groups are described and a suffix marks the rest. differentHashes becomes
            // true when any member of any group has a class key other than its group's first
            // member.
            List<List<Candidate>> duplicates = groupInfo.DuplicateGroups;
            if (duplicates.Count > 0)
            {
                var descriptions = new List<string>();
                bool differentHashes = false;
                foreach (List<Candidate> group in duplicates)
                {
                    if (descriptions.Count < 10)
                    {
                        descriptions.Add(DescribeGroup(group, showSheet));
                    }

                    foreach (Candidate member in group)
                    {
                        if (!string.Equals(member.Hash, group[0].Hash, StringComparison.Ordinal))
                        {
                            differentHashes = true;
                        }
                    }
                }

                string list = string.Join(Messages.ListSeparator(), descriptions);
                if (duplicates.Count > 10)
                {
                    list += Messages.MoreSuffix();
                }

                string message;
                // The conflict wording is chosen only for a single group. With several groups,
                // DuplicateMany is used whether or not class keys differ.
                if (duplicates.Count == 1)
                {
                    message = differentHashes
                        ? Localizer.Format(Messages.DuplicateConflictOne(), new object[] { list })
                        : Localizer.Format(Messages.DuplicateOne(), new object[] { list });
                }
                else
                {
                    message = Localizer.Format(Messages.DuplicateMany(), new object[] { duplicates.Count.ToString(CultureInfo.InvariantCulture), list });
                }

                blocks.Add(ImportHelpers.CreateTable(Messages.DuplicateCode(), message, null));
            }

            List<List<Candidate>> homonyms = groupInfo.AmbiguousGroups;
            if (homonyms.Count > 0)
            {
                var descriptions = new List<string>();
                foreach (List<Candidate> group in homonyms)
                {
                    if (descriptions.Count < 10)
                    {
                        descriptions.Add(DescribeGroup(group, showSheet));
                    }
                }

                string list = string.Join(Messages.ListSeparator(), descriptions);
                if (homonyms.Count > 10)
                {
                    list += Messages.MoreSuffix();
                }

                // Same limit of 10 descriptions as for duplicates, with singular and plural
                // wording chosen by the group count.
                string message = homonyms.Count != 1
                    ? Localizer.Format(Messages.HomonymMany(), new object[] { homonyms.Count.ToString(CultureInfo.InvariantCulture), list })
                    : Localizer.Format(Messages.HomonymOne(), new object[] { list });
                blocks.Add(ImportHelpers.CreateTable(Messages.HomonymCode(), message, null));
            }

            // aliasCount counts candidates whose last and first names were split from the
            // full-name column.
            if (aliasCount > 0)
            {
                string aliasMessage = aliasCount == 1
                    ? Localizer.Translate(Messages.AliasOne())
                    : Localizer.Format(Messages.AliasMany(), new object[] { aliasCount.ToString(CultureInfo.InvariantCulture) });
                blocks.Add(ImportHelpers.CreateTable(Messages.AliasCode(), aliasMessage, null));
            }

            // The preview takes the first 20 merged candidates in row order. Every candidate still
            // becomes a record.
            var preview = new List<Account>();
            var records = new List<Document2>();
            foreach (Candidate candidate in merged)
            {
                if (preview.Count < 20)
                {
                    preview.Add(new Account(candidate.Index, candidate.PrimaryKey, candidate.Value, candidate.Template, candidate.Suffix, candidate.Display, candidate.Notes.ToArray(), null, false));
                }

                records.Add(candidate.ToRecord());
                // Suffix is not part of the record that ToRecord builds. It is cleared only after
                // the preview has already taken its value.
                candidate.Suffix = Messages.Blank();
            }

            // The fourth argument is true only when no merged candidate carries any flag.
            return new AccountGroup(records, counters, blocks, !anyFlags, preview, context.TrackDefinitions);
        }

        /// <summary>
        /// The reference table is the first one whose name equals nomReference exactly, with null
        /// treated as blank. If no name matches, table 0 is used. Without multiSheet only the
        /// reference table is read. Otherwise each table with data rows is kept if it is the
        /// reference, if no reference header is available, if its header text equals the reference
        /// header, or if its columns can be remapped. Tables that fail all of these and still hold
        /// non-blank data are reported as skipped. If nothing is kept, the reference is used
        /// anyway.
        /// </summary>
        private static List<SourceSelection> SelectSources(IReadOnlyList<Table> tables, string? nomReference, int headerRows, bool multiSheet, Dictionary<string, int> columnIndexes, out List<string> skippedSheets, out string referenceSheet)
        {
            string wanted = nomReference ?? Messages.Blank();
            int referenceIndex = 0;
            for (int i = 0; i < tables.Count; i++)
            {
                if (string.Equals(tables[i].Name() ?? Messages.Blank(), wanted, StringComparison.Ordinal))
                {
                    referenceIndex = i;
                    break;
                }
            }

            var selections = new List<SourceSelection>();
            skippedSheets = new List<string>();
            // Assigned before the early return, so the out value is set on both paths.
            referenceSheet = tables[referenceIndex].Name() ?? Messages.Blank();
            if (!multiSheet)
            {
                selections.Add(new SourceSelection(referenceIndex, columnIndexes));
                return selections;
            }

            string[]? referenceHeader = null;
            string? referenceHeaderText = null;
            // The header row is the last of the header rows. With headerRows 2, it is rows[1].
            // With no header rows there is nothing to compare, so every table with data is
            // accepted.
            if (headerRows > 0)
            {
                IReadOnlyList<string[]> referenceRows = tables[referenceIndex].Rows();
                if (referenceRows.Count >= headerRows)
                {
                    referenceHeader = referenceRows[headerRows - 1];
                    referenceHeaderText = TableBuilder.JoinCells(referenceHeader);
                }
            }

            for (int i = 0; i < tables.Count; i++)
            {
                IReadOnlyList<string[]> rows = tables[i].Rows();
                // Tables with no rows past the header are ignored without a report, and this
                // includes the reference table.
                if (rows.Count <= headerRows)
                {
                    continue;
                }

                if (i == referenceIndex || referenceHeaderText == null)
                {
                    selections.Add(new SourceSelection(i, columnIndexes));
                    continue;
                }

                string[] header = rows[headerRows - 1];
                if (string.Equals(TableBuilder.JoinCells(header), referenceHeaderText, StringComparison.Ordinal))
                {
                    selections.Add(new SourceSelection(i, columnIndexes));
                    continue;
                }

                // referenceHeader is non-null here because referenceHeaderText is only set
                // together with it. A null result means this table's header could not be mapped
                // onto the reference columns.
                Dictionary<string, int>? mapped = TableBuilder.MapColumnIndexes(referenceHeader!, columnIndexes, header);
                if (mapped != null)
                {
                    selections.Add(new SourceSelection(i, mapped));
                    continue;
                }

                bool hasData = false;
                for (int rowIndex = headerRows; rowIndex < rows.Count; rowIndex++)
                {
                    if (!ImportHelpers.AllBlank(rows[rowIndex]))
                    {
                        hasData = true;
                        break;
                    }
                }

                if (hasData)
                {
                    skippedSheets.Add(tables[i].Name() ?? Messages.Blank());
                }
            }

            // Makes sure BuildResult always reads at least one table, even when every table was
            // too short.
            if (selections.Count == 0)
            {
                selections.Add(new SourceSelection(referenceIndex, columnIndexes));
            }

            return selections;
        }

        /// <summary>
        /// Maps a row number to the line bag of every block whose heading matches exactly. Lines
        /// without a readable row number are skipped, and a later line with the same number
        /// replaces an earlier one.
        /// </summary>
        private static Dictionary<int, DataBag> IndexBlockRows(IReadOnlyList<LineBlock> blocks, string heading)
        {
            var rows = new Dictionary<int, DataBag>();
            foreach (LineBlock block in blocks)
            {
                if (!string.Equals(block.Heading(), heading, StringComparison.Ordinal) || block.Lines == null)
                {
                    continue;
                }

                foreach (DataBag line in block.Lines)
                {
                    int? rowNumber = ImportHelpers.ToNullableInt(line.Get(Messages.RowNumberKey(), null));
                    if (rowNumber.HasValue)
                    {
                        rows[rowNumber.Value] = line;
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Spaces, hyphens and straight or curly apostrophes start a new word. The first letter of
        /// each word is upper-cased and every other character lower-cased. "jean-PIERRE" becomes
        /// "Jean-Pierre". A leading non-letter keeps the word open, so "1abc" becomes "1Abc".
        /// </summary>
        internal static string ToTitleCase(string text)
        {
            var builder = new StringBuilder(text.Length);
            bool startOfWord = true;
            foreach (char ch in text)
            {
                if (ch == ' ' || ch == '-' || ch == '\'' || ch == '\u2019')
                {
                    builder.Append(ch);
                    startOfWord = true;
                }
                else if (startOfWord && char.IsLetter(ch))
                {
                    builder.Append(char.ToUpperInvariant(ch));
                    startOfWord = false;
                }
                else
                {
                    builder.Append(char.ToLowerInvariant(ch));
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Builds one candidate from a row's cells using the given column map and the shared
        /// context. It normalises names, class, dates and identifiers, produces the merge flags and
        /// name aliases, and sets Kind to Valid, Unassigned or Rejected. Notes record every
        /// correction made and every value that could not be read.
        /// </summary>
        private static Candidate BuildCandidate(string[] cells, Dictionary<string, int> columns, BuildContext context)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in ColumnKeys)
            {
                values[key] = Messages.Blank();
            }

            // Short rows are allowed: a mapped index beyond the row's end, or a null cell, leaves
            // that column blank.
            int cellCount = cells.Length;
            foreach (KeyValuePair<string, int> column in columns)
            {
                int index = column.Value;
                if (index >= cellCount)
                {
                    continue;
                }

                string cell = cells[index];
                if (cell == null)
                {
                    continue;
                }

                // Text is normalised only when it contains a delimiter match or is not already in
                // Unicode normalised form, which avoids extra work on plain cells.
                if (cell.Length > 0 && (ImportHelpers.DelimiterRegex.IsMatch(cell) || !cell.IsNormalized()))
                {
                    cell = ImportHelpers.NormalizeText(cell);
                }

                values[column.Key] = cell;
            }

            var candidate = new Candidate
            {
                Key = context.BaseKey,
                Index = context.Position,
                Name = context.BaseName,
            };
            List<string> notes = candidate.Notes;

            bool split = false;
            string lastName = values[Messages.LastNameColumn()];
            string firstName = values[Messages.FirstNameColumn()];
            // The full-name column is split only when it is mapped and last name or first name is
            // not. When both separate columns exist, they win.
            if (columns.ContainsKey(Messages.FullNameColumn())
                && (!columns.ContainsKey(Messages.LastNameColumn()) || !columns.ContainsKey(Messages.FirstNameColumn())))
            {
                KeyValueEntry parts = NameSplitter.SplitName(values[Messages.FullNameColumn()]);
                lastName = parts.Key();
                firstName = parts.Value();
                split = parts.Enabled();
            }

            bool multipleFirstNames = false;
            // Only the first of several comma-separated first names is kept. "Anne, Marie" becomes
            // "Anne", and a note is added below.
            if (firstName.IndexOf(',') >= 0)
            {
                firstName = firstName.Split(',')[0].Trim();
                multipleFirstNames = true;
            }

            string originalFirstName = firstName;
            string firstNameIssue = Messages.Blank();
            // A first name matching the compact date pattern is checked against two further
            // patterns to choose between two warnings. Any warning causes the name to be
            // title-cased.
            if (ImportHelpers.CompactDateRegex.IsMatch(firstName))
            {
                if (!ImportHelpers.CompactTimeRegex.IsMatch(firstName))
                {
                    firstNameIssue = Localizer.Translate(Messages.FirstNameFormatWarning());
                }
                else if (!ImportHelpers.TwoPartDateRegex.IsMatch(firstName))
                {
                    firstNameIssue = Localizer.Translate(Messages.FirstNamePartialWarning());
                }
            }

            if (firstNameIssue.Length > 0)
            {
                firstName = ToTitleCase(firstName);
            }

            string upperLastName = lastName.ToUpperInvariant();
            string upperBirthName = values[Messages.BirthNameColumn()].ToUpperInvariant();
            string primaryName = upperLastName;
            // The birth name becomes the primary name only when alternate keys are enabled and a
            // birth name was given. Otherwise the upper-cased last name is used.
            if (context.UseAlternateKey && upperBirthName.Length > 0)
            {
                primaryName = upperBirthName;
            }

            if (split)
            {
                notes.Add(Localizer.Format(Messages.NameSplitNote(), new object[] { upperLastName }));
            }

            if (multipleFirstNames)
            {
                notes.Add(Localizer.Format(Messages.MultipleFirstNamesNote(), new object[] { firstName }));
            }

            // This note is added only when title-casing actually changed the text.
            if (firstNameIssue.Length > 0 && !string.Equals(firstName, originalFirstName, StringComparison.Ordinal))
            {
                notes.Add(Localizer.Format(Messages.FirstNameFixedNote(), new object[] { firstNameIssue, firstName }));
            }

            // In multi-sheet mode the normalised table name replaces the class column for every
            // row of that sheet.
            string group = values[Messages.ClassColumn()];
            if (context.Override != null)
            {
                group = context.Override;
            }

            string groupKey = group.Length > 0 ? context.ConvertCached(group) : Messages.Blank();
            string category = values[Messages.CategoryColumn()];
            if (category.Length > 0)
            {
                category = TextNormalizer.GetClassLabel(category);
            }

            if (groupKey.Length == 0)
            {
                group = Messages.Blank();
            }
            else
            {
                // The first spelling seen for a class key is reused by later rows, including rows
                // on other sheets, so spelling variants of one class display the same way.
                if (context.CanonicalValues.TryGetValue(groupKey, out string canonical))
                {
                    group = canonical;
                }
                else
                {
                    context.CanonicalValues[groupKey] = group;
                }

                // A category from the category column takes priority. Otherwise the label derived
                // from the class is cached per class key, so it is computed once per class.
                if (category.Length == 0)
                {
                    if (!context.SearchKeys.TryGetValue(groupKey, out string classLabel))
                    {
                        classLabel = TextNormalizer.GetClassLabel(group);
                        context.SearchKeys[groupKey] = classLabel;
                    }

                    category = classLabel;
                }
            }

            // An unreadable date leaves the value null and only adds a note. The row is not
            // rejected because of it.
            string? birthDate = null;
            if (values[Messages.BirthDateColumn()].Length > 0)
            {
                birthDate = ImportHelpers.NormalizeDate(values[Messages.BirthDateColumn()]);
                if (birthDate == null)
                {
                    notes.Add(Localizer.Translate(Messages.InvalidBirthDateNote()));
                }
            }

            string? endDate = null;
            if (values[Messages.EndDateColumn()].Length > 0)
            {
                endDate = ImportHelpers.NormalizeDate(values[Messages.EndDateColumn()]);
                if (endDate == null)
                {
                    notes.Add(Localizer.Translate(Messages.InvalidEndDateNote()));
                }
            }

            DepartureStatus priority = DepartureStatus.Present;
            if (endDate != null)
            {
                // An end date on or before the reference date, compared as ordinal strings, gives
                // Left. A later end date gives Leaving. Without an end date the status stays
                // Present.
                priority = string.CompareOrdinal(endDate, context.Version.ToString()) <= 0 ? DepartureStatus.Left : DepartureStatus.Leaving;
            }

            string identifier = values[Messages.IdentifierColumn()];
            bool validIdentifier = true;
            if (identifier.Length > 0)
            {
                // Characters matched by UpperEscapeRegex are removed before upper-casing. An
                // invalid identifier is noted only when partial input is not allowed.
                identifier = ImportHelpers.UpperEscapeRegex.Replace(identifier, Messages.Blank()).ToUpperInvariant();
                validIdentifier = ImportHelpers.TrimPunctuationRegex.IsMatch(identifier);
                if (!validIdentifier && !context.AllowPartial)
                {
                    notes.Add(Localizer.Translate(Messages.InvalidIdentifierNote()));
                }
            }

            // Slot 0 always holds the main identifier, even when blank. It is followed by one
            // entry per piece of the other-identifiers cell, split by BlankLineRegex.
            var identifiers = new List<string> { identifier };
            if (values[Messages.OtherIdentifiersColumn()].Length > 0)
            {
                foreach (string other in ImportHelpers.BlankLineRegex.Split(values[Messages.OtherIdentifiersColumn()]))
                {
                    identifiers.Add(ImportHelpers.UpperEscapeRegex.Replace(other, Messages.Blank()).ToUpperInvariant());
                }
            }

            string alternateIdentifier = values[Messages.AlternateIdentifierColumn()];
            if (alternateIdentifier.Length > 0)
            {
                alternateIdentifier = ImportHelpers.UpperEscapeRegex.Replace(alternateIdentifier, Messages.Blank()).ToUpperInvariant();
            }

            // For simplified sources, an invalid identifier with no alternate identifier is moved
            // into the alternate slot, and the main slot is blanked.
            if (context.AllowPartial && identifier.Length > 0 && !validIdentifier && alternateIdentifier.Length == 0)
            {
                alternateIdentifier = ImportHelpers.NormalizeUpper(identifier);
                identifiers[0] = Messages.Blank();
            }

            string primaryKey = primaryName.Length > 0 ? context.ConvertCached(primaryName) : Messages.Blank();
            string firstNameKey = firstName.Length > 0 ? context.ConvertCached(firstName) : Messages.Blank();
            // lastNameKey reuses primaryKey unless the birth name was chosen as the primary name,
            // which saves a second conversion.
            string lastNameKey = primaryKey;
            if (!string.Equals(upperLastName, primaryName, StringComparison.Ordinal))
            {
                lastNameKey = context.ConvertCached(upperLastName);
            }

            // These flags are derived with the secret from the identifiers and name keys.
            // MergeDuplicates links rows by the flags that carry a merge prefix.
            string[] flags = CitationFormatter.FormatLines(identifiers, alternateIdentifier, lastNameKey, firstNameKey, birthDate, context.Secret);

            // Aliases always include fullKey. They add the last-name variant when it differs and
            // is non-empty, and add the birth-name variant unless it has no name part (it starts
            // with the separator) or is already in the list.
            string fullKey = primaryKey + Messages.KeySeparator() + firstNameKey;
            var aliases = new List<string> { fullKey };
            string lastNameFullKey = lastNameKey + Messages.KeySeparator() + firstNameKey;
            if (!string.Equals(lastNameFullKey, fullKey, StringComparison.Ordinal) && lastNameKey.Length > 0)
            {
                aliases.Add(lastNameFullKey);
            }

            if (upperBirthName.Length > 0)
            {
                string birthNameKey = context.ConvertCached(upperBirthName) + Messages.KeySeparator() + firstNameKey;
                if (!birthNameKey.StartsWith(Messages.KeySeparator(), StringComparison.Ordinal) && !ContainsOrdinal(aliases, birthNameKey))
                {
                    aliases.Add(birthNameKey);
                }
            }

            string label = Messages.Blank();
            string display = Messages.Blank();
            if (identifier.Length > 0)
            {
                // Only the last three characters of the identifier are shown. "AB12345" gives
                // "345" after the prefix, and an identifier shorter than three characters is shown
                // whole.
                display = Messages.IdentifierSuffixPrefix() + identifier.Substring(Math.Max(0, identifier.Length - 3));
                label = Messages.DisplayPrefix() + display;
            }

            List<string> problems = candidate.Problems;
            if (primaryName.Length == 0)
            {
                problems.Add(Messages.MissingLastNameCode());
            }

            if (firstName.Length == 0)
            {
                problems.Add(Messages.MissingFirstNameCode());
            }

            // A missing class rejects the row when AllowMissing is set. Otherwise the row only
            // becomes Unassigned. Any problem, including a missing name, makes the row Rejected.
            EnrollmentStatus kind = EnrollmentStatus.Valid;
            if (group.Length == 0)
            {
                if (context.AllowMissing)
                {
                    problems.Add(Messages.MissingClassCode());
                }
                else
                {
                    kind = EnrollmentStatus.Unassigned;
                }
            }

            if (problems.Count > 0)
            {
                kind = EnrollmentStatus.Rejected;
            }

            if (context.IndexColumn >= 0)
            {
                // The pattern cell may hold several values separated by '|'. Each value is
                // normalised, and empty values are dropped.
                foreach (string part in ImportHelpers.GetCell(cells, context.IndexColumn).Split('|'))
                {
                    string pattern = ImportHelpers.NormalizeText(part);
                    if (pattern.Length > 0)
                    {
                        candidate.Patterns.Add(pattern);
                    }
                }
            }

            string[]? warnings = null;
            Dictionary<int, DataBag>? multipleValues = context.SecretsByIndex;
            // The lookup happens only for single-table documents. A row listed with one value or
            // none gets no warnings, and only more than one value adds a note.
            if (multipleValues != null && multipleValues.TryGetValue(context.Position, out DataBag bag))
            {
                warnings = ImportHelpers.ToStringArray(bag.Get(Messages.ValuesKey(), null));
                if (warnings.Length > 1)
                {
                    notes.Add(Localizer.Format(Messages.MultipleValuesNote(), new object[] { group, string.Join(Messages.ValueSeparator(), warnings) }));
                }
                else
                {
                    warnings = null;
                }
            }

            candidate.PrimaryKey = primaryName;
            candidate.Identifier = upperLastName;
            candidate.AlternateKey = upperBirthName;
            candidate.Value = firstName;
            candidate.Template = group;
            candidate.Hash = groupKey;
            candidate.Category = category;
            candidate.Flags = flags;
            candidate.FullKey = fullKey;
            candidate.Aliases = aliases;
            candidate.Label = label;
            candidate.Threshold = endDate;
            candidate.Priority = priority;
            candidate.Kind = kind;
            candidate.Warnings = warnings;
            candidate.Suffix = ImportHelpers.IsoToDisplayDate(birthDate);
            candidate.Display = display;
            candidate.IsAlias = split;
            // Revision is filled only when definitions are tracked and the birth date could be
            // read.
            if (context.TrackDefinitions && birthDate != null)
            {
                candidate.Revision = CalendarDate.TryParse(birthDate);
            }

            return candidate;
        }

        /// <summary>
        /// Placeholder for a row the blocks reported as empty. FullKey holds only the separator,
        /// meaning no name, and MergeDuplicates excludes such rows from homonym detection. The row
        /// is already rejected.
        /// </summary>
        private static Candidate BuildEmptyCandidate(BuildContext context)
        {
            var candidate = new Candidate
            {
                Key = context.BaseKey,
                Index = context.Position,
                Name = context.BaseName,
                FullKey = Messages.KeySeparator(),
                Kind = EnrollmentStatus.Rejected,
            };
            candidate.Aliases.Add(Messages.KeySeparator());
            candidate.Problems.Add(Messages.EmptyRowCode());
            candidate.Notes.Add(Localizer.Translate(Messages.EmptyRowNote()));
            return candidate;
        }

        private static bool ContainsOrdinal(List<string> values, string value)
        {
            foreach (string item in values)
            {
                if (string.Equals(item, value, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Union–find lookup with path halving: each step points a node at its grandparent, which
        /// keeps later lookups short.
        /// </summary>
        private static int FindRoot(int[] parents, int index)
        {
            while (parents[index] != index)
            {
                parents[index] = parents[parents[index]];
                index = parents[index];
            }

            return index;
        }

        /// <summary>
        /// Lists the 1-based row numbers of a group, each followed by its sheet name in parentheses
        /// when withSheet is set.
        /// </summary>
        private static string DescribeGroup(List<Candidate> group, bool withSheet)
        {
            var parts = new List<string>();
            foreach (Candidate candidate in group)
            {
                string row = candidate.Index.ToString(CultureInfo.InvariantCulture);
                parts.Add(withSheet ? row + Messages.OpenParen() + candidate.Name + Messages.CloseParen() : row);
            }

            return ImportHelpers.JoinValues(parts);
        }

        /// <summary>
        /// A flag with any of the three prefixes links candidates for merging. Only the primary and
        /// secondary prefixes take part in conflict checks.
        /// </summary>
        private static bool IsMergeKey(string flag)
        {
            return flag.StartsWith(Messages.PrimaryPrefix(), StringComparison.Ordinal)
                || flag.StartsWith(Messages.SecondaryPrefix(), StringComparison.Ordinal)
                || flag.StartsWith(Messages.TertiaryPrefix(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Two groups conflict when both hold primary flags that share none, or both hold secondary
        /// flags that share none. A side with no flags of a kind never conflicts on that kind. For
        /// example, groups with primary flags {p1} and {p2} are not linked even when they share a
        /// tertiary flag.
        /// </summary>
        private static bool Conflicts(ConflictSets first, ConflictSets second)
        {
            if (first.PrimaryPrefixes.Count > 0 && second.PrimaryPrefixes.Count > 0 && !first.PrimaryPrefixes.Overlaps(second.PrimaryPrefixes))
            {
                return true;
            }

            if (first.SecondaryPrefixes.Count > 0 && second.SecondaryPrefixes.Count > 0 && !first.SecondaryPrefixes.Overlaps(second.SecondaryPrefixes))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Links rows that share a merge-key flag, unless their primary or secondary flags
        /// contradict each other. A linked group whose members all have the same full name and
        /// class key is folded into its earliest row. Any other linked group is marked as a
        /// duplicate conflict. Single, flagless, valid rows with the same name and class are
        /// reported as homonyms. Returns the candidates in their original order, minus the folded
        /// rows.
        /// </summary>
        private static List<Candidate> MergeDuplicates(List<Candidate> candidates, GroupInfo groupInfo)
        {
            int count = candidates.Count;
            int[] parents = new int[count];
            var sets = new ConflictSets[count];
            for (int i = 0; i < count; i++)
            {
                parents[i] = i;
                var set = new ConflictSets();
                foreach (string flag in candidates[i].Flags)
                {
                    if (flag.StartsWith(Messages.PrimaryPrefix(), StringComparison.Ordinal))
                    {
                        set.PrimaryPrefixes.Add(flag);
                    }
                    else if (flag.StartsWith(Messages.SecondaryPrefix(), StringComparison.Ordinal))
                    {
                        set.SecondaryPrefixes.Add(flag);
                    }
                }

                sets[i] = set;
            }

            // Records the first row holding each merge flag. Each later row with that flag is
            // linked to that row's current group.
            var firstOwners = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < count; i++)
            {
                foreach (string flag in candidates[i].Flags)
                {
                    if (!IsMergeKey(flag))
                    {
                        continue;
                    }

                    if (firstOwners.TryGetValue(flag, out int owner))
                    {
                        int root = FindRoot(parents, i);
                        int ownerRoot = FindRoot(parents, owner);
                        if (root != ownerRoot && !Conflicts(sets[root], sets[ownerRoot]))
                        {
                            // The smaller root index is kept, so every root is the earliest row of
                            // its group. Flag sets are combined into the kept root, so later
                            // conflict checks see the whole group.
                            int keep = root;
                            int drop = ownerRoot;
                            if (ownerRoot < root)
                            {
                                keep = ownerRoot;
                                drop = root;
                            }

                            parents[drop] = keep;
                            sets[keep].PrimaryPrefixes.UnionWith(sets[drop].PrimaryPrefixes);
                            sets[keep].SecondaryPrefixes.UnionWith(sets[drop].SecondaryPrefixes);
                        }
                    }
                    else
                    {
                        firstOwners[flag] = i;
                    }
                }
            }

            // Members are added in row order, so members[0] is always the root row itself.
            var groups = new Dictionary<int, List<Candidate>>();
            for (int i = 0; i < count; i++)
            {
                int root = FindRoot(parents, i);
                if (!groups.TryGetValue(root, out List<Candidate> members))
                {
                    members = new List<Candidate>();
                    groups[root] = members;
                }

                members.Add(candidates[i]);
            }

            HashSet<string> removedKeys = CollectionHelpers.CreateIgnoreCaseSet();
            var homonyms = new Dictionary<string, List<Candidate>>(StringComparer.Ordinal);
            var homonymOrder = new List<string>();
            for (int i = 0; i < count; i++)
            {
                Candidate candidate = candidates[i];
                if (FindRoot(parents, i) != i)
                {
                    continue;
                }

                // Only roots reach this point, and each group is handled exactly once.
                List<Candidate> members = groups[i];
                if (members.Count >= 2)
                {
                    // Folding is allowed only when every member matches the root on both FullKey
                    // and class key.
                    bool identical = true;
                    foreach (Candidate member in members)
                    {
                        if (!string.Equals(member.FullKey, candidate.FullKey, StringComparison.Ordinal)
                            || !string.Equals(member.Hash, candidate.Hash, StringComparison.Ordinal))
                        {
                            identical = false;
                        }
                    }

                    if (identical)
                    {
                        var allFlags = new List<string>();
                        foreach (Candidate member in members)
                        {
                            allFlags.AddRange(member.Flags);
                        }

                        // The kept row receives the sorted union of all members' flags, capped at
                        // 12.
                        List<string> uniqueFlags = CitationFormatter.SortUnique(allFlags);
                        if (uniqueFlags.Count > 12)
                        {
                            uniqueFlags.RemoveRange(12, uniqueFlags.Count - 12);
                        }

                        candidate.Flags = uniqueFlags.ToArray();
                        if (!candidate.Revision.HasValue)
                        {
                            foreach (Candidate member in members)
                            {
                                if (member.Revision.HasValue)
                                {
                                    candidate.Revision = member.Revision;
                                    break;
                                }
                            }
                        }

                        // Every member except the root is removed by Key, which is why Keys must
                        // be unique per row.
                        for (int m = 1; m < members.Count; m++)
                        {
                            removedKeys.Add(members[m].Key);
                        }

                        groupInfo.MergedCount += members.Count - 1;
                    }
                    else
                    {
                        // Every member of a mismatched group is rejected, and the duplicate code
                        // is added once even if the group is seen again.
                        foreach (Candidate member in members)
                        {
                            member.Kind = EnrollmentStatus.Rejected;
                            if (!ContainsOrdinal(member.Problems, Messages.DuplicateCode()))
                            {
                                member.Problems.Add(Messages.DuplicateCode());
                            }
                        }

                        groupInfo.DuplicateGroups.Add(members);
                    }
                }
                else if (candidate.Flags.Length == 0
                    && !string.Equals(candidate.FullKey, Messages.KeySeparator(), StringComparison.Ordinal)
                    && candidate.Kind != EnrollmentStatus.Rejected)
                {
                    // Homonyms are grouped by name key plus class key. homonymOrder keeps groups
                    // in order of first appearance, so reports are stable.
                    string homonymKey = candidate.FullKey + Messages.HomonymSeparator() + candidate.Hash;
                    if (homonyms.TryGetValue(homonymKey, out List<Candidate> sameName))
                    {
                        sameName.Add(candidate);
                    }
                    else
                    {
                        homonyms[homonymKey] = new List<Candidate> { candidate };
                        homonymOrder.Add(homonymKey);
                    }
                }
            }

            foreach (string key in homonymOrder)
            {
                if (homonyms[key].Count >= 2)
                {
                    groupInfo.AmbiguousGroups.Add(homonyms[key]);
                }
            }

            // The candidate objects are kept, not copied, so changes made above to Flags, Kind and
            // Problems are carried into the result.
            var result = new List<Candidate>();
            foreach (Candidate candidate in candidates)
            {
                if (!removedKeys.Contains(candidate.Key))
                {
                    result.Add(candidate);
                }
            }

            return result;
        }

        /// <summary>
        /// Mutable state for one row, filled by BuildCandidate and adjusted by MergeDuplicates.
        /// ToRecord copies everything except Suffix and Display into a Document2.
        /// </summary>
        private sealed class Candidate
        {
            public string Key = Messages.Blank();
            public int Index;
            public string Name = Messages.Blank();
            public string PrimaryKey = Messages.Blank();
            public string Identifier = Messages.Blank();
            public string AlternateKey = Messages.Blank();
            public string Value = Messages.Blank();
            public string Template = Messages.Blank();
            public string Hash = Messages.Blank();
            public string Category = Messages.Blank();
            public string[] Flags = Array.Empty<string>();
            /// <summary>
            /// A FullKey holding only the separator means the row has no name. Such rows are kept
            /// out of homonym groups.
            /// </summary>
            public string FullKey = Messages.KeySeparator();
            public List<string> Aliases = new List<string>();
            public string Label = Messages.Blank();
            /// <summary>
            /// Holds the normalised end-date text, or null. It is parsed into a date only in
            /// ToRecord.
            /// </summary>
            public string? Threshold;
            public DepartureStatus Priority;
            public EnrollmentStatus Kind;
            public List<string> Problems = new List<string>();
            public List<string> Patterns = new List<string>();
            public List<string> Notes = new List<string>();
            public string[]? Warnings;
            public string Suffix = Messages.Blank();
            public string Display = Messages.Blank();
            public bool IsAlias;
            public CalendarDate? Revision;

            public Document2 ToRecord()
            {
                // A missing end date gives a null threshold in the record.
                CalendarDate? threshold = Threshold != null ? CalendarDate.TryParse(Threshold) : null;
                return new Document2(Key, Index, Name, PrimaryKey, Identifier, AlternateKey, Value, Template, Hash, Category, Flags, FullKey, Aliases.ToArray(), Label, threshold, Priority, Kind, Problems.ToArray(), Patterns.ToArray(), Notes.ToArray(), Warnings, Revision);
            }
        }

        /// <summary>
        /// Holds settings fixed for the whole run, the table and row fields that BuildResult sets
        /// before each BuildCandidate call, and caches shared across all tables. Because the caches
        /// are shared, class spellings and labels stay the same from sheet to sheet.
        /// </summary>
        private sealed class BuildContext
        {
            public bool UseAlternateKey;
            public bool AllowMissing;
            public bool TrackDefinitions;
            public bool AllowPartial;
            /// <summary>
            /// Assigned in BuildResult after the null check, so it is never read while unset.
            /// </summary>
            public SigningKey Secret = null!;
            public CalendarDate Version;
            public int IndexColumn = -1;
            /// <summary>
            /// Null when the document has more than one table, since its row numbers cannot
            /// identify a sheet.
            /// </summary>
            public Dictionary<int, DataBag>? SecretsByIndex;
            public Dictionary<string, string> CanonicalValues = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> SearchKeys = new Dictionary<string, string>(StringComparer.Ordinal);
            public Dictionary<string, string> ConvertCache = new Dictionary<string, string>(StringComparer.Ordinal);
            public string? Override;
            public string BaseKey = Messages.Blank();
            public int Position;
            public string BaseName = Messages.Blank();

            /// <summary>
            /// Memoises tree-mode normalisation per exact input string. Null or empty input returns
            /// blank and is not cached.
            /// </summary>
            public string ConvertCached(string text)
            {
                if (string.IsNullOrEmpty(text))
                {
                    return Messages.Blank();
                }

                if (ConvertCache.TryGetValue(text, out string converted))
                {
                    return converted;
                }

                converted = TextNormalizer.NormalizeWithMode(text, ViewMode.Tree);
                ConvertCache[text] = converted;
                return converted;
            }
        }

        /// <summary>
        /// One table to read, with the column map to use for it. The map may be remapped to match
        /// this table's own header.
        /// </summary>
        private sealed class SourceSelection
        {
            public SourceSelection(int index, Dictionary<string, int> names)
            {
                Index = index;
                Names = names;
            }

            public int Index { get; }

            public Dictionary<string, int> Names { get; }
        }

        /// <summary>
        /// Collects the results of MergeDuplicates: rows folded away, conflicting duplicate groups,
        /// and homonym groups.
        /// </summary>
        private sealed class GroupInfo
        {
            public int MergedCount;
            public List<List<Candidate>> DuplicateGroups = new List<List<Candidate>>();
            public List<List<Candidate>> AmbiguousGroups = new List<List<Candidate>>();
        }

        /// <summary>
        /// The primary and secondary merge flags of a group, used by Conflicts to refuse links
        /// between rows whose flags disagree.
        /// </summary>
        private sealed class ConflictSets
        {
            public HashSet<string> PrimaryPrefixes = CollectionHelpers.CreateIgnoreCaseSet();
            public HashSet<string> SecondaryPrefixes = CollectionHelpers.CreateIgnoreCaseSet();
        }
    }
}
