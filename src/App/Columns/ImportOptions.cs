/*
 * Holds the text fields and the column list entered for an import, each behind a getter and setter
 * pair that stores the value without any check.
 */
#nullable enable

namespace App.Columns
{
    /// <summary>
    /// Options saisies pour un import; la réinitialisation vide l'en-tête, le pied,
    /// les colonnes et les notes.
    /// </summary>
    public sealed class ImportOptions
    {
        private string title = global::Resources.Messages.a();

        public string GetTitle()
        {
            return title;
        }

        public void SetTitle(string value)
        {
            title = value;
        }

        private string subtitle = global::Resources.Messages.a();

        public string GetSubtitle()
        {
            return subtitle;
        }

        public void SetSubtitle(string value)
        {
            subtitle = value;
        }

        private string header = global::Resources.Messages.a();

        public string GetHeader()
        {
            return header;
        }

        public void SetHeader(string value)
        {
            header = value;
        }

        private string footer = global::Resources.Messages.a();

        public string GetFooter()
        {
            return footer;
        }

        public void SetFooter(string value)
        {
            footer = value;
        }

        /// <summary>
        /// Starts as an empty collection. SetColumns stores the caller's list reference itself, so
        /// later changes to that list show through GetColumns.
        /// </summary>
        private global::System.Collections.Generic.IReadOnlyList<string> columns = [];

        public global::System.Collections.Generic.IReadOnlyList<string> GetColumns()
        {
            return columns;
        }

        public void SetColumns(global::System.Collections.Generic.IReadOnlyList<string> value)
        {
            columns = value;
        }

        private string notes = global::Resources.Messages.a();

        public string GetNotes()
        {
            return notes;
        }

        public void SetNotes(string value)
        {
            notes = value;
        }

        /// <summary>
        /// Title and subtitle are left unchanged. Only footer, columns, notes and header go back to
        /// their starting values, and columns becomes a new empty collection.
        /// </summary>
        public void ResetToDefaults()
        {
            SetFooter(global::Resources.Messages.a());
            SetColumns([]);
            SetNotes(global::Resources.Messages.a());
            SetHeader(global::Resources.Messages.a());
        }
    }
}
