/*
 * Collects spreadsheet cell values into a sparse grid sorted by row, then flattens it into trimmed
 * string rows. SetCell creates a row entry on first use. Columns up to 201 keep their TypedValue,
 * while wider columns keep only whether their rendered text is non-blank. BuildRows walks the rows
 * in ascending order, renders each cell, drops trailing blank cells and fully blank rows, and
 * enforces limits of 200 columns and 20000 rows. Both SetCell and BuildRows poll the thread's
 * TimeoutScope deadline, so a long load stops with a format error once that deadline passes.
 */
using System;
using System.Collections.Generic;
using App.Commands;

namespace App.Columns
{
    internal sealed class CellGrid
    {
        /// <summary>
        /// A SortedDictionary keeps rows in ascending index order, so BuildRows emits them top to
        /// bottom whatever order they were set in.
        /// </summary>
        private readonly SortedDictionary<int, CellGrid.RowData> rows = new SortedDictionary<int, CellGrid.RowData>();

        private sealed class RowData
        {
            /// <summary>
            /// Typed values keyed by column index, for columns 0 through 201.
            /// </summary>
            public readonly Dictionary<int, TypedValue> Cells = new Dictionary<int, TypedValue>();

            /// <summary>
            /// For columns past 201: true when the last value written there rendered to non-blank
            /// text.
            /// </summary>
            public readonly Dictionary<int, bool> ColumnFlags = new Dictionary<int, bool>();
        }

        public const int MaxCellColumn = 201;

        public int RowCount
        {
            get
            {
                return this.rows.Count;
            }
        }

        public void SetCell(int row, int column, TypedValue value)
        {
            TimeoutScope.ThrowIfExpired();
            // Negative coordinates are ignored silently, and no row entry is created for them.
            bool invalid = row < 0 || column < 0;
            if (!invalid)
            {
                CellGrid.RowData rowData;
                bool missing = !this.rows.TryGetValue(row, out rowData);
                if (missing)
                {
                    rowData = new CellGrid.RowData();
                    this.rows[row] = rowData;
                }
                // Past column 201 only a blank or non-blank flag is kept, and a later write to the
                // same column overwrites it.
                bool beyondMax = column > 201;
                if (beyondMax)
                {
                    rowData.ColumnFlags[column] = (NumberConverter.TrimWhiteSpace(value.Render(false)).Length > 0);
                }
                else
                {
                    rowData.Cells[column] = value;
                }
            }
        }

        public TypedValue GetCell(int row, int column)
        {
            CellGrid.RowData rowData;
            TypedValue result = null;
            // When the row is absent, the column lookup never runs. The result is null for absent
            // rows, absent columns and any column past 201, because those columns are stored only
            // as flags.
            bool missing = !this.rows.TryGetValue(row, out rowData) || !rowData.Cells.TryGetValue(column, out result);
            if (missing)
            {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Returns the rendered rows and the widest trimmed row length, and passes raw to each
        /// cell's Render. List positions do not match source row indices, because blank rows are
        /// skipped.
        /// </summary>
        public ValueTuple<List<string[]>, int> BuildRows(bool raw)
        {
            List<string[]> list = new List<string[]>();
            int columnCount = 0;
            foreach (KeyValuePair<int, CellGrid.RowData> rowEntry in this.rows)
            {
                TimeoutScope.ThrowIfExpired();
                CellGrid.RowData rowData = rowEntry.Value;
                // maxColumn stays -1 for a row that holds only flags, which gives an empty values
                // array.
                int maxColumn = -1;
                foreach (int column in rowData.Cells.Keys)
                {
                    bool greater = column > maxColumn;
                    if (greater)
                    {
                        maxColumn = column;
                    }
                }
                string[] values = new string[maxColumn + 1];
                int lastNonEmpty = -1;
                for (int i = 0; i <= maxColumn; i++)
                {
                    TypedValue cell;
                    // Gaps between stored columns get the same resource text as missing cells, so
                    // each array index equals its column index.
                    values[i] = (rowData.Cells.TryGetValue(i, out cell) ? cell.Render(raw) : Resources.Messages.a());
                    // Example: cells at 0 ("a") and 3 (spaces only) give maxColumn 3 but
                    // lastNonEmpty 0, so the row is trimmed to one entry.
                    bool notEmpty = NumberConverter.TrimWhiteSpace(values[i]).Length > 0;
                    if (notEmpty)
                    {
                        lastNonEmpty = i;
                    }
                }
                // A non-blank flag can only sit at column 202 or above. It pushes lastNonEmpty to
                // at least 202 and columnCount to at least 203, so the 200-column check below
                // throws before Array.Copy would read past the values array.
                foreach (KeyValuePair<int, bool> flagEntry in rowData.ColumnFlags)
                {
                    bool hasContent = flagEntry.Value;
                    bool extends = hasContent && flagEntry.Key > lastNonEmpty;
                    if (extends)
                    {
                        lastNonEmpty = flagEntry.Key;
                    }
                }
                bool emptyRow = lastNonEmpty < 0;
                if (!emptyRow)
                {
                    bool wider = lastNonEmpty + 1 > columnCount;
                    if (wider)
                    {
                        columnCount = lastNonEmpty + 1;
                    }
                    // The check runs against the running maximum after each non-empty row, so the
                    // error fires on the first row whose trimmed width exceeds 200.
                    bool tooManyColumns = columnCount > 200;
                    if (tooManyColumns)
                    {
                        throw SpreadsheetReader.CreateFormattedError(Localizer.Format(Resources.Messages.xZ(), new object[]
                        {
                            200
                        }));
                    }
                    string[] trimmed = new string[lastNonEmpty + 1];
                    Array.Copy(values, trimmed, lastNonEmpty + 1);
                    list.Add(trimmed);
                    // The count is checked after adding, so the 20001st non-blank row triggers the
                    // error.
                    bool tooManyRows = list.Count > 20000;
                    if (tooManyRows)
                    {
                        throw SpreadsheetReader.CreateFormattedError(Localizer.Translate(Resources.Messages.xz()));
                    }
                }
            }
            return new ValueTuple<List<string[]>, int>(list, columnCount);
        }
    }
}
