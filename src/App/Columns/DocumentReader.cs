#nullable enable

namespace App.Columns
{
    /// <summary>
    /// Point d'entrée de la lecture des sources importées en tableaux.
    /// </summary>
    public sealed class DocumentReader
    {
        private readonly global::Core.ProgressReporter reporter;

        public DocumentReader(global::Core.ProgressReporter reporter)
        {
            // The reporter is stored for delimited text files, which are the only source type that
            // uses it.
            this.reporter = reporter ?? throw new global::System.ArgumentNullException(global::Resources.Messages.ox());
        }

        /// <summary>
        /// Convertit la source selon son type : sections de texte tabulé
        /// (<see cref="global::App.Models.RecordSection"/>), contenu de fichier
        /// (<see cref="global::App.Models.EncryptedBlob"/>) ou liste saisie
        /// (<see cref="global::App.Models.ContactList"/>).
        /// </summary>
        public global::App.Accounts.Document ReadDocument(global::Models.Section source)
        {
            if (source is null) {
                // A null source and an unsupported type raise the same field error.
                throw global::Core.ServiceException.CreateForField(global::Resources.Messages.eh());
            }
            if (source is global::App.Models.RecordSection records) {
                return global::App.Columns.DocumentReader.ReadFromTable(records);
            }
            if (source is global::App.Models.EncryptedBlob blob) {
                return global::App.Columns.DocumentReader.ReadFromBytes(blob.Payload, blob.DisplayName(), reporter);
            }
            if (source is global::App.Models.ContactList contacts) {
                return global::App.Columns.DocumentReader.ReadFromRows(contacts);
            }
            throw global::Core.ServiceException.CreateForField(global::Resources.Messages.eh());
        }

        /// <summary>
        /// Découpe chaque section en lignes et en cellules séparées par des tabulations;
        /// les lignes vides sont ignorées et les sections sans nom sont numérotées.
        /// </summary>
        public static global::App.Accounts.Document ReadFromTable(global::App.Models.RecordSection section)
        {
            // Over 60 sections is rejected before any text is split.
            if (section.Sections().Count > 60) {
                throw global::App.Columns.ImportHelpers.CreateDefaultError();
            }
            global::System.Collections.Generic.List<global::App.Accounts.Table> tables = new global::System.Collections.Generic.List<global::App.Accounts.Table>();
            int rowCount = 0;
            int number = 0;
            foreach (global::Models.Entry entry in section.Sections()) {
                ++number;
                // A section with no note still becomes a table, with no rows.
                string text = entry.Note ?? global::Resources.Messages.a();
                string name = entry.Title() ?? global::Resources.Messages.a();
                // A blank name becomes the prefix plus the section's 1-based position among all
                // sections. For example, the third section gets the prefix followed by 3.
                if (name.Trim().Length == 0) {
                    name = global::Resources.Messages.wM() + number.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
                }
                System.Collections.Generic.List<string[]> rows = new System.Collections.Generic.List<string[]>();
                if (text.Length > 0) {
                    foreach (string line in text.Split('\n')) {
                        // Lines that are blank after removing wm() are skipped and do not count
                        // toward the row limit.
                        if (line.Replace(global::Resources.Messages.wm(), global::Resources.Messages.a()).Trim().Length == 0) {
                            continue;
                        }
                        string[] cells = line.Split('\t');
                        // Checked before adding, so up to 20000 rows per section are accepted, and
                        // a line with more than 200 cells fails.
                        if (rows.Count >= 20000 || cells.Length > 200) {
                            throw global::App.Columns.ImportHelpers.CreateDefaultError();
                        }
                        rows.Add(cells);
                    }
                }
                rowCount += rows.Count;
                tables.Add(new global::App.Accounts.Table(name, rows));
            }
            // At least one non-blank line is needed across all sections. Sections that are only
            // blank do not suffice.
            if (rowCount == 0) {
                throw global::App.Columns.ImportHelpers.CreateUnreadableError();
            }
            return new global::App.Accounts.Document(global::Access.SourceFormat.b, null, null, tables, false, global::App.Accounts.Marker.Empty, global::System.Array.Empty<global::App.Accounts.LineBlock>());
        }

        /// <summary>
        /// Transforme la liste saisie en une grille : une ligne d'en-têtes puis une
        /// ligne par contact non vide.
        /// </summary>
        public static global::App.Accounts.Document ReadFromRows(global::App.Models.ContactList list)
        {
            // The shared header array is cloned so that changes to this grid cannot alter it.
            System.Collections.Generic.List<string[]> rows = new System.Collections.Generic.List<string[]>() { (string[])global::App.Columns.ImportHelpers.ShortHeaders.Clone() };
            foreach (global::Models.Contact contact in list.DisplayName()) {
                // Five cells in a fixed order, with a missing field replaced by the fallback text.
                // Contacts whose cells are all blank are skipped.
                string[] cells = new string[5]
                {
                    contact.GetTitle() ?? global::Resources.Messages.a(),
                    contact.GetSubtitle() ?? global::Resources.Messages.a(),
                    contact.GetAuthor() ?? global::Resources.Messages.a(),
                    contact.GetPublisher() ?? global::Resources.Messages.a(),
                    contact.GetNotes() ?? global::Resources.Messages.a()
                };
                if (global::App.Columns.ImportHelpers.AllBlank(cells)) {
                    continue;
                }
                // The limit is checked with the count that includes the new row.
                global::App.Columns.ImportHelpers.ValidateLimits(rows.Count + 1, 0);
                rows.Add(cells);
            }
            // Only the header row means no contact was usable.
            if (rows.Count < 2) {
                throw global::App.Columns.ImportHelpers.CreateUnreadableError();
            }
            global::App.Accounts.Table table = new global::App.Accounts.Table(global::Resources.Messages.sB(), rows);
            return new global::App.Accounts.Document(global::Access.SourceFormat.C, null, null, new global::App.Accounts.Table[] { table }, true, global::App.Accounts.Marker.Empty, global::System.Array.Empty<global::App.Accounts.LineBlock>());
        }

        /// <summary>
        /// Lit le contenu d'un fichier : archive ZIP, document balisé ou texte délimité;
        /// un classeur (paquet ZIP ou seconde signature) est refusé.
        /// </summary>
        public static global::App.Accounts.Document ReadFromBytes(byte[]? octets, string? nomFichier, global::Core.ProgressReporter reporter)
        {
            if (octets is null || octets.Length == 0) {
                throw global::App.Columns.ImportHelpers.CreateUnreadableError();
            }
            // ZIP is tested first, and only the first entry of a zipped export is parsed. The bound
            // passed is 52428800, which is 50 × 1024 × 1024.
            if (global::App.Columns.ImportHelpers.StartsWithSignature(octets, global::App.Columns.ImportHelpers.ZipSignature) && !global::App.Columns.SpreadsheetReader.IsWorkbookPackage(octets)) {
                return global::App.Columns.XmlDocumentReader.ParseDocument(global::App.Columns.ZipEntryReader.ExtractFirstEntry(octets, 52428800L));
            }
            // A workbook (a package or a file with the second signature) is always refused with an
            // error; the screen then reads it as a spreadsheet.
            if (global::App.Columns.ImportHelpers.StartsWithSignature(octets, global::App.Columns.ImportHelpers.ZipSignature) || global::App.Columns.ImportHelpers.StartsWithSignature(octets, global::App.Columns.ImportHelpers.OleSignature)) {
                throw global::App.Columns.ImportHelpers.CreateError(global::Resources.Messages.wN(), global::App.Commands.Localizer.Translate(global::Resources.Messages.wn()));
            }
            // Anything else goes to the markup parser if it looks like HTML, otherwise to the
            // delimited text loader.
            return !global::App.Columns.ImportHelpers.LooksLikeHtml(octets) ?
                global::App.Columns.TextFileLoader.LoadTable(octets, nomFichier, reporter) :
                global::App.Columns.XmlDocumentReader.ParseDocument(octets);
        }
    }
}
